using System;
using UnityEngine;
using Syretec;
using Syretec.Dungeon;

/// <summary>
/// Owns the grid session's "controller lifecycle" — construction,
/// initialization, disposal, and cross-collaborator wiring of the
/// Syretec.Dungeon controllers (perception, stealth, stealth turn director,
/// vision presentation, manual skill check, event effects, world effects),
/// plus resolver guard wiring.
/// </summary>
public class GridSessionControllers
{
    private readonly IGridGameContext game;
    private readonly GridManager gridManager;
    private readonly GridPlayerController playerController;
    private readonly GridCameraController cameraController;
    private readonly SkillCheckPhaseUIManager skillCheckUIManager;
    private readonly RoomService roomService;
    private readonly IGridCommunicator gridCommunicator;
    private readonly Func<bool> isTransitioning;

    private GridPerceptionController perceptionController;
    private GridStealthController stealthController;
    private GridStealthTurnDirector stealthTurnDirector;
    private GridTurnBasedCoordinator turnCoordinator;
    private GridVisionPresenter visionPresenter;
    private GridManualSkillCheckController manualSkillCheckController;
    private GridDiceLauncher gridDiceLauncher;
    private EventEffectResolver eventEffectResolver;
    private Func<string, string, bool> stealGrantLookup;
    private IGridWorldEffectHandler worldEffectHandler;

    public GridSessionControllers(
        IGridGameContext game,
        GridManager gridManager,
        GridPlayerController playerController,
        GridCameraController cameraController,
        SkillCheckPhaseUIManager skillCheckUIManager,
        RoomService roomService,
        IGridCommunicator gridCommunicator,
        Func<bool> isTransitioning)
    {
        this.game = game;
        this.gridManager = gridManager;
        this.playerController = playerController;
        this.cameraController = cameraController;
        this.skillCheckUIManager = skillCheckUIManager;
        this.roomService = roomService;
        this.gridCommunicator = gridCommunicator;
        this.isTransitioning = isTransitioning;
    }

    public GridManualSkillCheckController ManualSkillCheck => manualSkillCheckController;
    public EventEffectResolver EventEffectResolver => eventEffectResolver;
    public IGridWorldEffectHandler WorldEffects => worldEffectHandler;

    /// <summary>
    /// True while a focused manual skill check is running.
    /// </summary>
    public bool IsFocusedCheckInProgress =>
        manualSkillCheckController != null && manualSkillCheckController.IsFocusedCheckInProgress;

    /// <summary>
    /// Cancels every in-flight manual UI check. Must run on room/scene/combat
    /// handoff teardown and hard reset.
    /// </summary>
    public void CancelInFlightManualChecks()
    {
        manualSkillCheckController?.CancelAll();
    }

    /// <summary>
    /// Main-scene launcher wiring. GridManager hands the launcher over here
    /// before InitializeManualSkillCheck runs.
    /// </summary>
    public void SetDiceLauncher(GridDiceLauncher launcher)
    {
        gridDiceLauncher = launcher;
    }

    public void SetStealGrantLookup(Func<string, string, bool> lookup)
    {
        stealGrantLookup = lookup;
    }

    public void SetWorldEffectHandler(IGridWorldEffectHandler handler)
    {
        worldEffectHandler = handler;
    }

    /// <summary>
    /// Stores the turn coordinator. Safe before the stealth controller is
    /// initialized; the next InitializeStealth picks it up.
    /// </summary>
    public void SetTurnCoordinator(GridTurnBasedCoordinator coordinator)
    {
        turnCoordinator = coordinator;
    }

    #region Perception (threat circle + proximity passive notifications)

    /// <summary>
    /// Constructs and initializes GridPerceptionController for a freshly loaded
    /// DLC room. Any previous controller is disposed first.
    /// </summary>
    public void InitializePerception(RoomData roomData)
    {
        // Disposing first makes re-entry on every room load replace the old controller instead of
        // leaking it; on a null room the controller stays null.
        DisposePerception();
        if (roomData == null || gridManager == null || playerController == null) return;
        perceptionController = new GridPerceptionController();
        perceptionController.Initialize(roomData, gridManager, playerController, game);
    }

    /// <summary>
    /// Tears down the perception controller. Idempotent; safe to call even
    /// when nothing was initialized.
    /// </summary>
    public void DisposePerception()
    {
        if (perceptionController != null)
        {
            perceptionController.Dispose();
            perceptionController = null;
        }
    }

    #endregion

    #region Stealth (enemy awareness / A stars) on host-rooted combat wiring

    /// <summary>Host-owned A-star runtime state; null when no DLC room loaded.</summary>
    public GridStealthController Stealth => stealthController;

    /// <summary>
    /// Constructs and initializes GridStealthController for a freshly loaded
    /// DLC room, plus the stealth turn director when a turn coordinator is
    /// wired. Idempotent across room transitions.
    /// </summary>
    public void InitializeStealth(RoomData roomData, GridCombatCoordinator combatCoordinator = null)
    {
        DisposeStealth();
        // On an early return both the controller and the turn director stay null after the dispose
        // above, so Stealth reads null.
        if (roomData == null || gridManager == null || playerController == null) return;
        stealthController = new GridStealthController();
        stealthController.Initialize(roomData, gridManager, playerController, game,
            combatCoordinator, turnCoordinator);

        // The stealth turn director is only built once a turn coordinator is wired.
        if (turnCoordinator != null)
        {
            stealthTurnDirector = new GridStealthTurnDirector(stealthController, turnCoordinator, combatCoordinator);
        }
    }

    /// <summary>
    /// Tears down the stealth controller. Idempotent; safe to call when nothing
    /// was initialized.
    /// </summary>
    public void DisposeStealth()
    {
        // Dispose the turn director before the stealth controller goes away.
        if (stealthTurnDirector != null)
        {
            // The director is built on top of the stealth controller and coordinator, so it is
            // released before the controller it wraps.
            stealthTurnDirector.Dispose();
            stealthTurnDirector = null;
        }
        if (stealthController != null)
        {
            stealthController.Dispose();
            stealthController = null;
        }
    }

    #endregion

    #region Vision visualizer

    /// <summary>
    /// Constructs GridVisionPresenter for a freshly loaded DLC room. Call
    /// AFTER InitializeStealth — the visualizer requires a live
    /// stealthController. Idempotent; does nothing when stealth didn't
    /// initialize.
    /// </summary>
    public void InitializeVisionPresentation()
    {
        DisposeVisionPresentation();
        // Depends on the controller built by InitializeStealth; calling this first, or after a
        // failed stealth init, leaves vision presentation off.
        if (stealthController == null) return;
        visionPresenter = new GridVisionPresenter(stealthController, gridManager, gridCommunicator);
    }

    /// <summary>
    /// Tears down the vision visualizer. Idempotent; safe to call when nothing
    /// was initialized.
    /// </summary>
    public void DisposeVisionPresentation()
    {
        if (visionPresenter != null)
        {
            visionPresenter.Dispose();
            visionPresenter = null;
        }
    }

    #endregion

    #region Manual skill check controller

    /// <summary>
    /// Builds + initializes GridManualSkillCheckController. Reuses / creates
    /// the GridDiceLauncher and the controller components on
    /// gridManager.gameObject.
    /// </summary>
    public void InitializeManualSkillCheck()
    {
        if (gridManager == null) return;
        var host = gridManager.gameObject;
        // A launcher handed over via SetDiceLauncher is kept; otherwise an existing component on
        // the host is reused before one is added, so repeated calls never stack duplicates.
        if (gridDiceLauncher == null)
        {
            gridDiceLauncher = host.GetComponent<GridDiceLauncher>();
            if (gridDiceLauncher == null) gridDiceLauncher = host.AddComponent<GridDiceLauncher>();
        }
        // The controller is created once and re-initialized on every call, so later calls refresh
        // its dependencies without rebuilding the component.
        if (manualSkillCheckController == null)
        {
            manualSkillCheckController = host.GetComponent<GridManualSkillCheckController>();
            if (manualSkillCheckController == null)
                manualSkillCheckController = host.AddComponent<GridManualSkillCheckController>();
        }
        manualSkillCheckController.Initialize(
            game: game,
            gridManager: gridManager,
            playerController: playerController,
            cameraController: cameraController,
            diceLauncher: gridDiceLauncher,
            skillCheckUIManager: skillCheckUIManager,
            roomService: roomService,
            inFlightTracker: game.SkillCheckInFlightTracker,
            gridCommunicator: gridCommunicator,
            resolverProvider: () => playerController != null ? playerController.InteractionResolver : null,
            isTransitioningProvider: () => isTransitioning?.Invoke() ?? false);
    }

    #endregion

    #region Event effect resolver

    /// <summary>
    /// Builds EventEffectResolver with spawn lookup and DestroySpawnedObject
    /// delegation back to GridManager.RoomObjects.
    /// </summary>
    public void InitializeEventEffectResolver()
    {
        // The resolver captures worldEffectHandler at construction; a handler set afterwards is
        // not seen until this runs again.
        if (gridManager == null) return;

        // The previous resolver is replaced without disposal; the hazard predicate picks up the
        // new one on its next call.
        eventEffectResolver = new EventEffectResolver(
            stats: game.Stats,
            findRoomObject: (id) => gridManager.FindRoomObjectById(id),
            despawnObject: gridManager.RoomObjects.DestroySpawnedObject,
            allPlayerIds: () => game.Players.Keys,
            worldEffects: worldEffectHandler
        );
    }

    #endregion

    #region Hazard avoidance

    /// <summary>
    /// Wires the hazard predicate so the player controller can avoid cells
    /// whose room object has an armed damage effect. The lambda reads
    /// eventEffectResolver at call time.
    /// </summary>
    public void WireHazardAvoidance()
    {
        if (playerController == null) return;
        // When no resolver exists yet the predicate reports every cell as non-hazardous.
        playerController.SetHazardousObjectPredicate((id) =>
            eventEffectResolver != null && eventEffectResolver.HasArmedDamageEffect(id));
    }

    #endregion

    #region Resolver guard wiring

    /// <summary>
    /// Pushes the grid manager, skill-check guards, party gate and steal-grant
    /// lookup into the player controller's GridInteractionResolver.
    /// Idempotent — re-wiring just re-publishes the same closures.
    /// </summary>
    public void WireResolverGuards()
    {
        var resolver = playerController?.InteractionResolver;
        if (resolver == null || game == null) return;

        // Grid-side setters are idempotent, so re-wire after every
        // resolver rebuild.
        resolver.SetGridManager(gridManager);
        resolver.SetSkillCheckGuards(
            game.SkillCheckMemory,
            game.SkillCheckInFlightTracker,
            () => manualSkillCheckController != null && manualSkillCheckController.IsFocusedCheckInProgress);
        resolver.SetPartyGate(
            game.PartyInventory,
            () => game.DlcGameManager?.DungeonLayout?.RequiredSealCount ?? 0);
        // Passes the lookup held at wiring time; a later SetStealGrantLookup needs another
        // WireResolverGuards call to reach the resolver.
        resolver.SetStealGrantLookup(stealGrantLookup);
    }

    #endregion
}
