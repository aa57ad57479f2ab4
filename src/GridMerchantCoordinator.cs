/*
 * Keeps merchant stock inside the GridLogic object states and remembers which player may steal
 * from which merchant. Each stock or grant change updates local state first and is then sent
 * through the communicator without waiting; a null communicator leaves changes local. Grants map
 * each player to at most one object, and consuming a grant requires an exact player and object
 * match.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Per-session coordinator for merchant steal minigames (single-player).
/// Tracks merchant stock in GridLogic and which player may steal from which merchant.
/// </summary>
public class GridMerchantCoordinator
{
    public const string PickpocketActionId = "pickpocket";

    private readonly GridManager gridManager;
    private readonly IGridCommunicator communicator;
    /// <summary>
    /// Keyed by player id; registering again for the same player replaces the earlier object.
    /// </summary>
    private readonly Dictionary<string, string> stealGrants = new Dictionary<string, string>();

    public GridMerchantCoordinator(GridManager gridManager, IGridCommunicator communicator)
    {
        this.gridManager = gridManager;
        this.communicator = communicator;
    }

    /// <summary>
    /// Returns 0 when the object, its item map or the item is missing.
    /// </summary>
    public int StockCount(string objectId, string itemId)
    {
        if (!TryGetInventory(objectId, out RoomObjectState state))
            return 0;

        return state.Items.TryGetValue(itemId, out int count) ? count : 0;
    }

    /// <summary>
    /// Needs an existing item map but does not check the Merchant flag. A count of 3 becomes 2; a
    /// count of 1 removes the key, so no zero entries are kept.
    /// </summary>
    public bool TryTakeStock(string objectId, string itemId)
    {
        if (string.IsNullOrEmpty(itemId) || !TryGetInventory(objectId, out RoomObjectState state))
            return false;

        if (!state.Items.TryGetValue(itemId, out int count) || count <= 0)
            return false;

        if (count > 1)
            state.Items[itemId] = count - 1;
        else
            state.Items.Remove(itemId);

        _ = communicator?.UpdateObject(objectId, RoomObjectState.ToFirebaseDict(state));
        return true;
    }

    /// <summary>
    /// Unlike taking stock, this requires the Merchant flag and creates the item map if it is
    /// missing. An absent item starts at 1.
    /// </summary>
    public bool TryAddStock(string objectId, string itemId)
    {
        if (string.IsNullOrEmpty(itemId))
            return false;

        GridLogic logic = gridManager?.Logic;
        if (logic == null || string.IsNullOrEmpty(objectId))
            return false;

        if (!logic.TryGetObject(objectId, out RoomObjectState state) || !state.Merchant)
            return false;

        state.Items ??= new Dictionary<string, int>();
        state.Items[itemId] = state.Items.TryGetValue(itemId, out int count) ? count + 1 : 1;
        _ = communicator?.UpdateObject(objectId, RoomObjectState.ToFirebaseDict(state));
        return true;
    }

    public void RegisterStealGrant(string playerId, string objectId)
    {
        if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(objectId))
            return;

        stealGrants[playerId] = objectId;
        _ = communicator?.SetPlayerStealGrant(playerId, objectId);
        Debug.Log($"[GridMerchantCoordinator] Steal grant: {playerId} -> {objectId}");
    }

    /// <summary>
    /// True only if the player's single grant names exactly this object.
    /// </summary>
    public bool HasStealGrant(string playerId, string objectId)
    {
        return !string.IsNullOrEmpty(playerId)
            && stealGrants.TryGetValue(playerId, out string grantedId)
            && grantedId == objectId;
    }

    public bool TryConsumeStealGrant(string playerId, string objectId)
    {
        if (!HasStealGrant(playerId, objectId))
            return false;

        // Removed locally before the communicator call, so a failed remote clear still leaves the
        // grant consumed.
        stealGrants.Remove(playerId);
        _ = communicator?.ClearPlayerStealGrant(playerId);
        return true;
    }

    public void ClearGrantsForObject(string objectId)
    {
        if (string.IsNullOrEmpty(objectId))
            return;

        // Player ids are collected before removal because the dictionary cannot be changed while
        // it is being enumerated.
        var stale = new List<string>();
        foreach (KeyValuePair<string, string> pair in stealGrants)
        {
            if (pair.Value == objectId)
                stale.Add(pair.Key);
        }

        foreach (string playerId in stale)
        {
            stealGrants.Remove(playerId);
            _ = communicator?.ClearPlayerStealGrant(playerId);
        }
    }

    /// <summary>
    /// Clears only the local map; no communicator calls are made.
    /// </summary>
    public void ClearAllGrants()
    {
        stealGrants.Clear();
    }

    public bool IsPlayerAdjacent(string playerId, string objectId)
    {
        return GridObjectAdjacency.IsPlayerAdjacent(gridManager?.Logic, playerId, objectId);
    }

    private bool TryGetInventory(string objectId, out RoomObjectState state)
    {
        state = null;
        GridLogic logic = gridManager?.Logic;
        if (logic == null || string.IsNullOrEmpty(objectId))
            return false;

        if (!logic.TryGetObject(objectId, out state))
            return false;

        // An object with no item map counts as having no inventory, even when it exists.
        return state.Items != null;
    }
}
