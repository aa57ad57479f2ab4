/*
 * Collects picked-up item ids with their quantities into one list in first-seen order, adding
 * repeated ids onto their existing entry, in the shape the pickup message formatter reads.
 */
using System.Collections.Generic;

namespace Syretec.Dungeon
{
    public class GridItemGetBatch
    {
        private readonly List<Entry> entries = new List<Entry>();

        public IReadOnlyList<Entry> Entries => entries;
        public string FirstItemId => entries.Count > 0 ? entries[0].ItemId : null;

        public void Add(string itemId, int quantity)
        {
            // Empty ids and quantities of zero or less are dropped without any error.
            if (string.IsNullOrEmpty(itemId) || quantity <= 0) return;

            for (var i = 0; i < entries.Count; i++)
            {
                if (entries[i].ItemId != itemId) continue;
                // Entry is immutable, so the summed total replaces the slot; adding ("a", 2) then
                // ("a", 3) leaves the single entry ("a", 5).
                entries[i] = new Entry(itemId, entries[i].Quantity + quantity);
                return;
            }

            entries.Add(new Entry(itemId, quantity));
        }

        public readonly struct Entry
        {
            public Entry(string itemId, int quantity)
            {
                ItemId = itemId;
                Quantity = quantity;
            }

            public string ItemId { get; }
            public int Quantity { get; }
        }
    }
}
