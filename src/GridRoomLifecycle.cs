using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Syretec;
using Syretec.Dungeon;
using Syretec.VoteCombat.Host;
using UnityEngine.SceneManagement;
using Direction = Syretec.Dungeon.Direction;

/// <summary>
/// Owns grid-mode room lifecycle: initializing the grid, rendering floors, spawning objects,
/// activating players, and transitioning between rooms.
/// </summary>
public class GridRoomLifecycle : IGridRoomLoader
{
    private readonly IGridGameContext game;
    private readonly GameUIManager uiManager;
    private readonly RoomService roomService;
    private readonly GridManager gridManager;
    private readonly GridCameraController cameraController;
    private readonly IGridCommunicator gridCommunicator;
    private readonly GridPlayerController playerController;
    private readonly GridDialogueManager dialogueManager;
    private readonly GridRoomTransitionManager roomTransitionManager;
    private readonly GridEnvironmentController environment;
    // Upper bound on waiting for the environment scene. The wait ends as soon as the scene
    // is ready; this only keeps a broken load from freezing the load coroutine forever.
    private const float EnvironmentLoadTimeoutSeconds = 30f;
    private readonly MovementTickLoop movementTickLoop;
    private readonly GridSessionControllers sessionControllers;
    private readonly IFunctionsCommunicator functionsCommunicator;
    private readonly Syretec.IDrawingCommunicator drawingCommunicator;
    private readonly GridChatController chatController;
    private readonly Syretec.Dungeon.GridSpeechBubbles speech;

    private GridCampCoordinator campCoordinator;
    private GridSaveResumeCoordinator saveResumeCoordinator;
    private GridExitDetector exitDetector;
    private GridInteractionOutcomeRouter outcomeRouter;
    private GridExplosionCoordinator explosionCoordinator;
    private GridCombatCoordinator combatCoordinator;
    private GridMerchantCoordinator merchantCoordinator;
    private Syretec.Dungeon.GridEnterableExitCoordinator enterableExitCoordinator;
    private Syretec.Dungeon.GridEnterableOccupantBadgeService occupantBadges;
    private Syretec.Dungeon.GridPortalCoordinator portalCoordinator;
    private GridPileCoordinator pileCoordinator;
    private GridRandomEncounterCoordinator randomEncounterCoordinator;
    /// <summary>
    /// Entry-mirror cell for the next room load. Set by
    /// <see cref="SetPendingArrivalAnchor"/>; consumed exactly once inside
    /// <see cref="InitializeGridShared"/>, where
    /// <see cref="Syretec.Dungeon.GridArrivalPlacement.PlaceAround"/> places the party
    /// around the anchor. <c>null</c> means "use a spawn point".
    /// </summary>
    private (int x, int y)? pendingArrivalAnchor;

    /// <summary>
    /// Source section id paired with <see cref="pendingArrivalAnchor"/>. Lets a freshly
    /// generated room be matched to the enterable that points back at the source section,
    /// which is then treated as the entry mirror.
    /// </summary>
    private string pendingArrivalFromSection;

    private bool gridInitialized;
    private Coroutine loadRoomCoroutine;
    private Exception loadFault;
    private string pendingEntryGroup;
    private IRoomBehavior activeBehavior;
    private GridExplorationContext explorationContext;
    // Stored separately so UnsubscribeFromInteractionResolver never dereferences a resolver
    // that belonged to a previous room (cross-room event leak).
    private GridInteractionResolver subscribedResolver;

    public GridRoomLifecycle(
        IGridGameContext game,
        GameUIManager uiManager,
        RoomService roomService,
        GridManager gridManager,
        GridCameraController cameraController,
        IGridCommunicator gridCommunicator,
        GridPlayerController playerController,
        GridDialogueManager dialogueManager,
        GridRoomTransitionManager roomTransitionManager,
        GridEnvironmentController environment,
        MovementTickLoop movementTickLoop,
        GridSessionControllers sessionControllers,
        IFunctionsCommunicator functionsCommunicator,
        GridChatController chatController = null,
        Syretec.IDrawingCommunicator drawingCommunicator = null,
        Syretec.Dungeon.GridSpeechBubbles speech = null)
    {
        this.game = game;
        this.uiManager = uiManager;
        this.roomService = roomService;
        this.gridManager = gridManager;
        this.cameraController = cameraController;
        this.gridCommunicator = gridCommunicator;
        this.playerController = playerController;
        this.dialogueManager = dialogueManager;
        this.roomTransitionManager = roomTransitionManager;
        this.environment = environment;
        this.movementTickLoop = movementTickLoop;
        this.sessionControllers = sessionControllers;
        this.functionsCommunicator = functionsCommunicator;
        this.drawingCommunicator = drawingCommunicator;
        this.chatController = chatController;
        this.speech = speech;

        // Room behaviors observe player chat without broadening the Host input gate.
        if (this.chatController != null)
        {
            // This is the only place the chat forwarder is added. A full unload
            // (preserveRestSession false) removes it for good.
            this.chatController.OnChatMessageAccepted += ForwardChatToBehavior;
        }
    }

    private void ForwardChatToBehavior(string playerId, string text)
    {
        // Chat that arrives between rooms is dropped. The context is null from cleanup until
        // InitializeRoomBehavior runs.
        if (explorationContext == null)
        {
            return;
        }
        (activeBehavior as IChatObservingRoomBehavior)?.OnPlayerChat(playerId, text, explorationContext);
    }

    /// <summary>
    /// Called after collaborator coordinators are constructed.
    /// Breaks the bootstrap cycle between lifecycle, camp, save/resume, exit, and outcome coordinators.
    /// </summary>
    public void SetCollaborators(
        GridCampCoordinator campCoordinator,
        GridSaveResumeCoordinator saveResumeCoordinator,
        GridExitDetector exitDetector,
        GridInteractionOutcomeRouter outcomeRouter,
        GridCombatCoordinator combatCoordinator = null,
        GridMerchantCoordinator merchantCoordinator = null,
        Syretec.Dungeon.GridEnterableExitCoordinator enterableExitCoordinator = null,
        Syretec.Dungeon.GridEnterableOccupantBadgeService occupantBadges = null,
        Syretec.Dungeon.GridPortalCoordinator portalCoordinator = null,
        GridPileCoordinator pileCoordinator = null,
        GridRandomEncounterCoordinator randomEncounterCoordinator = null,
        GridExplosionCoordinator explosionCoordinator = null)
    {
        this.campCoordinator = campCoordinator;
        this.saveResumeCoordinator = saveResumeCoordinator;
        this.exitDetector = exitDetector;
        this.outcomeRouter = outcomeRouter;
        this.combatCoordinator = combatCoordinator;
        this.merchantCoordinator = merchantCoordinator;
        this.enterableExitCoordinator = enterableExitCoordinator;
        this.occupantBadges = occupantBadges;
        this.portalCoordinator = portalCoordinator;
        this.pileCoordinator = pileCoordinator;
        this.randomEncounterCoordinator = randomEncounterCoordinator;
        this.explosionCoordinator = explosionCoordinator;
    }

    // ==================== IGridRoomLoader ====================

    /// <summary>
    /// Set the entry-mirror cell so the next <see cref="InitializeGridShared"/>
    /// places players adjacent to it instead of at a spawn point. Picked up exactly once
    /// per room load.
    /// </summary>
    public void SetPendingArrivalAnchor((int x, int y)? cell)
    {
        pendingArrivalAnchor = cell;
    }

    /// <summary>
    /// Record the source section id so a freshly generated destination room can still be
    /// matched to its entry mirror.
    /// </summary>
    public void SetPendingArrivalReciprocal(string fromSectionId)
    {
        pendingArrivalFromSection = fromSectionId;
    }

    /// <summary>
    /// Resolves the entry-mirror cell for the room about to load. Combines (a) the
    /// caller-supplied <see cref="pendingArrivalAnchor"/> with (b) a fallback that scans
    /// the destination's enterables for one whose <c>leadsTo</c> equals
    /// <see cref="pendingArrivalFromSection"/>.
    /// </summary>
    private (int x, int y)? ConsumePendingArrivalAnchor(RoomData roomData)
    {
        (int x, int y)? anchor = pendingArrivalAnchor;
        string fromSection = pendingArrivalFromSection;
        pendingArrivalAnchor = null;
        pendingArrivalFromSection = null;

        // An explicit anchor always wins over the reciprocal scan. The scan only runs when no cell
        // was supplied.
        if (anchor.HasValue)
        {
            return anchor;
        }
        if (string.IsNullOrEmpty(fromSection) || roomData?.objects == null)
        {
            return null;
        }
        foreach (RoomObject entry in roomData.objects)
        {
            if (entry == null || !entry.enterable)
            {
                continue;
            }
            // Reciprocal link: the destination room holds a back-door enterable whose
            // leadsTo equals the source section.
            if (!string.Equals(entry.leadsTo, fromSection, StringComparison.Ordinal))
            {
                continue;
            }
            // Entries without at least an x and a y are skipped, not treated as a failure. The
            // scan goes on to the next candidate.
            if (entry.pos == null || entry.pos.Length < 2)
            {
                continue;
            }
            return (entry.pos[0], entry.pos[1]);
        }
        return null;
    }

    /// The grid has been built and players placed — the event loops can rely on spawned visuals.
    public bool GridInitialized => gridInitialized;

    /// True while the section-transition is in progress.
    public bool IsTransitioning => exitDetector != null && exitDetector.IsTransitioning;

    /// A room load aborted on an unhandled exception; the event loops drain this into a
    /// terminal session failure instead of waiting on `GridInitialized` forever.
    public bool LoadFaulted => loadFault != null;

    /// <summary>Marks the room as built.</summary>
    internal void MarkGridInitialized()
    {
        gridInitialized = true;
    }

    /// <summary>
    /// Read-only handle to the bound <see cref="IRoomBehavior"/> (the story beater) for
    /// the currently loaded room, or <c>null</c> when the room isn't driven by one.
    /// </summary>
    public IRoomBehavior ActiveBehavior => activeBehavior;

    /// <summary>
    /// The live exploration-side context handed to <see cref="IRoomBehavior"/> hooks
    /// for the current room, or <c>null</c> when no room is built.
    /// </summary>
    public GridExplorationContext ExplorationContext => explorationContext;

    /// <summary>
    /// Loads a grid-based room by ID
    /// </summary>
    public void LoadRoom(string roomId)
    {
        if (loadRoomCoroutine != null)
        {
            // Only one load may run at a time. The previous coroutine is stopped before the new
            // one starts so two loads cannot interleave on the same grid.
            game.StopCoroutine(loadRoomCoroutine);
        }
        gridInitialized = false;
        loadFault = null;
        // Clearing the fault here keeps a fault from an earlier, cancelled load from being drained
        // as a failure of this new load.
        loadRoomCoroutine = game.StartCoroutine(GuardedLoad(InitializeGrid(roomId)));
    }

    /// <summary>
    /// Loads a grid room from pre-loaded RoomData.
    /// Used for multi-player scenarios where all players are in the same grid room.
    /// </summary>
    public void LoadRoomFromData(RoomData roomData, string entryGroup = null)
    {
        if (loadRoomCoroutine != null)
        {
            game.StopCoroutine(loadRoomCoroutine);
        }
        gridInitialized = false;
        loadFault = null;
        // The entry group is stashed in a field and not passed to the iterator.
        // InitializeGridFromData reads it once and nulls it, so a later LoadRoom cannot pick up a
        // stale group.
        pendingEntryGroup = entryGroup;
        loadRoomCoroutine = game.StartCoroutine(GuardedLoad(InitializeGridFromData(roomData)));
    }

    /// Stops the load coroutine on an unhandled exception after recording the fault —
    /// the event loops drain it into a terminal session failure instead of leaving
    /// `GridInitialized` false forever.
    private IEnumerator GuardedLoad(IEnumerator init)
    {
        // The fault callback only records the exception and logs it. GridInitialized stays false,
        // and LoadFaulted is what tells the event loops to stop waiting.
        return VoteCombatRoutineGuard.Run(init, fault =>
        {
            loadFault = fault;
            Debug.LogError($"[GridRoomLifecycle] Room load faulted: {fault}");
        });
    }

    /// <summary>
    /// Unloads the room for a transition without restoring the background and while keeping
    /// the rest session alive.
    /// </summary>
    public void UnloadRoomForTransition()
    {
        UnloadRoom(restoreBackground: false, preserveRestSession: true);
    }

    /// <summary>
    /// Transition closure only — ends combat without the room unload's other side effects.
    /// </summary>
    public void EndCombatForTransition()
    {
        combatCoordinator?.OnRoomUnloading();
    }

    public void ActivateGameplay()
    {
        game.GridRoomActive = true;
        movementTickLoop.Start();
        // Only the dungeon run gets the section-transition monitor.
        if (game.IsGridRunActive)
        {
            exitDetector.Start();
        }
    }

    /// <summary>
    /// Phase-exit half of the activate/exit pair: stop everything
    /// <see cref="ActivateGameplay"/> started (movement tick + section-exit monitor).
    /// </summary>
    public void Exit()
    {
        movementTickLoop.Stop();
        exitDetector?.Stop();
        // A live dice-answer round keeps its behavior bound across the exit so its
        // timeout/resolve/apply path can complete.
        if (game?.GridAnswerRound?.IsActive == true)
        {
            Debug.Log("[GridRoomLifecycle] Phase exit during an answer round — keeping the room behavior alive");
        }
        else
        {
            CleanupRoomBehavior();
        }
    }

    /// <summary>
    /// Resume player movement after a prompt + delay.
    /// </summary>
    public void ResumeMovement()
    {
        if (playerController != null)
        {
            playerController.MovementPaused = false;
            Debug.Log("[GridRoomLifecycle] Movement resumed");
        }
    }

    /// <summary>
    /// Pause player movement (e.g., during death prompt).
    /// </summary>
    public void PauseMovement()
    {
        if (playerController != null)
        {
            playerController.MovementPaused = true;
            Debug.Log("[GridRoomLifecycle] Movement paused");
        }
    }

    /// <summary>
    /// Debug-only synthetic PlayerIntent injection. Routes through the same
    /// communicator paths as real player input.
    ///
    /// <paramref name="intent"/> payload shape (pushed to clients via PlayerIntent):
    /// <code>
    ///   { "type": "move",       "target": [toX, toY] }
    ///   { "type": "interact",   "objectId": "door_main", "actionId": "Open" }
    ///   { "type": "attack",     "targetId": "mob_skeleton_03" }
    ///   { "type": "ability",    "skillId": "second_wind" }
    ///   { "type": "item",       "itemId": "potion_of_healing_base_01", "targetId": "self" }
    ///   { "type": "dice_answer", "boxId": "box_2_4", "answer": 17 }
    /// </code>
    /// Unknown types are dispatched best-effort (whatever fields are present) so
    /// new intent types can be smoke-tested without code changes here.
    /// </summary>
    public void SimulateIntent(string playerId, Dictionary<string, object> intent)
    {
        if (gridCommunicator == null)
        {
            Debug.LogWarning("[GridRoomLifecycle] No grid communicator connected");
            return;
        }
        // A missing, null or empty "type" rejects the whole intent before any write.
        string type = intent != null && intent.TryGetValue("type", out var t) ? t?.ToString() : null;
        if (string.IsNullOrEmpty(type))
        {
            Debug.LogWarning("[GridRoomLifecycle] SimulateIntent payload has no type");
            return;
        }
        // Move intents write the move state directly. Other intent types go
        // through the envelope path; the envelope payload is the supplied
        // dict with the "type" key stripped.
        if (type == "move")
        {
            if (intent.TryGetValue("target", out var targetObj))
            {
                // Only a List<object> with at least two entries is accepted. Any other shape of
                // "target" is dropped silently.
                if (targetObj is List<object> list && list.Count >= 2)
                {
                    int toX = Convert.ToInt32(list[0]);
                    int toY = Convert.ToInt32(list[1]);
                    gridCommunicator.WriteMoveState(playerId, toX, toY);
                }
            }
            return;
        }
        // The payload is copied so that stripping "type" leaves the caller's dictionary unchanged.
        var payload = new Dictionary<string, object>(intent);
        payload.Remove("type");
        gridCommunicator.PushIntentEnvelope(playerId, type, payload);
    }

    /// <summary>
    /// Clear all per-(player, skill check) memory across the room. Used by
    /// dev-only "reset skill checks" affordances so designers can re-test
    /// checks without reloading the scene.
    /// </summary>
    public void ResetSkillCheckMemory()
    {
        // The count is taken before Clear so the log reports how many keys were removed.
        int before = game.SkillCheckMemory.Snapshot().Count;
        game.SkillCheckMemory.Clear();
        game.SkillCheckInFlightTracker.Clear();
        GridPlayerActionExhaustedSync.ClearAllOnWire(
            gridCommunicator, game.Players.Keys);
        Debug.Log($"[GridRoomLifecycle] Reset skill check memory ({before} resolved keys cleared)");
    }

    #region Room Unloading

    /// <summary>
    /// Unloads the current grid room and its objects.
    /// </summary>
    /// <param name="restoreBackground">When false, the caller drives background restoration itself.</param>
    /// <param name="preserveRestSession">When true, keeps the grid communicator / player controller alive for rapid re-entry.</param>
    public void UnloadRoom(bool restoreBackground = true, bool preserveRestSession = false)
    {
        // Combat, exit, badge and dead-marker state are cleared first, while the room's entities
        // still exist. DespawnAll runs further down.
        combatCoordinator?.OnRoomUnloading();
        enterableExitCoordinator?.ClearForTransition();
        occupantBadges?.ClearAll();
        campCoordinator?.ClearDeadMarkers();
        // A portal seam open at exit must not survive onto the next room.
        portalCoordinator?.OnRoomUnloading();

        CleanupRoomBehavior();
        UnsubscribeFromInteractionResolver();
        movementTickLoop.Stop();
        sessionControllers.CancelInFlightManualChecks();
        game?.SkillCheckInFlightTracker?.Clear();
        merchantCoordinator?.ClearAllGrants();

        dialogueManager?.CancelDialogue();
        // Clear the occlusion dim with the room.
        gridManager?.OcclusionFader?.ReleaseAll();

        // An answer round still running at unload is aborted so its state
        // does not leak into the next room.
        game?.GridAnswerRound?.Abort();

        // The in-flight load is stopped after behavior and resolver cleanup. A load that resumed
        // later could otherwise rebind a behavior or resolver into a room that is being torn down.
        if (loadRoomCoroutine != null)
        {
            game.StopCoroutine(loadRoomCoroutine);
            loadRoomCoroutine = null;
        }

        Debug.Log("[GridRoomLifecycle] Unloading grid room");

        // restToTown holds only for the UnloadRoomForTransition combination (no background
        // restore, rest session preserved). There the camera is re-framed, not shut down, so the
        // next room can reuse it.
        bool restToTown = !restoreBackground && preserveRestSession;

        if (cameraController != null)
        {
            if (restToTown)
            {
                cameraController.SetFocusOnMapCenter();
            }
            else
            {
                cameraController.Shutdown();
            }
        }
        sessionControllers.DisposePerception();
        sessionControllers.DisposeStealth();
        sessionControllers.DisposeVisionPresentation();

        if (gridManager != null)
        {
            gridManager.DespawnAll();
        }
        playerController?.UnbindRoom();

        // When the rest session is not preserved, the chat forwarder, the choice subscription, the
        // player controller and the communicator are all released. After this the instance cannot
        // serve another room, because the constructor is the only place that subscribes the chat
        // handler.
        if (!preserveRestSession)
        {
            if (chatController != null)
            {
                chatController.OnChatMessageAccepted -= ForwardChatToBehavior;
            }
            dialogueManager?.StopChoiceSubscription();
            campCoordinator.TeardownRestSession();
            playerController?.Dispose();
            if (gridCommunicator != null)
            {
                gridCommunicator.Disconnect();
                gridCommunicator.Dispose();
            }
        }

        environment.UnloadEnvironment();

        if (restoreBackground && uiManager != null)
        {
            // Restore the menu background and camera when leaving the grid scene
            uiManager.ReturnToSceneStage(new EnvironmentTransitionSpec
            {
                EnvironmentId = EnvironmentManager2D.BUILTIN_ENVIRONMENT_ID_TAVERN
            });
        }

        // Per-room caches: vfx instance pool + addressable prefab handles.
        VfxSpawner.ClearPoolsIfSpawned();
        GridPrefabService.Instance.ReleaseAll();

        // Cancel any pending voiceover.
        DialogueVoiceover.Stop();
        // Release cached voiceover banks so they don't accumulate across rooms.
        DialogueVoiceClipService.Instance.ReleaseAll();

        // These flags are reset last, so the event loops keep treating the room as live until
        // every teardown step above has run.
        gridInitialized = false;
        loadFault = null;
        game.GridRoomActive = false;
    }

    #endregion

    #region Grid Initialization

    private IEnumerator InitializeGrid(string roomId)
    {
        RoomData roomData = RoomDataLoader.LoadRoomData(roomId);
        yield return InitializeGridShared(roomData, null);
    }

    private IEnumerator InitializeGridFromData(RoomData roomData)
    {
        string entryGroup = pendingEntryGroup;
        pendingEntryGroup = null;
        yield return InitializeGridShared(roomData, entryGroup);
    }

    private IEnumerator InitializeGridShared(RoomData roomData, string entryGroup)
    {
        if (gridManager == null)
        {
            Debug.LogError("[GridRoomLifecycle] GridManager not set. Call SetGridComponents() first.");
            yield break;
        }
        if (roomData == null)
        {
            Debug.LogError("[GridRoomLifecycle] Cannot initialize grid: roomData is null");
            yield break;
        }

        if (!gridCommunicator.IsConnected)
        {
            gridCommunicator.Connect(game.GameCode);
        }

        // Create room behavior before loading so ConfigureRoom can override player starts.
        activeBehavior = RoomBehaviorFactory.Create(roomData);
        if (activeBehavior != null)
        {
            activeBehavior.ConfigureRoom(roomData);
            // Prune NPCs that were despawned so a room re-entry can't bring them back.
            game.DlcGameManager?.RemoveDespawnedNpcs(roomData);
        }

        // Hand the section's saved object state to the room load so a re-entered room shows
        // its previous state. Null for a first visit, and skipped during camp.
        DlcGameManager dlcGM = game.DlcGameManager;
        // Saved states are looked up only when there is a current section id and camp is not
        // active. In every other case the room loads from its data alone.
        Dictionary<string, RoomObjectState> savedObjectStates =
            dlcGM != null && !string.IsNullOrEmpty(dlcGM.CurrentSectionId)
            && campCoordinator?.IsCampActive != true
                ? dlcGM.GetSavedRoomObjectStates(dlcGM.CurrentSectionId)
                : null;

        // Load room data into grid logic and create visual layer
        Task loadTask = gridManager.LoadRoomFromData(roomData, gridCommunicator, savedObjectStates);
        // The task is polled frame by frame and never awaited, which keeps the coroutine on the
        // main thread. A faulted task ends the wait and is recorded as a load fault.
        while (!loadTask.IsCompleted)
        {
            yield return null;
        }
        if (loadTask.IsFaulted)
        {
            loadFault = loadTask.Exception;
            Debug.LogError($"[GridRoomLifecycle] Room load faulted: {loadTask.Exception}");
            yield break;
        }
        // One extra frame lets objects created by the load settle before the environment is
        // switched.
        yield return null;

        // Publish the dungeon map once per room load (skipped when there is none to publish).
        var dungeonMapWire = DungeonMapWireData.BuildForGame(dlcGM);
        if (dungeonMapWire != null)
        {
            gridCommunicator.PublishDungeonMap(dungeonMapWire);
        }

        // Publish the custom-item registry.
        gridCommunicator.PublishCustomItems(Syretec.CustomItemRegistry.ToWirePayload());

        // Switch the background behind the textured 3D environment.
        if (uiManager != null)
        {
            uiManager.SetSceneCameraActive(false);
            uiManager.backgroundManager.TransitionToEnvironment(EnvironmentManager2D.BUILTIN_ENVIRONMENT_ID_NONE);
        }

        if (!string.IsNullOrEmpty(roomData.sceneName))
        {
            environment.Ensure();
            // The UI manager must point at the same environment manager that is about to load the
            // scene. The wait loop below and SetTargetScene read environment.Manager.
            uiManager.EnvironmentManager = environment.Manager;
            environment.TransitionToEnvironment(roomData.sceneName);

            // Wait for the background scene to load and become ready (bounded,
            // so we give up after the timeout and build the room without it).
            float environmentDeadline = Time.realtimeSinceStartup + EnvironmentLoadTimeoutSeconds;
            // If the timeout is reached, the room is still built, possibly without the scene
            // layout. FindWorldLayout and SetTargetScene then work with whatever scene state
            // exists.
            while (environment.Manager != null
                   && environment.Manager.IsTransitioning
                   && Time.realtimeSinceStartup < environmentDeadline)
            {
                yield return null;
            }
            if (environment.Manager != null && environment.Manager.IsTransitioning)
            {
                Debug.LogWarning($"[GridRoomLifecycle] Environment scene '{roomData.sceneName}' still loading after {EnvironmentLoadTimeoutSeconds}s; building the room without its layout.");
            }
            // One more settle frame once loaded, before FindWorldLayout.
            yield return null;
        }

        // FindWorldLayout must run after the environment wait, because the layout lives in the
        // loaded scene.
        gridManager.FindWorldLayout();
        if (environment.Manager != null)
        {
            gridManager.SetTargetScene(environment.Manager.LoadedScene);
        }
        else
        {
            gridManager.SetTargetScene(null);
        }

        // Start the floor build, prefab preload and icon preloads, then wait for floor and prefabs.
        Task floorTask = gridManager.BuildFloorAsync();
        Task preloadTask = GridPrefabService.Instance.PreloadRoomAsync(roomData);
        // The icon preloads are started but not awaited. Icons may arrive after the room is shown.
        SkillIconAddressableService.Instance.PreloadAsync();
        ItemIconAddressableService.Instance.PreloadAsync();
        StatusIconAddressableService.Instance.PreloadAsync();
        while (!floorTask.IsCompleted || !preloadTask.IsCompleted)
        {
            yield return null;
        }
        if (floorTask.IsFaulted)
        {
            loadFault = floorTask.Exception;
            Debug.LogError($"[GridRoomLifecycle] Floor build failed: {floorTask.Exception}");
            yield break;
        }
        // A failed prefab preload is only logged. Room objects are still spawned afterwards
        // through GridPrefabService.
        if (preloadTask.IsFaulted)
        {
            Debug.LogError($"[GridRoomLifecycle] Prefab preload failed: {preloadTask.Exception}");
        }
        gridManager.SnapDarknessToCurrentRoom();
        // Room objects spawn only after both the floor and the prefabs are done, so their visuals
        // have a floor and loaded prefabs to use.
        gridManager.RoomObjects.SpawnRoomObjects(GridPrefabService.Instance);

        // Resolve this load's per-player spawn cells: one spawn point per player in roster
        // order, falling back to (5,5,"S") when there are too few.
        List<SpawnPoint> spawnPoints = GetSpawnPointsForGroup(roomData, entryGroup);
        var playerSpawnPositions = new Dictionary<string, (int x, int y, string facing)>();
        int spawnIndex = 0;
        // Spawn points are assigned by roster order, index for index. For example, with 3 players
        // and 2 points the third player lands on (5,5) facing "S".
        foreach (string odId in game.Players.Keys)
        {
            int x = 5;
            int y = 5;
            string facing = "S"; // Default to facing down/south.

            if (spawnPoints != null && spawnIndex < spawnPoints.Count)
            {
                x = spawnPoints[spawnIndex].x;
                y = spawnPoints[spawnIndex].y;
                facing = spawnPoints[spawnIndex].facing ?? "S";
            }

            playerSpawnPositions[odId] = (x, y, facing);
            spawnIndex++;
        }

        // Arrival anchor: place each player on a free walkable cell around the entry-mirror
        // cell, keeping their facing. The anchor cell itself counts as usable.
        (int x, int y)? resolvedAnchor = ConsumePendingArrivalAnchor(roomData);
        if (resolvedAnchor.HasValue && gridManager.Logic != null)
        {
            (int x, int y) anchor = resolvedAnchor.Value;
            GridLogic arrivalLogic = gridManager.Logic;
            Dictionary<string, (int x, int y)> placements =
                GridArrivalPlacement.PlaceAround(
                    anchor,
                    new List<string>(playerSpawnPositions.Keys),
                    arrivalLogic.Width,
                    arrivalLogic.Height,
                    (px, py) =>
                    {
                        // The anchor cell is accepted even when an object sits on it, since it is
                        // usually the mirror door itself. Other cells must be walkable and empty.
                        if (!arrivalLogic.IsWalkable(px, py)) return false;
                        if (px == anchor.x && py == anchor.y) return true;
                        return arrivalLogic.GetObjectsAt(px, py).Count == 0;
                    });

            foreach (KeyValuePair<string, (int x, int y)> p in placements)
            {
                string facing;
                // Players keep the facing from their spawn entry. A placement for an id not in the
                // spawn map defaults to "S".
                if (playerSpawnPositions.TryGetValue(p.Key, out var prior))
                {
                    facing = prior.facing;
                }
                else
                {
                    facing = "S";
                }
                playerSpawnPositions[p.Key] = (p.Value.x, p.Value.y, facing);
            }
            Debug.Log($"[GridRoomLifecycle] Arrival anchor ({anchor.x},{anchor.y}) placed {placements.Count} player(s)");
        }

        // Resume positions are applied after the anchor placement, so a pending resume overrides
        // both the spawn points and the arrival anchor.
        saveResumeCoordinator.ApplyResumePositionsIfPending(playerSpawnPositions);

        // Initialize player stats BEFORE spawning the character visuals.
        Task bootstrapTask = game.EnsureAllPlayerStatsBootstrappedAsync(playerSpawnPositions.Keys);
        // Stats must be bootstrapped before the visuals spawn, because BindStats and the HP
        // display read them.
        yield return new WaitUntil(() => bootstrapTask.IsCompleted);

        // Spawn player character visuals AFTER stats are loaded.
        gridManager.CharacterVisuals.SpawnPlayerVisualsAtPositions(GridPrefabService.Instance, game.Players, playerSpawnPositions);

        // Let each freshly-spawned visual observe the stats service.
        GridCharacterVisual spawnedVisual;
        foreach (string roster in playerSpawnPositions.Keys)
        {
            if (gridManager.CharacterVisuals.TryGetPlayerVisual(roster, out spawnedVisual))
            {
                spawnedVisual.BindStats(game.Stats);
            }
        }

        // The rest session must exist before TrackPlayer registers anyone in it.
        campCoordinator.EnsureRestSession();
        foreach (string entityId in playerSpawnPositions.Keys)
        {
            campCoordinator.TrackPlayer(entityId);
        }

        // Initialize camera (needs walkability info from GridLogic).
        if (cameraController != null)
        {
            // The camera is initialized only after the grid logic and world layout exist, because
            // it needs walkability data.
            cameraController.Initialize(gridManager.Logic, gridManager.WorldLayout);
            cameraController.SetFocusOnMapCenter();
            // Snap camera to the computed framing now.
            cameraController.SnapToComputedFraming();
            gridManager.CharacterVisuals.SetCamera(cameraController.Camera);
            CombatFloatingTextManager.Instance?.SetWorldCamera(cameraController.Camera);
        }

        // Rebind the player controller to the new room.
        playerController.RebindToRoom(gridManager.Logic, gridManager.CurrentRoom, gridManager, playerSpawnPositions);
        if (functionsCommunicator != null)
        {
            playerController.SetFunctionsCommunicator(functionsCommunicator);
        }
        campCoordinator.BindPresentation();
        playerController.SetDownedQueries(campCoordinator.IsDowned, campCoordinator.IsDead);
        playerController.SetStatsService(game.Stats);
        // The resolver subscription happens after RebindToRoom, because the resolver is taken from
        // the rebound player controller.
        SubscribeToInteractionResolver();

        // Wire the player-step-on trigger to the outcome router.
        playerController.OnPlayerSteppedOnTrigger = outcomeRouter.HandlePlayerSteppedOnTrigger;
        // Apply an improvised action's result (its object changes are already applied).
        playerController.OnImproviseResolved = HandleImproviseResolved;

        // Perception — hidden-entity spot-check.
        sessionControllers.InitializePerception(gridManager.CurrentRoom);
        // Stealth + visibility.
        InitializeStealthForRoom();
        // Manual skill checks.
        sessionControllers.InitializeManualSkillCheck();
        // Event-effect ops.
        sessionControllers.InitializeEventEffectResolver();
        sessionControllers.WireResolverGuards();
        sessionControllers.WireHazardAvoidance();

        // Subscribe the controller to each player.
        foreach (var kvp in playerSpawnPositions)
        {
            // The indexer throws if a spawn key is missing from game.Players. This holds only
            // while the key set is not changed between building it and this loop.
            Player player = game.Players[kvp.Key];
            playerController.SubscribeToPlayer(kvp.Key, kvp.Value.x, kvp.Value.y, kvp.Value.facing, player.baseSpeed);
        }

        // Spawn each joined companion as a normal entity.
        SpawnCompanions(playerSpawnPositions, spawnPoints);

        GridPlayerActionExhaustedSync.SyncAllFromMemory(
            gridCommunicator, game.SkillCheckMemory, game.Players.Keys);

        // Announce initial player positions
        playerController.NotifyInitialCells(playerSpawnPositions.Keys);

        // Initialize room behavior (story beater)
        InitializeRoomBehavior();

        // gridInitialized is set before AttachPlayersMissedDuringRoomInit. That method, and
        // AttachLateJoiner, return immediately while it is false.
        gridInitialized = true;

        AttachPlayersMissedDuringRoomInit();

        Debug.Log($"[GridRoomLifecycle] Grid initialized: {roomData.roomId}");

        // Reveal the portal seam if the new room carries one.
        portalCoordinator?.OnRoomLoaded(game.DlcGameManager?.CurrentSectionId);
        // Re-publish progression so the fresh room's entities show it.
        game.Progression?.PublishAll();
        game.Equipment?.EnsureAllInitialized();

        // The room-enter save is skipped during camp, which matches skipping the saved object
        // states above.
        if (campCoordinator?.IsCampActive != true)
        {
            saveResumeCoordinator.WriteDlcSaveOnRoomEnter();
        }

        combatCoordinator?.OnRoomLoaded();
        randomEncounterCoordinator?.OnRoomEntered(activeBehavior);
    }

    private List<SpawnPoint> GetSpawnPointsForGroup(RoomData roomData, string group)
    {
        List<SpawnPoint> result = GridSpawnPointSelector.SelectForGroup(roomData, group, out bool usedFallback);
        if (result == null)
        {
            Debug.LogWarning("[GridRoomLifecycle] No spawn points in room data");
            return null;
        }

        Debug.Log("[GridRoomLifecycle] GetSpawnPointsForGroup: " +
            $"requested='{group}', total={roomData.spawnPoints.Count}, " +
            $"usedFallback={usedFallback}" +
            (result.Count > 0 ? $", first=({result[0].x},{result[0].y} group='{result[0].group}')" : ""));
        return result;
    }

    /// <summary>
    /// Places each companion at its resume cell, else its next spawn point after the party
    /// cells, else the first party cell, spawning its visual and registering it.
    /// </summary>
    private void SpawnCompanions(Dictionary<string, (int x, int y, string facing)> playerSpawnPositions,
                                 List<SpawnPoint> spawnPoints)
    {
        // A resumed session restores each companion to the cell it last stood on.
        Dictionary<string, (int, int, string)> resumeCompanions = saveResumeCoordinator?.ConsumeResumeCompanionPositions();

        IReadOnlyDictionary<string, CombatantModel> companions = game.Companions;
        if (companions == null || companions.Count == 0)
        {
            return;
        }

        // Companion spawn slots continue after the players' slots. With 2 players, the first
        // companion takes spawnPoints[2].
        int spawnIndex = playerSpawnPositions.Count;
        // Fallback anchor for companions beyond the spawn list: the first party cell, else (5,5,S).
        (int x, int y, string facing) partyAnchor = (5, 5, "S");
        // This takes the first value in dictionary enumeration order. An empty party leaves the
        // default (5,5,"S").
        foreach (var party in playerSpawnPositions.Values)
        {
            partyAnchor = party;
            break;
        }

        foreach (var entry in companions)
        {
            string companionId = entry.Key;
            CombatantModel model = entry.Value;
            if (model == null)
            {
                continue;
            }

            int x = partyAnchor.x;
            int y = partyAnchor.y;
            string facing = partyAnchor.facing;
            // A resume cell takes precedence over a spawn point. A companion with a resume cell
            // still advances spawnIndex, so the next companion's slot shifts by one.
            if (resumeCompanions != null &&
                resumeCompanions.TryGetValue(companionId, out var resumeSpot))
            {
                x = resumeSpot.Item1;
                y = resumeSpot.Item2;
                facing = resumeSpot.Item3 ?? "S";
            }
            else if (spawnPoints != null && spawnIndex < spawnPoints.Count)
            {
                x = spawnPoints[spawnIndex].x;
                y = spawnPoints[spawnIndex].y;
                facing = spawnPoints[spawnIndex].facing ?? "S";
            }

            spawnIndex++;
            SpawnSingleCompanion(companionId, model, x, y, facing);
        }

        // Enable the party-follow anchor lookup.
        playerController.SetCompanionFollowAnchorProvider(ResolveCompanionFollowAnchor);
    }

    private void SpawnSingleCompanion(string companionId, CombatantModel model, int x, int y, string facing)
    {
        gridManager.CharacterVisuals.SpawnCharacterVisual(
            GridPrefabService.Instance,
            companionId,
            model.Character,
            x,
            y,
            false, // isTransition
            null,  // equipment (companions carry none)
            CompanionLooks.For(model.CompanionId));
        // Bind the companion's stats for its HP bar.
        GridCharacterVisual companionVisual;
        if (gridManager.CharacterVisuals.TryGetPlayerVisual(companionId, out companionVisual))
        {
            companionVisual.BindStats(game.Stats);
        }

        // Publish the companion's combat meta; the display name is sent only when it
        // differs from the companion id.
        gridCommunicator?.SetCharacterCombatMeta(
            companionId,
            null,
            model.Character.ToString(),
            model.hp,
            model.maxHp,
            null,
            model.Name != model.CompanionId ? model.Name : null);

        campCoordinator.TrackDownedOnly(companionId);

        // The speed is clamped to at least 1, so a companion with zero or negative base speed can
        // still move.
        playerController.RegisterCompanion(companionId, x, y, facing,
            Mathf.Max(model.baseSpeed, 1));
    }

    /// <summary>
    /// Spawn a single companion's visual right away, next to the first positioned player.
    /// Returns without change when the grid isn't ready, the companion is unknown, or its
    /// visual already exists.
    /// </summary>
    public void SpawnCompanionNow(string companionId)
    {
        // Before init there are no player positions to spawn next to. The call is ignored, not
        // queued.
        if (!gridInitialized || gridManager?.Logic == null) return;
        if (string.IsNullOrEmpty(companionId)) return;

        IReadOnlyDictionary<string, CombatantModel> companions = game.Companions;
        if (companions == null || !companions.TryGetValue(companionId, out var model) || model == null)
        {
            return;
        }

        if (gridManager.CharacterVisuals.TryGetPlayerVisual(companionId, out _))
        {
            return; // Already spawned.
        }

        int x = 5, y = 5;
        var nearestPlayer = FindNearestPlayerCell();
        if (nearestPlayer != null)
        {
            x = nearestPlayer.Value.x;
            y = nearestPlayer.Value.y;
            // The nearest player's own cell is passed as both the origin and the target. If no
            // free adjacent cell is found, the companion shares the player's cell.
            var free = gridManager.Logic.FindClosestWalkableAdjacent(
                x, y, x, y, movingPlayerId: companionId);
            if (free != null)
            {
                x = free.Value.x;
                y = free.Value.y;
            }
        }

        SpawnSingleCompanion(companionId, model, x, y, "S");
        playerController.SetCompanionFollowAnchorProvider(ResolveCompanionFollowAnchor);
    }

    /// <summary>
    /// Host-side late-join hook: builds one player's visual at a free spawn cell (or nearest
    /// free adjacent cell to the party) and registers their controller subscription so the
    /// player appears as a normal interactive entity. No-op before the grid is initialized,
    /// for players without a character, and for already-attached players.
    /// </summary>
    public void AttachLateJoiner(string playerId)
    {
        if (!gridInitialized || gridManager?.Logic == null || string.IsNullOrEmpty(playerId)) return;
        if (!game.Players.TryGetValue(playerId, out var player) || player == null ||
            player.Character == CharacterId.None)
        {
            return;
        }
        if (gridManager.CharacterVisuals.TryGetPlayerVisual(playerId, out GridCharacterVisual existingVisual))
        {
            // A null visual entry or a matching character counts as already attached. Only a
            // visual for a different character is replaced.
            if (existingVisual == null || existingVisual.CharacterId == player.Character)
            {
                return; // Already attached to the roster character.
            }
            // A visual for a different character is still on the map; remove it first so
            // the new character can spawn.
            Debug.LogWarning($"[GridRoomLifecycle] Late joiner {playerId} accepted {player.Character} but a stale " +
                $"{existingVisual.CharacterId} token exists — detaching it before re-attach");
            DetachPlayer(playerId);
        }

        var (x, y, facing) = ResolveLateJoinSpawnCell(playerId);
        gridManager.CharacterVisuals.SpawnCharacterVisual(
            GridPrefabService.Instance, playerId, player.Character, x, y,
            false, player.Equipment, null);
        if (gridManager.CharacterVisuals.TryGetPlayerVisual(playerId, out GridCharacterVisual joinVisual))
        {
            joinVisual.BindStats(game.Stats);
        }

        campCoordinator.EnsureRestSession();
        campCoordinator.TrackPlayer(playerId);

        playerController.SubscribeToPlayer(playerId, x, y, facing, Mathf.Max(player.baseSpeed, 1));
        GridPlayerActionExhaustedSync.SyncAllFromMemory(
            gridCommunicator, game.SkillCheckMemory, new[] { playerId });
        // Seed the joiner's own progression.
        game.Progression?.PublishFor(playerId);
        playerController.NotifyInitialCells(new[] { playerId });

        // A mid-fight join must see the fight it joined: re-start combat so the joiner's
        // HUD and roster sync.
        if (combatCoordinator != null && combatCoordinator.InCombat)
        {
            // Restarting combat with no target re-broadcasts the combat start, so the joiner's HUD
            // and roster sync.
            combatCoordinator.StartCombat(null, "gridCombat.combatStarted");
        }
        Debug.Log($"[GridRoomLifecycle] Late joiner {playerId} ({player.Character}) attached at ({x},{y})");
    }

    /// <summary>
    /// Late-join reconciliation: for each player with a character whose visual isn't on the
    /// map and whose stat customization was accepted, call <see cref="AttachLateJoiner"/>.
    /// </summary>
    internal void AttachPlayersMissedDuringRoomInit()
    {
        if (!gridInitialized || gridManager?.Logic == null) return;
        foreach (var kvp in game.Players)
        {
            string playerId = kvp.Key;
            if (kvp.Value == null || kvp.Value.Character == CharacterId.None)
            {
                continue;
            }
            bool hasVisual = gridManager.CharacterVisuals.TryGetPlayerVisual(playerId, out _);
            if (hasVisual)
            {
                continue;
            }
            // Only attach once the player's stat customization has been accepted.
            PlayerStatCustomization custom;
            // Players without an accepted customization are skipped silently. They are picked up
            // on a later call, once accepted.
            if (roomService?.StatCustomization == null) continue;
            if (!roomService.StatCustomization.TryGetValue(playerId, out custom)) continue;
            if (custom == null || !custom.Accepted) continue;
            AttachLateJoiner(playerId);
        }
    }

    /// <summary>
    /// Picks a spawn cell for a late joiner: prefers the first free spawn point in the current
    /// room, then the nearest free walkable adjacent cell to an existing player, then the
    /// first spawn point, then (5,5,S).
    /// </summary>
    private (int x, int y, string facing) ResolveLateJoinSpawnCell(string playerId)
    {
        // The null group selects the selector's default spawn points and ignores any entry group
        // used for the original load.
        var spawnPoints = GetSpawnPointsForGroup(gridManager.CurrentRoom, null);
        if (spawnPoints != null)
        {
            foreach (var sp in spawnPoints)
            {
                if (IsCellFree(sp.x, sp.y))
                {
                    return (sp.x, sp.y, sp.facing ?? "S");
                }
            }
        }
        var nearestPlayer = FindNearestPlayerCell();
        if (nearestPlayer != null)
        {
            var free = gridManager.Logic.FindClosestWalkableAdjacent(
                nearestPlayer.Value.x, nearestPlayer.Value.y,
                nearestPlayer.Value.x, nearestPlayer.Value.y,
                movingPlayerId: playerId);
            if (free != null)
            {
                return (free.Value.x, free.Value.y, "S");
            }
            // When no adjacent cell is free, the joiner stacks on the player's own cell instead of
            // failing.
            return (nearestPlayer.Value.x, nearestPlayer.Value.y, "S");
        }
        if (spawnPoints != null && spawnPoints.Count > 0)
        {
            return (spawnPoints[0].x, spawnPoints[0].y, spawnPoints[0].facing ?? "S");
        }
        return (5, 5, "S");
    }

    private bool IsCellFree(int x, int y)
    {
        GridLogic logic = gridManager.Logic;
        if (!logic.IsWalkable(x, y)) return false;
        // Only player positions count as occupying a cell here. Objects on a spawn point do not
        // make it busy.
        foreach (var pos in logic.AllPlayerPositions.Values)
        {
            if (pos.x == x && pos.y == y) return false;
        }
        return true;
    }

    /// <summary>
    /// Removes a player's visual + registration. Safe to call for unknown ids.
    /// </summary>
    public void DetachPlayer(string playerId)
    {
        if (string.IsNullOrEmpty(playerId)) return;
        // The order runs from input to presentation to logic to tracking to wire. Each step
        // tolerates a missing collaborator, so a partial attach can be undone.
        playerController?.UnsubscribeFromPlayer(playerId);
        gridManager?.CharacterVisuals?.DespawnPlayerVisual(playerId);
        gridManager?.Logic?.RemovePlayerPosition(playerId);
        campCoordinator?.UntrackEntity(playerId);
        gridCommunicator?.RemoveCharacter(playerId);
    }

    /// <summary>
    /// Tear down a companion's grid presence — controller registration, visual, downed
    /// tracking and its wire entry.
    /// </summary>
    public void DespawnCompanionNow(string companionId)
    {
        if (string.IsNullOrEmpty(companionId)) return;
        // Unregister the companion from the controller BEFORE the visual despawn.
        playerController?.UnregisterCompanion(companionId);
        gridManager?.CharacterVisuals?.DespawnPlayerVisual(companionId);
        campCoordinator?.UntrackEntity(companionId);
        gridCommunicator?.RemoveCharacter(companionId);
    }

    /// <summary>
    /// Returns the cell of the first player (in <c>game.Players</c> order) that has a
    /// position, or null when none has.
    /// </summary>
    private (int x, int y)? FindNearestPlayerCell()
    {
        GridLogic logic = gridManager?.Logic;
        if (logic == null) return null;
        foreach (var id in game.Players.Keys)
        {
            var pos = logic.GetPlayerPosition(id);
            if (pos != null) return (pos.Value.x, pos.Value.y);
        }
        return null;
    }

    /// <summary>
    /// Party-follow anchor lookup: the position of the nearest player, by Chebyshev cell
    /// distance, who is not dead from injuries. Ties go to the earlier player in
    /// <c>game.Players</c> order.
    /// </summary>
    private (int x, int y)? ResolveCompanionFollowAnchor(string companionId)
    {
        GridLogic logic = gridManager?.Logic;
        if (logic == null) return null;
        var companionPos = logic.GetPlayerPosition(companionId);
        if (companionPos == null) return null;

        (int x, int y)? best = null;
        int bestCheby = int.MaxValue;
        foreach (var kvp in game.Players)
        {
            string otherId = kvp.Key;
            // Filter out the dead (injuries >= HP).
            if (game.Stats != null && game.Stats.IsDeadFromInjuries(otherId)) continue;

            var pos = logic.GetPlayerPosition(otherId);
            if (pos == null) continue;
            // Chebyshev distance treats diagonal steps as 1. For example, (2,3) to (5,4) is
            // max(3,1) = 3.
            int cheby = Mathf.Max(
                Mathf.Abs(pos.Value.x - companionPos.Value.x),
                Mathf.Abs(pos.Value.y - companionPos.Value.y));
            // The strict less-than keeps the earlier player on ties. With no living positioned
            // player the result is null.
            if (cheby < bestCheby)
            {
                bestCheby = cheby;
                best = (pos.Value.x, pos.Value.y);
            }
        }
        return best;
    }

    /// <summary>
    /// Transition to an adjacent DLC room.
    /// </summary>
    public IEnumerator TransitionToAdjacentRoom(string targetSectionId, Direction exitDirection)
    {
        combatCoordinator?.OnRoomUnloading();

        // The outgoing behavior's OnRoomExit runs before the target behavior is created, so the
        // two are never bound at once.
        CleanupRoomBehavior();

        // Create target room's behavior before loading so ConfigureRoom can set spawn positions
        RoomData targetRoomData = game.DlcGameManager?.GetOrGenerateRoom(targetSectionId)?.RoomData;
        // If the target room cannot be resolved, activeBehavior stays null after cleanup and the
        // transition continues without a behavior.
        if (targetRoomData != null)
        {
            activeBehavior = RoomBehaviorFactory.Create(targetRoomData);
            activeBehavior?.ConfigureRoom(targetRoomData);
            // Same as the load path above: drop despawned NPCs before they spawn.
            game.DlcGameManager?.RemoveDespawnedNpcs(targetRoomData);
        }

        yield return roomTransitionManager.TransitionToAdjacentRoom(
            targetSectionId,
            exitDirection,
            () => movementTickLoop.Stop(),
            () =>
            {
                // This callback repeats the per-room wiring from InitializeGridShared: resolver,
                // guards, perception, stealth and behavior. It runs after the transition manager
                // has placed the players in the new room.
                SubscribeToInteractionResolver();
                sessionControllers.WireResolverGuards();
                sessionControllers.WireHazardAvoidance();
                sessionControllers.InitializePerception(gridManager.CurrentRoom);
                InitializeStealthForRoom();
                playerController.NotifyInitialCells(game.Players.Keys);
                // Clear pending entry group after all players have been positioned
                pendingEntryGroup = null;
                // Movement restarts before the behavior's OnRoomEnter begins, so the room script
                // starts with the tick loop already running.
                movementTickLoop.Start();
                InitializeRoomBehavior();
                saveResumeCoordinator.WriteDlcSaveOnRoomEnter();
                combatCoordinator?.OnRoomLoaded();
                // Reveal the new room's portal seam, if it carries one.
                portalCoordinator?.OnRoomLoaded(game.DlcGameManager?.CurrentSectionId);
                randomEncounterCoordinator?.OnRoomEntered(activeBehavior);
            });
    }

    /// <summary>
    /// Shows an improvised action's narration and applies what its result calls for: reveals,
    /// new objects, a skill check and combat.
    /// </summary>
    private void HandleImproviseResolved(string playerId, GridImproviseResult result)
    {
        dialogueManager.ShowSystemLine(result.narration);
        foreach (string objectId in result.stateChanges?.reveals ?? new List<string>())
        {
            _ = gridManager.RoomObjects.RevealHiddenObjectAsync(objectId);
        }
        foreach (GridImproviseNewObject added in result.stateChanges?.newObjects ?? new List<GridImproviseNewObject>())
        {
            _ = gridManager.RoomObjects.SpawnAuthoredObjectAsync(ObjectTemplateCatalog.Instance.Instantiate(added.type, added.id, added.pos));
        }
        Skill? skill = result.skillCheck?.GetSkillEnum();
        if (skill.HasValue)
        {
            GridSkillCheckManager.ResolveAndPresentForPlayer(playerId, game, gridManager, skill.Value, result.skillCheck.difficultyClass, true,
                riggedFaces: result.skillCheck.faces);
        }
        foreach (DialogueCombatEnemy enemy in result.triggersCombat ?? new List<DialogueCombatEnemy>())
        {
            combatCoordinator?.HandleStartCombatOutcome(playerId, enemy.id);
        }
    }

    /// <summary>
    /// Initialize stealth controller for the current room.
    /// Called after grid is initialized and on room transitions.
    /// </summary>
    private void InitializeStealthForRoom()
    {
        sessionControllers.InitializeStealth(gridManager.CurrentRoom, combatCoordinator);
        var stealthController = sessionControllers.Stealth;
        if (stealthController != null)
        {
            // Subscribe to spotted event
            stealthController.OnPlayerSpotted += outcomeRouter.HandlePlayerSpotted;

            // Set up hide request handler from player controller
            if (playerController != null)
            {
                playerController.OnHideRequested = (playerId, data) =>
                {
                    sessionControllers.Stealth?.HandleHideIntent(playerId, data);
                };
            }
        }

        // Reset visibility presentation for the new room.
        sessionControllers.InitializeVisionPresentation();
    }

    #endregion

    #region Room Behavior

    /// <summary>
    /// Subscribe to the current room's <see cref="GridInteractionResolver"/> outcome event.
    /// Safe to call whenever the resolver may have changed (init, transition).
    /// </summary>
    internal void SubscribeToInteractionResolver()
    {
        // The old resolver is unsubscribed first. Calling this again, or after the resolver
        // changes, cannot double-subscribe or leave handlers on the previous room's resolver.
        UnsubscribeFromInteractionResolver();
        GridInteractionResolver resolver = playerController?.InteractionResolver;
        if (resolver == null) return;
        resolver.OnInteractionResolved += outcomeRouter.HandleInteractionResult;
        if (explosionCoordinator != null)
        {
            resolver.OnObjectDestroyed += explosionCoordinator.HandleObjectDestroyed;
            // Explosion state is reset each time the resolver is rebound, so it stays per room.
            explosionCoordinator.ResetForRoom();
        }
        subscribedResolver = resolver;
    }

    /// <inheritdoc cref="SubscribeToInteractionResolver"/>
    internal void UnsubscribeFromInteractionResolver()
    {
        if (subscribedResolver == null) return;
        subscribedResolver.OnInteractionResolved -= outcomeRouter.HandleInteractionResult;
        if (explosionCoordinator != null)
        {
            subscribedResolver.OnObjectDestroyed -= explosionCoordinator.HandleObjectDestroyed;
        }
        subscribedResolver = null;
    }

    /// <summary>
    /// Initialize the room behavior system for the current room.
    /// Called after grid initialization and room transitions.
    /// </summary>
    private void InitializeRoomBehavior()
    {
        // The context is rebuilt even when no behavior is bound. ForwardChatToBehavior reads it as
        // the marker for a built room.
        explorationContext = new GridExplorationContext(
            game, uiManager, gridManager, playerController, dialogueManager,
            gridCommunicator, cameraController, functionsCommunicator,
            sessionControllers, combatCoordinator, drawingCommunicator,
            pileCoordinator, speech);

        if (activeBehavior == null)
        {
            return;
        }

        // Wire interaction interceptor if the bound behavior implements it.
        var interceptingBehavior = activeBehavior as IInteractionInterceptingRoomBehavior;
        if (interceptingBehavior != null)
        {
            playerController?.InteractionResolver?.SetInteractionInterceptor(
                (playerId, objectId, actionId) => interceptingBehavior.TryInterceptInteraction(
                    playerId, objectId, actionId, explorationContext));
        }

        // Call OnRoomEnter coroutine on the game context
        string roomId = gridManager?.CurrentRoom?.roomId ?? "unknown";
        Debug.Log($"[GridRoomLifecycle] Room behavior activated for '{roomId}'");
        // OnRoomEnter runs on the game's coroutine host, not on the load coroutine, so stopping a
        // load does not stop a room script that has already started.
        game.StartCoroutine(activeBehavior.OnRoomEnter(explorationContext));
    }

    /// <summary>
    /// Clean up room behavior when exiting a room.
    /// </summary>
    private void CleanupRoomBehavior()
    {
        if (activeBehavior != null)
        {
            // OnRoomExit receives the same context as OnRoomEnter, and the context is nulled only
            // afterwards.
            activeBehavior.OnRoomExit(explorationContext);
            activeBehavior = null;
        }
        explorationContext = null;
    }

    #endregion
}
