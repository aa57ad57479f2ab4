/*
 * Runs one AI-controlled combatant's grid turn as a coroutine. It gathers the visible living
 * opponents, downed opponents and allies, then plans an action, a recipient and an optional stand
 * cell. If it cannot aim yet, it walks toward that cell. It then plays the action through the
 * character visual, or resolves it directly, and ends the turn. TakeTurn starts RunTurn on the
 * injected runner, and every exit from RunTurn finishes with turns.EndAiTurn. The planning helpers
 * are static and take the random source or roll as parameters, so they can be driven without a
 * running turn.
 */
using System.Collections;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

public class GridEnemyTurnAI
{
    /// <summary>
    /// Measured against Time.realtimeSinceStartup, so a walk that never lets the actor aim gives up
    /// after this many real seconds whatever the time scale.
    /// </summary>
    const float MovePhaseTimeoutSeconds = 8f;

    const float TurnStartDelaySeconds = 0.5f;

    const float PreActionDelaySeconds = 0.35f;

    const float PostActionDelaySeconds = 0.8f;

    const float NoActionTurnDelaySeconds = 0.3f;

    /// <summary>
    /// Compared against random.NextDouble(): a roll of 0.2 switches to a downed opponent, while a
    /// roll of 0.35 or 0.6 does not.
    /// </summary>
    internal const double FinishingBlowChance = 0.35;

    readonly ICoroutineRunner coroutineRunner;

    readonly StatsService stats;

    readonly GridManager gridManager;

    readonly GridPlayerController playerController;

    readonly GridActionResolver actionResolver;

    readonly GridTurnBasedCoordinator turns;

    /// <summary>
    /// Ids for which this returns true are skipped by both grid scans; when null, nothing is
    /// skipped.
    /// </summary>
    readonly System.Func<string, bool> isExcluded;

    readonly System.Func<CombatantModel, CombatantModel, bool> isOpponent;

    readonly System.Func<CombatantModel, CombatantModel, bool> isAlly;

    readonly System.Func<bool> useFriendlyFire;

    readonly GridActionChargeTracker chargeTracker;

    readonly System.Random random = new System.Random();

    public GridEnemyTurnAI(
        ICoroutineRunner             coroutineRunner,
        StatsService                 stats,
        GridManager                  gridManager,
        GridPlayerController         playerController,
        GridActionResolver           actionResolver,
        GridTurnBasedCoordinator     turns,
        System.Func<string, bool>    isExcluded     = null,
        System.Func<CombatantModel, CombatantModel, bool> isOpponent = null,
        System.Func<CombatantModel, CombatantModel, bool> isAlly     = null,
        System.Func<bool>            useFriendlyFire = null,
        GridActionChargeTracker      chargeTracker  = null)
    {
        this.coroutineRunner    = coroutineRunner;
        this.stats              = stats;
        this.gridManager        = gridManager;
        this.playerController   = playerController;
        this.actionResolver     = actionResolver;
        this.turns              = turns;
        this.isExcluded         = isExcluded;
        // With the default team tests the actor itself counts as an ally, so ownSide includes the
        // actor whenever it is alive, on the grid and not excluded.
        this.isOpponent         = isOpponent        ?? ((actor, other) => other.team != actor.team);
        this.isAlly             = isAlly            ?? ((actor, other) => other.team == actor.team);
        // Friendly fire defaults to off and is read when the action fires, not at construction.
        this.useFriendlyFire    = useFriendlyFire   ?? (() => false);
        this.chargeTracker      = chargeTracker;
    }

    public void TakeTurn(string enemyId)
    {
        coroutineRunner.StartCoroutine(RunTurn(enemyId));
    }

    IEnumerator RunTurn(string enemyId)
    {
        // Waits before reading any state, so the grid and stats are sampled after this pause
        // rather than when TakeTurn was called.
        yield return new WaitForSeconds(TurnStartDelaySeconds);

        GridLogic logic = gridManager?.Logic;
        CombatantModel actor = stats.Get(enemyId);
        // A missing grid, an unknown actor or a dead actor ends the turn at once, without the
        // no-action pause.
        if (logic == null || actor == null || !actor.IsAlive)
        {
            turns.EndAiTurn(enemyId);
            yield break;
        }

        // Opponents concealed from the actor are left out, so the AI neither plans against them
        // nor counts them as a reason to act.
        List<CombatantModel> opponents = AliveEntitiesOnGrid(
            logic,
            other => isOpponent(actor, other)
                && !GridInvisibilityRules.IsConcealedFrom(actor, other));
        List<CombatantModel> ownSide = AliveEntitiesOnGrid(logic, other => isAlly(actor, other));
        List<CombatantModel> downedOpponents = DownedOpponentsOnGrid(logic, actor);

        Debug.Log($"[GridEnemyTurnAI] {enemyId} ({actor.team}{(actor.hostile ? ", hostile" : string.Empty)}) " +
                  $"turn start — actions [{string.Join(", ", actor.availableActions ?? new List<string>())}], " +
                  $"{opponents.Count} opponent(s), {downedOpponents.Count} downed, {ownSide.Count} on own side");

        // With no one to attack or finish, the turn passes after the short no-action pause.
        if (opponents.Count == 0 && downedOpponents.Count == 0)
        {
            yield return EndTurnWithNoActionDelay(enemyId);
            yield break;
        }

        List<ActionDefinition> actionDefs = ResolveActionDefs(actor);

        ActionDefinition action;
        CombatantModel recipient;
        (int x, int y)? standCell = null;
        // Only downed opponents are visible, so no engagement plan is made: the first damaging
        // action in catalog order goes against the nearest downed one, with no stand cell, so any
        // walk heads for the recipient's anchor.
        if (opponents.Count == 0)
        {
            action = FirstDamagingAction(actionDefs);
            recipient = action != null ? NearestTo(logic, enemyId, downedOpponents) : null;
        }
        else
        {
            var stands = StandCellsFor(logic, enemyId);
            var plan = PlanEngagement(random, logic, enemyId, actor, actionDefs, opponents, ownSide, stands);
            action = plan.Action;
            recipient = plan.Recipient;
            standCell = plan.StandCell;
            Debug.Log($"[GridEnemyTurnAI] {enemyId} plans {action?.id ?? "nothing"} at {recipient?.Id ?? "nobody"} " +
                      $"{(standCell.HasValue ? $"from ({standCell.Value.x},{standCell.Value.y})" : "— out of reach this turn, chasing")}" +
                      $" ({stands.Count} stand cell(s))");

            // Even with a plan, a lucky roll retargets the chosen action onto the nearest downed
            // opponent it can already hit. The stand cell is cleared because
            // PickOpportunisticFinish only returns targets that CanAimNow accepts from the current
            // spot.
            CombatantModel finishTarget = PickOpportunisticFinish(
                logic, enemyId, action, downedOpponents,
                random.NextDouble(), FinishingBlowChance);
            if (finishTarget != null)
            {
                Debug.Log($"[GridEnemyTurnAI] {enemyId} takes a finishing blow at downed {finishTarget.Id}");
                recipient   = finishTarget;
                standCell   = null;
            }
        }

        if (action == null || recipient == null)
        {
            yield return EndTurnWithNoActionDelay(enemyId);
            yield break;
        }

        // A downed recipient is already not alive, so this check only aborts when a living target
        // dies during the walk, not when the turn is a finishing blow.
        bool recipientWasAlive = recipient.IsAlive;
        if (!CanAimNow(logic, enemyId, action, recipient))
        {
            (int x, int y)? aim = standCell ?? AnchorOf(logic, recipient.Id);
            if (aim.HasValue)
            {
                playerController.SetEntityDestination(enemyId, aim.Value.x, aim.Value.y);

                float deadline = Time.realtimeSinceStartup + MovePhaseTimeoutSeconds;
                (int x, int y)? lastAnchor = AnchorOf(logic, enemyId);
                (int x, int y)? lastTarget = AnchorOf(logic, recipient.Id);
                // Polls one frame at a time until the deadline passes, movement runs out or aiming
                // becomes possible. CanAimNow is only re-run when the actor or the recipient has
                // changed cell, not on every frame.
                while (Time.realtimeSinceStartup < deadline && turns.CanMove(enemyId))
                {
                    yield return null;

                    (int x, int y)? anchor = AnchorOf(logic, enemyId);
                    (int x, int y)? target = AnchorOf(logic, recipient.Id);
                    if (anchor != lastAnchor || target != lastTarget)
                    {
                        lastAnchor = anchor;
                        lastTarget = target;
                        if (CanAimNow(logic, enemyId, action, recipient))
                            break;
                    }
                }

                // Drops any path still queued and waits up to 1.5 seconds for the current step to
                // land, so the action is aimed from a settled cell.
                playerController.CancelPendingMovement(enemyId);
                yield return playerController.WaitForStepToLand(enemyId, 1.5f);
            }
        }

        if (recipientWasAlive && !recipient.IsAlive)
        {
            Debug.Log($"[GridEnemyTurnAI] {enemyId} lost {recipient.Id} during the walk — no swing");
            yield return EndTurnWithNoActionDelay(enemyId);
            yield break;
        }

        // The aim cell is computed after movement, so it reflects where both parties actually
        // ended up.
        var targetCell = CellFor(logic, actor, action, recipient, enemyId);
        // The coordinator may have moved on to another turn during the walk; if so the action is
        // skipped and the turn still ends through the no-action path.
        bool turnStillValid = turns.ActiveTurnId == enemyId;
        if (targetCell.HasValue && CanAimNow(logic, enemyId, action, recipient) && turnStillValid)
        {
            yield return new WaitForSeconds(PreActionDelaySeconds);

            GridCharacterVisual visual = null;
            gridManager.CharacterVisuals.TryGetPlayerVisual(enemyId, out visual);

            if (visual != null)
            {
                Vector2 toTargetVec = gridManager.Coordinates.GridToWorldCharacter(targetCell.Value.x, targetCell.Value.y);
                visual.SetFacingDirectionTowardsTargetPosition(toTargetVec);
            }

            bool friendlyFire      = useFriendlyFire();
            // Recipients are previewed before the impact so the choreography can face and target
            // them. The same list is later handed to RewriteWithActualRecipients once the outcome
            // is known.
            List<string> responseTargetIds = actionResolver.PreviewRecipientIds(
                enemyId, action, targetCell.Value.x, targetCell.Value.y,
                friendlyFire);
            // Wrapped in a delegate so the visual decides when the impact lands within its
            // choreography, instead of resolving it up front.
            System.Func<IEnumerator> impactRoutine = () => ActionImpactRoutine(
                enemyId, action,
                targetCell.Value.x, targetCell.Value.y,
                friendlyFire, responseTargetIds);

            if (visual != null)
            {
                yield return visual.PlayActionChoreography(
                    action.id, impactRoutine,
                    () => GridActionTargets.ForRecipients(
                        gridManager, responseTargetIds,
                        targetCell.Value.x, targetCell.Value.y,
                        action, enemyId));
            }
            else
            {
                // Without a visual the action resolves immediately with no animation.
                yield return impactRoutine();
            }

            yield return new WaitForSeconds(PostActionDelaySeconds);
            turns.EndAiTurn(enemyId);
            yield break;
        }

        yield return EndTurnWithNoActionDelay(enemyId);
    }

    IEnumerator EndTurnWithNoActionDelay(string enemyId)
    {
        yield return new WaitForSeconds(NoActionTurnDelaySeconds);
        turns.EndAiTurn(enemyId);
    }

    IEnumerator ActionImpactRoutine(
        string       enemyId,
        ActionDefinition action,
        int          targetX,
        int          targetY,
        bool         friendlyFire,
        List<string> responseTargetIds)
    {
        // The turn can end during the wind-up; then nothing resolves and no charge or action is
        // spent.
        if (turns.ActiveTurnId != enemyId)
        {
            Debug.Log($"[GridEnemyTurnAI] {enemyId}'s {action.id} whiffed — their turn ended during the wind-up");
            yield break;
        }

        var resolution = new GridActionResolution();
        // ResolveStepped yields delay values between steps; zero or negative values continue in
        // the same frame.
        foreach (var wait in actionResolver.ResolveStepped(
                     enemyId, action, targetX, targetY, resolution,
                     friendlyFire: friendlyFire))
            if (wait > 0f)
                yield return new WaitForSeconds(wait);

        GridActionOutcome outcome = resolution.Outcome;

        // A damaging action still smashes explosive props in its footprint when it fails only for
        // lack of a valid target, so a swing at an empty cell can set one off.
        if (action.IsDamaging() &&
            (outcome.Success || outcome.FailReason == "no-valid-target"))
        {
            GridLogic logic = gridManager?.Logic;
            var smashed = GridPropSmasher.SmashAttackableObjectsInFootprint(
                playerController?.InteractionResolver,
                logic, enemyId, action, targetX, targetY,
                GridPropSmasher.ExplosivePropsOnly(
                    logic,
                    gridManager != null ? (System.Func<string, RoomObject>)gridManager.FindRoomObjectById : null));
            if (smashed.Count > 0)
                Debug.Log($"[GridEnemyTurnAI] {enemyId}'s {action.id} also set off [{string.Join(", ", smashed)}]");
        }

        GridActionTargets.RewriteWithActualRecipients(responseTargetIds, outcome);

        // Only a successful use publishes pushes and spends the charge and the action point.
        if (outcome.Success)
        {
            playerController.PublishForcedRepositions(outcome.PushedEntities);

            chargeTracker?.Spend(enemyId, action.id);
            turns.TrySpendAction(enemyId);
            Debug.Log($"[GridEnemyTurnAI] {enemyId} used {action.id} → [{string.Join(", ", outcome.AffectedEntityIds)}]");
        }
        else
        {
            Debug.Log($"[GridEnemyTurnAI] {enemyId} could not use {action.id}: {outcome.FailReason}");
        }
    }

    /// <summary>
    /// Walks every positioned entity, so only combatants placed on the grid are returned, and only
    /// living ones that pass the filter.
    /// </summary>
    List<CombatantModel> AliveEntitiesOnGrid(GridLogic logic, System.Func<CombatantModel, bool> filter)
    {
        var result = new List<CombatantModel>();
        foreach (var kv in logic.AllPlayerPositions)
        {
            if (isExcluded != null && isExcluded(kv.Key)) continue;
            CombatantModel model = stats.Get(kv.Key);
            if (model != null && model.IsAlive && filter(model))
                result.Add(model);
        }
        return result;
    }

    /// <summary>
    /// Downed means not alive but not dead from injuries. The same-team check runs in addition to
    /// isOpponent, so a custom isOpponent cannot make a downed teammate a target.
    /// </summary>
    internal List<CombatantModel> DownedOpponentsOnGrid(GridLogic logic, CombatantModel actor)
    {
        var result = new List<CombatantModel>();
        foreach (var kv in logic.AllPlayerPositions)
        {
            if (isExcluded != null && isExcluded(kv.Key)) continue;

            CombatantModel model = stats.Get(kv.Key);
            if (model == null) continue;
            if (model.IsAlive)                 continue;
            if (model.IsDeadFromInjuries)      continue;
            if (model.team == actor.team)      continue;
            if (!isOpponent(actor, model))     continue;
            if (GridInvisibilityRules.IsConcealedFrom(actor, model)) continue;

            result.Add(model);
        }
        return result;
    }

    /// <summary>
    /// Returns null on missing input, when roll is not below chance, or when the action is not
    /// damaging. Otherwise it picks the aimable downed opponent with the smallest Chebyshev
    /// distance, and on a tie the earlier one in the list wins.
    /// </summary>
    internal static CombatantModel PickOpportunisticFinish(
        GridLogic                 logic,
        string                    enemyId,
        ActionDefinition          action,
        List<CombatantModel>      downedOpponents,
        double                    roll,
        double                    chance)
    {
        if (logic == null || downedOpponents == null || downedOpponents.Count == 0) return null;
        if (roll >= chance)                                                          return null;
        if (!IsDamagingAction(action))                                               return null;

        CombatantModel chosen = null;
        int chosenDist = int.MaxValue;
        foreach (var d in downedOpponents)
        {
            if (!GridReachableTargeting.CanAimNow(action, logic, enemyId, d.Id)) continue;

            int dist = logic.ChebyshevBetweenEntities(enemyId, d.Id);
            if (dist < chosenDist)
            {
                chosenDist = dist;
                chosen     = d;
            }
        }
        return chosen;
    }

    /// <summary>
    /// Only the first step is judged: a non-heal step with power 3 counts as damaging, while power
    /// 0, a heal, or no steps at all do not.
    /// </summary>
    static bool IsDamagingAction(ActionDefinition action)
    {
        var step = action?.steps != null && action.steps.Count > 0 ? action.steps[0] : null;
        return step != null && !step.isHeal && step.power > 0;
    }

    static ActionDefinition FirstDamagingAction(List<ActionDefinition> actionDefs)
    {
        foreach (var a in actionDefs)
            if (IsDamagingAction(a)) return a;
        return null;
    }

    /// <summary>
    /// Keeps the actor's listed order and drops duplicate ids, actions out of charges and ids the
    /// catalog does not know; FirstDamagingAction relies on this order.
    /// </summary>
    List<ActionDefinition> ResolveActionDefs(CombatantModel actor)
    {
        var result = new List<ActionDefinition>();
        var seen   = new HashSet<string>();
        var ids    = actor.availableActions ?? new List<string>();

        foreach (var id in ids)
        {
            if (!seen.Add(id)) continue;
            if (chargeTracker != null && !chargeTracker.CanUse(actor.Id, id)) continue;
            var def = ActionCatalog.Get(id);
            if (def != null) result.Add(def);
        }
        return result;
    }

    /// <summary>
    /// A null StandCell means the probe found no reachable cell to act from, so RunTurn chases the
    /// recipient's anchor instead.
    /// </summary>
    internal readonly struct EngagementPlan
    {
        public EngagementPlan(ActionDefinition action, CombatantModel recipient, (int x, int y)? standCell)
        {
            Action    = action;
            Recipient = recipient;
            StandCell = standCell;
        }

        public ActionDefinition           Action    { get; }

        public CombatantModel             Recipient { get; }

        public (int x, int y)?            StandCell { get; }
    }

    /// <summary>
    /// One landability probe over the reachable stand cells supplies the same canLand test to
    /// action choice and recipient choice, and then yields the stand cell for the chosen pair.
    /// </summary>
    internal static EngagementPlan PlanEngagement(
        System.Random random,
        GridLogic     logic,
        string        enemyId,
        CombatantModel actor,
        List<ActionDefinition> actionDefs,
        List<CombatantModel> opponents,
        List<CombatantModel> ownSide,
        System.Collections.Generic.IReadOnlyList<(int x, int y)> standCells)
    {
        var blocking = GridReachableTargeting.LandabilityProbe(logic, enemyId, standCells);
        System.Func<ActionDefinition, CombatantModel, bool> canLand = blocking.CanLand;

        var action    = CombatActionHeuristics.ChooseAction(random, actor, opponents, ownSide, actionDefs, canLand);
        var recipient = ChooseRecipient(random, logic, enemyId, actor, action, opponents, ownSide, canLand);

        (int x, int y)? standCell = recipient != null
            ? blocking.StandCellFor(action, recipient.Id)
            : (System.ValueTuple<int, int>?)null;
        return new EngagementPlan(action, recipient, standCell);
    }

    /// <summary>
    /// When there is no turn coordinator the move budget is zero, so only the actor's current cell
    /// can qualify as a stand cell.
    /// </summary>
    System.Collections.Generic.List<(int x, int y)> StandCellsFor(GridLogic logic, string enemyId)
    {
        int moveRemaining = turns != null ? turns.MoveRemainingFor(enemyId) : 0;
        return GridReachableTargeting.StandCells(
            logic, enemyId, moveRemaining,
            playerController?.PlayerBlocksOccupancyPredicate,
            playerController?.HazardCells);
    }

    /// <summary>
    /// Uses the heuristic's first planned target when it is on the grid. Otherwise an action aimed
    /// at its own side goes to the lowest-hp positioned ally, chosen among the landable ones or all
    /// allies when none can be landed, and falls back to the actor itself. Any other action goes to
    /// the nearest landable opponent, or the nearest opponent overall.
    /// </summary>
    static CombatantModel ChooseRecipient(
        System.Random random,
        GridLogic logic,
        string enemyId,
        CombatantModel actor,
        ActionDefinition action,
        List<CombatantModel> opponents,
        List<CombatantModel> ownSide,
        System.Func<ActionDefinition, CombatantModel, bool> canLand)
    {
        if (action == null) return null;

        var planned = CombatActionHeuristics.ChooseTargets(random, actor, action, opponents, ownSide, canLand);
        if (planned.Count > 0)
        {
            var chosen = FindModel(planned[0], actor, opponents, ownSide);
            if (chosen != null && logic.GetPlayerPosition(chosen.Id).HasValue)
                return chosen;
        }

        var landable = CombatActionHeuristics.LandableRecipients(actor, action, opponents, ownSide, canLand);
        if (CombatActionHeuristics.AddressesOwnSide(action))
        {
            CombatantModel hurtest = null;
            foreach (var model in landable.Count > 0 ? landable : ownSide)
            {
                if (!logic.GetPlayerPosition(model.Id).HasValue) continue;
                if (hurtest == null || model.hp < hurtest.hp) hurtest = model;
            }
            return hurtest ?? actor;
        }

        return NearestTo(logic, enemyId, landable.Count > 0 ? landable : opponents);
    }

    static CombatantModel FindModel(
        string id, CombatantModel actor,
        List<CombatantModel> opponents, List<CombatantModel> ownSide)
    {
        if (actor != null && actor.Id == id) return actor;
        foreach (var o in opponents) if (o.Id == id) return o;
        foreach (var o in ownSide)  if (o.Id == id) return o;
        return null;
    }

    static (int x, int y)? AnchorOf(GridLogic logic, string entityId)
    {
        var pos = logic.GetPlayerPosition(entityId);
        return pos == null ? null : ((int x, int y)?)(pos.Value.x, pos.Value.y);
    }

    /// <summary>
    /// Returns null when the actor is off the grid; ties keep the earlier candidate, and an empty
    /// list gives null.
    /// </summary>
    static CombatantModel NearestTo(GridLogic logic, string enemyId, List<CombatantModel> candidates)
    {
        if (!logic.GetPlayerPosition(enemyId).HasValue) return null;
        CombatantModel best = null;
        int bestDist = int.MaxValue;
        foreach (var c in candidates)
        {
            int d = logic.ChebyshevBetweenEntities(enemyId, c.Id);
            if (d < bestDist)
            {
                bestDist = d;
                best     = c;
            }
        }
        return best;
    }

    (int x, int y)? CellFor(
        GridLogic logic,
        CombatantModel actor,
        ActionDefinition action,
        CombatantModel recipient,
        string enemyId)
    {
        // A ranged action (gridRange above 0) aimed at someone else targets the recipient's cells;
        // a zero-range or self-targeted action anchors on the actor's own position.
        string anchorId = action.gridRange > 0 && recipient.Id != actor.Id
            ? recipient.Id
            : enemyId;

        var pos = logic.GetPlayerPosition(anchorId);
        if (pos == null) return null;

        var footprint = logic.GetEntityFootprint(anchorId);
        // A 1x1 entity has only its anchor cell, so no search is needed.
        if (footprint.width == 1 && footprint.height == 1)
            return (pos.Value.x, pos.Value.y);

        (int x, int y)? nearestCell = null;
        (int x, int y)? aimableCell = null;
        int nearestDist = int.MaxValue;
        int aimableDist = int.MaxValue;
        // For larger footprints the closest cell the action can aim at wins. For example, if the
        // cell at distance 1 is not aimable but one at distance 2 is, the distance-2 cell is used.
        // Otherwise the closest cell is used, and the anchor is the last fallback.
        foreach (var cell in logic.GetEntityCells(anchorId))
        {
            int d = logic.ChebyshevFromEntity(enemyId, cell.x, cell.y);
            if (d < nearestDist)
            {
                nearestDist = d;
                nearestCell = cell;
            }
            if (d < aimableDist &&
                GridRangeShapes.IsAimableCell(action, logic, enemyId, cell.x, cell.y))
            {
                aimableDist = d;
                aimableCell = cell;
            }
        }
        return aimableCell ?? nearestCell ?? (pos.Value.x, pos.Value.y);
    }

    /// <summary>
    /// Shared aim test for planning, the walk loop and the final check, always measured from the
    /// actor's current position.
    /// </summary>
    bool CanAimNow(GridLogic logic, string enemyId, ActionDefinition action, CombatantModel recipient)
        => GridReachableTargeting.CanAimNow(action, logic, enemyId, recipient.Id);
}
