using System;
using System.Collections;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// Polls the party for room exits and drives the transition when the party
/// reaches one: the 0.25 s check loop, the ExitResolver majority check, and the
/// hallway, room and enterable-door transition flavors.
/// </summary>
public class GridExitDetector
{
    private const float HiddenWallFadeDuration = 0.3f;

    private readonly IGridGameContext game;
    private readonly GridManager gridManager;
    private readonly GridSessionControllers sessionControllers;
    private readonly MovementTickLoop movementTickLoop;
    private readonly IGridRoomLoader loader;

    private Syretec.Dungeon.GridEnterableExitCoordinator enterableCoordinator;
    /// <summary>
    /// Owner-set. Notified of the pending arrival cell when a door crossing has a
    /// runtime arrival anchor. May remain null.
    /// </summary>
    private Syretec.Dungeon.GridPortalCoordinator portalCoordinator;
    /// <summary>True while a hallway, room or enterable-door transition is being handled.</summary>
    public bool IsTransitioning { get; private set; }
    private Coroutine exitDetectionCoroutine;

    private static readonly WaitForSeconds ExitCheckInterval = new WaitForSeconds(0.25f);

    public GridExitDetector(IGridGameContext game, GridManager gridManager,
        GridSessionControllers sessionControllers, MovementTickLoop movementTickLoop,
        IGridRoomLoader loader)
    {
        this.game = game;
        this.gridManager = gridManager;
        this.sessionControllers = sessionControllers;
        this.movementTickLoop = movementTickLoop;
        this.loader = loader;
    }

    public void SetEnterableExitCoordinator(Syretec.Dungeon.GridEnterableExitCoordinator coordinator)
    {
        enterableCoordinator = coordinator;
    }

    public void SetPortalCoordinator(Syretec.Dungeon.GridPortalCoordinator coordinator)
    {
        portalCoordinator = coordinator;
    }

    public void Start()
    {
        // Stop first, so calling Start twice never leaves two check loops polling side by side.
        Stop();
        exitDetectionCoroutine = game.StartCoroutine(ExitDetectionLoop());
    }

    public void Stop()
    {
        if (exitDetectionCoroutine != null)
        {
            game.StopCoroutine(exitDetectionCoroutine);
            exitDetectionCoroutine = null;
        }
    }

    /// <summary>
    /// Check for exits periodically while the grid room is active.
    /// </summary>
    private IEnumerator ExitDetectionLoop()
    {
        // The loop ends by itself once GridRoomActive goes false, and exitDetectionCoroutine then
        // still holds the finished coroutine until the next Start or Stop replaces it.
        while (game.GridRoomActive)
        {
            yield return ExitCheckInterval;

            if (IsTransitioning) continue;
            // Between rooms the grid logic or current room may be missing for a tick; that tick is
            // skipped and the check runs again on the next one.
            if (gridManager?.Logic == null || gridManager.CurrentRoom == null) continue;
            // A focused manual check keeps its target cell; exiting mid-check would
            // orphan its modal.
            if (sessionControllers.IsFocusedCheckInProgress) continue;

            Syretec.Dungeon.Direction exitDirection;
            bool isEnterableExit;
            var light = Syretec.Dungeon.GridExitResolver.TryResolveMajorityExit(
                gridManager.Logic.AllPlayerPositions,
                enterableCoordinator?.Occupancy.PlayersInsideByObject,
                gridManager.Logic.GetObjectsAt,
                id =>
                {
                    return gridManager.Logic.TryGetObject(id, out var roomObject) ? roomObject : null;
                },
                id => enterableCoordinator != null
                    ? enterableCoordinator.ResolveLeadsTo(id)
                    : gridManager.FindRoomObjectById(id)?.leadsTo,
                gridManager.Logic.Width,
                gridManager.Logic.Height,
                out var exitSectionId,
                out exitDirection,
                out isEnterableExit,
                // Players dead from injuries are excluded from the exit check.
                id => game.Stats != null && game.Stats.IsDeadFromInjuries(id));
            if (!light)
            {
                continue;
            }

            DlcGameManager dlc = game.DlcGameManager;
            // A majority exit whose target section can't be found is skipped quietly, so the party
            // stays put and the same exit is checked again on every tick.
            if (dlc == null) continue;
            var targetSection = dlc.DungeonLayout.GetSection(exitSectionId);
            if (targetSection == null) continue;

            // Raised before the coroutine starts, because the loop keeps running until the
            // transition calls Stop, and the next 0.25 s tick must skip instead of starting a
            // second transition.
            IsTransitioning = true;
            if (isEnterableExit)
            {
                // Continue rather than break: the transition stops this loop itself, and it
                // restarts detection through Start once the load succeeds.
                RunTransition(HandleEnterableFadeTransition(exitSectionId, targetSection));
                continue;
            }

            // Procedural targets take the adjacent-room path, which is given the exit direction;
            // authored rooms go through the fade room swap with their RoomDef.
            bool isProceduralRoom = targetSection.Type == Syretec.Dungeon.SectionType.Hallway ||
                                    targetSection.Type == Syretec.Dungeon.SectionType.FinalRoom ||
                                    targetSection.Type == Syretec.Dungeon.SectionType.HiddenPassage ||
                                    targetSection.IsHallwayBasedRoom;
            RunTransition(isProceduralRoom
                ? HandleHallwayTransition(exitSectionId, exitDirection)
                : HandleRoomTransition(exitSectionId, targetSection));
        }
    }

    /// <summary>
    /// Runs a transition coroutine inside a guard; a fault inside it is handed to
    /// RecoverFromFailedTransition.
    /// </summary>
    private void RunTransition(IEnumerator transition, bool isRecovery = false)
    {
        game.StartCoroutine(Syretec.VoteCombat.Host.VoteCombatRoutineGuard.Run(
            transition,
            fault => RecoverFromFailedTransition(fault, isRecovery)));
    }

    /// <summary>
    /// Last-resort recovery after a transition faults: clear the transition state,
    /// clear pending arrivals and resume movement, then reload the current section
    /// once. If the reload itself faults, the fader is lifted and exit detection
    /// stays off.
    /// </summary>
    private void RecoverFromFailedTransition(Exception fault, bool wasRecovery)
    {
        Debug.LogError("[GridExitDetector] Room transition failed" +
            (wasRecovery ? " (recovery reload)" : string.Empty) + ": " + fault);

        // The flag is cleared first so that a failed transition never leaves the detector refusing
        // every later exit or forced transition; it is raised again just below if a reload
        // follows.
        IsTransitioning = false;
        // A half-set pending arrival anchor must not affect a later load.
        loader.SetPendingArrivalAnchor(null);
        loader.SetPendingArrivalReciprocal(null);
        loader.ResumeMovement();

        DlcGameManager feGm = game.DlcGameManager;
        string sectionId = feGm?.CurrentSectionId;
        // Only the section the party is already in is reloaded; with no current section id, or a
        // layout that no longer knows it, recovery falls straight through to the abandon path
        // below.
        DungeonSection section = string.IsNullOrEmpty(sectionId)
            ? null
            : feGm.DungeonLayout?.GetSection(sectionId);

        // A fault during the recovery reload arrives here with wasRecovery true, so reloading is
        // tried at most once per failure and a failing reload cannot loop.
        if (!wasRecovery && section != null)
        {
            Debug.LogWarning("[GridExitDetector] Reloading section '" + sectionId + "' to recover from the failed transition");
            IsTransitioning = true;
            RunTransition(RecoveryReload(sectionId, section), isRecovery: true);
            return;
        }

        Debug.LogWarning("[GridExitDetector] Recovery abandoned: exit detection stays off until the next room load");
        game.StartCoroutine(LoadingIndicatorMenu.RunThenHide(
            TransitionManager.FadeFromBlack(HiddenWallFadeDuration)));
        // Gameplay is switched back on even though exit detection is not restarted, so players can
        // still move; only Start, run after a later successful load, brings the check loop back.
        game.GridRoomActive = true;
        movementTickLoop.Start();
    }

    /// <summary>
    /// Close the current room and go to <paramref name="targetSectionId"/>'s room
    /// through the enterable-door transition. The optional arrival cell is set as
    /// the pending arrival anchor.
    /// </summary>
    public bool ForcePartyTransition(string targetSectionId, (int col, int row)? arrivalCell = null)
    {
        // Refuses instead of queueing, so the caller must look at the returned false and retry
        // later if it needs to.
        if (IsTransitioning)
        {
            Debug.LogWarning("[GridExitDetector] ForcePartyTransition to '" + targetSectionId + "' refused: transition in flight");
            return false;
        }

        DungeonSection targetSection = game.DlcGameManager?.DungeonLayout?.GetSection(targetSectionId);
        if (targetSection == null)
        {
            Debug.LogWarning("[GridExitDetector] ForcePartyTransition: unknown section '" + targetSectionId + "'");
            return false;
        }

        IsTransitioning = true;
        // Only a given arrival cell is set here; without one, the door transition falls back to
        // the reciprocal of the section being left.
        if (arrivalCell.HasValue)
        {
            loader.SetPendingArrivalAnchor(arrivalCell);
        }

        // The door transition resolves both room kinds (authored or hallway-based).
        RunTransition(HandleEnterableFadeTransition(targetSectionId, targetSection));
        return true;
    }

    /// <summary>
    /// Recovery reload: the enterable-door transition for the failed room's own
    /// section, followed by gameplay activation.
    /// </summary>
    private IEnumerator RecoveryReload(string sectionId, DungeonSection section)
    {
        yield return HandleEnterableFadeTransition(sectionId, section);
        loader.ActivateGameplay();
    }

    /// <summary>
    /// The reload-wait predicates release on a faulted load as well as a
    /// successful one, so a faulted load is turned into an exception here.
    /// </summary>
    private void ThrowIfLoadFaulted()
    {
        if (loader.LoadFaulted)
        {
            throw new System.InvalidOperationException(
                "The destination room's load faulted; see the GridRoomLifecycle error above");
        }
    }

    private IEnumerator HandleHallwayTransition(string targetSectionId, Syretec.Dungeon.Direction exitDirection)
    {
        Stop();
        sessionControllers.CancelInFlightManualChecks();
        enterableCoordinator?.ClearForTransition();
        yield return loader.TransitionToAdjacentRoom(targetSectionId, exitDirection);

        // This path has no load-fault check and does not set GridRoomActive again; detection
        // simply resumes once the adjacent-room load yields back.
        IsTransitioning = false;
        Start();
    }

    private IEnumerator HandleRoomTransition(string targetSectionId, DungeonSection targetSection)
    {
        // A room section without a RoomDef ends the transition before Stop, so exit detection
        // keeps running in the room being left.
        if (targetSection.RoomDef == null)
        {
            Debug.LogWarning("[GridExitDetector] Room section '" + targetSectionId + "' has no RoomDef");
            IsTransitioning = false;
            yield break;
        }

        Stop();
        sessionControllers.CancelInFlightManualChecks();

        Debug.Log("[GridExitDetector] Entering room: " + targetSectionId +
                  " (" + targetSection.RoomDef.DisplayName + ")");

        GameObject hiddenWalls = null;

        // The swap runs behind the black screen: combat ends and the room is snapshotted under its
        // old id before CurrentSectionId moves to the target, so the snapshot is filed under the
        // room being left.
        yield return TransitionManager.RunRoomSwap(
            swapRoom: () =>
            {
                enterableCoordinator?.ClearForTransition();
                DlcGameManager feGm = game.DlcGameManager;
                if (feGm != null)
                {
                    loader.EndCombatForTransition();
                    feGm.SnapshotCurrentRoomFromGrid(gridManager?.Logic, gridManager?.CurrentRoom?.roomId);
                    feGm.CurrentSectionId = targetSectionId;
                }
                loader.UnloadRoomForTransition();
                loader.LoadRoom(targetSection.RoomDef.RoomId);
                return true;
            },
            // A faulted load releases too, so the fader lifts: the throw below
            // reports the failure.
            destinationReady: () => loader.GridInitialized || loader.LoadFaulted,
            beforeReveal: () =>
            {
                // Hidden walls are shown just before the fade lifts, then faded out over
                // HiddenWallFadeDuration after gameplay resumes.
                hiddenWalls = gridManager != null ? gridManager.HiddenWallsRoot : null;
                if (hiddenWalls != null) hiddenWalls.SetActive(true);
            });

        // Throwing here hands the fault to RunTransition's guard, which then runs
        // RecoverFromFailedTransition.
        ThrowIfLoadFaulted();

        game.GridRoomActive = true;
        IsTransitioning = false;

        movementTickLoop.Start();
        Start();

        if (hiddenWalls != null)
        {
            RoomFadeUtility.FadeOut(hiddenWalls, HiddenWallFadeDuration, () =>
            {
                if (hiddenWalls != null) hiddenWalls.SetActive(false);
            });
        }
    }

    private IEnumerator HandleEnterableFadeTransition(string targetSectionId, DungeonSection targetSection)
    {
        DlcGameManager dlcGM = game.DlcGameManager;

        // A procedural or hallway-based target gets its room generated (or fetched)
        // here, so the door can load whatever the section resolves to.
        bool isProcedural = targetSection.Type == Syretec.Dungeon.SectionType.Hallway ||
                            targetSection.Type == Syretec.Dungeon.SectionType.FinalRoom ||
                            targetSection.Type == Syretec.Dungeon.SectionType.HiddenPassage ||
                            targetSection.IsHallwayBasedRoom;
        // The room is generated, or fetched if already made, before the fade starts, so a target
        // with nothing to load is refused while the party is still in the current room.
        Syretec.Labyrinth.HallwayRoomResult proceduralResult =
            isProcedural && dlcGM != null ? dlcGM.GetOrGenerateRoom(targetSectionId) : null;

        // This bail-out also runs before Stop, so the loop that started this transition keeps
        // running; ForcePartyTransition has already returned true by then.
        if (dlcGM == null || (isProcedural ? proceduralResult == null : targetSection.RoomDef == null))
        {
            Debug.LogWarning("[GridExitDetector] Enterable target section '" + targetSectionId + "' has nothing to load");
            IsTransitioning = false;
            yield break;
        }

        Stop();
        sessionControllers.CancelInFlightManualChecks();

        Debug.Log("[GridExitDetector] Entering section via enterable exit: " + targetSectionId);

        // Read before the swap changes CurrentSectionId; it is the origin used for the reciprocal
        // arrival.
        string fromSectionId = dlcGM.CurrentSectionId;
        GameObject hiddenWalls = null;

        yield return TransitionManager.RunRoomSwap(
            swapRoom: () =>
            {
                // Use the runtime arrival anchor of the door crossing if there is
                // one; otherwise arrive at the reciprocal of the origin section.
                (int col, int row)? pendingArrivalAnchor =
                    FindRuntimeArrivalCell(targetSectionId);
                if (pendingArrivalAnchor.HasValue)
                {
                    loader.SetPendingArrivalAnchor(pendingArrivalAnchor);
                    portalCoordinator?.NotifyPendingArrival(pendingArrivalAnchor.Value);
                }
                else
                {
                    loader.SetPendingArrivalReciprocal(fromSectionId);
                }

                enterableCoordinator?.ClearForTransition();
                loader.EndCombatForTransition();
                dlcGM.SnapshotCurrentRoomFromGrid(gridManager?.Logic, gridManager?.CurrentRoom?.roomId);
                dlcGM.CurrentSectionId = targetSectionId;
                loader.UnloadRoomForTransition();
                if (isProcedural)
                {
                    loader.LoadRoomFromData(proceduralResult.RoomData);
                }
                else
                {
                    loader.LoadRoom(targetSection.RoomDef.RoomId);
                }
                return true;
            },
            // Faulted counts as settled — see the room branch above.
            destinationReady: () => loader.GridInitialized || loader.LoadFaulted,
            beforeReveal: () =>
            {
                hiddenWalls = gridManager != null ? gridManager.HiddenWallsRoot : null;
                if (hiddenWalls != null) hiddenWalls.SetActive(true);
            });

        ThrowIfLoadFaulted();

        game.GridRoomActive = true;
        IsTransitioning = false;

        movementTickLoop.Start();
        Start();

        if (hiddenWalls != null)
        {
            RoomFadeUtility.FadeOut(hiddenWalls, HiddenWallFadeDuration, () =>
            {
                if (hiddenWalls != null) hiddenWalls.SetActive(false);
            });
        }
    }

    private (int col, int row)? FindRuntimeArrivalCell(string targetSectionId)
    {
        if (enterableCoordinator == null)
        {
            return null;
        }

        // The first door whose runtime target matches and that has an arrival cell wins; a door
        // with a matching target but no cell is passed over, not treated as a failure.
        foreach (string objectId in enterableCoordinator.Occupancy.PlayersInsideByObject.Values)
        {
            // Several players inside the same door give repeated object ids; repeats only recheck
            // that door and do not change the result.
            if (enterableCoordinator.RuntimeLeadsTo(objectId) != targetSectionId)
            {
                continue;
            }

            (int col, int row)? runtimeArrivalCell =
                enterableCoordinator.RuntimeArrivalCell(objectId);
            if (runtimeArrivalCell.HasValue)
            {
                return runtimeArrivalCell;
            }
        }

        return null;
    }
}
