using System;
using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// Server-authoritative per-player item collection. Lives only on the peer that owns RoomService (host
    /// or local in single-player); reached by clients via Client→Server RPC. Never RPC'd as a whole
    /// dictionary: snapshot deltas (ItReceivedLoot/ItDroppedItem) mutate one player's inventory at a time.
    /// </summary>
    public class PlayerInventoryService
    {
        /// <summary>
        /// Ordinal keys at both levels, so ids match the same way on every machine. An entry exists
        /// only while the player holds at least one item, except after RekeyPlayer, which moves
        /// whatever is there.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, int>> byPlayer =
            new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);

        public event Action<string> OnPlayerChanged;

        public int GetCount(string playerId, string itemId)
        {
            if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(itemId)) return 0;
            return byPlayer.TryGetValue(playerId, out var items) && items.TryGetValue(itemId, out int count) ? count : 0;
        }

        public bool Has(string playerId, string itemId, int atLeast = 1) => GetCount(playerId, itemId) >= atLeast;

        public int DistinctCount(string playerId)
        {
            if (string.IsNullOrEmpty(playerId)) return 0;
            return byPlayer.TryGetValue(playerId, out var items) ? items.Count : 0;
        }

        /// <summary>
        /// Cap counts distinct item kinds, not quantities. An item already held always fits, so
        /// with cap 3 and three kinds held, only a fourth new kind is refused.
        /// </summary>
        public bool CanAccept(string playerId, string itemId, int cap)
        {
            if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(itemId)) return false;
            if (itemId == "Gold") return true; // Gold stacks; always room. Matters once a drop pipeline exists.
            return GetCount(playerId, itemId) > 0 || DistinctCount(playerId) < cap;
        }

        public void Add(string playerId, string itemId, int qty = 1, bool notify = true)
        {
            // Zero or negative amounts are ignored; removals go through Remove.
            if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(itemId) || qty <= 0) return;
            if (!byPlayer.TryGetValue(playerId, out var items))
            {
                items = new Dictionary<string, int>(StringComparer.Ordinal);
                byPlayer[playerId] = items;
            }
            // The sum is unchecked arithmetic, so amounts that push past int.MaxValue wrap around.
            items[itemId] = items.TryGetValue(itemId, out int cur) ? cur + qty : qty;
            if (notify) OnPlayerChanged?.Invoke(playerId);
        }

        /// <summary>
        /// Removes qty of itemId. Returns false (and changes nothing) if the player holds none; removing at
        /// least as many as held drops the item entirely.
        /// </summary>
        public bool Remove(string playerId, string itemId, int qty = 1, bool notify = true)
        {
            if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(itemId) || qty <= 0) return false;
            if (!byPlayer.TryGetValue(playerId, out var items)) return false;
            // A player whose last item was removed keeps an empty inner dictionary, which
            // DistinctCount reports as 0.
            int cur = items.TryGetValue(itemId, out int c) ? c : 0;
            if (cur <= 0) return false;
            int next = cur - qty;
            // For example, holding 2 and removing 5 removes the item and still returns true.
            if (next > 0) items[itemId] = next;
            else items.Remove(itemId);
            if (notify) OnPlayerChanged?.Invoke(playerId);
            return true;
        }

        /// <summary>
        /// Re-keys a player's entire collection from <paramref name="oldPlayerId"/> to
        /// <paramref name="newPlayerId"/>. The collection belongs to a SEAT, so a colour change —
        /// delete-then-rejoin under a new ID on a host-run room — just follows the seat instead of stranding
        /// the old-ID collection as a frozen ghost nobody renders. Fires no events: PlayerMosaicController
        /// migrates collection-owner ownership from its PlayerRosterManager.OnRosterReordered pass, which
        /// runs after this.
        /// </summary>
        public void RekeyPlayer(string oldPlayerId, string newPlayerId)
        {
            if (string.IsNullOrEmpty(oldPlayerId) || string.IsNullOrEmpty(newPlayerId)) return;
            if (oldPlayerId == newPlayerId) return;
            if (!byPlayer.TryGetValue(oldPlayerId, out var items)) return;
            // An existing collection under the new id is overwritten rather than merged.
            byPlayer.Remove(oldPlayerId);
            byPlayer[newPlayerId] = items;
        }

        public void ClearPlayer(string playerId)
        {
            if (string.IsNullOrEmpty(playerId)) return;
            if (!byPlayer.Remove(playerId)) return;
            OnPlayerChanged?.Invoke(playerId);
        }

        /// <summary>
        /// Raises no OnPlayerChanged, unlike ClearPlayer.
        /// </summary>
        public void ClearAll() => byPlayer.Clear();

        public Dictionary<string, int> ToDict(string playerId)
        {
            // Returns a copy, so callers can't change the stored counts through it.
            return !string.IsNullOrEmpty(playerId) && byPlayer.TryGetValue(playerId, out var items)
                ? new Dictionary<string, int>(items, StringComparer.Ordinal)
                : new Dictionary<string, int>(StringComparer.Ordinal);
        }

        public Dictionary<string, Dictionary<string, int>> ToAllDict()
        {
            var result = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            foreach (var pair in byPlayer) result[pair.Key] = new Dictionary<string, int>(pair.Value, StringComparer.Ordinal);
            return result;
        }

        public void LoadAllFromDict(IReadOnlyDictionary<string, Dictionary<string, int>> source)
        {
            // Replaces everything that was held. Zero or negative counts, empty keys and players
            // left with no items are dropped on load.
            byPlayer.Clear();
            if (source != null)
            {
                foreach (var pair in source)
                {
                    if (string.IsNullOrEmpty(pair.Key) || pair.Value == null) continue;
                    var items = new Dictionary<string, int>(StringComparer.Ordinal);
                    foreach (var itemPair in pair.Value)
                        if (!string.IsNullOrEmpty(itemPair.Key) && itemPair.Value > 0) items[itemPair.Key] = itemPair.Value;
                    if (items.Count > 0) byPlayer[pair.Key] = items;
                }
            }
            // Notify every restored player once so collection-bearing readers refresh. Snapshot listing the
            // player keys before invoking, matching the other banks' style.
            foreach (string id in new List<string>(byPlayer.Keys)) OnPlayerChanged?.Invoke(id);
        }
    }
}
