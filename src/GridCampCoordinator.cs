using System;
using System.Collections;
using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;
using Syretec.VoteCombat.Host;
using UnityEngine;

/// <summary>
/// Moves the party to the camp room and back on camp votes and party wipes, and owns the rest
/// session that tracks downed and dead characters.
/// </summary>
public class GridCampCoordinator
{
    public const string CampRoomId = "camp_room";

    /// <summary>
    /// Wait after a wipe before forcing a camp, so a revive during this window cancels it.
    /// </summary>
    private const float PartyWipeCampDelaySeconds = 2f;

    private readonly GameManager gameManager;
    private readonly GridManager gridManager;
    private readonly GridPlayerController playerController;
    private readonly IGridCommunicator gridCommunicator;
    private readonly IGridRoomLoader loader;
    private readonly Action writeDlcSave;
    private readonly Func<GridActionChargeTracker> chargeTracker;
    private readonly Func<bool> isRestVotingSuspended;
    private readonly GridDeadMarkerService deadMarkers;

    // Created with the grid and torn down with it.
    private GridRestSession restSession;

    // The room and section the party returns to after a camp.
    private string roomBeforeCamp;
    private string sectionBeforeCamp;

    // True from the end of a camp until the exit swap: NPC stock is regenerated once,
    // while the screen is black.
    private bool restockPending;

    // Set on camp entry: the first swap attempt ends combat, snapshots the room and writes
    // the save; a retried swap skips that step.
    private bool roomRecordPending;

    // Rest counters handed over by a resume, applied on the next session build.
    private int pendingResumeCampsRemaining;
    private int pendingResumeNapsRemaining;
    private int pendingResumeCampsConsumed;
    private bool hasPendingResumeRestCounters;

    private bool subscribedToPlayerLeave;

    // A camp triggered by a party wipe: the exit sends the party back to the starting room.
    private bool deathCamp;

    // True while a camp swap is running: rest votes are suspended until gameplay is back.
    private bool campTransitionActive;

    // Test hook, invoked right after a camp swap unloads the room.
    internal Action AfterSwapUnloadForTest;

    public bool IsCampActive { get; private set; }

    public GridCampCoordinator(GameManager gameManager, GridManager gridManager, GridPlayerController playerController,
        IGridCommunicator gridCommunicator, IGridRoomLoader loader, Action writeDlcSave,
        Func<GridActionChargeTracker> chargeTracker = null, Func<bool> isRestVotingSuspended = null)
    {
        this.gameManager = gameManager;
        this.gridManager = gridManager;
        this.playerController = playerController;
        this.gridCommunicator = gridCommunicator;
        this.loader = loader;
        this.writeDlcSave = writeDlcSave;
        this.chargeTracker = chargeTracker;
        this.isRestVotingSuspended = isRestVotingSuspended;
        // The marker service asks IsKnownDead, which reads the live session, so it follows the
        // session being torn down and rebuilt.
        deadMarkers = new GridDeadMarkerService(gridManager, IsKnownDead);
    }

    // The rest counters to persist; null when no rest session exists yet.
    public (int CampsRemaining, int NapsRemaining, int CampsConsumed)? RestCountersForSave
    {
        get
        {
            if (restSession?.Rest == null)
            {
                return null;
            }

            return (restSession.Rest.CampsRemaining, restSession.Rest.NapsRemaining, restSession.Rest.CampsConsumed);
        }
    }

    public int CampsConsumed => restSession?.Rest?.CampsConsumed ?? 0;

    // Stores resumed counters; EnsureRestSession applies them once when it builds the session.
    public void ApplyPendingResumeRestCounters(int campsRemaining, int napsRemaining, int campsConsumed)
    {
        pendingResumeCampsRemaining = campsRemaining;
        pendingResumeNapsRemaining = napsRemaining;
        pendingResumeCampsConsumed = campsConsumed;
        hasPendingResumeRestCounters = true;
    }

    // Creates the shared grid rest/downed session if needed and hands it the camp callbacks.
    public void EnsureRestSession()
    {
        if (restSession == null)
        {
            restSession = new GridRestSession();
        }

        // Defaults for a fresh run: 3 camps, 2 naps, none consumed. Resumed counters replace all
        // three, and only once.
        var initialCampsRemaining = 3;
        var initialNapsRemaining = 2;
        var initialCampsConsumed = 0;
        if (hasPendingResumeRestCounters)
        {
            initialCampsRemaining = pendingResumeCampsRemaining;
            initialNapsRemaining = pendingResumeNapsRemaining;
            initialCampsConsumed = pendingResumeCampsConsumed;
            // Cleared so a later rebuild after teardown starts from the defaults rather than
            // reapplying stale resume values.
            hasPendingResumeRestCounters = false;
        }

        // Unlimited camps: raise the pool to at least the regular count. Never lowers a
        // higher count.
        if (GameSettings.AllowUnlimitedCamps)
        {
            initialCampsRemaining = Math.Max(initialCampsRemaining, 3);
        }

        // Voting is reported suspended during any camp swap or when the outside hook says so. A
        // null hook counts as not suspended.
        restSession.Ensure(gameManager, gridCommunicator,
            BeginCamp, EndCamp, HandlePartyWipe, initialCampsRemaining, initialNapsRemaining,
            chargeTracker, () => GameSettings.AllowUnlimitedCamps, () => IsCampActive,
            initialCampsConsumed, () => campTransitionActive || (isRestVotingSuspended?.Invoke() ?? false));
        // The subscription is guarded by a flag, so repeated calls attach the handler only once.
        SubscribeToPlayerLeave();
    }

    public void NotifyRestVotingResumed()
    {
        restSession?.Rest?.ReevaluateTallies();
    }

    public void TrackPlayer(string playerId)
    {
        restSession?.TrackPlayer(playerId);
        RestoreDeadMarkerIfDead(playerId);
    }

    // Registers a character for downed/death tracking without enrolling it in the rest vote.
    public void TrackDownedOnly(string entityId)
    {
        restSession?.TrackDownedOnly(entityId);
        RestoreDeadMarkerIfDead(entityId);
    }

    // A despawned combatant leaves the session tracking and loses its dead marker.
    public void UntrackEntity(string entityId)
    {
        restSession?.UntrackPlayer(entityId);
        deadMarkers.Remove(entityId);
    }

    public void ClearDeadMarkers()
    {
        deadMarkers.ClearAll();
    }

    // Dead is terminal and the controller's death record is the authority, so the marker is
    // reattached for dead entities at the moment they re-enter the tracker.
    private void RestoreDeadMarkerIfDead(string entityId)
    {
        if (restSession?.Downed?.IsDead(entityId) == true)
        {
            deadMarkers.Attach(entityId);
        }
    }

    // Routes the session's downed, revived and died notifications to the grid presentation.
    public void BindPresentation()
    {
        restSession?.SetPresentationHandlers(
            HandlePlayerDowned,
            HandlePlayerRevived,
            HandlePlayerDied);
    }

    public bool IsDowned(string playerId)
    {
        // Throws if no rest session exists, unlike the null-tolerant tracking methods.
        return restSession.Downed.IsDowned(playerId);
    }

    public bool IsDead(string playerId)
    {
        return restSession.Downed.IsDead(playerId);
    }

    public void TeardownRestSession()
    {
        if (restSession != null)
        {
            restSession.Dispose();
            restSession = null;
        }

        // Cleared so a swap cut short by teardown cannot leave rest votes suspended on the next
        // session.
        campTransitionActive = false;
        UnsubscribeFromPlayerLeave();
    }

    private void SubscribeToPlayerLeave()
    {
        // Without a roster manager nothing is subscribed, and the flag stays false so a later call
        // can retry.
        if (subscribedToPlayerLeave || gameManager?.PlayerRosterManager == null)
        {
            return;
        }

        gameManager.PlayerRosterManager.OnPlayerLeft += OnPlayerLeftDuringGrid;
        subscribedToPlayerLeave = true;
    }

    private void UnsubscribeFromPlayerLeave()
    {
        if (!subscribedToPlayerLeave || gameManager?.PlayerRosterManager == null)
        {
            return;
        }

        gameManager.PlayerRosterManager.OnPlayerLeft -= OnPlayerLeftDuringGrid;
        subscribedToPlayerLeave = false;
    }

    private void OnPlayerLeftDuringGrid(Player player)
    {
        // Ignores null players and empty ids, since those cannot match a tracked entry.
        if (player == null || string.IsNullOrEmpty(player.Id))
        {
            return;
        }

        restSession?.UntrackPlayer(player.Id);
    }

    private void HandlePlayerDowned(string playerId)
    {
        // Pending movement is cancelled and the visual is stopped, then snapped to the logical
        // cell, so a downed character does not stand between cells.
        playerController?.CancelPendingMovement(playerId);
        if (gridManager != null && gridManager.CharacterVisuals.TryGetPlayerVisual(playerId, out var visual))
        {
            visual.StopMove();
        }

        var position = gridManager?.Logic?.GetPlayerPosition(playerId);
        if (position.HasValue && gridManager != null)
        {
            gridManager.CharacterVisuals.UpdatePlayerVisualPosition(playerId, position.Value.Item1, position.Value.Item2);
        }
    }

    private void HandlePlayerRevived(string playerId)
    {
        if (gridManager != null && gridManager.CharacterVisuals.TryGetPlayerVisual(playerId, out var visual))
        {
            visual.PlayRevive();
        }

        // A revive removes any dead marker, so markers follow the current state.
        deadMarkers.Remove(playerId);
    }

    // Death is terminal: the fallen entity gets a dead marker.
    private void HandlePlayerDied(string entityId)
    {
        deadMarkers.Attach(entityId);
    }

    private void BeginCamp()
    {
        // A camp triggered while already camping is ignored, so the return target is never
        // overwritten with the camp room.
        if (IsCampActive)
        {
            Debug.LogWarning("[GridCampCoordinator] BeginCamp ignored — already camping");
            return;
        }

        var dlcManager = gameManager.DlcGameManager;
        var currentRoomId = gridManager?.CurrentRoom?.roomId;
        // Any room other than the camp room counts as leaving, including a null room id.
        var leavingRoom = currentRoomId != CampRoomId;

        if (!leavingRoom)
        {
            // The grid still reports the camp room: keep the original return target rather
            // than overwriting it with the camp room.
            Debug.LogWarning($"[GridCampCoordinator] BeginCamp with the campfire still bound; keeping room '{roomBeforeCamp}' (section '{sectionBeforeCamp}') as the return target");
        }
        else
        {
            roomBeforeCamp = currentRoomId;
            // Without a DLC manager or current section, the section falls back to the room id.
            sectionBeforeCamp = dlcManager?.CurrentSectionId ?? roomBeforeCamp;
            Debug.Log($"[GridCampCoordinator] BeginCamp from room '{roomBeforeCamp}' (section '{sectionBeforeCamp}')");
        }

        // The camp flag and the communicator are set before the swap, so a failed swap can still
        // tell whether the camp was entered.
        IsCampActive = true;
        gridCommunicator.SetCampActive(true);
        campTransitionActive = true;
        roomRecordPending = true;
        // The routine is passed as a factory so a retry builds a fresh enumerator instead of
        // resuming a spent one.
        RunCampSwap("entry", () => EnterCampRoomRoutine(leavingRoom));
    }

    // Swap retries rebuild the routine so every step re-runs; the record flag makes sure the
    // room is recorded only once.
    private IEnumerator EnterCampRoomRoutine(bool snapshotRoom)
    {
        yield return TransitionManager.RunRoomSwap(
            () =>
            {
                if (roomRecordPending)
                {
                    roomRecordPending = false;

                    // Ends combat and snapshots the dungeon room being left, then saves.
                    loader.EndCombatForTransition();
                    // Snapshots only when a real dungeon room is being left; re-entering from the
                    // camp room would record the camp room.
                    if (snapshotRoom)
                    {
                        gameManager.DlcGameManager?.SnapshotCurrentRoomFromGrid(
                            gridManager?.Logic,
                            gridManager?.CurrentRoom?.roomId);
                    }

                    writeDlcSave();
                }

                // Unload and load run on every attempt, retries included; only the record step
                // above is guarded.
                loader.UnloadRoom(false, true);
                AfterSwapUnloadForTest?.Invoke();
                loader.LoadRoom(CampRoomId);
                return true;
            },
            () => loader.GridInitialized);

        // Rest commands stay suspended until gameplay is active again.
        loader.ActivateGameplay();
        // Cleared only after gameplay is active, so no rest vote resolves against a half-loaded
        // room.
        campTransitionActive = false;
        restSession?.Rest?.ReevaluateTallies();
    }

    private void EndCamp()
    {
        // Capture the flag before the swap resets it.
        var wasDeathCamp = deathCamp;

        Debug.Log(wasDeathCamp
            ? "[GridCampCoordinator] EndCamp (death camp): reviving party at labyrinth start"
            : $"[GridCampCoordinator] EndCamp returning to section '{sectionBeforeCamp}' (room '{roomBeforeCamp}')");

        // Sleeping restores the whole party.
        restSession?.Rest.FullRestoreAllPlayers();

        campTransitionActive = true;
        // Set before the swap so that, across a retry, the restock and its save happen once at
        // most.
        restockPending = true;
        RunCampSwap("return", () => LeaveCampRoomRoutine(wasDeathCamp));
    }

    private IEnumerator LeaveCampRoomRoutine(bool wasDeathCamp)
    {
        var abandoned = false;
        yield return TransitionManager.RunRoomSwap(
            () =>
            {
                loader.UnloadRoom(false, true);
                AfterSwapUnloadForTest?.Invoke();
                // The camp flag is cleared inside the swap; if the swap then fails, recovery sees
                // the camp as inactive and reopens it.
                IsCampActive = false;
                gridCommunicator.SetCampActive(false);

                // Stock is regenerated once, while the screen is black, then saved.
                if (restockPending)
                {
                    restockPending = false;
                    RestockNpcInventories();

                    writeDlcSave();
                }

                // Resume where the camp was entered; a death camp resumes at the start instead.
                var sectionId = sectionBeforeCamp;
                var roomId = roomBeforeCamp;
                var dlcManager = gameManager.DlcGameManager;
                if (wasDeathCamp && dlcManager != null)
                {
                    // A death camp ignores the recorded section and room and restarts at the
                    // starting room.
                    dlcManager.PrepareStartingRoom(gameManager);
                }
                else if (dlcManager != null)
                {
                    // Fall back to the start section when no section was recorded on camp entry.
                    if (string.IsNullOrEmpty(sectionId))
                    {
                        Debug.LogWarning("[GridCampCoordinator] EndCamp: no section snapshot, falling back to starting room");
                        sectionId = dlcManager.DungeonLayout?.StartSectionId;
                    }

                    if (string.IsNullOrEmpty(sectionId))
                    {
                        Debug.LogWarning("[GridCampCoordinator] EndCamp: no start section either — nothing to load");
                        abandoned = true;
                        // Returning false leaves the swap without a loaded room; the abandoned
                        // flag lets the code after the swap skip activation.
                        return false;
                    }

                    // The section is written back so PrepareResumeRoom loads the recorded section,
                    // or the start section when none was recorded.
                    dlcManager.CurrentSectionId = sectionId;
                    dlcManager.PrepareResumeRoom(gameManager);
                }
                else if (!string.IsNullOrEmpty(roomId))
                {
                    // Without a DLC manager, return to the recorded room directly.
                    loader.LoadRoom(roomId);
                }
                else
                {
                    Debug.LogWarning("[GridCampCoordinator] EndCamp: no room snapshot and no DLC manager");
                    abandoned = true;
                    return false;
                }

                return true;
            },
            () => loader.GridInitialized);

        // Death camp is one-shot: clear it before the early return.
        deathCamp = false;
        if (abandoned)
        {
            // No usable room loaded, so gameplay is not activated.
            campTransitionActive = false;
            yield break;
        }

        loader.ActivateGameplay();
        // Votes cast during the camp are cleared before voting resumes, so they do not carry over
        // to the dungeon.
        restSession?.Rest?.ClearAllRestVotes();
        campTransitionActive = false;
        restSession?.Rest?.ReevaluateTallies();
    }

    // Runs a camp swap under the routine guard; a failure is retried once, then the camp is
    // reopened.
    private void RunCampSwap(string swap, Func<IEnumerator> routine, bool isRecovery = false)
    {
        // The guard reports a fault instead of letting the coroutine die silently, and that fault
        // drives the single retry.
        gameManager.StartCoroutine(VoteCombatRoutineGuard.Run(
            routine(),
            fault => RecoverFromFailedCampSwap(swap, routine, fault, isRecovery)));
    }

    private void RecoverFromFailedCampSwap(
        string swap,
        Func<IEnumerator> routine,
        Exception fault,
        bool wasRecovery)
    {
        Debug.LogError(
            $"[GridCampCoordinator] Camp {swap} failed" +
            $"{(wasRecovery ? " (recovery reload)" : string.Empty)}: {fault}");

        // The first failure runs the same swap once more. A failure during that retry falls
        // through to reopening.
        if (!wasRecovery)
        {
            Debug.LogWarning($"[GridCampCoordinator] Running the camp {swap} again to recover from the failed swap");
            campTransitionActive = true;
            RunCampSwap(swap, routine, isRecovery: true);
            return;
        }

        // If the return never loaded its room, the camp stays open so Sleep is still the way out.
        if (!IsCampActive)
        {
            Debug.LogWarning("[GridCampCoordinator] The camp return never loaded its room; keeping the camp open so Sleep is still the way out");
            IsCampActive = true;
            gridCommunicator.SetCampActive(true);
        }

        gameManager.StartCoroutine(VoteCombatRoutineGuard.Run(
            ReopenAfterFailedSwap(),
            reopenFault =>
            {
                Debug.LogError(
                    $"[GridCampCoordinator] Reopening after the failed camp {swap} threw: {reopenFault}");
                // Even if the reopen throws, voting is resumed so the session does not stay
                // suspended for good.
                campTransitionActive = false;
                restSession?.Rest?.ReevaluateTallies();
            }));
    }

    private IEnumerator ReopenAfterFailedSwap()
    {
        // Fades in on whatever is loaded, so the player is not left on a black screen after two
        // failed swaps.
        yield return LoadingIndicatorMenu.RunThenHide(TransitionManager.FadeFromBlack(0.3f));
        loader.ActivateGameplay();
        campTransitionActive = false;
        restSession?.Rest?.ReevaluateTallies();
    }

    private void HandlePartyWipe()
    {
        Debug.LogWarning("[GridCampCoordinator] Party wipe — forcing camp after delay");
        gameManager.StartCoroutine(DeathCampAfterWipeDelay());
    }

    private void RestockNpcInventories()
    {
        gameManager.DlcGameManager?.RestockNpcInventories(
            gameManager.SkillCheckMemory,
            (playerId, roomId, objectId, actionId) =>
            {
                // A restocked action is no longer exhausted for that player.
                if (gridCommunicator != null && gridCommunicator.IsConnected)
                {
                    gridCommunicator.ClearPlayerExhaustedGridAction(
                        playerId,
                        roomId,
                        objectId,
                        actionId);
                }
            });
    }

    private IEnumerator DeathCampAfterWipeDelay()
    {
        yield return new WaitForSeconds(PartyWipeCampDelaySeconds);

        var restController = restSession?.Rest;
        // The session may have been torn down during the delay; then there is nothing to act on.
        if (restController == null || restSession.Downed == null)
        {
            yield break;
        }

        if (IsCampActive)
        {
            // Already camping: the Sleep vote resolves the wipe.
            Debug.Log("[GridCampCoordinator] Party wipe while camping — waiting on the Sleep vote");
            yield break;
        }

        // Checked again after the delay; a revive in that window cancels the forced camp.
        if (!restSession.Downed.AreAllDownedOrDead())
        {
            Debug.Log("[GridCampCoordinator] Party wipe cancelled — a player recovered during the delay");
            yield break;
        }

        if (!restController.HasCampAvailable)
        {
            TriggerGameOver();
            yield break;
        }

        // The camp is consumed here, before BeginCamp, so a death camp uses up a camp from the
        // pool.
        restController.ConsumeCamp();
        deathCamp = true;
        BeginCamp();
    }

    private void TriggerGameOver()
    {
        Debug.LogWarning("[GridCampCoordinator] Party wipe with no camps remaining — game over");
        gameManager.questState = QuestState.Failed;
        // The room is unloaded through the exploration phase manager, not the camp loader.
        gameManager.gridExplorationPhaseManager.UnloadRoom(true, false);
        gameManager.SetGameState(GameState.GameOver);
    }

    private bool IsKnownDead(string entityId)
    {
        return restSession?.Downed?.IsDead(entityId) == true;
    }
}
