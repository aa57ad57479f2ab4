using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Builds runtime RoomObjectState values and shared-state maps from authored RoomData; every
/// builder returns an empty collection when the room or its object list is null.
/// </summary>
public static class RoomObjectStateFactory
{
    public static Dictionary<string, RoomObjectState> BuildAllRoomObjectStates(RoomData room)
    {
        Dictionary<string, RoomObjectState> states = new Dictionary<string, RoomObjectState>();
        if (room?.objects == null)
        {
            return states;
        }

        foreach (RoomObject obj in room.objects)
        {
            // Duplicate ids overwrite, so the last object with a given id wins; a null entry here
            // would throw, unlike the exit collectors below.
            states[obj.id] = BuildRoomObjectState(obj);
        }

        return states;
    }

    public static HashSet<(int, int)> CollectExitCells(RoomData room)
    {
        HashSet<(int, int)> cells = new HashSet<(int, int)>();
        if (room?.objects == null)
        {
            return cells;
        }

        foreach (RoomObject obj in room.objects)
        {
            // Exits missing a two-element pos are skipped rather than throwing, since pos[0] and
            // pos[1] are needed for expansion.
            if (obj == null || obj.type != "exit" || obj.pos == null || obj.pos.Length < 2)
            {
                continue;
            }

            // Multi-cell exits contribute every cell of their footprint, not just the anchor cell.
            foreach ((int x, int y) in GridLogic.ExpandMultiCellPositions(obj.pos, obj.size))
            {
                cells.Add((x, y));
            }
        }

        return cells;
    }

    /// <summary>
    /// Cells of exits that are currently visible to players on the map.
    /// Hidden exits are excluded so players don't see them before they're revealed.
    /// </summary>
    public static HashSet<(int, int)> CollectVisibleExitCells(RoomData room, GridLogic logic)
    {
        HashSet<(int, int)> cells = new HashSet<(int, int)>();
        if (room?.objects == null)
        {
            return cells;
        }

        foreach (RoomObject obj in room.objects)
        {
            if (obj == null || obj.type != "exit" || obj.pos == null || obj.pos.Length < 2)
            {
                continue;
            }

            // Live state wins over the authored flag, so an exit revealed during play shows up;
            // without logic or a matching id the authored hidden value is used.
            bool hidden = logic != null && logic.TryGetObject(obj.id, out RoomObjectState state)
                ? state.Hidden
                : obj.hidden;
            if (hidden)
            {
                continue;
            }

            foreach ((int x, int y) in GridLogic.ExpandMultiCellPositions(obj.pos, obj.size))
            {
                cells.Add((x, y));
            }
        }

        return cells;
    }

    /// <summary>
    /// Footprints of hidden exits (still hidden). Empty once an exit is revealed.
    /// Keys are exit ids; values are the cells the exit occupies.
    /// </summary>
    public static Dictionary<string, List<(int, int)>> CollectHiddenExitFootprints(RoomData room, GridLogic logic)
    {
        Dictionary<string, List<(int, int)>> result = new Dictionary<string, List<(int, int)>>();
        if (room?.objects == null)
        {
            return result;
        }

        foreach (RoomObject obj in room.objects)
        {
            // Objects authored as visible are never listed here, even if live state has hidden
            // them since.
            if (obj == null || obj.type != "exit" || obj.pos == null || obj.pos.Length < 2 || !obj.hidden)
            {
                continue;
            }

            bool currentlyHidden = logic != null && logic.TryGetObject(obj.id, out RoomObjectState state)
                ? state.Hidden
                : obj.hidden;
            if (!currentlyHidden)
            {
                continue;
            }

            // A later exit with the same id replaces the earlier footprint.
            result[obj.id] = GridLogic.ExpandMultiCellPositions(obj.pos, obj.size);
        }

        return result;
    }

    /// <summary>
    /// Build the firebase 'objects' map shape from a RoomData.
    /// Skips hidden objects.
    /// </summary>
    public static Dictionary<string, object> BuildFirebaseObjects(RoomData room)
    {
        Dictionary<string, object> objects = new Dictionary<string, object>();
        if (room?.objects == null)
        {
            return objects;
        }

        foreach (RoomObject obj in room.objects)
        {
            // Only the authored hidden flag is checked, so this reflects the initial layout rather
            // than live reveals.
            if (obj.hidden)
            {
                continue;
            }
            objects[obj.id] = BuildRoomObjectState(obj);
        }

        return objects;
    }

    /// <summary>
    /// Build the firebase 'objects' map shape from a live GridLogic state (IDs + RoomObjectState).
    /// Same hidden filter as BuildFirebaseObjects.
    /// </summary>
    public static Dictionary<string, object> BuildFirebaseObjectsFromLogic(GridLogic logic)
    {
        Dictionary<string, object> objects = new Dictionary<string, object>();
        if (logic == null)
        {
            return objects;
        }

        foreach (KeyValuePair<string, RoomObjectState> kvp in logic.AllObjects)
        {
            RoomObjectState obj = kvp.Value;
            if (obj.Hidden)
            {
                continue;
            }
            // Keyed by the state's own Id rather than the dictionary key; the values are the live
            // state objects themselves.
            objects[obj.Id] = obj;
        }

        return objects;
    }

    public static RoomObjectState BuildRoomObjectState(RoomObject obj)
    {
        List<GridAction> actions = new List<GridAction>();
        if (obj.actions != null)
        {
            foreach (RoomObjectAction action in obj.actions)
            {
                actions.Add(new GridAction(action.id, action.focus, action.requires, action.repeatable));
            }
        }

        // Pickups get an implicit 'pickup' action when none is declared.
        if (obj.type == "pickup" && actions.Count == 0)
        {
            actions.Add(new GridAction("pickup", focus: false));
        }

        // Resolve maxHp from the base stats; objects without a Health stat have 0 HP.
        int maxHp = 0;
        // Both current and max HP start at this value.
        if (obj.baseStats != null && obj.baseStats.TryGetValue(CharacterStat.Health, out int hp))
        {
            maxHp = hp;
        }

        int[] size = obj.size;
        RoomObjectState state = new RoomObjectState(
            obj.id,
            obj.type,
            obj.pos,
            size != null && size.Length >= 2 && (size[0] > 1 || size[1] > 1) ? size : null,
            actions,
            maxHp,
            maxHp,
            obj.locked,
            obj.doorColor,
            obj.hidden,
            false,
            obj.facing,
            obj.sealLocked,
            obj.destructible,
            obj.enterable
        );

        // Open-arch depth portals (enterable + leadsTo) start open.
        if (obj.type == "portal" && obj.enterable && !string.IsNullOrEmpty(obj.leadsTo))
        {
            state.IsOpen = true;
        }

        state.Merchant = obj.merchant;
        state.Container = obj.container;
        state.ContainerKind = obj.containerKind;
        // Empty strings are normalised to null so later checks only need a null test.
        state.OwnerId = string.IsNullOrEmpty(obj.ownerId) ? null : obj.ownerId;
        state.DestroyActionId = string.IsNullOrEmpty(obj.destroyActionId) ? null : obj.destroyActionId;
        // Items is left unset when hasInventory is false, even if items were authored.
        if (obj.hasInventory)
        {
            state.Items = BuildInventoryMap(obj.items);
        }
        return state;
    }

    /// <summary>
    /// Convert an authored ItemEntry list into the runtime catalog dict
    /// (item id → qty). Skips unresolvable ids.
    /// Merges duplicate ids by summing qty.
    /// </summary>
    public static Dictionary<string, int> BuildInventoryMap(List<ItemEntry> entries)
    {
        Dictionary<string, int> map = new Dictionary<string, int>();
        if (entries == null)
        {
            return map;
        }
        foreach (ItemEntry e in entries)
        {
            Item item = ItemCatalog.ResolveItem(e);
            if (item == null || string.IsNullOrEmpty(item.id))
            {
                continue;
            }
            // A zero or negative qty counts as 1; for example, entries {a, 0} and {a, 3} give a →
            // 4.
            int qty = e.qty > 0 ? e.qty : 1;
            // Duplicate ids are summed rather than replaced.
            map[item.id] = map.TryGetValue(item.id, out int existing) ? existing + qty : qty;
        }
        return map;
    }
}
