using System;
using System.Collections.Generic;
using UnityEngine;
using Syretec.Dungeon.Save;
using Syretec.Dungeon;
using Syretec;

/// <summary>
/// Owns "save → resume hydration": the path that runs when a DLC room is
/// entered (write a save, read+apply a save into live gameplay state, report
/// which heroes sit on spawn points).
///
/// The rest-counter handling is injected as <c>applyResumeRestCounters</c>,
/// and the pending companion overrides are handed out through
/// <see cref="ConsumeResumeCompanionPositions"/>.
/// </summary>
public class GridSaveResumeCoordinator
{
    private readonly GameManager gameManager;
    private readonly Action<int, int, int> applyResumeRestCounters;
    private readonly Func<GridActionChargeTracker> chargeTracker;
    private Dictionary<string, (int x, int y, string facing)> pendingCompanionPositions;

    public GridSaveResumeCoordinator(
        GameManager gameManager,
        Action<int, int, int> applyResumeRestCounters,
        Func<GridActionChargeTracker> chargeTracker = null)
    {
        this.gameManager = gameManager;
        this.applyResumeRestCounters = applyResumeRestCounters;
        this.chargeTracker = chargeTracker;
    }

    /// <summary>
    /// Hands over the saved companion (x, y, facing) map for the
    /// EnterCombatLocation pass, then drops it. Null when it was already
    /// consumed, or the entered room had no resume save.
    /// </summary>
    public Dictionary<string, (int x, int y, string facing)> ConsumeResumeCompanionPositions()
    {
        var result = pendingCompanionPositions;
        pendingCompanionPositions = null;
        return result;
    }

    /// <summary>
    /// One save written per room entered (stairs descent, dungeon entrance,
    /// or transport arrival) — NGU-style autosave. Runs on scene load, so by
    /// then the room has advanced and a quit resumes in the room just
    /// arrived in.
    /// </summary>
    public void WriteDlcSaveOnRoomEnter()
    {
        if (gameManager == null || !gameManager.IsDlcPack) return;
        try
        {
            DlcSaveSystem.SaveActiveSlot(gameManager);
        }
        catch (Exception ex)
        {
            Debug.LogError($"[GridSaveResumeCoordinator] DLC save failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Consumes a campaign resume save: overrides spawn positions with each
    /// hero's saved grid tile (heroes stand exactly where they were saved),
    /// hands companion positions to the EnterCombatLocation pass, restores
    /// partyInventory and per-player pouches. Must run BEFORE
    /// EnterCombatLocation so heroes are simulated at their restored tiles.
    ///
    /// The saved rest counters are passed on through the
    /// applyResumeRestCounters callback.
    /// </summary>
    public void ApplyResumePositionsIfPending(Dictionary<string, (int x, int y, string facing)> spawnPositions)
    {
        var save = gameManager?.PendingResumeSave;
        if (save == null) return;
        // Nothing positional to restore when the save has neither heroes nor companions; the
        // pending save is left unconsumed in that case.
        if ((save.characters == null || save.characters.Count == 0)
            && (save.companions == null || save.companions.Count == 0)) return;

        int applied = 0;
        int restoredHeroStats = 0;
        int restoredCompanionStats = 0;
        if (save.characters != null && save.characters.Count > 0)
        {
            // Match each saved character to its live playerId by character id, then
            // hand the tile override to the shared mapper.
            applied = GridResumePositionMapper.ApplyOverrides(
                save.characters,
                spawnPositions,
                playerId =>
                {
                    // A saved character whose playerId has no live entry maps to null, so the
                    // mapper leaves that spawn position untouched.
                    if (!gameManager.players.TryGetValue(playerId, out var entry) || entry == null) return null;
                    return entry.Character.ToString();
                });
            restoredHeroStats = DlcSaveRestore.ApplyCharacterStats(
                gameManager.Stats, gameManager.players, save.characters);
        }

        // Runs even without saved characters; companion stats are restored independently of hero
        // positions.
        restoredCompanionStats = DlcSaveRestore.ApplyCompanionStats(
            gameManager.Stats, gameManager.CompanionParty, save.companions);

        // Stored rather than applied, because companions are placed later in the
        // EnterCombatLocation pass, which fetches this map once through
        // ConsumeResumeCompanionPositions.
        pendingCompanionPositions = BuildCompanionPositionOverrides(save.companions);

        // v6+: restore each hero's action cooldown bookkeeping. Spells still on
        // cooldown at save-time stay locked until their turn-recharge timer
        // elapses, matching the pre-quit state.
        RestoreActionCharges(save);

        // Reads spawnPositions.Count, so a null spawnPositions throws here once a resume save is
        // pending.
        Debug.Log($"[GridSaveResumeCoordinator] Resume: restored {applied}/{spawnPositions.Count} positions, "
            + $"{restoredHeroStats} character + {restoredCompanionStats} companion stat blocks from save");

        // Camps, naps and consumed camps are passed on in that order; when no callback was
        // injected, the saved rest counters are dropped.
        applyResumeRestCounters?.Invoke(save.campsRemaining, save.napsRemaining, save.EffectiveCampsConsumed);

        // v7: apply the saved Roaring Seal without the epic "Gained New Item"
        // popup — the seal being restored isn't newly gained.
        RoaringSealGainWatcher.ApplyWithoutPopup(
            gameManager.RoaringSealGain,
            () => gameManager.PartyInventory?.LoadFromDict(save.partyInventory));
        // Per-player pouches load after the party inventory; both are null-conditional, so a
        // missing inventory skips its restore silently.
        gameManager.PlayerInventory?.LoadAllFromDict(save.playerInventories);
        // Cleared last so each save is applied once; an exception earlier leaves it pending for a
        // later call.
        gameManager.ConsumePendingResumeSave();
    }

    private void RestoreActionCharges(DlcSaveData save)
    {
        // Without a charge tracker, cooldowns are not restored and start fresh.
        var tracker = chargeTracker?.Invoke();
        if (tracker == null) return;

        if (save.characters != null)
        {
            foreach (var savedChar in save.characters)
            {
                if (savedChar?.actionCharges == null || savedChar.actionCharges.Count == 0) continue;
                // Linear search by character id; only the first live player with a matching id
                // receives the charges.
                foreach (var kvp in gameManager.players)
                {
                    if (kvp.Value == null) continue;
                    if (kvp.Value.Character.ToString() != savedChar.characterId) continue;
                    tracker.RestoreCharges(kvp.Key, savedChar.actionCharges);
                    break;
                }
            }
        }

        if (save.companions != null)
        {
            foreach (var savedComp in save.companions)
            {
                if (savedComp?.actionCharges == null || savedComp.actionCharges.Count == 0) continue;
                if (string.IsNullOrEmpty(savedComp.companionId)) continue;
                // Companion charges are keyed by the synthetic id, the same key used for companion
                // position overrides.
                var sid = CompanionPartyManager.SyntheticId(savedComp.companionId);
                tracker.RestoreCharges(sid, savedComp.actionCharges);
            }
        }
    }

    private static Dictionary<string, (int x, int y, string facing)> BuildCompanionPositionOverrides(
        List<DlcSavedCompanion> savedCompanions)
    {
        if (savedCompanions == null || savedCompanions.Count == 0) return null;
        // Created lazily, so a save with no usable companion entries yields null, matching the
        // empty-list case.
        Dictionary<string, (int x, int y, string facing)> result = null;
        foreach (var savedComp in savedCompanions)
        {
            if (savedComp == null || string.IsNullOrEmpty(savedComp.companionId)) continue;
            if (!savedComp.HasSavedStats) continue; // pre-v5 save without persisted stats — keep roster defaults
            result ??= new Dictionary<string, (int, int, string)>();
            var sid = CompanionPartyManager.SyntheticId(savedComp.companionId);
            // A duplicate companionId overwrites the earlier entry; the last one in the list wins.
            result[sid] = (savedComp.gridX, savedComp.gridY, savedComp.facing);
        }
        return result;
    }
}
