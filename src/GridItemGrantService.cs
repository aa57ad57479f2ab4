using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// The one place an ItemEntry turns into inventory: party-shared entries ledger the party;
/// individual overflow lands at the player's feet as a pile.
/// </summary>
public static class GridItemGrantService
{
    /// <summary>
    /// Grants one ItemEntry to its recipient — party-shared or individual — and feeds the pop-up.
    /// Overflow of an individual grant lands at the player's feet.
    /// </summary>
    public static void GrantEntry(IGridGameContext game, GridManager gridManager, GridPileCoordinator pileCoordinator, string playerId, ItemEntry entry)
    {
        Item resolvedItem = ItemCatalog.ResolveItem(entry);
        if (resolvedItem == null)
        {
            Debug.LogWarning($"[{nameof(GridItemGrantService)}] Could not resolve item entry (key='{entry?.itemKey}')");
            return;
        }

        // A zero or negative quantity is treated as 1, so an entry with qty 0 still grants one
        // item.
        int qty = entry.qty > 0 ? entry.qty : 1;
        if (resolvedItem.partyItem)
        {
            game.PartyInventory?.Add(resolvedItem.id, qty);
            // This seal is also recorded against the current section, which may be null, on every
            // party grant.
            if (resolvedItem.id == "RoaringSeal")
            {
                RoaringSealLedger.RecordGranted(
                    game.SkillCheckMemory, game.DlcGameManager?.CurrentSectionId);
            }
            Debug.Log($"[{nameof(GridItemGrantService)}] Granted {qty}x {resolvedItem.id} to the party inventory");
        }
        else if (pileCoordinator != null
            && game.PlayerInventory != null
            && !game.PlayerInventory.CanAccept(playerId, resolvedItem.id, pileCoordinator.MaxStacks))
        {
            pileCoordinator.OverflowToFeet(playerId, resolvedItem.id, qty);
        }
        else
        {
            game.PlayerInventory?.Add(playerId, resolvedItem.id, qty);
            Debug.Log($"[{nameof(GridItemGrantService)}] Granted {qty}x {resolvedItem.id} to player {playerId}");
        }
        // The pop-up shows for every resolved grant, whether it went to the party, the inventory
        // or a pile, once the player has a visual.
        if (gridManager != null
            && gridManager.CharacterVisuals.TryGetPlayerVisual(playerId, out GridCharacterVisual pickerVisual))
        {
            GridItemGetBannerService.Present(pickerVisual, resolvedItem.id, qty);
        }
    }
}
