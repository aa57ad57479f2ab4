using System;
using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// Dungeon item piles and containers. A pile is a room object like any other, typed
/// "pile" with an Items bag: dropping items on a tile spawns one at the grid position,
/// and it is destroyed once emptied. A container is an ordinary object that additionally
/// carries an Items bag; a player takes items out of it or places items into it.
/// </summary>
public class GridPileCoordinator
{
    public const string PileType = "pile";

    private readonly PlayerInventoryService inventory;
    private readonly GridManager gridManager;
    private readonly IGridCommunicator communicator;
    private readonly PlayerEquipmentService equipment;
    private readonly int maxStacks;

    /// <summary>How many distinct item kinds a player may carry before takes spill.</summary>
    public int MaxStacks => maxStacks;

    /// <summary>
    /// Fires after a successful take from a pile or container (player, object, item, quantity).
    /// </summary>
    public event Action<string, string, string, int> OnItemTakenFromObject;

    /// <summary>
    /// Fires after a successful deposit into a container (player, object, item, quantity).
    /// </summary>
    public event Action<string, string, string, int> OnItemPlacedIntoObject;

    /// <summary>
    /// Fires after an accepted give to a placed object, once the item left the player's
    /// inventory (player, object, item, quantity).
    /// </summary>
    public event Action<string, string, string, int> OnItemGivenToObject;

    /// <summary>
    /// Decides whether an object accepts a give before the item moves. Returns true to
    /// accept the item; anything else, including no acceptor, refuses the give with no event.
    /// </summary>
    public Func<string, string, string, int, bool> GiveAcceptor { get; set; }

    public GridPileCoordinator(PlayerInventoryService inventory, GridManager gridManager,
        IGridCommunicator communicator, PlayerEquipmentService equipment = null, int maxStacks = 30)
    {
        this.inventory = inventory;
        this.gridManager = gridManager;
        this.communicator = communicator;
        this.equipment = equipment;
        this.maxStacks = maxStacks;
    }

    /// <summary>
    /// One pile per tile: every drop on (3,4) lands in "pile_3_4".
    /// </summary>
    public static string PileIdFor(int x, int y) => $"pile_{x}_{y}";

    /// <summary>
    /// Moves qty items (one if qty is 0) from the player's inventory onto the pile at the
    /// tile, creating the pile if there is none yet.
    /// </summary>
    public bool DropToPile(string playerId, string itemId, int qty, int x, int y)
    {
        if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(itemId)) return false;
        if (gridManager?.Logic == null) return false;

        int have = inventory?.GetCount(playerId, itemId) ?? 0;
        if (have <= 0) return false;

        // qty 0 or less means one; more than held is capped, e.g. qty 5 with 2 held drops 2.
        int dropped = Mathf.Clamp(qty <= 0 ? 1 : qty, 1, have);
        inventory.Remove(playerId, itemId, dropped);
        // Runs after Remove so an equipped item is unequipped only once none of it is left.
        equipment?.UnequipIfUnowned(playerId, itemId);
        AddToPileAt(x, y, itemId, dropped);
        Debug.Log($"[GridPileCoordinator] {playerId} dropped {dropped}x {itemId} at ({x},{y})");
        return true;
    }

    /// <summary>
    /// Moves qty items (or all of them if qty is 0) from a pile or container into the
    /// player's inventory. A container must be adjacent to the player; a pile is always
    /// in reach.
    /// </summary>
    public bool TakeFromPile(string playerId, string objectId, string itemId, int qty)
    {
        if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(itemId)) return false;
        var logic = gridManager?.Logic;
        if (logic == null) return false;
        if (!logic.TryGetObject(objectId, out var source)) return false;

        bool isPile = source.Type == PileType;
        if (!isPile && !source.Container) return false;
        // The item must be present with a positive count; an empty or missing bag refuses the
        // take.
        if (source.Items == null || !source.Items.TryGetValue(itemId, out int held) || held <= 0) return false;

        if (!isPile && !GridObjectAdjacency.IsPlayerAdjacent(logic, playerId, objectId))
        {
            Debug.Log($"[GridPileCoordinator] {playerId} can't take {itemId} from {objectId}: not adjacent");
            return false;
        }

        // qty 0 or less takes the whole stack; otherwise at most what the source holds.
        int moved = qty <= 0 ? held : Mathf.Min(qty, held);
        // When the interceptor destroys the item it never reaches the player's
        // inventory and is just removed from the source.
        bool destroyed = TakeInterceptor?.Invoke(playerId, itemId) ?? false;
        if (!destroyed)
        {
            // Checked only for a real take: a destroyed item needs no room. CanAccept is asked
            // about the item, not the quantity.
            if (inventory == null || !inventory.CanAccept(playerId, itemId, maxStacks))
            {
                Debug.Log($"[GridPileCoordinator] {playerId} can't take {itemId} from {objectId}: inventory full ({maxStacks} stacks)");
                return false;
            }
            inventory.Add(playerId, itemId, moved);
        }

        // The source loses the items whether they were destroyed or added to the inventory.
        RemoveFromObject(source, itemId, moved, isPile);

        OnItemTakenFromObject?.Invoke(playerId, objectId, itemId, moved);
        if (destroyed)
        {
            Debug.Log($"[GridPileCoordinator] {itemId} was destroyed instead of being taken by {playerId} from {objectId}");
        }
        else
        {
            PresentItemGetBanner(playerId, itemId, moved);
            Debug.Log($"[GridPileCoordinator] {playerId} took {moved}x {itemId} from {objectId}");
        }
        return true;
    }

    /// <summary>
    /// Moves qty items (one if qty is 0) from the player's inventory into an adjacent
    /// container's Items bag; the counterpart of TakeFromPile. Only a container accepts
    /// deposits.
    /// </summary>
    public bool PlaceIntoContainer(string playerId, string objectId, string itemId, int qty)
    {
        if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(itemId)) return false;
        var logic = gridManager?.Logic;
        if (logic == null) return false;
        if (!logic.TryGetObject(objectId, out var target) || !target.Container) return false;
        if (!GridObjectAdjacency.IsPlayerAdjacent(logic, playerId, objectId))
        {
            Debug.Log($"[GridPileCoordinator] {playerId} can't place {itemId} into {objectId}: not adjacent");
            return false;
        }

        int have = inventory?.GetCount(playerId, itemId) ?? 0;
        if (have <= 0) return false;

        int moved = Mathf.Clamp(qty <= 0 ? 1 : qty, 1, have);
        inventory.Remove(playerId, itemId, moved);
        equipment?.UnequipIfUnowned(playerId, itemId);
        // A container may have no bag yet; it gets one on the first deposit.
        target.Items ??= new Dictionary<string, int>();
        target.Items[itemId] = (target.Items.TryGetValue(itemId, out int current) ? current : 0) + moved;

        communicator?.UpdateObject(objectId, RoomObjectState.ToFirebaseDict(target));
        OnItemPlacedIntoObject?.Invoke(playerId, objectId, itemId, moved);
        Debug.Log($"[GridPileCoordinator] {playerId} placed {moved}x {itemId} into {objectId}");
        return true;
    }

    /// <summary>
    /// Gives qty items (one if qty is 0) from the player's inventory to an adjacent placed
    /// object. GiveAcceptor must accept the give; then the items leave the inventory and
    /// OnItemGivenToObject fires.
    /// </summary>
    public bool GiveToObject(string playerId, string objectId, string itemId, int qty)
    {
        if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(itemId)) return false;
        var logic = gridManager?.Logic;
        if (logic == null) return false;
        // Before the adjacency gate: a give to a nonexistent object is a malformed request.
        if (!logic.TryGetObject(objectId, out var target)) return false;
        // Same spatial gate as "take"/"place": a give must reach the target.
        if (!GridObjectAdjacency.IsPlayerAdjacent(logic, playerId, objectId))
        {
            Debug.Log($"[GridPileCoordinator] {playerId} can't give {itemId} to {objectId}: not adjacent");
            return false;
        }

        int have = inventory?.GetCount(playerId, itemId) ?? 0;
        if (have <= 0) return false;

        int moved = Mathf.Clamp(qty <= 0 ? 1 : qty, 1, have);
        // Before Remove: the refusal must leave inventory untouched.
        if (GiveAcceptor?.Invoke(playerId, objectId, itemId, moved) != true)
        {
            Debug.Log($"[GridPileCoordinator] {objectId} declined {moved}x {itemId} from {playerId}");
            return false;
        }
        inventory.Remove(playerId, itemId, moved);
        equipment?.UnequipIfUnowned(playerId, itemId);

        OnItemGivenToObject?.Invoke(playerId, objectId, itemId, moved);
        Debug.Log($"[GridPileCoordinator] {playerId} gave {moved}x {itemId} to {objectId}");
        return true;
    }

    /// <summary>
    /// Items that don't fit into the player's inventory fall at the player's feet as
    /// an ordinary pile.
    /// </summary>
    public bool OverflowToFeet(string playerId, string itemId, int qty)
    {
        if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(itemId)) return false;
        var logic = gridManager?.Logic;
        if (logic == null) return false;
        var at = logic.GetPlayerPosition(playerId);
        if (at == null) return false;
        // Same rule as dropping, qty 0 or less becomes one; unlike DropToPile, nothing leaves the
        // inventory here.
        AddToPileAt(at.Value.Item1, at.Value.Item2, itemId, qty <= 0 ? 1 : qty);
        Debug.Log($"[GridPileCoordinator] Inventory full: {qty}x {itemId} for {playerId} overflowed to ({at.Value.Item1},{at.Value.Item2})");
        return true;
    }

    /// <summary>
    /// Spills an enemy's rolled loot onto the tile where it fell. Entries that don't
    /// resolve are skipped individually, so one bad catalog key doesn't cost the rest.
    /// </summary>
    public void SpillLootAt(int x, int y, IReadOnlyList<ItemEntry> entries)
    {
        if (entries == null || gridManager?.Logic == null) return;
        foreach (var entry in entries)
        {
            // Resolved per entry, so a null entry or bad key skips only that entry.
            var item = ItemCatalog.ResolveItem(entry);
            if (item == null)
            {
                Debug.LogWarning($"[GridPileCoordinator] Skipped unresolvable loot entry (key='{entry?.itemKey}')");
                continue;
            }
            // The pile is keyed by the resolved item's id, not the entry's catalog key.
            AddToPileAt(x, y, item.id, entry.qty > 0 ? entry.qty : 1);
        }
    }

    /// <summary>
    /// When set and returning true, taking an item from a pile or container destroys it
    /// instead of adding it to the player's inventory; the source still loses the item,
    /// and no inventory space is needed.
    /// </summary>
    public Func<string, string, bool> TakeInterceptor { get; set; }

    private void RemoveFromObject(RoomObjectState source, string itemId, int moved, bool isPile)
    {
        // A missing entry counts as zero held; a result of zero or below removes the entry, never
        // leaving a zero count.
        int left = (source.Items.TryGetValue(itemId, out int held) ? held : 0) - moved;
        if (left > 0) source.Items[itemId] = left;
        else source.Items.Remove(itemId);

        // Only piles vanish when empty; an emptied container stays and just syncs its empty bag.
        if (isPile && source.Items.Count == 0)
        {
            // The visual is destroyed locally and the object removed remotely; neither waits for
            // the other.
            gridManager.RoomObjects.DestroySpawnedObject(source.Id);
            communicator?.RemoveObject(source.Id);
        }
        else
        {
            communicator?.UpdateObject(source.Id, RoomObjectState.ToFirebaseDict(source));
        }
    }

    private void AddToPileAt(int x, int y, string itemId, int qty)
    {
        var logic = gridManager.Logic;
        string id = PileIdFor(x, y);
        // Adding to an existing pile merges counts per item; a new pile is registered in logic
        // before its visual spawns.
        if (logic.TryGetObject(id, out var existing))
        {
            existing.Items ??= new Dictionary<string, int>();
            existing.Items[itemId] = (existing.Items.TryGetValue(itemId, out int current) ? current : 0) + qty;
        }
        else
        {
            existing = new RoomObjectState(id, PileType, new[] { x, y }, null, null, 0, 0, false, null, false, false, null, false, false, false) { Items = new Dictionary<string, int> { [itemId] = qty } };
            logic.SetObject(existing);
            gridManager.RoomObjects.SpawnRuntimeObjectVisual(existing);
        }

        // Both branches end with a sync of the whole pile state.
        communicator?.UpdateObject(id, RoomObjectState.ToFirebaseDict(existing));
    }

    /// <summary>
    /// Shows the "You got..." banner on the taking player's own sprite. No-op if no visual
    /// resolves for the player.
    /// </summary>
    private void PresentItemGetBanner(string playerId, string itemId, int qty)
    {
        if (gridManager != null && gridManager.CharacterVisuals.TryGetPlayerVisual(playerId, out var visual))
            GridItemGetBannerService.Present(visual, itemId, qty);
    }
}
