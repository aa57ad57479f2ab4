using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Syretec;

/// <summary>
/// Bridges RoomState subscriptions with grid logic.
/// Players set their move state, this controller moves them step-by-step with pathfinding.
/// 
/// Movement: +1 cell every (1.5 / speed) seconds. Speed determines tiles per 1.5 seconds.
/// Faster players move more often. Pathfinding re-evaluates each step.
/// 
/// Usage:
/// - Create one instance per room view
/// - Call Initialize() with communicator and logic
/// - Call SubscribeToPlayer() to start managing a player
/// - Call TickMovement() from Unity Update() to process movement
/// - Call UnsubscribeFromPlayer() to stop managing
/// </summary>
public class GridPlayerController : IDisposable
{
    // Dependencies
    private IGridCommunicator gridCommunicator;
    private GridLogic gridLogic;
    private GridManager gridManager; // For animation control (separate from render state)
    private GridInteractionResolver interactionResolver;
    /// <summary>
    /// Functions-tier communicator (set from <see cref="SetFunctionsCommunicator(IFunctionsCommunicator)"/>),
    /// handed to the improvise intent handler. Null until the viewer's functions communicator is initialized.
    /// </summary>
    private IFunctionsCommunicator functionsCommunicator;
    /// <summary>
    /// The session's <see cref="Syretec.StatsService"/>, handed down via <see cref="SetStatsService"/>.
    /// Used by <see cref="GridHelpIntentResolver"/>.
    /// </summary>
    private Syretec.StatsService stats;
    /// <summary>
    /// Optional host query: returns true if the object with the given id is currently hostile.
    /// Cells under such objects are excluded from pathing; null means no hazards.
    /// </summary>
    private Func<string, bool> isObjectHazardous;
    /// <summary>
    /// Host query: returns true while the player is downed and may not move or act.
    /// </summary>
    private Func<string, bool> isPlayerDowned;
    /// <summary>
    /// Host query: returns true while the player is engaged in dialogue, so world-acting intents
    /// are dropped. Null leaves player movement dialogue-agnostic.
    /// </summary>
    private Func<string, bool> isPlayerDialogueEngaged;
    /// <summary>
    /// Host query: returns true while the whole world is paused. Movement and world-acting verbs
    /// refuse while it's true. See <see cref="WorldActionsSuspended"/>.
    /// </summary>
    private Func<bool> isWorldSuspended;
    /// <summary>
    /// Host query: returns true while the player is dead.
    /// </summary>
    private Func<string, bool> isPlayerDead;
    /// <summary>
    /// Action-economy gate for turn-based mode; null outside combat mode.
    /// </summary>
    private IGridTurnGate turnGate;
    /// <summary>
    /// The session's <see cref="GridPileCoordinator"/>, handed down via <see cref="SetPileCoordinator"/>.
    /// Item verbs route into it; while it's null they are ignored.
    /// </summary>
    private GridPileCoordinator pileCoordinator;
    /// <summary>
    /// Optional swing presentation, handed down via <see cref="SetSwingChoreographer"/>. If present,
    /// <see cref="ProcessInteractIntent"/> brackets an attack-marker swing's resolve with a
    /// wind-up/follow-through; if null, the resolve runs bare.
    /// </summary>
    private IGridSwingChoreographer swingChoreographer;
    /// <summary>
    /// The id of the enterable object this player is inside, or null. While set, movement and
    /// verb intake are frozen.
    /// </summary>
    private Func<string, string> insideEnterableOf;
    /// <summary>
    /// Ask-callback for a voluntary leave at the player's current cell.
    /// </summary>
    private Func<string, bool> leaveEnterable;
    /// <summary>
    /// Places an entity inside the enterable object at the given cell. Null when the viewer can't
    /// host enterables.
    /// </summary>
    private Action<string, int, int> enterEnterableAt;
    /// <summary>
    /// Session <see cref="RoomService"/>, set via <see cref="BindMoveSubmissions"/>. Movement consumes
    /// the "move" submission stream directly (see <see cref="OnMoveSubmissions"/>).
    /// </summary>
    private RoomService roomService;
    /// <summary>
    /// Handler registered via <c>SubscribeSubmissions("move", ...)</c>; held so
    /// <see cref="Dispose"/> can unsubscribe it.
    /// </summary>
    private Action<Dictionary<string, object>> moveSubmissionsHandler;
    /// <summary>
    /// Most recent "move" submission snapshot delivered to <see cref="OnMoveSubmissions"/>.
    /// A player subscribed after that snapshot replays their own move state from here, once,
    /// at subscribe time.
    /// </summary>
    private Dictionary<string, object> latestMoveSubmissions;

    // Tracked players
    private readonly Dictionary<string, bool> subscribedPlayers = new Dictionary<string, bool>();
    // Current movement destination per player
    private readonly Dictionary<string, (int x, int y)> playerDestinations = new Dictionary<string, (int x, int y)>();
    // Time accumulator for movement steps
    private readonly Dictionary<string, float> playerMoveTimers = new Dictionary<string, float>();
    // Cached movement speeds per player (from RoomState.players[].capabilities.speed)
    private readonly Dictionary<string, int> playerSpeeds = new Dictionary<string, int>();
    /// <summary>
    /// One arrival clock per stepping entity: fires <see cref="OnPlayerArrivedAtCell"/> once the
    /// step has landed. Reset at unload, dropped at unsubscribe, rekeyed at rekey.
    /// </summary>
    private readonly GridStepArrivalClock stepArrivals = new GridStepArrivalClock();
    /// <summary>
    /// Reused buffer for arrivals whose clocks ran out this frame — consumed and cleared inside
    /// <see cref="TickPendingArrivals"/>.
    /// </summary>
    private readonly List<GridStepArrivalClock.Arrival> landedScratch = new List<GridStepArrivalClock.Arrival>();

    // Pending envelope verbs per player, drained one at a time.
    private readonly Dictionary<string, Queue<(string kind, Dictionary<string, object> data)>> pendingVerbs
        = new Dictionary<string, Queue<(string kind, Dictionary<string, object> data)>>();
    private readonly HashSet<string> verbDrainsActive = new HashSet<string>();
    /// <summary>
    /// Companion ids that follow like a player, driven by <see cref="UpdateCompanionDestinations"/>.
    /// </summary>
    private readonly HashSet<string> companionIds = new HashSet<string>();
    /// <summary>
    /// Subset of <see cref="companionIds"/> under explicit player control (set by a
    /// <c>moveCompanion</c> intent). Held companions aren't overridden by the follow tick until
    /// <c>companionFollow</c> releases them.
    /// </summary>
    private readonly HashSet<string> heldCompanionIds = new HashSet<string>();
    /// <summary>
    /// Host-driven entities registered via <see cref="RegisterHostEntity"/>. They ride the
    /// ordinary movement pipeline.
    /// </summary>
    private readonly HashSet<string> hostEntityIds = new HashSet<string>();
    /// <summary>
    /// Ids frozen against stepping (hold counts). A counter, not a flag — holds can overlap on one id.
    /// </summary>
    private readonly Dictionary<string, int> movementHolds = new Dictionary<string, int>();
    /// <summary>
    /// Cached result of <see cref="GetPlayerBlocksOccupancyPredicate"/>, so the hot path doesn't
    /// allocate a fresh delegate per call. Built lazily on first query.
    /// </summary>
    private Func<string, bool> cachedPlayerBlocksOccupancy;

    public Action<string, GridImproviseResult> OnImproviseResolved;
    public Action<string, string> OnPlayerSteppedOnTrigger;
    public Action<string> OnEndTurnRequested;
    public Action<string, string, int, int> OnActionIntentReceived;
    public Action<string> OnDisengageRequested;
    public Action<string, Dictionary<string, object>> OnHideRequested;
    public Action<string, int, int> OnPlayerArrivedAtCell;

    /// <summary>True for party companions (<see cref="Syretec.CompanionPartyManager"/> ids).</summary>
    private bool IsCompanion(string entityId)
    {
        return companionIds.Contains(entityId) || Syretec.CompanionPartyManager.IsCompanionId(entityId);
    }

    /// <summary>True for ids the host drives — companions, registered host entities, and roster enemies.</summary>
    private bool IsHostDriven(string entityId)
    {
        return IsCompanion(entityId) || hostEntityIds.Contains(entityId) || GridEnemyRoster.IsEnemyId(entityId);
    }

    // Movement speed: higher = faster. Each player has their own speed from PlayerCapabilities.
    // Speed determines move interval: moveInterval = BASE_MOVE_INTERVAL / playerSpeed
    // Base interval of 1.5s means speed 3 = 0.5s/tile (2 tiles/sec), speed 5 = 0.3s (3.3 tiles/sec)
    private const float BASE_MOVE_INTERVAL = 1.5f;
    /// <summary>
    /// Shortest step interval; any speed above 12 moves at the same pace.
    /// </summary>
    private const float MIN_MOVE_INTERVAL = 0.12f;
    /// <summary>
    /// Longest step interval; speeds 1 and 2 both step every 0.6 s.
    /// </summary>
    private const float MAX_MOVE_INTERVAL = 0.6f;

    /// <summary>
    /// Matches the default wait in WaitForStepToLand.
    /// </summary>
    public const float StepLandTimeoutSeconds = 1.5f;

    /// <summary>
    /// Seconds between step decisions for a given move speed:
    /// <c>BASE_MOVE_INTERVAL / speed</c>, clamped to [<see cref="MIN_MOVE_INTERVAL"/>,
    /// <see cref="MAX_MOVE_INTERVAL"/>]. Speed 3 = 0.5 s/step, speed 5 = 0.3 s/step.
    /// </summary>
    internal static float MoveIntervalForSpeed(int speed)
    {
        // Clamping bounds the step pace. Speed 1 gives 1.5 s, clamped to 0.6. Speed 20 gives
        // 0.075, clamped to 0.12. speed is never zero here because every stored speed is raised to
        // at least 1.
        return Mathf.Clamp(BASE_MOVE_INTERVAL / speed, MIN_MOVE_INTERVAL, MAX_MOVE_INTERVAL);
    }

    /// <summary>
    /// True while the host has frozen movement world-wide. Flipping it on settles every moving
    /// visual to idle; flipping it off resumes processing the queued destinations on the next tick.
    /// </summary>
    private bool movementPaused = false;
    public bool MovementPaused
    {
        get => movementPaused;
        set
        {
            bool wasPaused = movementPaused;
            movementPaused = value;
            // Only the pause TRANSITION settles — re-asserting pause each frame does nothing.
            if (value && !wasPaused)
                SettleWalkingPlayersToIdle();
        }
    }

    private void SettleWalkingPlayersToIdle()
    {
        if (gridManager == null)
            return;
        // Only entities with a queued destination are settled; others are not walking.
        foreach (var playerId in playerDestinations.Keys)
            gridManager.CharacterVisuals.SettlePlayerIdle(playerId);
    }

    /// <summary>
    /// Exposes the resolver to the host viewer.
    /// </summary>
    public GridInteractionResolver InteractionResolver => interactionResolver;

    /// <summary>
    /// True while the entity's step hasn't landed yet.
    /// </summary>
    public bool IsStepInFlight(string entityId) => stepArrivals.IsInFlight(entityId);

    /// <summary>
    /// Waits until the entity's step has landed — arrival clock done and the visual no longer
    /// moving — giving up after <paramref name="timeoutSeconds"/>.
    /// </summary>
    public System.Collections.IEnumerator WaitForStepToLand(string entityId, float timeoutSeconds = StepLandTimeoutSeconds)
    {
        float deadline = Time.realtimeSinceStartup + timeoutSeconds;
        // Uses unscaled real time, so a zero time scale can't stall a waiter past the deadline.
        while (IsStepLanding(entityId) && Time.realtimeSinceStartup < deadline)
            yield return null;
    }

    /// <summary>
    /// Still landing: the step's arrival clock is running OR the visual is still moving.
    /// </summary>
    private bool IsStepLanding(string entityId)
    {
        if (IsStepInFlight(entityId)) return true;
        // The clock can finish before the tween does, so a visual still moving also counts as
        // landing.
        return gridManager != null
            && gridManager.CharacterVisuals.TryGetPlayerVisual(entityId, out var landingVisual)
            && landingVisual != null
            && landingVisual.IsMoving;
    }

    /// <summary>
    /// Initialize the controller with dependencies.
    /// Must be called before SubscribeToPlayer.
    /// </summary>
    public void Initialize(IGridCommunicator communicator, GridLogic logic, RoomData roomData = null, GridManager manager = null)
    {
        gridCommunicator = communicator;
        gridLogic = logic;
        gridManager = manager;
        interactionResolver = new GridInteractionResolver(logic, communicator);
        if (roomData != null)
            interactionResolver.SetRoomData(roomData);
    }

    /// <summary>Back-edge for the functions tier — call once the viewer's functions communicator is up.</summary>
    public void SetFunctionsCommunicator(IFunctionsCommunicator communicator)
    {
        functionsCommunicator = communicator;
    }

    /// <summary>
    /// Registers the session's single "move" submission-stream subscription (a second call, or
    /// a call with a null service, is a no-op).
    /// </summary>
    public void BindMoveSubmissions(RoomService roomService)
    {
        // The first binding wins, so the handler is registered only once and Dispose can
        // unsubscribe exactly that delegate.
        if (roomService == null || this.roomService != null) return;
        this.roomService = roomService;
        moveSubmissionsHandler = OnMoveSubmissions;
        roomService.SubscribeSubmissions("move", moveSubmissionsHandler);
    }

    /// <summary>
    /// Routes every player's move-state dictionary from the submission snapshot to
    /// <see cref="HandleMoveState"/>.
    /// </summary>
    private void OnMoveSubmissions(Dictionary<string, object> submissions)
    {
        // The snapshot is stored even when empty, so a later subscriber's replay sees that no move
        // is pending.
        latestMoveSubmissions = submissions;
        if (submissions == null || submissions.Count == 0) return;
        foreach (var kvp in submissions)
        {
            // Entries that aren't dictionaries are skipped without a warning.
            if (kvp.Value is Dictionary<string, object> stateData)
                HandleMoveState(kvp.Key, stateData);
        }
    }

    /// <summary>
    /// Clears a player's "move" submission. No-op when not connected.
    /// </summary>
    public void ClearMoveSubmission(string playerId)
    {
        if (roomService == null || !roomService.IsConnected || string.IsNullOrEmpty(playerId)) return;
        roomService.ClearSubmission("move", playerId);
    }

    /// <summary>
    /// Whether a player is currently registered with this controller (grid movement participant).
    /// </summary>
    public bool IsRegisteredPlayer(string playerId)
    {
        return !string.IsNullOrEmpty(playerId) && subscribedPlayers.ContainsKey(playerId);
    }

    /// <summary>
    /// Reason a world-acting action from this player is refused right now, or null if they may
    /// act. Covers between-rooms (no grid), downed, engaged-in-dialogue and world suspension.
    /// </summary>
    private string WorldActingRefusal(string playerId)
    {
        // Checks run in a fixed order, so the first matching reason is the one reported. A downed
        // player in dialogue reports "downed".
        if (gridLogic == null) return "between rooms";
        if (isPlayerDowned != null && isPlayerDowned(playerId)) return "downed";
        if (isPlayerDialogueEngaged != null && isPlayerDialogueEngaged(playerId)) return "engaged in dialogue";
        if (WorldActionsSuspended) return "world actions are suspended";
        return null;
    }

    /// <summary>
    /// Reason a voluntary grid move from this player is refused right now, or null if the move
    /// may proceed. <paramref name="ignoringHold"/> exempts the per-player hold counter only.
    /// </summary>
    public string VoluntaryMoveRefusal(string playerId, bool ignoringHold = false)
    {
        if (!IsRegisteredPlayer(playerId)) return "not a grid player";
        string finality = WorldActingRefusal(playerId);
        if (finality != null) return finality;
        string enteredObject = insideEnterableOf?.Invoke(playerId);
        // An entity inside an enterable can't walk; it must leave first.
        if (!string.IsNullOrEmpty(enteredObject)) return $"inside '{enteredObject}'";
        if (MovementPaused) return "movement is paused";
        // Only the hold counter can be bypassed. Downed, dialogue, suspension, enterable and pause
        // refusals still apply.
        if (!ignoringHold && movementHolds.ContainsKey(playerId)) return "movement is held";
        return null;
    }

    /// <summary>
    /// Wires the downed-state and dead queries.
    /// </summary>
    public void SetDownedQueries(Func<string, bool> isDowned, Func<string, bool> isDead)
    {
        isPlayerDowned = isDowned;
        isPlayerDead = isDead;
    }

    /// <summary>
    /// Wires the dialogue-engagement query: returns true while the player is engaged in dialogue.
    /// </summary>
    public void SetDialogueEngagementQuery(Func<string, bool> isEngaged)
    {
        isPlayerDialogueEngaged = isEngaged;
    }

    /// <summary>
    /// Wires the world-suspension query. See <see cref="WorldActionsSuspended"/>.
    /// </summary>
    public void SetWorldSuspensionQuery(Func<bool> isSuspended)
    {
        isWorldSuspended = isSuspended;
    }

    private bool WorldActionsSuspended
        => isWorldSuspended != null && isWorldSuspended();

    /// <summary>
    /// Wired by the host viewer to the session's <see cref="Syretec.StatsService"/>.
    /// </summary>
    public void SetStatsService(Syretec.StatsService statsService)
    {
        stats = statsService;
    }

    /// <summary>
    /// Hands down the session's <see cref="GridPileCoordinator"/> so item verbs route into it.
    /// </summary>
    public void SetPileCoordinator(GridPileCoordinator coordinator)
    {
        pileCoordinator = coordinator;
    }

    /// <summary>
    /// Hands down the swing choreographer so attack swings play their wind-up/follow-through.
    /// </summary>
    public void SetSwingChoreographer(IGridSwingChoreographer choreographer)
    {
        swingChoreographer = choreographer;
    }

    /// <summary>
    /// Wires the enterable-object callbacks.
    /// <paramref name="insideObjectOf"/> reports the player's enterable (null while free);
    /// <paramref name="leaveEnterable"/> asks to step out at the player's cell.
    /// </summary>
    public void SetEnterableExitGate(
        Func<string, string> insideObjectOf,
        Func<string, bool> leaveEnterable,
        Action<string, int, int> enterEnterableAt = null)
    {
        insideEnterableOf = insideObjectOf;
        this.leaveEnterable = leaveEnterable;
        this.enterEnterableAt = enterEnterableAt;
    }

    /// <summary>
    /// Cancels any pending destination for this player and settles the visual to idle. Idempotent.
    /// </summary>
    public void CancelPendingMovement(string playerId)
    {
        playerDestinations.Remove(playerId);
        playerMoveTimers.Remove(playerId);
        if (IsRegisteredPlayer(playerId))
            ClearMoveSubmission(playerId);
        if (gridManager != null && gridManager.CharacterVisuals.TryGetPlayerVisual(playerId, out var visual) && visual != null)
            visual.SettleToIdle();
    }

    /// <summary>
    /// Wires the host viewer's hazard-object predicate. Pathfinding won't route through a
    /// hazardous cell (see <see cref="BuildHazardCells"/>).
    /// </summary>
    public void SetHazardousObjectPredicate(Func<string, bool> predicate)
    {
        isObjectHazardous = predicate;
    }

    /// <summary>
    /// Fires after each step taken, (entityId, fromX, fromY, toX, toY).
    /// </summary>
    public event Action<string, int, int, int, int> OnEntityStepped;

    // === Movement holds ===

    /// <summary>
    /// Increments the entity's freeze counter — while it exceeds zero the entity doesn't step,
    /// and its visual settles immediately.
    /// </summary>
    public void HoldEntityMovement(string entityId)
    {
        if (string.IsNullOrEmpty(entityId)) return;
        // A missing key reads as 0, so the first hold stores 1.
        movementHolds.TryGetValue(entityId, out int existing);
        movementHolds[entityId] = existing + 1;
        if (gridManager != null && gridManager.CharacterVisuals.TryGetPlayerVisual(entityId, out var visual) && visual != null)
            visual.SettleToIdle();
    }

    /// <summary>
    /// Decrements the freeze counter; stepping resumes at zero. A release without a matching hold
    /// is a silent no-op.
    /// </summary>
    public void ReleaseEntityMovement(string entityId)
    {
        if (string.IsNullOrEmpty(entityId)) return;
        if (!movementHolds.TryGetValue(entityId, out int existing)) return;
        // Each hold must be matched by its own release; the key is removed at zero so ContainsKey
        // works as the held test.
        if (existing > 1)
            movementHolds[entityId] = existing - 1;
        else
            movementHolds.Remove(entityId);
    }

    /// <summary>
    /// Wires (or clears, with null) the turn-based action-economy gate. Installing a gate
    /// releases every held companion.
    /// </summary>
    public void SetTurnGate(IGridTurnGate gate)
    {
        turnGate = gate;
        if (gate != null)
            ReleaseAllHeldCompanions();
    }

    /// <summary>
    /// Releases every held companion and clears their held state.
    /// </summary>
    private void ReleaseAllHeldCompanions()
    {
        if (heldCompanionIds.Count == 0) return;
        // Clearing after the loop keeps the set from changing while it is enumerated.
        foreach (var companionId in heldCompanionIds)
            gridCommunicator?.SetCharacterHeldState(companionId, false);
        heldCompanionIds.Clear();
    }

    /// <summary>
    /// Subscribe to RoomState updates for a player with their start position.
    /// </summary>
    public void SubscribeToPlayer(string playerId, int startX, int startY, string startFacing, int speed = 5)
    {
        // Subscribing again is ignored, so position and speed are not reset for a player already
        // tracked.
        if (subscribedPlayers.ContainsKey(playerId))
            return;

        // Warn if spawn point is not walkable (common bug: spawn doesn't match object positions)
        if (!gridLogic.IsWalkable(startX, startY))
        {
            Debug.LogWarning($"[GridPlayerController] Spawn point ({startX},{startY}) is not walkable for player {playerId}. " +
                $"Check room JSON spawnPoints vs object positions.");
        }

        // Set initial position
        gridLogic.SetPlayerPosition(playerId, startX, startY, startFacing);
        gridCommunicator.SetCharacterPosition(playerId, startX, startY);

        // Mark as subscribed
        subscribedPlayers[playerId] = true;

        // Cache player speed for movement timing
        playerSpeeds[playerId] = Mathf.Max(speed, 1);

        // Replay the session's last delivered move state for this player: a move submission that
        // arrived before this subscription was skipped while the player was unsubscribed.
        if (latestMoveSubmissions != null &&
            latestMoveSubmissions.TryGetValue(playerId, out var cachedState) &&
            cachedState is Dictionary<string, object> cachedData)
        {
            HandleMoveState(playerId, cachedData);
        }
    }

    /// <summary>
    /// Registers a party companion: it gets a grid position and uses the same movement pipeline
    /// as players.
    /// </summary>
    public void RegisterCompanion(string companionId, int startX, int startY, string startFacing, int speed = 5)
    {
        if (string.IsNullOrEmpty(companionId))
            return;

        companionIds.Add(companionId);
        playerSpeeds[companionId] = Mathf.Max(speed, 1);
        // The position is only seeded while a room is bound; between rooms only speed and the
        // communicator position are recorded.
        if (gridLogic != null)
            gridLogic.SetPlayerPosition(companionId, startX, startY, startFacing);
        gridCommunicator.SetCharacterPosition(companionId, startX, startY);
    }

    /// <summary>
    /// Removes a companion's grid-side state. The caller destroys the visual and removes the
    /// player object.
    /// </summary>
    public void UnregisterCompanion(string companionId)
    {
        if (string.IsNullOrEmpty(companionId))
            return;

        companionIds.Remove(companionId);
        heldCompanionIds.Remove(companionId);
        ForgetMovementState(companionId);
        gridLogic?.RemovePlayerPosition(companionId);
    }

    /// <summary>
    /// Supplies the per-companion follow anchor (null when none is available).
    /// </summary>
    public void SetCompanionFollowAnchorProvider(Func<string, (int x, int y)?> provider)
    {
        companionAnchorProvider = provider;
    }

    /// <summary>Chebyshev distance a companion keeps from its follow anchor.</summary>
    private const int CompanionFollowDistance = 1;
    private Func<string, (int x, int y)?> companionAnchorProvider;

    /// <summary>
    /// Registers a host-driven entity with its move speed. Uses the same step/animate pipeline
    /// as players.
    /// </summary>
    public void RegisterHostEntity(string entityId, int speed)
    {
        if (string.IsNullOrEmpty(entityId))
            return;

        hostEntityIds.Add(entityId);
        // Speed is stored at least 1 here too. Destinations come later through
        // SetEntityDestination.
        playerSpeeds[entityId] = Mathf.Max(speed, 1);
    }

    public void UnregisterHostEntity(string entityId)
    {
        if (string.IsNullOrEmpty(entityId))
            return;

        hostEntityIds.Remove(entityId);
        ForgetMovementState(entityId);
    }

    /// <summary>
    /// Sets an entity's movement destination and turns its visual toward it.
    /// </summary>
    public void SetEntityDestination(string entityId, int x, int y)
    {
        if (string.IsNullOrEmpty(entityId))
            return;

        playerDestinations[entityId] = (x, y);
        // Only a new entity gets a zero timer and steps on the next tick. A redirected one keeps
        // its running timer, so retargeting doesn't speed up its pace.
        if (!playerMoveTimers.ContainsKey(entityId))
            playerMoveTimers[entityId] = 0f;
        if (gridManager != null)
            gridManager.CharacterVisuals.SetPlayerFacingTowardsGridPosition(entityId, x, y);
    }

    // === Pull-Mode Navigation Bridge ===

    /// <summary>
    /// Unbinds from the current room without tearing down subscriptions: clears the room-scoped
    /// state the next <see cref="RebindToRoom"/> re-seeds, releases held companions and clears
    /// every subscribed player's move submission.
    /// </summary>
    public void UnbindRoom()
    {
        gridLogic = null;
        gridManager = null;
        interactionResolver = null;
        // Speeds and subscriptions survive unbinding; only room-scoped movement data, holds and
        // in-flight arrivals are dropped.
        ClearRoomMovementState();
        ReleaseAllHeldCompanions();
        // Submissions are cleared so the last move state isn't replayed in the next room.
        if (roomService != null && roomService.IsConnected)
            foreach (var playerId in subscribedPlayers.Keys)
                ClearMoveSubmission(playerId);
    }

    /// <summary>
    /// Rebinds the still-subscribed players to a newly loaded room: fresh <see cref="GridLogic"/>
    /// and a resolver over it. Room-scoped movement state is cleared. Each entry of
    /// <paramref name="positions"/> seeds that player's position; null leaves positions empty.
    /// </summary>
    /// <param name="positions">Per-player (x, y, facing) for the new room.</param>
    public void RebindToRoom(GridLogic newLogic, RoomData newRoomData, GridManager newManager,
        IReadOnlyDictionary<string, (int x, int y, string facing)> positions)
    {
        gridLogic = newLogic;
        gridManager = newManager;
        // A new resolver is built because the old one is bound to the previous GridLogic.
        interactionResolver = new GridInteractionResolver(newLogic, gridCommunicator);
        if (newRoomData != null)
            interactionResolver.SetRoomData(newRoomData);
        ClearRoomMovementState();

        if (positions == null) return;
        foreach (var entry in positions)
        {
            // Entries are seeded as given; ids not subscribed here still get a position.
            gridLogic.SetPlayerPosition(entry.Key, entry.Value.x, entry.Value.y, entry.Value.facing);
            gridCommunicator.SetCharacterPosition(entry.Key, entry.Value.x, entry.Value.y);
        }
    }

    /// <summary>
    /// Fires <see cref="OnPlayerArrivedAtCell"/> once per listed player at their current cell.
    /// </summary>
    public void NotifyInitialCells(IEnumerable<string> playerIds)
    {
        // Without a room or ids there are no cells to report.
        if (gridLogic == null || playerIds == null) return;
        foreach (var playerId in playerIds)
        {
            var position = gridLogic.GetPlayerPosition(playerId);
            if (position.HasValue)
                OnPlayerArrivedAtCell?.Invoke(playerId, position.Value.x, position.Value.y);
        }
    }

    /// <summary>Drops every piece of movement bookkeeping tied to one entity id.</summary>
    private void ForgetMovementState(string entityId)
    {
        playerSpeeds.Remove(entityId);
        playerDestinations.Remove(entityId);
        playerMoveTimers.Remove(entityId);
        stepArrivals.Remove(entityId);
    }

    /// <summary>Drops all movement bookkeeping for every tracked entity (room teardown/rebind).</summary>
    private void ClearRoomMovementState()
    {
        playerDestinations.Clear();
        playerMoveTimers.Clear();
        stepArrivals.Clear();
        // Holds don't survive a room change.
        movementHolds.Clear();
    }

    /// <summary>
    /// Unsubscribe from a specific player.
    /// </summary>
    public void UnsubscribeFromPlayer(string playerId)
    {
        // Remove returns false for unknown ids, so unsubscribing twice is a no-op.
        if (!subscribedPlayers.Remove(playerId))
            return;

        ForgetMovementState(playerId);
        pendingVerbs.Remove(playerId);
        ClearMoveSubmission(playerId);
    }

    /// <summary>
    /// Moves every piece of this controller's per-player state from
    /// <paramref name="oldPlayerId"/> to <paramref name="newPlayerId"/>.
    /// </summary>
    public void RekeyPlayer(string oldPlayerId, string newPlayerId)
    {
        if (string.IsNullOrEmpty(oldPlayerId) || string.IsNullOrEmpty(newPlayerId))
            return;
        if (oldPlayerId == newPlayerId)
            return;
        // Only subscribed ids are rekeyed. Companions and host entities keep their ids.
        if (!subscribedPlayers.Remove(oldPlayerId))
            return;

        subscribedPlayers[newPlayerId] = true;
        if (playerSpeeds.TryGetValue(oldPlayerId, out int oldSpeed))
        {
            playerSpeeds.Remove(oldPlayerId);
            playerSpeeds[newPlayerId] = oldSpeed;
        }

        if (playerDestinations.TryGetValue(oldPlayerId, out var oldDestination))
        {
            playerDestinations.Remove(oldPlayerId);
            playerDestinations[newPlayerId] = oldDestination;
        }

        if (playerMoveTimers.TryGetValue(oldPlayerId, out float oldTimer))
        {
            playerMoveTimers.Remove(oldPlayerId);
            playerMoveTimers[newPlayerId] = oldTimer;
        }

        // In-flight arrivals keep running under the new id so the step still lands and fires its
        // events.
        stepArrivals.Rekey(oldPlayerId, newPlayerId);

        var cell = gridLogic?.GetPlayerPosition(oldPlayerId);
        if (cell.HasValue)
        {
            gridLogic.SetPlayerPosition(newPlayerId, cell.Value.x, cell.Value.y, cell.Value.facing);
            // Set before remove, so a room that is still bound never loses track of the player's
            // cell.
            gridLogic.RemovePlayerPosition(oldPlayerId);
        }

        // Verbs queued under the old id are discarded, not moved. A drain already running under
        // the old id ends when it finds no queue.
        pendingVerbs.Remove(oldPlayerId);

        // Replay a move already delivered for the new id, as SubscribeToPlayer does.
        if (latestMoveSubmissions != null &&
            latestMoveSubmissions.TryGetValue(newPlayerId, out var cachedState) &&
            cachedState is Dictionary<string, object> cachedData)
        {
            HandleMoveState(newPlayerId, cachedData);
        }
    }

    /// <summary>
    /// Unsubscribe from all players (cleanup).
    /// </summary>
    public void UnsubscribeAll()
    {
        // Keys are copied first because UnsubscribeFromPlayer removes from subscribedPlayers.
        foreach (var playerId in new List<string>(subscribedPlayers.Keys))
        {
            UnsubscribeFromPlayer(playerId);
        }
    }

    /// <summary>
    /// Tick movement updates. Call this from Unity Update() method.
    /// Processes all players with pending move destinations.
    /// </summary>
    public void TickMovement(float deltaTime)
    {
        if (MovementPaused)
            return;
        if (WorldActionsSuspended)
            return;
        if (gridLogic == null)
            return;

        // Arrivals are fired before the timer scan so a trigger that pauses, suspends or unloads
        // the room stops this tick's steps.
        TickPendingArrivals(deltaTime);
        if (!RoomAllowsMovement)
            return; // an arrival handler may have changed the room

        // Companion follow: update queued destinations before the timer scan.
        UpdateCompanionDestinations();

        // Collect players whose move timers have expired this tick
        var matureThisTick = new List<string>();
        foreach (var kvp in playerDestinations)
        {
            string playerId = kvp.Key;
            // Blocked entities keep their destination but their timer doesn't run, so they resume
            // with the time they had left.
            if (IsBlockedFromStepping(playerId))
                continue;
            if (!playerMoveTimers.ContainsKey(playerId))
                playerMoveTimers[playerId] = 0f;
            playerMoveTimers[playerId] -= deltaTime;
            // A timer may go negative after a long frame. It is reset to a full interval on step,
            // not carried over, so one tick takes at most one step per entity.
            if (playerMoveTimers[playerId] <= 0f)
                matureThisTick.Add(playerId);
        }

        if (matureThisTick.Count == 0)
            return;

        // Sort by speed: fastest player (highest speed number) moves first this tick
        matureThisTick.Sort((a, b) =>
        {
            // Unknown ids sort as speed 1, the slowest.
            int speedA = playerSpeeds.ContainsKey(a) ? playerSpeeds[a] : 1;
            int speedB = playerSpeeds.ContainsKey(b) ? playerSpeeds[b] : 1;
            return speedB.CompareTo(speedA); // highest speed (fastest) first
        });

        foreach (var playerId in matureThisTick)
            AdvancePlayer(playerId);
    }

    /// <summary>True when a room is bound and movement is neither paused nor suspended.</summary>
    private bool RoomAllowsMovement =>
        gridLogic != null && !MovementPaused && !WorldActionsSuspended;

    /// <summary>Whether a player is denied a step this tick — a hold, downed, or the turn gate.</summary>
    private bool IsBlockedFromStepping(string entityId)
    {
        if (movementHolds.ContainsKey(entityId)) return true;
        if (isPlayerDowned != null && isPlayerDowned(entityId)) return true;
        return turnGate != null && !turnGate.CanMove(entityId);
    }

    // === Arrival clocks ===

    /// <summary>
    /// Fires the arrival events for every clock that ran out this tick, fastest entity first.
    /// Stops if the room was unbound mid-batch.
    /// </summary>
    private void TickPendingArrivals(float deltaTime)
    {
        landedScratch.Clear();
        stepArrivals.Tick(deltaTime, landedScratch);
        if (landedScratch.Count == 0) return;
        if (landedScratch.Count > 1)
            landedScratch.Sort((a, b) => GetPlayerSpeed(b.EntityId).CompareTo(GetPlayerSpeed(a.EntityId)));
        foreach (var arrival in landedScratch)
        {
            // An earlier arrival handler can unbind the room; the rest of the batch is then
            // dropped.
            if (gridLogic == null) break; // room unbound mid-batch
            FireArrival(arrival);
        }
        landedScratch.Clear();
    }

    /// <summary>Fires one landed step's arrival and step-on-trigger events.</summary>
    private void FireArrival(GridStepArrivalClock.Arrival arrival)
    {
        if (!arrival.FiresCellEvents) return;
        string entityId = arrival.EntityId;
        // Only fire while the entity still stands on the arrival cell.
        var cell = gridLogic.GetPlayerPosition(entityId);
        // A forced reposition or leap can move the entity away before its clock runs out; the
        // arrival then belongs to a cell it no longer holds.
        if (!cell.HasValue || cell.Value.x != arrival.X || cell.Value.y != arrival.Y) return;

        OnPlayerArrivedAtCell?.Invoke(entityId, arrival.X, arrival.Y);

        // The handler may have unloaded the room.
        if (gridLogic == null) return;
        var roomObjects = gridLogic.GetObjectsAt(arrival.X, arrival.Y);
        foreach (var roomObject in roomObjects)
        {
            if (GridLogic.IsStepOnSensorType(roomObject.Type))
                OnPlayerSteppedOnTrigger?.Invoke(entityId, roomObject.Id);
        }
    }

    /// <summary>
    /// Updates every companion's queued destination toward its follow anchor.
    /// - Downed and held companions are left alone.
    /// - A companion within <see cref="CompanionFollowDistance"/> of its anchor has its destination
    ///   cleared so it settles in place; otherwise it's (re)pointed at the anchor.
    /// </summary>
    private void UpdateCompanionDestinations()
    {
        // Turn-based mode owns companion movement.
        if (turnGate != null)
            return;
        if (companionIds.Count == 0 || companionAnchorProvider == null)
            return;

        foreach (var companionId in companionIds)
        {
            if (isPlayerDowned != null && isPlayerDowned(companionId))
                continue; // downed companions stop following
            if (heldCompanionIds.Contains(companionId))
                continue;
            var companionCell = gridLogic.GetPlayerPosition(companionId);
            var anchor = companionAnchorProvider(companionId);
            // A companion with no cell or no anchor has its destination dropped rather than
            // keeping an old target.
            if (!companionCell.HasValue || !anchor.HasValue)
            {
                SettleCompanion(companionId);
                continue;
            }

            // Chebyshev distance treats diagonals as 1. A companion at (3,3) with anchor (4,4) is
            // at distance 1 and stays put; at (2,2) it is 2 and moves.
            int chebyshev = Mathf.Max(Mathf.Abs(anchor.Value.x - companionCell.Value.x),
                                      Mathf.Abs(anchor.Value.y - companionCell.Value.y));
            if (chebyshev > CompanionFollowDistance)
            {
                // The anchor cell itself is the destination. AdvancePlayer redirects to an
                // adjacent cell when the anchor is occupied.
                playerDestinations[companionId] = (anchor.Value.x, anchor.Value.y);
                if (!playerMoveTimers.ContainsKey(companionId))
                    playerMoveTimers[companionId] = 0f;
            }
            else
            {
                SettleCompanion(companionId);
            }
        }
    }

    private void SettleCompanion(string companionId)
    {
        bool hadDestination = playerDestinations.Remove(companionId);
        playerMoveTimers.Remove(companionId);
        // A companion that had no destination is left alone, so idle isn't restarted each tick.
        if (!hadDestination)
            return;
        // A companion that isn't mid-step returns to idle.
        if (gridManager != null && gridManager.CharacterVisuals.TryGetPlayerVisual(companionId, out var visual) && visual != null && !visual.IsMoving)
            gridManager.CharacterVisuals.PlayPlayerIdle(companionId);
    }

    /// <summary>
    /// True if a companion's step to (nextX, nextY) would land it within
    /// <see cref="CompanionFollowDistance"/> of its follow anchor.
    /// </summary>
    private bool CompanionStepArrivesInFollowRange(string companionId, int nextX, int nextY)
    {
        if (companionAnchorProvider == null)
            return false;
        var anchor = companionAnchorProvider(companionId);
        if (!anchor.HasValue)
            return false;
        // Same distance rule as the follow tick, tested on the cell being stepped into.
        int chebyshev = Mathf.Max(Mathf.Abs(anchor.Value.x - nextX), Mathf.Abs(anchor.Value.y - nextY));
        return chebyshev <= CompanionFollowDistance;
    }

    /// <summary>
    /// Advance a player one step along their path toward destination.
    /// Re-evaluates the path from current position each tick (adapts to moving blockers).
    /// </summary>
    private void AdvancePlayer(string playerId)
    {
        // A pending step lands first, so the next decision starts from the new cell.
        if (stepArrivals.TryLandNow(playerId, out var landed))
        {
            FireArrival(landed);
            // The arrival handler can unbind the room, pause movement or down the entity; stepping
            // on would then act on stale state.
            if (!RoomAllowsMovement || IsBlockedFromStepping(playerId))
                return;
        }

        if (!playerDestinations.TryGetValue(playerId, out var dest))
            return;

        bool isCompanion = IsCompanion(playerId);

        var currentCell = gridLogic.GetPlayerPosition(playerId);
        if (!currentCell.HasValue)
            return;

        if (currentCell.Value.x == dest.x && currentCell.Value.y == dest.y)
        {
            ClearDestination(playerId);
            return;
        }

        var goalCell = (dest.x, dest.y);
        var occupancyPredicate = GetPlayerBlocksOccupancyPredicate();

        // If destination is no longer walkable or is occupied, find closest walkable adjacent cell.
        bool walkable = gridLogic.IsWalkable(dest.x, dest.y);
        // Occupancy is only checked when the cell is walkable, so an unwalkable cell skips the
        // second query.
        bool occupied = walkable && gridLogic.IsOccupiedByPlayer(dest.x, dest.y, playerId, occupancyPredicate);
        if (!walkable || occupied)
        {
            var closestWalkable = gridLogic.FindClosestWalkableAdjacent(
                dest.x, dest.y, currentCell.Value.x, currentCell.Value.y,
                playerId, false,
                occupancyPredicate
            );
            if (closestWalkable.HasValue)
                goalCell = closestWalkable.Value;
        }

        // Check if we're already at the goal (after recomputation)
        if (currentCell.Value.x == goalCell.Item1 && currentCell.Value.y == goalCell.Item2)
        {
            ClearDestination(playerId);
            return;
        }

        var hazardCells = BuildHazardCells();
        var path = gridLogic.FindBestEffortPath(
            currentCell.Value.x, currentCell.Value.y,
            goalCell.Item1, goalCell.Item2, playerId, false,
            hazardCells,
            occupancyPredicate
        );

        // A path needs the start cell plus at least one step, so Count < 2 means no move. The
        // destination is kept and retried after one interval, not dropped.
        if (path == null || path.Count < 2)
        {
            // No viable path this tick — probe again after the same per-step interval.
            playerMoveTimers[playerId] = GetMoveInterval(playerId);
            return;
        }

        // path[0] is the current cell, so path[1] is the single cell taken this tick. The path is
        // rebuilt every step, so moving blockers are routed around.
        var next = path[1];
        string facing = DetermineFacing(
            currentCell.Value.x, currentCell.Value.y,
            next.Item1, next.Item2
        );

        int speed = GetPlayerSpeed(playerId);
        // Animation time equals the step interval, so each visual step ends just as the next
        // decision is due. Speed 5 gives 0.3 s, matching the timer set below.
        var moveSeconds = GetMoveInterval(playerId);

        // SET cell BEFORE visual animation (prevents RoomState echo from snapping visuals to final position)
        // SetPlayerPosition updates GridLogic's internal position tracking
        gridLogic.SetPlayerPosition(playerId, next.Item1, next.Item2, facing);
        gridCommunicator.SetCharacterPosition(playerId, next.Item1, next.Item2);

        // Animate the visual toward the new position over the step's seconds.
        if (gridManager != null)
        {
            // Companions stepping into follow range use the follow-step animation.
            bool isCompanionFollowStep = isCompanion
                && CompanionStepArrivesInFollowRange(playerId, next.Item1, next.Item2);
            gridManager.CharacterVisuals.AnimatePlayerVisualPosition(
                playerId, next.Item1, next.Item2, moveSeconds, speed,
                isCompanionFollowStep);
        }

        playerMoveTimers[playerId] = moveSeconds;
        // The arrival clock starts only after the cell is committed, so FireArrival's position
        // check matches this step's target. Player steps fire cell events and host-driven steps
        // don't, so foes and companions never trip step-on sensors.
        stepArrivals.Begin(playerId, next.Item1, next.Item2, moveSeconds, !IsHostDriven(playerId));
        OnEntityStepped?.Invoke(playerId, currentCell.Value.x, currentCell.Value.y, next.Item1, next.Item2);
        turnGate?.NotifyStepTaken(playerId);
    }

    /// <summary>
    /// True when <paramref name="playerId"/> may step onto (x, y): the cell is walkable AND no
    /// blocking occupant sits there.
    /// </summary>
    private bool CanStepTo(string playerId, int x, int y)
    {
        return gridLogic.IsWalkable(x, y)
            && !gridLogic.IsOccupiedByPlayer(x, y, playerId, GetPlayerBlocksOccupancyPredicate());
    }

    /// <summary>
    /// Publishes forced repositions (entityId, fromX, fromY, toX, toY): sends each new cell,
    /// animates the visual over the reposition seconds plus any fall time, and raises
    /// <see cref="OnForcedReposition"/>.
    /// </summary>
    public void PublishForcedRepositions(IReadOnlyList<(string entityId, int fromX, int fromY, int toX, int toY)> moves)
    {
        if (moves == null)
            return;
        foreach (var (entityId, fromX, fromY, toX, toY) in moves)
        {
            // Extra fall time scales with the ledge drop between the two cells; with no drop only
            // the 0.25 s base applies.
            float seconds = ForcedRepositionSeconds + GridElevation.FallSeconds(GridElevation.WorldHeight(
                GridElevation.LedgeDropLevels(gridLogic, entityId, (fromX, fromY), (toX, toY))));
            // Only the communicator and visual are updated here; GridLogic's position isn't set,
            // and no arrival clock starts.
            gridCommunicator.SetCharacterPosition(entityId, toX, toY);
            gridManager?.CharacterVisuals.AnimatePlayerVisualPosition(entityId, toX, toY, seconds,
                GetPlayerSpeed(entityId), true);
            OnForcedReposition?.Invoke(entityId, (fromX, fromY), (toX, toY), seconds);
        }
    }

    private const float ForcedRepositionSeconds = 0.25f;
    /// <summary>
    /// Fires per forced reposition with the entity, the previous cell, the new cell, and the
    /// animation seconds.
    /// </summary>
    public event Action<string, (int x, int y), (int x, int y), float> OnForcedReposition;

    /// <summary>
    /// Commits a step straight to the target cell. In turn mode, fails if the player hasn't
    /// enough movement left; otherwise spends it.
    /// </summary>
    public bool CommitLeap(string playerId, int toX, int toY, float seconds, int movementCells)
    {
        var cell = gridLogic?.GetPlayerPosition(playerId);
        if (cell == null)
            return false;
        // Movement is checked before anything changes, so a refused leap leaves position and
        // budget untouched. movementCells of 0 or less skips the budget.
        if (turnGate != null && movementCells > 0
            && turnGate.MoveRemainingFor(playerId) < movementCells)
            return false;
        string facing = DetermineFacing(cell.Value.x, cell.Value.y, toX, toY);

        gridLogic.SetPlayerPosition(playerId, toX, toY, facing);
        gridCommunicator.SetCharacterPosition(playerId, toX, toY);
        // seconds sets when the arrival fires; no visual animation is started here.
        stepArrivals.Begin(playerId, toX, toY, seconds, !IsHostDriven(playerId));
        OnEntityStepped?.Invoke(playerId, cell.Value.x, cell.Value.y, toX, toY);
        if (turnGate != null && movementCells > 0)
            turnGate.TrySpendMovement(playerId, movementCells);
        return true;
    }

    /// <summary>
    /// Public access to the controller's occupancy predicate (downed/dead players don't block
    /// cells). Null when no state queries are wired (GridLogic default: everyone blocks).
    /// </summary>
    public Func<string, bool> PlayerBlocksOccupancyPredicate => GetPlayerBlocksOccupancyPredicate();

    /// <summary>
    /// Public access to the controller's current hazard-cell set.
    /// </summary>
    public IReadOnlyCollection<(int x, int y)> HazardCells => BuildHazardCells();

    private Func<string, bool> GetPlayerBlocksOccupancyPredicate()
    {
        // Null tells GridLogic to use its default where every occupant blocks.
        if (isPlayerDowned == null && isPlayerDead == null)
            return null; // GridLogic default: everyone blocks occupancy.

        // Downed or dead players don't block occupancy. Bound once and cached.
        return cachedPlayerBlocksOccupancy ??= playerId =>
            !(isPlayerDowned?.Invoke(playerId) == true) &&
            !(isPlayerDead?.Invoke(playerId) == true);
    }

    /// <summary>
    /// Cells under hazardous objects, excluded from pathing. Recomputed per call so a foe that
    /// moved off a cell immediately re-opens it.
    /// </summary>
    private HashSet<(int x, int y)> BuildHazardCells()
    {
        if (isObjectHazardous == null || gridLogic == null)
            return null;

        // Stays null when nothing is hazardous, so callers get null rather than an empty set.
        HashSet<(int x, int y)> cells = null;
        foreach (var kvp in gridLogic.AllObjects)
        {
            var obj = kvp.Value;
            // Hidden objects don't block pathing.
            if (obj.Hidden) continue;
            if (!isObjectHazardous(obj.Id))
                continue;

            // Multi-cell objects block every cell of their footprint.
            foreach (var (cx, cy) in GridLogic.ExpandMultiCellPositions(obj.Pos, obj.Size))
            {
                cells ??= new HashSet<(int x, int y)>();
                cells.Add((cx, cy));
            }
        }
        return cells;
    }

    /// <summary>
    /// Clear a player's movement destination (usually after reaching goal).
    /// Also returns their visual to idle state.
    /// </summary>
    public void ClearDestination(string playerId)
    {
        playerDestinations.Remove(playerId);
        playerMoveTimers.Remove(playerId);

        // Ensure visual returns to idle state
        if (gridManager != null)
        {
            gridManager.CharacterVisuals.PlayPlayerIdle(playerId);
        }
    }

    /// <summary>
    /// Get the current destination for a player (if any).
    /// </summary>
    public (int x, int y)? GetDestination(string playerId)
    {
        // Missing players give null, not a default cell.
        return playerDestinations.TryGetValue(playerId, out var dest) ? (dest.x, dest.y) : null;
    }

    /// <summary>
    /// Calculate seconds to wait between grid movement steps.
    /// Speed determines tiles per 1.5 seconds: playerSpeed 3 = 0.5s/tile, playerSpeed 5 = 0.3s/tile.
    /// </summary>
    private float GetMoveInterval(string playerId)
    {
        return MoveIntervalForSpeed(GetPlayerSpeed(playerId));
    }

    /// <summary>Entity's current tile speed (1 when unknown).</summary>
    private int GetPlayerSpeed(string playerId)
    {
        // 1 matches the sort fallback in TickMovement, so unknown ids are treated as the slowest.
        return playerSpeeds.ContainsKey(playerId) ? playerSpeeds[playerId] : 1;
    }

    /// <summary>
    /// Applies a player's move state ({ x, y }) as their destination. Refused states clear the
    /// submission; a player inside an enterable is asked to leave; a target equal to the current
    /// cell enters the enterable there when one can be entered; an unchanged destination is a no-op.
    /// </summary>
    public void HandleMoveState(string playerId, Dictionary<string, object> value)
    {
        if (string.IsNullOrEmpty(playerId) || value == null)
            return;
        if (!subscribedPlayers.ContainsKey(playerId))
            return;

        if (!TryReadMoveCell(value, out int targetX, out int targetY))
        {
            Debug.LogWarning($"[GridPlayerController] Invalid move state from {playerId}");
            return;
        }

        // A refused move clears the submission so it isn't replayed later.
        if (WorldActingRefusal(playerId) != null)
        {
            ClearMoveSubmission(playerId);
            return;
        }

        bool insideEnterable = !string.IsNullOrEmpty(insideEnterableOf?.Invoke(playerId));
        // The move isn't dropped after asking to leave; it still goes on to set a destination
        // below.
        if (insideEnterable)
            leaveEnterable?.Invoke(playerId);

        // A move onto the player's own cell enters the enterable object there.
        if (!insideEnterable && enterEnterableAt != null && !IsStepInFlight(playerId)
            && gridLogic.GetPlayerPosition(playerId) is var enterCell && enterCell.HasValue
            && enterCell.Value.x == targetX && enterCell.Value.y == targetY)
        {
            // The destination equals the current cell, so the next AdvancePlayer clears it and
            // plays idle.
            ApplyMoveDestination(playerId, targetX, targetY);
            enterEnterableAt(playerId, targetX, targetY);
            return;
        }

        // Idempotent re-seed guard: re-applying the same destination would reset movement timing.
        if (playerDestinations.TryGetValue(playerId, out var existingDest)
            && existingDest.x == targetX && existingDest.y == targetY)
            return;

        ApplyMoveDestination(playerId, targetX, targetY);
    }

    /// <summary>
    /// Per-player verb intake: queues the verb and starts draining the player's queue unless a
    /// drain is already running.
    /// </summary>
    public void HandleEnvelopeVerb(string playerId, string kind, Dictionary<string, object> data)
    {
        if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(kind))
            return;
        if (!subscribedPlayers.ContainsKey(playerId))
            return;

        if (!pendingVerbs.TryGetValue(playerId, out var queue))
        {
            queue = new Queue<(string, Dictionary<string, object>)>();
            pendingVerbs[playerId] = queue;
        }
        queue.Enqueue((kind, data));
        // Each player has at most one drain, so that player's verbs run strictly in order, one at
        // a time, even across awaits.
        if (verbDrainsActive.Contains(playerId))
            return; // the running drain picks it up
        DrainVerbQueue(playerId);
    }

    private async void DrainVerbQueue(string playerId)
    {
        // Add fails if a drain is already running, so a call that gets past the check above twice
        // can't start a second loop.
        if (!verbDrainsActive.Add(playerId))
            return;
        try
        {
            // The queue is looked up again each pass, because unsubscribe or rekey can remove it
            // during an await.
            while (pendingVerbs.TryGetValue(playerId, out var queue) && queue.Count > 0)
            {
                (string kind, Dictionary<string, object> data) = queue.Dequeue();
                try
                {
                    await ProcessVerbCore(playerId, kind, data);
                }
                catch (Exception e)
                {
                    Debug.LogError($"[GridPlayerController] Unhandled exception processing '{kind}' for {playerId}: {e}");
                }
            }
        }
        finally
        {
            verbDrainsActive.Remove(playerId);
        }
    }

    private async Task ProcessVerbCore(string playerId, string kind, Dictionary<string, object> data)
    {
        // Verbs without a payload still dispatch; handlers see missing keys rather than null.
        data ??= new Dictionary<string, object>();
        // Room state is checked here as each verb is dequeued, not when it arrives, so verbs
        // queued before an unbind are dropped.
        if (gridLogic == null || interactionResolver == null)
        {
            Debug.Log($"[GridPlayerController] Dropping {kind} verb from {playerId} — between rooms");
            return;
        }
        // Downed players are frozen: their verbs are dropped.
        if (isPlayerDowned != null && isPlayerDowned(playerId))
        {
            Debug.Log($"[GridPlayerController] Dropping {kind} verb from downed player {playerId}");
            return;
        }
        // World-acting verbs are dropped while the player is engaged in dialogue.
        if (isPlayerDialogueEngaged != null && isPlayerDialogueEngaged(playerId)
            && IsWorldActingIntent(kind))
        {
            Debug.Log($"[GridPlayerController] Dropping {kind} verb from {playerId} (engaged in dialogue)");
            return;
        }
        // ...and while world actions are suspended.
        if (WorldActionsSuspended && IsWorldActingIntent(kind))
        {
            Debug.Log($"[GridPlayerController] Dropping {kind} verb from {playerId} (world actions suspended)");
            return;
        }

        // Inside an enterable, only leaveObject is answered (by asking to leave); everything else is dropped.
        string enteredObject = insideEnterableOf?.Invoke(playerId);
        if (!string.IsNullOrEmpty(enteredObject))
        {
            if (kind == "leaveObject")
                leaveEnterable?.Invoke(playerId);
            else
                Debug.Log($"[GridPlayerController] Dropping {kind} verb from {playerId} — inside enterable '{enteredObject}'");
            return;
        }

        switch (kind)
        {
            case "interact":
                await ProcessInteractIntent(playerId, data);
                break;

            case "improvise":
                await new GridImproviseIntentHandler(gridCommunicator, functionsCommunicator)
                    .Handle(playerId, data, gridLogic, OnImproviseResolved);
                break;

            case "help":
                // Combat mode: refused unless the player can spend an action.
                if (turnGate != null && turnGate.IsCombatModeActive && !turnGate.CanSpendAction(playerId))
                {
                    Debug.Log($"[GridPlayerController] Dropping help verb from {playerId} — combat mode and it's not their turn (or their action is spent)");
                    break;
                }
                // Help spends an action only when it resolves and combat is active; outside combat
                // it is free.
                if (new GridHelpIntentResolver(stats, isPlayerDowned, isPlayerDead)
                    .Resolve(playerId, data, gridLogic)
                    && turnGate != null && turnGate.IsCombatModeActive)
                {
                    turnGate.TrySpendAction(playerId);
                }
                break;

            case "endTurn":
                OnEndTurnRequested?.Invoke(playerId);
                break;

            case "action":
                ProcessActionIntent(playerId, data);
                break;

            case "disengage":
                OnDisengageRequested?.Invoke(playerId);
                break;

            case "dropItem":
                ProcessDropItemIntent(playerId, data);
                break;
            case "leaveObject":
                // Only meaningful inside an enterable (handled above).
                break;
            case "takeItem":
                ProcessTakeItemIntent(playerId, data);
                break;
            case "placeItem":
                ProcessPlaceItemIntent(playerId, data);
                break;
            case "giveItem":
                ProcessGiveItemIntent(playerId, data);
                break;

            case "moveCompanion":
                ProcessMoveCompanionIntent(playerId, data);
                break;

            case "companionFollow":
                ProcessCompanionFollowIntent(playerId, data);
                break;

            case "hide":
                OnHideRequested?.Invoke(playerId, data);
                break;

            default:
                Debug.LogWarning($"[GridPlayerController] Unknown verb kind '{kind}' from {playerId}");
                break;
        }
    }

    /// <summary>
    /// Verb kinds that act on the world; these are dropped while the player is engaged in dialogue
    /// or world actions are suspended.
    /// </summary>
    internal static bool IsWorldActingIntent(string type)
    {
        switch (type)
        {
            // "move" arrives through submissions, not verbs; it is listed so callers classifying
            // move intents get the same answer.
            case "move":
            case "interact":
            case "action":
            case "help":
            case "improvise":
            case "moveCompanion":
            case "companionFollow":
            case "hide":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Sets a move destination and turns the visual toward it.
    /// </summary>
    private void ApplyMoveDestination(string playerId, int targetX, int targetY)
    {
        playerDestinations[playerId] = (targetX, targetY);
        // Same rule as SetEntityDestination: a running timer is kept so changing target doesn't
        // skip waiting.
        if (!playerMoveTimers.ContainsKey(playerId))
            playerMoveTimers[playerId] = 0f;
        if (gridManager != null)
            gridManager.CharacterVisuals.SetPlayerFacingTowardsGridPosition(playerId, targetX, targetY);
    }

    private static bool TryReadMoveCell(Dictionary<string, object> value, out int x, out int y)
    {
        x = 0;
        y = 0;
        if (!value.TryGetValue("x", out object rawX) || rawX == null) return false;
        if (!value.TryGetValue("y", out object rawY) || rawY == null) return false;
        try
        {
            // Convert.ToInt32 accepts long, double and numeric strings and rounds fractions. An
            // unreadable value returns false instead of throwing.
            x = Convert.ToInt32(rawX);
            y = Convert.ToInt32(rawY);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Validates an action intent and forwards it via <c>OnActionIntentReceived</c>.
    /// Intent shape: <c>{ type:"action", actionId, target:[x,y] }</c>.
    /// </summary>
    private void ProcessActionIntent(string playerId, Dictionary<string, object> intent)
    {
        string actionId = intent.ContainsKey("actionId") ? intent["actionId"]?.ToString() : null;
        if (string.IsNullOrEmpty(actionId))
        {
            Debug.LogWarning($"[GridPlayerController] Action intent from {playerId} has no actionId");
            return;
        }
        if (!intent.ContainsKey("target") || !TryReadCellTarget(intent["target"], out int x, out int y))
        {
            Debug.LogWarning($"[GridPlayerController] Action intent from {playerId} has no valid target");
            return;
        }
        OnActionIntentReceived?.Invoke(playerId, actionId, x, y);
    }

    /// <summary>
    /// Directs a companion to a cell via the ordinary movement pipeline and holds it until
    /// <c>companionFollow</c> releases it. Intent shape: <c>{ type:"moveCompanion", companionId, target:[x,y] }</c>.
    /// Refused in turn-based mode.
    /// </summary>
    private void ProcessMoveCompanionIntent(string playerId, Dictionary<string, object> intent)
    {
        string companionId = intent.ContainsKey("companionId") ? intent["companionId"]?.ToString() : null;
        if (string.IsNullOrEmpty(companionId))
        {
            Debug.LogWarning($"[GridPlayerController] moveCompanion intent from {playerId} has no companionId");
            return;
        }
        if (!intent.ContainsKey("target") || !TryReadCellTarget(intent["target"], out int x, out int y))
        {
            Debug.LogWarning($"[GridPlayerController] moveCompanion intent from {playerId} has no valid target");
            return;
        }
        // Turn mode: the gate owns companion movement.
        if (turnGate != null)
        {
            Debug.Log($"[GridPlayerController] Dropping moveCompanion from {playerId} — turn-based mode owns companion movement");
            return;
        }
        if (!companionIds.Contains(companionId))
        {
            Debug.LogWarning($"[GridPlayerController] moveCompanion intent from {playerId} for unregistered companion '{companionId}'");
            return;
        }
        if (isPlayerDowned != null && isPlayerDowned(companionId))
        {
            Debug.Log($"[GridPlayerController] Dropping moveCompanion from {playerId} — companion '{companionId}' is downed");
            return;
        }
        string enteredObject = insideEnterableOf?.Invoke(companionId);
        if (!string.IsNullOrEmpty(enteredObject))
        {
            Debug.Log($"[GridPlayerController] Dropping moveCompanion from {playerId} — companion '{companionId}' is inside '{enteredObject}'");
            return;
        }
        // Hold first, then the destination.
        bool firstHold = heldCompanionIds.Add(companionId);
        ApplyMoveDestination(companionId, x, y);
        if (firstHold)
            gridCommunicator.SetCharacterHeldState(companionId, true);
    }

    /// <summary>
    /// Releases a commanded companion back to following: drops the held flag, cancels its
    /// pending movement and clears its held state.
    /// </summary>
    private void ProcessCompanionFollowIntent(string playerId, Dictionary<string, object> intent)
    {
        string companionId = intent.ContainsKey("companionId") ? intent["companionId"]?.ToString() : null;
        if (string.IsNullOrEmpty(companionId))
        {
            Debug.LogWarning($"[GridPlayerController] companionFollow intent from {playerId} has no companionId");
            return;
        }
        // Only a companion that was held has its movement cancelled; an ordinary follower's path
        // is kept.
        if (heldCompanionIds.Remove(companionId))
            CancelPendingMovement(companionId);
        // The released state is sent for any registered companion, even if it wasn't held, to keep
        // clients consistent.
        if (companionIds.Contains(companionId))
            gridCommunicator.SetCharacterHeldState(companionId, false);
    }

    /// <summary>
    /// Drops a carried item on the ground at the player's cell via the pile coordinator.
    /// </summary>
    private void ProcessDropItemIntent(string playerId, Dictionary<string, object> intent)
    {
        if (pileCoordinator == null)
            return;
        string itemId = intent.ContainsKey("itemId") ? intent["itemId"]?.ToString() : null;
        if (string.IsNullOrEmpty(itemId))
        {
            Debug.LogWarning($"[GridPlayerController] dropItem intent from {playerId} has no itemId");
            return;
        }
        var cell = gridLogic.GetPlayerPosition(playerId);
        if (cell == null)
        {
            Debug.LogWarning($"[GridPlayerController] dropItem intent from {playerId} with no grid position");
            return;
        }
        pileCoordinator.DropToPile(playerId, itemId, ReadOptionalQty(intent), cell.Value.x, cell.Value.y);
    }

    /// <summary>
    /// Takes an item from an object via the pile coordinator.
    /// </summary>
    private void ProcessTakeItemIntent(string playerId, Dictionary<string, object> intent)
    {
        if (pileCoordinator == null)
            return;
        string objectId = intent.ContainsKey("objectId") ? intent["objectId"]?.ToString() : null;
        string itemId = intent.ContainsKey("itemId") ? intent["itemId"]?.ToString() : null;
        if (string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(itemId))
        {
            Debug.LogWarning($"[GridPlayerController] takeItem intent from {playerId}: missing objectId or itemId");
            return;
        }
        pileCoordinator.TakeFromPile(playerId, objectId, itemId, ReadOptionalQty(intent));
    }

    /// <summary>
    /// Places a carried item into a container object.
    /// </summary>
    private void ProcessPlaceItemIntent(string playerId, Dictionary<string, object> intent)
    {
        if (pileCoordinator == null)
            return;
        string objectId = intent.ContainsKey("objectId") ? intent["objectId"]?.ToString() : null;
        string itemId = intent.ContainsKey("itemId") ? intent["itemId"]?.ToString() : null;
        if (string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(itemId))
        {
            Debug.LogWarning($"[GridPlayerController] placeItem intent from {playerId}: missing objectId or itemId");
            return;
        }
        pileCoordinator.PlaceIntoContainer(playerId, objectId, itemId, ReadOptionalQty(intent));
    }

    /// <summary>
    /// Gives a carried item to an object.
    /// </summary>
    private void ProcessGiveItemIntent(string playerId, Dictionary<string, object> intent)
    {
        if (pileCoordinator == null)
            return;
        string objectId = intent.ContainsKey("objectId") ? intent["objectId"]?.ToString() : null;
        string itemId = intent.ContainsKey("itemId") ? intent["itemId"]?.ToString() : null;
        if (string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(itemId))
        {
            Debug.LogWarning($"[GridPlayerController] giveItem intent from {playerId}: missing objectId or itemId");
            return;
        }
        pileCoordinator.GiveToObject(playerId, objectId, itemId, ReadOptionalQty(intent));
    }

    /// <summary>
    /// Optional <c>qty</c> of an item intent: absent or unreadable → 0, otherwise the requested count.
    /// </summary>
    private static int ReadOptionalQty(Dictionary<string, object> intent)
    {
        // 0 means no quantity was given; what that means is up to the pile coordinator.
        if (!intent.TryGetValue("qty", out object raw) || raw == null)
            return 0;
        try { return Convert.ToInt32(raw); }
        catch (Exception) { return 0; }
    }

    private static bool TryReadCellTarget(object target, out int x, out int y)
    {
        x = 0;
        y = 0;
        // JSON arrays usually arrive as List<object>. long[] is also accepted, and its casts
        // truncate without range checks.
        if (target is List<object> list && list.Count >= 2)
        {
            try
            {
                x = Convert.ToInt32(list[0]);
                y = Convert.ToInt32(list[1]);
                return true;
            }
            catch (Exception) { return false; }
        }
        if (target is long[] arr && arr.Length >= 2)
        {
            x = (int)arr[0];
            y = (int)arr[1];
            return true;
        }
        return false;
    }

    /// <summary>
    /// Dispatches an interact intent to the object's registered action handler.
    /// Intent shape (from viewer): { type:"interact", objectId, action }.
    /// </summary>
    private async Task ProcessInteractIntent(string playerId, Dictionary<string, object> intent)
    {
        string objectId = intent.ContainsKey("objectId") ? intent["objectId"]?.ToString() : null;
        string actionId = intent.ContainsKey("action") ? intent["action"]?.ToString() : null;

        if (string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(actionId))
        {
            Debug.LogWarning($"[GridPlayerController] Invalid interact intent from {playerId}: missing objectId or action");
            return;
        }

        // Combat mode: an attack-marker interaction only resolves when the player can spend an
        // action. Other interactions are never gated.
        bool routesThroughMarker = interactionResolver.RoutesThroughAttackMarker(objectId, actionId);
        // Only attack-marker interactions are gated, and only in combat mode; everything else
        // resolves whatever the turn state.
        bool combatGated = routesThroughMarker && turnGate != null && turnGate.IsCombatModeActive;
        if (combatGated && !turnGate.CanSpendAction(playerId))
        {
            Debug.Log($"[GridPlayerController] Dropping {playerId}'s swing at '{objectId}' — combat mode and it's not their turn (or their action is spent)");
            return;
        }

        // Attack-marker swings play a wind-up/follow-through when a choreographer is set.
        bool isSwing = swingChoreographer != null && routesThroughMarker;
        if (isSwing)
        {
            await swingChoreographer.PlayWindUp(playerId, actionId, objectId);
            // The wind-up is awaited, so the room may have been unbound in between.
            // interactionResolver is nulled by UnbindRoom.
            if (interactionResolver == null)
            {
                // Room unbound mid-wind-up: nothing left to resolve against.
                Debug.Log($"[GridPlayerController] Dropping {playerId}'s swing at '{objectId}' — the room unbound mid-wind-up");
                return;
            }
            // A swing that started outside combat is dropped if combat began during the wind-up,
            // so it can't bypass the turn gate.
            if (!combatGated && routesThroughMarker && turnGate != null
                && turnGate.IsCombatModeActive)
            {
                // Combat started during the wind-up: the ungated swing is dropped.
                Debug.Log($"[GridPlayerController] Dropping {playerId}'s swing at '{objectId}' — a fight broke out during the wind-up");
                return;
            }
            if (combatGated)
            {
                // Re-check the turn after the wind-up.
                if (turnGate == null || !turnGate.CanSpendAction(playerId))
                {
                    Debug.Log($"[GridPlayerController] {playerId}'s swing at '{objectId}' whiffed — their turn ended during the wind-up");
                    return;
                }
            }
        }

        InteractionResult result = await interactionResolver.ResolveInteraction(playerId, objectId, actionId, false);

        if (result.Success)
        {
            Debug.Log($"[GridPlayerController] Interaction resolved: {result.Outcome} on {result.ObjectId}");
            // A landed swing spends the action.
            if (combatGated && IsLandedSwing(result.Outcome) && turnGate != null)
            {
                turnGate.TrySpendAction(playerId);
            }
        }
        else
        {
            Debug.LogWarning($"[GridPlayerController] Interaction failed: {result.ErrorMessage}");
        }

        // The follow-through always plays.
        if (isSwing)
            await swingChoreographer.PlayFollowThrough(playerId, actionId, objectId);
    }

    private static bool IsLandedSwing(InteractionOutcome outcome)
    {
        // ActionConsumed counts as landed, so a swing that hits and does nothing special still
        // costs the action.
        return outcome == InteractionOutcome.ObjectDamaged
            || outcome == InteractionOutcome.ActionConsumed
            || outcome == InteractionOutcome.StartCombat;
    }

    /// <summary>
    /// Determine which facing direction a player should face when moving from point A to point B.
    /// Returns one of 8 values: N, S, E, W, NE, NW, SE, SW.
    /// Cardinal movements (dx or dy is 0) face the cardinal direction.
    /// Diagonal movements face the diagonal corner direction.
    /// </summary>
    public static string DetermineFacing(int fromX, int fromY, int toX, int toY)
    {
        int dx = toX - fromX;
        int dy = toY - fromY;

        // Both non-zero: diagonal movement.
        if (dx != 0 && dy != 0)
        {
            const string vertical = "S";
            const string horizontal = "E"; // positive dx = right = E
            const string horizontalWest = "W"; // negative dx = W
            return (dy > 0 ? vertical : "N") + (dx > 0 ? horizontal : horizontalWest);
        }

        // At least one is zero: cardinal direction
        if (Math.Abs(dx) >= Math.Abs(dy)) // Horizontal dominant (or equal)
        {
            return dx > 0 ? "E" : "W";
        }
        else // Vertical dominant
        {
            return dy > 0 ? "S" : "N";
        }
    }

    /// <summary>
    /// Clean up subscriptions and resources.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribing first clears each player's submission while roomService is still set.
        UnsubscribeAll();
        // Drop the session move-submission subscription too.
        if (roomService != null && moveSubmissionsHandler != null)
            roomService.UnsubscribeSubmissions("move", moveSubmissionsHandler);
        roomService = null;
        moveSubmissionsHandler = null;
        latestMoveSubmissions = null;
        pendingVerbs.Clear();
        stepArrivals.Clear();
        companionIds.Clear();
        heldCompanionIds.Clear();
        companionAnchorProvider = null;
        hostEntityIds.Clear();
    }
}
