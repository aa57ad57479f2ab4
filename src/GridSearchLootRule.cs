using System.Collections.Generic;
using Syretec;

/// <summary>
/// Pure loot rule for searching a searchable grid prop. The popup is fed with state
/// snapshotted BEFORE consumption (so a reopened popup can still draw the collected
/// portrait under its mask), which also means its close path must never write that
/// snapshot back over the drawer. Consumption is the single place the items become
/// the party's, and clearing the list is what makes the drawer unclickable forever
/// after.
/// </summary>
public static class GridSearchLootRule
{
    /// <summary>
    /// Hands over the items of a claimed search and consumes the prop in one step:
    /// the list is cleared, so neither the animator's delayed Collect() nor a second
    /// search can ever pick them up again.
    /// </summary>
    public static List<ItemEntry> CollectAndConsume(RoomObject searched)
    {
        var items = new List<ItemEntry>();
        if (searched?.items == null || searched.items.Count == 0)
            return items;

        items.AddRange(searched.items);
        // Set to null rather than cleared; later callers see null and get an empty list.
        searched.items = null;
        return items;
    }
}
