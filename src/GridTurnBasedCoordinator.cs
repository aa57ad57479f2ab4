using System;
using System.Collections;
using System.Collections.Generic;
using Syretec;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Runs one room's turn order. While active it is the player controller's turn gate, so movement
/// and actions are only allowed to the actor whose turn is seated.
/// </summary>
public class GridTurnBasedCoordinator : IGridTurnGate, IGridOpeningSeatHold
{
    // Safety ceiling on a single player turn, so a dead client must not wedge
    // the world; the explicit End Turn button is the normal way out. An AI
    // turn runs much shorter.
    const float TurnTimeoutSeconds = 60f;
    const float AiTurnTimeoutSeconds = 15f;
    // Longest an opening hold may keep the first turn from being seated.
    const float OpeningHoldCeilingSeconds = 45f;

    readonly GameManager game;
    readonly GridManager gridManager;
    readonly GridPlayerController playerController;
    readonly IGridCommunicator communicator;
    readonly ICoroutineRunner coroutineRunner;
    readonly List<string> order = new List<string>();
    readonly Func<string, bool> isDowned;
    readonly GridTurnOrderSource orderSource;
    readonly GridTurnOrderPortraitsPresenter presenter;

    bool active;
    GridTurnMode mode;
    bool exploreEnteredExplicitly;
    /// <summary>
    /// activeIndex may point into order even while activeIndexValid is false, since AdvanceTurn
    /// steps on from it. Only both together mean a seated turn.
    /// </summary>
    int activeIndex = -1;
    bool activeIndexValid;
    int moveRemaining;
    int actionRemaining;
    float turnTimer;
    /// <summary>
    /// Counts nested reaction windows. An advance requested while any window is open is parked in
    /// deferredAdvance and runs when the last window closes.
    /// </summary>
    int reactionWindowDepth;
    bool deferredAdvance;
    // See IGridOpeningSeatHold. Reset when combat exits — see Exit.
    int openingHoldDepth;
    Coroutine tickCoroutine;
    Coroutine firstTurnCoroutine;
    Func<string, bool> isAiControlled;
    Action<string> aiTurnHandler;
    Func<string, bool> isExcluded;
    Func<bool> enemiesPresentProbe;
    /// <summary>
    /// Actions granted per combat turn. Explore turns always get zero.
    /// </summary>
    int CombatActionsPerTurn = 1;
    /// <summary>
    /// One-shot mark. The named actor's next combat turn starts with no action, then the mark is
    /// cleared.
    /// </summary>
    string preSpentActionActorId;
    readonly GridHastenTurnTracker hastenTracker = new GridHastenTurnTracker();

    public event Action<string> OnTurnStarted;

    public GridTurnBasedCoordinator(GameManager game, GridManager gridManager, GridPlayerController playerController, IGridCommunicator communicator, ICoroutineRunner coroutineRunner, Transform portraitsParent, Func<string, bool> isDowned)
    {
        this.game = game;
        this.gridManager = gridManager;
        this.playerController = playerController;
        this.communicator = communicator;
        this.coroutineRunner = coroutineRunner;
        this.isDowned = isDowned;
        orderSource = new GridTurnOrderSource(DrawnPortraitFor);
        presenter = new GridTurnOrderPortraitsPresenter(orderSource, portraitsParent);
        // The handler is unsubscribed in Dispose, so Dispose must be called before the coordinator
        // is dropped.
        if (this.game?.Stats != null)
        {
            this.game.Stats.OnEntityChanged += HandleEntityChanged;
        }
    }

    public void Dispose()
    {
        if (game?.Stats != null)
        {
            game.Stats.OnEntityChanged -= HandleEntityChanged;
        }
    }

    /// <summary>
    /// Only a status added to the actor currently taking a turn matters. The tracker decides how
    /// many extra moves the new status grants mid-turn.
    /// </summary>
    void HandleEntityChanged(string entityId, CombatantModel model, StatsService.ChangeKind kind)
    {
        if (kind != StatsService.ChangeKind.StatusAdded)
        {
            return;
        }
        if (!active || !activeIndexValid || entityId != ActiveId)
        {
            return;
        }
        // A grant of zero means the status gave no haste bonus, so the published state is left as
        // it is.
        int granted = hastenTracker.OnStatusAdded(model, RunBonusFor(entityId));
        if (granted == 0)
        {
            return;
        }
        moveRemaining += granted;
        Debug.Log($"[GridTurnBasedCoordinator] {entityId} hastened mid-turn: +{granted} moves ({moveRemaining} left)");
        PublishState();
    }

    public bool IsActive => active;
    public GridTurnMode Mode => mode;
    public string ActiveTurnId => ActiveId;
    public IExecutionOrderSource OrderSource => orderSource;
    public Func<string, bool> IsAiControlled => isAiControlled;

    public void SetAiTurnHandler(Func<string, bool> isAiControlled, Action<string> handler)
    {
        SetAiControlled(isAiControlled);
        aiTurnHandler = handler;
    }

    public void SetAiControlled(Func<string, bool> isAiControlled)
    {
        this.isAiControlled = isAiControlled;
    }

    public void SetExclusionFilter(Func<string, bool> isExcluded)
    {
        this.isExcluded = isExcluded;
    }

    public void SetEnemiesPresentProbe(Func<bool> probe)
    {
        enemiesPresentProbe = probe;
    }

    public void SetCombatActionsPerTurn(int actionsPerTurn)
    {
        CombatActionsPerTurn = actionsPerTurn;
    }

    public void MarkActionPreSpent(string actorId)
    {
        preSpentActionActorId = actorId;
    }

    /// <summary>
    /// A Toggle entry counts as explicit, so ExitExplore will not tear it down; only Toggle or
    /// ExitTurnMode will.
    /// </summary>
    public void Toggle()
    {
        if (active)
        {
            Exit();
            return;
        }
        Enter(GridTurnMode.Explore, 0f, explicitEntry: true);
    }

    // Entry points for programmatic control. EnterExplore is a no-op while already
    // active; EnterCombat enters, or upgrades explore to combat, from any state, and
    // firstTurnDelaySeconds gives the first turn a moment for the user to see the queue.
    // ExitExplore exits explore mode only; combat is left through ExitTurnMode.
    public void EnterExplore()
    {
        if (active)
        {
            return;
        }
        Enter(GridTurnMode.Explore);
    }

    public void ExitExplore()
    {
        if (!active || mode != GridTurnMode.Explore)
        {
            return;
        }
        // An explicit player entry is the authority for the explore turn; a
        // later ExitExplore must not tear it down. Automatic explore entries
        // stay non-explicit and exitable.
        if (exploreEnteredExplicitly)
        {
            return;
        }
        Exit();
    }

    public bool ExploreEnteredExplicitly => active && mode == GridTurnMode.Explore && exploreEnteredExplicitly;

    public void EnterCombat(float firstTurnDelaySeconds = 0f)
    {
        if (active)
        {
            if (mode != GridTurnMode.Combat)
            {
                // Explore is upgrading into combat — drop the explicit-entry guard,
                // otherwise a stale exploreEnteredExplicitly would survive the upgrade.
                mode = GridTurnMode.Combat;
                exploreEnteredExplicitly = false;
                // The order is rebuilt because explore and combat admit different participants.
                // For example, AI actors only qualify in combat.
                BuildOrder();
                activeIndex = -1;
                activeIndexValid = false;
                StartFirstTurn(firstTurnDelaySeconds);
            }
            return;
        }
        Enter(GridTurnMode.Combat, firstTurnDelaySeconds);
    }

    // Exits turn-based mode whatever the current mode.
    public void ExitTurnMode()
    {
        Exit();
    }

    void Enter(GridTurnMode enterMode, float firstTurnDelaySeconds = 0f, bool explicitEntry = false)
    {
        if (active)
        {
            return;
        }

        if (gridManager?.Logic == null)
        {
            Debug.LogWarning("[GridTurnBasedCoordinator] No active grid room — cannot enter turn-based mode.");
            return;
        }

        active = true;
        mode = enterMode;
        exploreEnteredExplicitly = explicitEntry && enterMode == GridTurnMode.Explore;
        Debug.Log($"[GridTurnBasedCoordinator] Entering turn-based mode ({enterMode})");
        BuildOrder();

        // Movement queued before entry is dropped, so no one keeps walking outside the turn
        // budget.
        foreach (string id in order)
        {
            playerController.CancelPendingMovement(id);
        }

        playerController.SetTurnGate(this);
        playerController.OnEndTurnRequested += HandleEndTurnRequested;
        presenter.Show();
        activeIndex = -1;
        activeIndexValid = false;
        StartFirstTurn(firstTurnDelaySeconds);

        // Started after the first turn is seated or scheduled. It stops on its own once active
        // goes false.
        tickCoroutine = coroutineRunner.StartCoroutine(TickLoop());
    }

    void StartFirstTurn(float delaySeconds)
    {
        // Replaces any first turn already pending, so an upgrade never seats two first turns.
        CancelPendingFirstTurn();
        // With no delay and no opening hold, the first turn is seated at once.
        if (delaySeconds <= 0f && openingHoldDepth == 0)
        {
            AdvanceTurn();
            return;
        }
        // Show the queue while the opening plays, so the player can see who
        // will act first, then start that first turn when the delay elapses —
        // and only once no opening hold still holds action back. The hold's
        // ceiling keeps a hold that never resolves from wedging the first turn.
        PublishState();
        firstTurnCoroutine = coroutineRunner.StartCoroutine(StartFirstTurnAfterDelay(delaySeconds));
    }

    IEnumerator StartFirstTurnAfterDelay(float delaySeconds)
    {
        if (delaySeconds > 0f)
        {
            yield return new WaitForSeconds(delaySeconds);
        }

        // The ceiling is measured from the end of the delay, not from entry.
        float ceiling = Time.time + OpeningHoldCeilingSeconds;
        while (openingHoldDepth > 0 && Time.time < ceiling)
        {
            yield return null;
        }
        // If the hold never resolved, seat the first turn anyway rather than
        // stalling the whole encounter.
        if (openingHoldDepth > 0)
        {
            Debug.LogWarning("[GridTurnBasedCoordinator] An opening hold was never released — seating the first turn anyway");
            openingHoldDepth = 0;
        }

        firstTurnCoroutine = null;
        // Seat the first turn only if none was seated while waiting.
        if (!activeIndexValid)
        {
            AdvanceTurn();
        }
    }

    void CancelPendingFirstTurn()
    {
        if (firstTurnCoroutine == null)
        {
            return;
        }
        coroutineRunner.StopCoroutine(firstTurnCoroutine);
        firstTurnCoroutine = null;
    }

    void Exit()
    {
        if (!active)
        {
            return;
        }

        // Set first so that AdvanceTurn and Tick bail out if they are reached during teardown.
        active = false;
        // The opening hold is a combat-only entry gate; a combat exit around an
        // unresolved opening must not leave the count armed against any later
        // combat.
        if (mode == GridTurnMode.Combat)
        {
            openingHoldDepth = 0;
        }
        mode = GridTurnMode.Explore;
        exploreEnteredExplicitly = false;
        reactionWindowDepth = 0;
        deferredAdvance = false;
        Debug.Log("[GridTurnBasedCoordinator] Exiting turn-based mode");
        if (tickCoroutine != null)
        {
            coroutineRunner.StopCoroutine(tickCoroutine);
            tickCoroutine = null;
        }
        CancelPendingFirstTurn();

        playerController.SetTurnGate(null);
        playerController.OnEndTurnRequested -= HandleEndTurnRequested;

        // Stop the last turn-taker mid-stride rather than letting it finish.
        if (activeIndexValid && activeIndex >= 0 && activeIndex < order.Count)
        {
            playerController.CancelPendingMovement(order[activeIndex]);
        }

        presenter.Hide();
        orderSource.Clear();
        communicator.ClearTurnState();
        order.Clear();
        activeIndex = -1;
        activeIndexValid = false;
        preSpentActionActorId = null;
    }

    void BuildOrder()
    {
        order.Clear();
        // Seed from the position dictionary, then sort so the order is
        // deterministic.
        foreach (KeyValuePair<string, (int x, int y, string sceneId)> kv in gridManager.Logic.AllPlayerPositions)
        {
            if (isExcluded != null && isExcluded(kv.Key))
            {
                continue;
            }
            order.Add(kv.Key);
        }

        // Faster goes first. For example, speeds 7, 3, 7 for ids "b", "a", "c" give the order b,
        // c, a.
        order.Sort((a, b) =>
        {
            int speedCompare = SpeedOf(b).CompareTo(SpeedOf(a));
            if (speedCompare != 0)
            {
                return speedCompare;
            }
            // Deterministic tiebreak by id for equal-speed participants.
            return string.Compare(a, b, StringComparison.Ordinal);
        });
    }

    int SpeedOf(string id)
    {
        // Negative Speed is clamped to 0, so it cannot invert the order or the base budget.
        return Math.Max(0, game.Stats.GetStat(id, CharacterStat.Speed));
    }

    int BaseBudgetFor(string id)
    {
        return GridCombatStatusRules.BaseMovementBudget(SpeedOf(id));
    }

    int BudgetFor(string id)
    {
        return GridCombatStatusRules.MovementBudget(
            game.Stats?.Get(id),
            BaseBudgetFor(id),
            RunBonusFor(id));
    }

    int RunBonusFor(string id)
    {
        return game?.Equipment?.EquippedEffectTotal(id, EventEffectKind.RunBonus) ?? 0;
    }

    bool CanTakeTurn(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return false;
        }

        if (isExcluded != null && isExcluded(id))
        {
            return false;
        }

        if (gridManager?.Logic == null || !gridManager.Logic.GetPlayerPosition(id).HasValue)
        {
            return false;
        }

        // An AI actor needs combat mode, a registered handler and to be alive. The downed and
        // injury checks below apply only to non-AI participants.
        if (isAiControlled != null && isAiControlled(id))
        {
            return mode == GridTurnMode.Combat && aiTurnHandler != null && game.Stats != null && game.Stats.IsAlive(id);
        }

        // A dead explorer never takes a turn.
        if (game.Stats != null && game.Stats.IsDeadFromInjuries(id))
        {
            return false;
        }

        if (isDowned != null && isDowned(id))
        {
            return false;
        }

        return true;
    }

    bool IsAiTurn(string id)
    {
        return isAiControlled != null && !string.IsNullOrEmpty(id) && isAiControlled(id);
    }

    public void AdvanceTurn()
    {
        if (!active || order.Count == 0)
        {
            return;
        }
        // Any advance consumes a parked one, so it cannot later skip the next seated actor.
        deferredAdvance = false;

        if (activeIndexValid && activeIndex >= 0 && activeIndex < order.Count)
        {
            string ending = order[activeIndex];
            playerController.CancelPendingMovement(ending);
            ProcessCombatTurnEnd(ending);
            ProcessExploreTurnEnd(ending);
        }

        // A second pass runs only if the first one spent a stun. Otherwise a full lap with nobody
        // eligible ends the search. This stops a stunned-only lap from leaving no one seated while
        // others were skipped.
        for (int pass = 0; pass < 2; pass++)
        {
            bool consumedStun = false;
            // Each pass visits every slot once, starting after the current index. The candidate
            // just ending therefore comes last.
            for (int step = 0; step < order.Count; step++)
            {
                // The turn-end processing or a stun tick may have exited turn mode during the
                // loop.
                if (!active || order.Count == 0)
                {
                    return;
                }
                activeIndex = (activeIndex + 1) % order.Count;
                string candidate = order[activeIndex];
                if (!CanTakeTurn(candidate))
                {
                    continue;
                }
                // A stunned combatant loses their turn outright: the order
                // advances past them, their turn-end maintenance still runs,
                // and the stun is spent.
                if (mode == GridTurnMode.Combat
                    && GridCombatStatusRules.ConsumeStunIfStunned(game.Stats, candidate))
                {
                    Debug.Log($"[GridTurnBasedCoordinator] {candidate} is stunned — turn skipped");
                    ProcessCombatTurnEnd(candidate);
                    consumedStun = true;
                    continue;
                }
                bool aiTurn = IsAiTurn(candidate);
                activeIndexValid = true;
                moveRemaining = BudgetFor(candidate);
                // The start-of-turn statuses are recorded so that only statuses added later count
                // as mid-turn haste.
                hastenTracker.BeginTurn(game.Stats?.Get(candidate));
                // Explore is free-roaming so no per-turn action is granted; the combat path
                // grants its configured budget at turn start.
                actionRemaining = mode == GridTurnMode.Combat ? CombatActionsPerTurn : 0;
                if (mode == GridTurnMode.Combat && candidate == preSpentActionActorId)
                {
                    actionRemaining = 0;
                    preSpentActionActorId = null;
                }
                // An AI actor gets a short fuse so a wedged handler advances; a
                // player gets the longer timeout.
                turnTimer = aiTurn ? AiTurnTimeoutSeconds : TurnTimeoutSeconds;
                var stat = game.Stats?.Get(candidate);
                Debug.Log($"[GridTurnBasedCoordinator] Turn start: {candidate} (team={stat?.team.ToString() ?? "?"}{(stat != null && stat.hostile ? ", hostile" : string.Empty)}, ai={aiTurn}, " +
                          $"move={moveRemaining}, actions={actionRemaining})");
                PublishState();
                // Listeners and the AI handler run after state is published. The handler may end
                // the turn synchronously through EndAiTurn, which re-enters AdvanceTurn.
                OnTurnStarted?.Invoke(candidate);
                if (aiTurn)
                {
                    aiTurnHandler?.Invoke(candidate);
                }
                return;
            }
            if (!consumedStun)
            {
                break;
            }
        }

        // No one can take a turn — clear the active turn so the published
        // state doesn't keep showing a turn nobody can take.
        activeIndexValid = false;
        PublishState();
    }

    // Turn-end status maintenance, combat only.
    void ProcessCombatTurnEnd(string entityId)
    {
        if (mode != GridTurnMode.Combat)
        {
            return;
        }
        GridCombatStatusRules.ProcessTurnEnd(game.Stats, entityId);
    }

    // Explore-mode counterpart of ProcessCombatTurnEnd: ticks the
    // Invisibility charge.
    void ProcessExploreTurnEnd(string entityId)
    {
        if (mode != GridTurnMode.Explore)
        {
            return;
        }
        GridInvisibilityRules.TickCharge(game.Stats, entityId);
    }

    // Re-derives the order in-place wherever an entity's Speed changes mid-turn.
    // Keeps the current active turn stable when that actor is still in the
    // order, otherwise resets to "no active turn".
    public void RefreshOrder()
    {
        if (!active)
        {
            return;
        }

        string currentActive = ActiveId;
        BuildOrder();
        // IndexOf returns -1 when the active actor was filtered out or has no position anymore.
        int newIndex = currentActive == null ? -1 : order.IndexOf(currentActive);
        if (newIndex >= 0)
        {
            activeIndex = newIndex;
            PublishState();
            return;
        }

        activeIndex = -1;
        activeIndexValid = false;
        // A pending first-turn start owns seating the first turn once
        // its hold lapses.
        if (firstTurnCoroutine != null)
        {
            PublishState();
            return;
        }
        AdvanceTurn();
    }

    public bool IsCombatModeActive => active && mode == GridTurnMode.Combat;

    public bool CanSpendAction(string actorId)
    {
        return active
            && mode == GridTurnMode.Combat
            && activeIndexValid
            && actorId == ActiveId
            && actionRemaining > 0;
    }

    public bool TrySpendAction(string actorId)
    {
        if (!active || mode != GridTurnMode.Combat)
        {
            return false;
        }

        if (!activeIndexValid || actorId != ActiveId)
        {
            return false;
        }

        if (actionRemaining <= 0)
        {
            return false;
        }

        actionRemaining--;
        PublishState();
        // Spending the last action with no movement left ends a player's turn automatically.
        AutoAdvanceIfSpent(actorId);
        return true;
    }

    // AI turn fully resolved — advance the order. An open reaction window
    // defers the advance until the window closes, just as auto-advance-on-spend
    // does.
    public void EndAiTurn(string entityId)
    {
        if (!active || !activeIndexValid || entityId != ActiveId)
        {
            return;
        }
        if (reactionWindowDepth > 0)
        {
            deferredAdvance = true;
            return;
        }
        AdvanceTurn();
    }

    public void BeginReactionWindow()
    {
        reactionWindowDepth++;
    }

    public void EndReactionWindow()
    {
        // Clamped so an unmatched End call cannot drive the depth negative and swallow a later
        // window.
        reactionWindowDepth = Math.Max(0, reactionWindowDepth - 1);
        if (reactionWindowDepth > 0 || !deferredAdvance)
        {
            return;
        }
        deferredAdvance = false;
        // The deferred advance is dropped if turn mode ended or the turn was cleared while the
        // window was open.
        if (active && activeIndexValid)
        {
            AdvanceTurn();
        }
    }

    public void BeginOpeningHold()
    {
        openingHoldDepth++;
    }

    public void EndOpeningHold()
    {
        // Opening holds are only checked while a first turn is pending. Ending a hold does not
        // itself seat the turn; the waiting coroutine notices on its next frame.
        openingHoldDepth = Math.Max(0, openingHoldDepth - 1);
    }

    void AutoAdvanceIfSpent(string actorId)
    {
        // An AI turn never auto-advances; it ends only through EndAiTurn, the timeout or an
        // ineligible check.
        if (IsAiTurn(actorId))
        {
            return;
        }

        if (moveRemaining > 0 || actionRemaining > 0)
        {
            return;
        }

        if (reactionWindowDepth > 0)
        {
            deferredAdvance = true;
            return;
        }

        AdvanceTurn();
    }

    string ActiveId
    {
        get
        {
            if (!activeIndexValid || activeIndex < 0 || activeIndex >= order.Count)
            {
                return null;
            }
            return order[activeIndex];
        }
    }

    // --- IGridTurnGate ---
    public bool CanMove(string playerId)
    {
        // This is zero for anyone but the active actor, and also when turn mode is off.
        return MoveRemainingFor(playerId) > 0;
    }

    public int MoveRemainingFor(string entityId)
    {
        if (!active || !activeIndexValid || entityId != ActiveId)
        {
            return 0;
        }
        return moveRemaining;
    }

    public void NotifyStepTaken(string playerId)
    {
        SpendMovement(playerId, 1);
    }

    public bool TrySpendMovement(string playerId, int cells)
    {
        if (cells <= 0 || MoveRemainingFor(playerId) < cells)
        {
            return false;
        }
        SpendMovement(playerId, cells);
        return true;
    }

    void SpendMovement(string playerId, int cells)
    {
        // Only steps by the active actor count. Steps by others are ignored without error.
        if (playerId != ActiveId)
        {
            return;
        }

        moveRemaining = Math.Max(0, moveRemaining - cells);
        if (moveRemaining <= 0)
        {
            // Out of movement: drop any queued steps.
            playerController.CancelPendingMovement(playerId);
        }
        PublishState();
        AutoAdvanceIfSpent(playerId);
    }

    void HandleEndTurnRequested(string playerId)
    {
        if (!active || playerId != ActiveId)
        {
            return;
        }
        if (reactionWindowDepth > 0)
        {
            deferredAdvance = true;
            return;
        }
        AdvanceTurn();
    }

    IEnumerator TickLoop()
    {
        while (active)
        {
            Tick(Time.deltaTime);
            yield return null;
        }
    }

    void Tick(float deltaTime)
    {
        if (!active)
        {
            return;
        }

        // A turn-taker may have downed mid-turn; skip them rather than stalling.
        if (activeIndexValid && !CanTakeTurn(ActiveId))
        {
            AdvanceTurn();
            return;
        }

        if (activeIndexValid)
        {
            turnTimer -= deltaTime;
            if (turnTimer <= 0f)
            {
                Debug.Log($"[GridTurnBasedCoordinator] Turn for {ActiveId} timed out — advancing");
                AdvanceTurn();
            }
        }
    }

    // Publishes the turn snapshot, with the order rotated so the active actor
    // leads, and refreshes the portraits.
    void PublishState()
    {
        List<string> rotated = RotatedOrder();
        List<object> reachable = ComputeReachable();
        var snapshot = new Dictionary<string, object>
        {
            { "active", true },
            { "activeId", ActiveId ?? string.Empty },
            { "order", new List<object>(rotated) },
            { "moveRemaining", moveRemaining },
            { "actionRemaining", actionRemaining },
            { "mode", mode == GridTurnMode.Combat ? "combat" : "explore" },
            { "enemiesPresent", mode == GridTurnMode.Combat && enemiesPresentProbe != null && enemiesPresentProbe() },
            { "reachable", reachable }
        };

        // Unix milliseconds at which the current turn times out.
        if (activeIndexValid)
        {
            // This is the wall-clock deadline derived from the remaining timer. For example, 12.5
            // s left gives now + 12500 ms. Because the timer only counts down in Tick, the value
            // is re-derived on each publish.
            snapshot["turnEndsAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (long)(turnTimer * 1000f);
        }

        communicator.PublishTurnState(snapshot);
        RefreshPortraits(rotated);
    }

    List<string> RotatedOrder()
    {
        var rotated = new List<string>(order.Count);
        if (order.Count == 0)
        {
            return rotated;
        }

        // With no seated turn the list starts at index 0. RefreshPortraits then flags that the
        // lead entry is not the active turn.
        int start = activeIndexValid ? activeIndex : 0;
        for (int step = 0; step < order.Count; step++)
        {
            rotated.Add(order[(start + step) % order.Count]);
        }
        return rotated;
    }

    List<object> ComputeReachable()
    {
        var cells = new List<object>();
        string id = ActiveId;
        if (id == null || moveRemaining <= 0)
        {
            return cells;
        }

        var pos = gridManager.Logic.GetPlayerPosition(id);
        if (!pos.HasValue)
        {
            return cells;
        }

        // The search is bounded by the remaining movement, so cells already paid for this turn
        // shrink the set.
        var reachable = gridManager.Logic.GetReachableCells(pos.Value.x, pos.Value.y, moveRemaining, id,
            playerBlocksOccupancy: playerController?.PlayerBlocksOccupancyPredicate);
        foreach ((int x, int y) in reachable)
        {
            cells.Add(new List<object> { x, y });
        }
        return cells;
    }

    // Pushes the queue through the shared order source so the portraits
    // presenter draws it.
    void RefreshPortraits(List<string> rotated)
    {
        var entries = new List<ExecutionOrderEntry>(rotated.Count);
        foreach (string entityId in rotated)
        {
            CombatantModel model = game.Stats?.Get(entityId);
            // A missing model falls back to Cat on the player team, so every id still gets a
            // portrait entry.
            CharacterId character = model != null ? model.Character : CharacterId.CatBurglar;
            Team team = model != null ? model.team : Team.Players;
            // SpeedTone.Default: the coordinator shows speed as a number, so the
            // tone-colouring layer is deliberately left off here.
            entries.Add(new ExecutionOrderEntry(entityId, SpeedOf(entityId), character, team, SpeedTone.Default,
                displayName: ExecutionOrderNaming.DisplayNameFor(team, model != null ? model.CompanionId : null, RosterName(entityId))));
        }
        orderSource.LeadEntryIsActiveTurn = activeIndexValid;
        orderSource.Publish(entries);
    }

    // The character's drawn portrait — what the player sees them fight with, so
    // outfits and equipment show through — or null without a visual.
    Sprite DrawnPortraitFor(string actorId)
    {
        GridCharacterVisualManager visuals = gridManager?.CharacterVisuals;
        if (visuals == null)
        {
            return null;
        }

        return visuals.TryGetPlayerVisual(actorId, out var visual) && visual != null
            ? visual.AppliedDrawingSprite
            : null;
    }

    string RosterName(string id)
    {
        return ExecutionOrderNaming.RosterNameOrNull(game?.players, id);
    }

}
