using System.Collections.Generic;

/// <summary>
/// Authored-hidden-exit bookkeeping for the grid exploration layer. Hidden authored
/// exits are normal `exit` objects whose footprint initially doubles as a wall in the
/// grid logic and room grid blockers, so nothing can path through it. Once the exit
/// becomes visible, its footprint is unblocked and the exit pad becomes walkable.
/// </summary>
public static class GridHiddenExitOpener
{
    /// <summary>True when the named object is an authored hidden exit.</summary>
    public static bool IsHiddenAuthoredExit(RoomData room, string objectId)
    {
        var obj = room?.GetObject(objectId);
        return obj != null && obj.type == "exit" && obj.hidden;
    }

    /// <summary>
    /// Removes the exit's footprint from the grid-logic collider set and from the
    /// room-grid blocked list so the player and A* can enter it. Handles multi-cell
    /// footprints (size > 1). Returns true when at least one blocker was cleared.
    /// </summary>
    public static bool UnblockExitFootprint(RoomData room, GridLogic logic, RoomObject exitObject)
    {
        // An exit without a usable two-element position has no footprint to clear.
        if (exitObject?.pos == null || exitObject.pos.Length < 2) return false;

        bool opened = false;
        foreach (var (x, y) in GridLogic.ExpandMultiCellPositions(exitObject.pos, exitObject.size))
        {
            // Both stores are cleared separately, because a cell can be blocked in one and not the
            // other, and either removal counts as opening.
            if (logic != null && logic.BlockedCells.Remove((x, y))) opened = true;
            // Malformed or null blocked entries are skipped instead of matched.
            if (room?.grid?.blocked != null && room.grid.blocked.RemoveAll(
                    c => c != null && c.Length >= 2 && c[0] == x && c[1] == y) > 0)
            {
                opened = true;
            }
        }
        return opened;
    }

    /// <summary>
    /// Unblocks every authored hidden exit that is now visible in this room's grid
    /// logic. Returns the ids that were opened.
    /// </summary>
    public static List<string> UnblockRevealedHiddenExits(RoomData room, GridLogic logic)
    {
        var opened = new List<string>();
        if (room?.objects == null || logic == null) return opened;

        foreach (var obj in room.objects)
        {
            if (obj == null || obj.type != "exit" || !obj.hidden) continue;
            // The room data still marks the exit hidden; the live grid-logic state decides whether
            // it has been revealed. Exits the logic does not know stay blocked.
            if (!logic.TryGetObject(obj.id, out var state) || state.Hidden) continue;
            // Exits whose cells were already cleared report false, so calling this again does not
            // list them twice.
            if (UnblockExitFootprint(room, logic, obj)) opened.Add(obj.id);
        }
        return opened;
    }

    /// <summary>
    /// Hidden exits in <paramref name="room"/> that lead into <paramref name="fromSectionId"/>.
    /// <paramref name="logic"/>, when given, drops the ones already revealed in this room
    /// state; exits it does not know are kept.
    /// </summary>
    public static List<string> FindHiddenExitsLeadingTo(RoomData room, GridLogic logic, string fromSectionId)
    {
        var ids = new List<string>();
        if (room?.objects == null || string.IsNullOrEmpty(fromSectionId)) return ids;

        foreach (var obj in room.objects)
        {
            if (obj == null || obj.type != "exit" || !obj.hidden) continue;
            if (obj.leadsTo != fromSectionId) continue;
            // Unlike UnblockRevealedHiddenExits, an exit missing from the logic is kept here,
            // counted as still hidden.
            if (logic != null
                && logic.TryGetObject(obj.id, out var state) && !state.Hidden) continue;
            ids.Add(obj.id);
        }
        return ids;
    }
}
