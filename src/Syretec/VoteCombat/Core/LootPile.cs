/*
 * A mutable pool of gold and item counts. It is filled through AddGold and AddItem, drained
 * piecemeal by TakeGold and TakeItem or all at once by SplitEvenly, and copied out by ToSnapshot.
 * Item ids are compared ordinally, so ids that differ only in case are separate entries. Every
 * stored item count stays positive, because adds ignore non-positive quantities and TakeItem
 * removes an entry once it reaches zero.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    public sealed class LootPile
    {
        private readonly Dictionary<string, int> items = new Dictionary<string, int>(StringComparer.Ordinal);

        public int Gold { get; private set; }

        public IReadOnlyDictionary<string, int> Items => items;

        public bool IsEmpty => Gold <= 0 && items.Count == 0;

        public void AddGold(int amount)
        {
            if (amount > 0)
            {
                Gold += amount;
            }
        }

        /// <summary>Routes <c>"Gold"</c> to the gold tally; zero/negative quantities ignored.</summary>
        public void AddItem(string itemId, int qty)
        {
            if (string.IsNullOrEmpty(itemId) || qty <= 0)
            {
                return;
            }

            // The item id "Gold" is routed to the currency tally, so a loot list can name gold as
            // an item without creating an item entry.
            if (itemId == "Gold")
            {
                AddGold(qty);
                return;
            }

            // A missing key leaves current at 0, so the first add for an id simply stores qty.
            items.TryGetValue(itemId, out int current);
            items[itemId] = current + qty;
        }

        public int TakeGold(int max = -1)
        {
            // A negative max, which is the default, takes all gold; otherwise at most max is
            // taken. For example, with Gold 50 and max 20, the call takes 20 and leaves 30.
            int taken = max < 0 ? Gold : Math.Min(max, Gold);
            // Keeps the taken amount at zero or more, so this call can only lower Gold.
            taken = Math.Max(0, taken);
            Gold -= taken;
            return taken;
        }

        public bool TakeItem(string itemId, int qty)
        {
            if (string.IsNullOrEmpty(itemId) || qty <= 0)
            {
                return false;
            }

            // All or nothing: asking for more units than are held takes none and returns false.
            if (!items.TryGetValue(itemId, out int available) || available < qty)
            {
                return false;
            }

            // Removing the entry at zero keeps IsEmpty accurate, because IsEmpty checks
            // items.Count.
            if (available == qty)
            {
                items.Remove(itemId);
            }
            else
            {
                items[itemId] = available - qty;
            }

            return true;
        }

        public void Clear()
        {
            Gold = 0;
            items.Clear();
        }

        /// <summary>
        /// Per-unit distribution: gold floors and the remainder goes to one random member (the first
        /// without a random source); item units are dealt out one at a time round-robin from a single
        /// random start. Clears the pile.
        /// </summary>
        public IReadOnlyList<LootAllocation> SplitEvenly(IReadOnlyList<string> recipients, IRandomSource rng)
        {
            var result = new List<LootAllocation>();
            // A null or empty recipient list returns here, before Clear, so the pile keeps its
            // contents.
            if (recipients == null || recipients.Count == 0)
            {
                return result;
            }

            int count = recipients.Count;
            // For example, 10 gold across 3 recipients gives 3 each with a remainder of 1, so one
            // index receives 4.
            int goldShare = Gold / count;
            int remainder = Gold - goldShare * count;
            // With a remainder, the bonus index comes from rng, or is 0 when there is none. When
            // the split is exact, -1 matches no index.
            int bonusIndex = remainder > 0 ? (rng != null ? rng.Next(count) : 0) : -1;
            var golds = new int[count];
            var itemsPer = new Dictionary<string, int>[count];
            for (int i = 0; i < count; i++)
            {
                golds[i] = goldShare + (i == bonusIndex ? remainder : 0);
                itemsPer[i] = new Dictionary<string, int>(StringComparer.Ordinal);
            }

            // Sorting the ids ordinally fixes the deal order regardless of dictionary iteration,
            // so the result depends only on the pile contents and the rng draws.
            var ids = new List<string>(items.Keys);
            ids.Sort(StringComparer.Ordinal);
            // The cursor keeps running across item ids. With 2 recipients, a start of 1, and items
            // A×1 and B×2, A goes to recipient 1 and B goes to recipients 0 and 1.
            int cursor = ids.Count > 0 && rng != null ? rng.Next(count) : 0;
            foreach (string itemId in ids)
            {
                int qty = items[itemId];
                for (int unit = 0; unit < qty; unit++)
                {
                    var dest = itemsPer[cursor % count];
                    dest.TryGetValue(itemId, out int held);
                    dest[itemId] = held + 1;
                    cursor++;
                }
            }

            for (int i = 0; i < count; i++)
            {
                result.Add(new LootAllocation(recipients[i], golds[i], itemsPer[i]));
            }

            // The pile is emptied after allocation, so a second SplitEvenly hands out only zero
            // gold and no items.
            Clear();
            return result;
        }

        /// <summary>
        /// The snapshot receives its own copy of the item map, so later changes to the pile do not
        /// show through it.
        /// </summary>
        public LootPileSnapshot ToSnapshot() =>
            new LootPileSnapshot(Gold, new Dictionary<string, int>(items, StringComparer.Ordinal));
    }
}
