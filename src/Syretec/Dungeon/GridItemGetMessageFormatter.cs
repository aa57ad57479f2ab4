/*
 * Builds one localized pickup sentence from batch entries. A single entry chooses between a plain
 * and a counted template by its quantity. Several entries are each rendered, with a count only
 * when above one, and joined into a list template.
 */
using System.Collections.Generic;

namespace Syretec.Dungeon
{
    public static class GridItemGetMessageFormatter
    {
        public static string Format(IReadOnlyList<GridItemGetBatch.Entry> entries)
        {
            // No entries yields an empty string rather than a localized text.
            if (entries == null || entries.Count == 0)
                return string.Empty;

            if (entries.Count == 1)
            {
                var entry = entries[0];
                var itemName = Localization.TItemName(entry.ItemId);
                // A quantity of 1 or less uses the single template; a quantity of 3 uses the
                // multiple template with count 3.
                return entry.Quantity <= 1
                    ? Localization.T("grid.itemPickup.single", ("item", itemName))
                    : Localization.T("grid.itemPickup.multiple", ("item", itemName), ("count", entry.Quantity));
            }

            var itemTexts = new List<string>(entries.Count);
            foreach (var entry in entries)
            {
                var itemName = Localization.TItemName(entry.ItemId);
                itemTexts.Add(entry.Quantity > 1
                    ? Localization.T("grid.itemPickup.listItemWithCount", ("item", itemName), ("count", entry.Quantity))
                    : itemName);
            }

            return Localization.T("grid.itemPickup.list", ("items", Localization.JoinList(itemTexts)));
        }
    }
}
