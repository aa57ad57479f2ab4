using System;
using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// Items the party currently holds. A pure ledger: it stores counts and
    /// notifies on change, knowing nothing about what an item does. Consumers
    /// supply the meaning when they act on an item.
    ///
    /// Plain data with no Unity dependency, matching <see cref="PartyKarma"/>,
    /// so it can be unit-tested.
    /// </summary>
    public class PartyInventory
    {
        /// <summary>
        /// Invariant: every stored count is positive. Remove deletes entries that reach zero, and
        /// both Add and LoadFromDict reject non-positive values.
        /// </summary>
        private readonly Dictionary<string, int> counts = new(StringComparer.Ordinal);

        public IReadOnlyDictionary<string, int> Counts => counts;

        /// <summary>
        /// Fires on a successful <see cref="Add"/> (when notifying), <see cref="Remove"/>,
        /// a non-empty <see cref="Clear"/>, and every <see cref="LoadFromDict"/>.
        /// </summary>
        public event Action OnChanged;

        /// <summary>Current count of an item, 0 when it is not held.</summary>
        public int GetCount(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return 0;
            return counts.TryGetValue(itemId, out var count) ? count : 0;
        }

        /// <summary>Whether the party holds at least <paramref name="atLeast"/> of an item.</summary>
        public bool Has(string itemId, int atLeast = 1)
        {
            // Because atLeast defaults to 1, an item that is not held reports false. An atLeast of
            // 0 or less always returns true.
            return GetCount(itemId) >= atLeast;
        }

        /// <summary>
        /// Gains an item; <paramref name="notify"/> controls whether subscribers are told.
        /// </summary>
        public void Add(string itemId, int qty = 1, bool notify = true)
        {
            if (string.IsNullOrEmpty(itemId) || qty <= 0) return;
            // Unchecked int addition, so a very large qty can wrap to a negative count.
            counts[itemId] = GetCount(itemId) + qty;
            if (notify) OnChanged?.Invoke();
        }

        /// <summary>
        /// Spends an item, returning false without change when none is held.
        /// Spending at least as many as are held removes the item.
        /// </summary>
        public bool Remove(string itemId, int qty = 1)
        {
            // Spending more than is held still succeeds and removes the item, so a return of true
            // does not mean the full qty was available.
            if (string.IsNullOrEmpty(itemId) || qty <= 0) return false;

            var current = GetCount(itemId);
            if (current <= 0) return false;

            var remaining = current - qty;
            if (remaining > 0) counts[itemId] = remaining;
            else counts.Remove(itemId);

            OnChanged?.Invoke();
            return true;
        }

        /// <summary>Empties the inventory back to a fresh run.</summary>
        public void Clear()
        {
            // Clearing an already empty inventory does not notify.
            if (counts.Count == 0) return;
            counts.Clear();
            OnChanged?.Invoke();
        }

        /// <summary>
        /// Returns a copy of the ledger in a plain dict.
        /// </summary>
        public Dictionary<string, int> ToDict()
        {
            return new Dictionary<string, int>(counts, StringComparer.Ordinal);
        }

        /// <summary>
        /// Makes this inventory match <paramref name="source"/> exactly, skipping empty ids and
        /// non-positive counts. Replaces the ledger wholesale rather than merging into it.
        /// </summary>
        public void LoadFromDict(IReadOnlyDictionary<string, int> source)
        {
            // Notifies even when both the old and new ledgers are empty.
            counts.Clear();
            if (source != null)
            {
                foreach (var pair in source)
                {
                    if (string.IsNullOrEmpty(pair.Key) || pair.Value <= 0) continue;
                    counts[pair.Key] = pair.Value;
                }
            }
            OnChanged?.Invoke();
        }
    }
}
