/*
 * Runs one turn of a large gold snake boss on the combat grid. TakeTurn drives the sequence: the
 * rattle warning goes off, a tail swipe fires if one was planned, the boss slithers toward the
 * nearest living player, and it attacks if it did not swipe. Afterwards it may spit out a
 * swallowed player, and it may raise the warning for next turn. A GoldSnakeTurnPlan instance holds
 * the cross-turn state: the swipe schedule, who is swallowed and who was last released. This class
 * pairs each plan change with grid, communicator, visual and camera updates so that they stay in
 * step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Syretec;

public class GoldSnakeBossAI
{
    private const float TurnStartDelaySeconds = 0.5f;
    private const float StepSeconds = 0.4f;

    /// <summary>
    /// Response names passed to the boss representation's response handler; the warning is switched
    /// on at the end of one turn and off at the start of the next.
    /// </summary>
    public const string RegurgitateResponse = "action.regurgitate";
    public const string BellyFullResponse = "reaction.belly.full";
    public const string BellyEmptyResponse = "reaction.belly.empty";
    public const string RattleWarningOnResponse = "reaction.rattlewarning.on";
    public const string RattleWarningOffResponse = "reaction.rattlewarning.off";
    private const float VictimTravelSeconds = 0.35f;
    private const float VictimShrinkScale = 0.25f;
    private const float RegurgitateMouthMomentSeconds = 0.95f;
    private const float RegurgitateSettleSeconds = 0.2f;
    /// <summary>
    /// Pause between the end of the attack or movement and the start of the spit-out animation.
    /// </summary>
    private const float DelayBeforeRegurgitateSeconds = 0.8f;
    private const float SystemLineDelaySeconds = 1f;
    /// <summary>
    /// Tint applied to a player who has just been spat out; ClearGoldCoat removes it at the start
    /// of the boss's next turn.
    /// </summary>
    private static readonly Color GoldCoatColor = new Color(1f, 0.84f, 0.25f);

    public const string SwallowedLineKey = "lions-labyrinth.finalBoss.swallowed";
    public const string RegurgitateLineKey = "lions-labyrinth.finalBoss.spat";

    private readonly GridExplorationContext context;
    private readonly string enemyId;
    private readonly GoldSnakeTurnPlan plan = new GoldSnakeTurnPlan();
    /// <summary>
    /// Each system line is shown at most once per boss instance; ShowSystemLineOnce sets these
    /// flags.
    /// </summary>
    private bool swallowedLineShown;
    private bool regurgitateLineShown;
    /// <summary>
    /// Cell the current victim was taken from, which FindRegurgitateCell uses as the preferred
    /// landing point; it stays (0,0) until the first swallow.
    /// </summary>
    private (int x, int y) swallowedFromCell;
    /// <summary>
    /// Player currently carrying the gold tint, or null; it is tracked so that the tint can be
    /// removed later.
    /// </summary>
    private string goldCoatedPlayerId;

    public GoldSnakeBossAI(GridExplorationContext context, string enemyId)
    {
        this.context = context;
        this.enemyId = enemyId;
    }

    public IEnumerator TakeTurn(string entityId)
    {
        // The turn is skipped without any visuals if the grid or stats are missing or the boss is
        // dead.
        GridLogic logic = context.GridManager?.Logic;
        Syretec.StatsService stats = context.Game?.Stats;
        if (logic == null || stats == null || !stats.IsAlive(enemyId))
        {
            yield break;
        }

        // The plan decides at the start of the turn whether a swipe fires. A swiping turn still
        // moves but skips the chosen attack below.
        bool tailSwipeThisTurn = plan.BeginTurn();
        // A tint left from the previous spit-out is cleared before anything else happens this
        // turn.
        ClearGoldCoat();
        yield return new WaitForSeconds(TurnStartDelaySeconds);

        ActivateBossResponse(RattleWarningOffResponse);

        if (tailSwipeThisTurn)
        {
            yield return PerformTailSwipe(logic);
        }

        string targetId = NearestLivingPlayer(logic, stats);
        if (targetId != null)
        {
            yield return SlitherToward(logic, targetId);
            if (!tailSwipeThisTurn)
            {
                yield return PerformChosenAttack(logic, stats, targetId);
            }
        }

        // A spit-out is checked after the attack, so a player swallowed this turn can already be
        // released if the plan says so.
        if (plan.ShouldRegurgitate)
        {
            yield return new WaitForSeconds(DelayBeforeRegurgitateSeconds);
            yield return RegurgitateRoutine();
        }
        yield return PlanTailSwipeWarning();
    }

    private IEnumerator PerformChosenAttack(GridLogic logic, Syretec.StatsService stats, string chaseTargetId)
    {
        // Null when the boss is already holding someone or no eligible player is within swallow
        // range.
        string swallowTargetId = FindSwallowTarget(logic, stats);
        (int x, int y, string direction)? chasePosition = logic.GetPlayerPosition(chaseTargetId);
        bool targetAlive = chasePosition.HasValue && stats.IsAlive(chaseTargetId);
        // int.MaxValue keeps a missing or dead chase target out of every range test below.
        int chaseDistance = targetAlive
            ? logic.ChebyshevFromEntity(enemyId, chasePosition.Value.x, chasePosition.Value.y)
            : int.MaxValue;
        // Ranges come from the action catalog, defaulting to 8 for venom and 1 for bite when an
        // entry or range is missing, and are clamped to at least 0.
        int moltenRange = Mathf.Max(0, Syretec.ActionCatalog.Get("MoltenVenom")?.gridRange ?? 8);
        int biteRange = Mathf.Max(0, Syretec.ActionCatalog.Get("Bite")?.gridRange ?? 1);
        (int x, int y, string direction)? midBossPosition = logic.GetPlayerPosition(enemyId);
        (int width, int height) footprint = logic.GetEntityFootprint(enemyId);
        // Line of sight is traced from the boss's whole footprint, not just its anchor cell.
        bool hasLos = targetAlive && midBossPosition.HasValue &&
            GridRangeShapes.HasLineOfSightFromFootprint(logic, midBossPosition.Value.x, midBossPosition.Value.y, footprint.width, footprint.height, chasePosition.Value.x, chasePosition.Value.y);
        bool moltenCanSee = targetAlive && chaseDistance <= moltenRange && hasLos;

        // The plan picks among the options whose flags are true. Any result other than these three
        // names means no attack this turn.
        string chosen = plan.ChooseAttack(swallowTargetId != null, moltenCanSee, targetAlive && chaseDistance <= biteRange);
        if (chosen == "Swallow")
        {
            (int x, int y, string direction)? targetPosition = logic.GetPlayerPosition(swallowTargetId);
            // The target's position is read again; if the target has no cell, the swallow is
            // abandoned.
            if (!targetPosition.HasValue)
            {
                yield break;
            }
            yield return SwallowSequence(logic, swallowTargetId, targetPosition.Value.x, targetPosition.Value.y);
        }
        else if (chosen == "MoltenVenom")
        {
            // This reads chasePosition.Value directly, so this branch and the bite branch need the
            // chase target to have a grid position.
            yield return PerformCatalogAction("MoltenVenom", chasePosition.Value.x, chasePosition.Value.y);
            plan.NoteMoltenVenomFired();
        }
        else if (chosen == "Bite")
        {
            yield return PerformCatalogAction("Bite", chasePosition.Value.x, chasePosition.Value.y);
        }
    }

    private IEnumerator PerformTailSwipe(GridLogic logic)
    {
        (int x, int y)? bodyCenter = BodyCenterCell(logic);
        if (!bodyCenter.HasValue)
        {
            yield break;
        }

        // The swipe is aimed at the boss's own centre cell and skips turning, since it has no
        // outside target.
        yield return PerformCatalogAction("TailSwipe", bodyCenter.Value.x, bodyCenter.Value.y, faceTarget: false);
        plan.NoteTailSwipeFired();
    }

    private IEnumerator PlanTailSwipeWarning()
    {
        // When the plan schedules a swipe for next turn, the rattle warning is shown with a pause
        // on each side so players can notice it.
        if (!plan.PlanNextTurn())
        {
            yield break;
        }

        yield return new WaitForSeconds(TurnStartDelaySeconds);
        ActivateBossResponse(RattleWarningOnResponse);
        yield return new WaitForSeconds(TurnStartDelaySeconds);
    }

    private string FindSwallowTarget(GridLogic logic, Syretec.StatsService stats)
    {
        // The boss can hold only one player at a time.
        if (plan.SwallowedPlayerId != null)
        {
            return null;
        }

        int range = Mathf.Max(0, Syretec.ActionCatalog.Get("Swallow")?.gridRange ?? 1);
        string bestId = null;
        int bestDistance = int.MaxValue;
        foreach (KeyValuePair<string, (int x, int y, string direction)> entry in logic.AllPlayerPositions)
        {
            string candidateId = entry.Key;
            // Other enemies, dead players and players excluded from combat are never candidates.
            if (candidateId == enemyId || GridEnemyRoster.IsEnemyId(candidateId) ||
                !stats.IsAlive(candidateId) ||
                (context.CombatCoordinator != null && context.CombatCoordinator.IsCombatExcluded(candidateId)))
            {
                continue;
            }
            if (!CanSwallow(candidateId))
            {
                continue;
            }
            int distance = logic.ChebyshevFromEntity(enemyId, entry.Value.x, entry.Value.y);
            // Candidates beyond swallow range, or farther than the current best, are skipped
            // before the tie-break check.
            if (distance > range || distance > bestDistance)
            {
                continue;
            }

            // On equal distance, the candidate replaces the current best only when the best is the
            // player spat out last time. That player therefore loses every tie: if A was last
            // released and A and B are both at distance 1, B is chosen in either scan order. Other
            // ties keep the first candidate found.
            bool isEarlierTieBreak = distance == bestDistance && bestId == plan.LastRegurgitatedPlayerId;
            if (distance < bestDistance || isEarlierTieBreak)
            {
                bestDistance = distance;
                bestId = candidateId;
            }
        }
        return bestId;
    }

    private (int x, int y)? BodyCenterCell(GridLogic logic)
    {
        (int x, int y, string direction)? anchor = logic.GetPlayerPosition(enemyId);
        if (!anchor.HasValue)
        {
            return null;
        }

        (int width, int height) footprint = logic.GetEntityFootprint(enemyId);
        // Integer halving gives the middle cell of odd footprints and the lower-index middle cell
        // of even ones. For example, 3x3 anchored at (4,6) gives (5,7), and 2x2 anchored at (4,6)
        // gives (4,6).
        return (anchor.Value.x + (footprint.width - 1) / 2, anchor.Value.y + (footprint.height - 1) / 2);
    }

    private IEnumerator PerformCatalogAction(string actionId, int targetX, int targetY, bool faceTarget = true)
    {
        if (faceTarget)
        {
            FaceTowardsCell(targetX, targetY);
            // The boss waits for its turn toward the target to finish, so the attack animation
            // starts facing the right way.
            yield return WaitUntilFacingSettled();
        }

        Syretec.ActionDefinition action = Syretec.ActionCatalog.Get(actionId);
        // Recipients are previewed before resolving. The same list instance goes to the impact
        // callback, which rewrites it from the real outcome, and to the target-provider lambda,
        // which reads it when the choreography calls it.
        List<string> responseTargetIds = PreviewRecipients(action, targetX, targetY);
        yield return PlayAttackChoreography(action, targetX, targetY, responseTargetIds, () => ResolveAttack(action, targetX, targetY, responseTargetIds));
    }

    private IEnumerator SlitherToward(GridLogic logic, string targetId)
    {
        GridCharacterVisualManager visualManager = context.GridManager?.CharacterVisuals;
        // Speed gives the step count used by the plan's budget and the animation, treated as 0
        // when stats are missing.
        int travelSteps = Mathf.Max(0, context.Game?.Stats?.GetStat(enemyId, Syretec.CharacterStat.Speed) ?? 0);
        int budget = GoldSnakeTurnPlan.SlitherBudget(context.Game?.Stats?.Get(enemyId), travelSteps);

        // Positions are read again on every step, and the loop ends early when the target or boss
        // loses its cell, when the target is adjacent (distance 1 or less), or when no
        // neighbouring cell gets closer.
        for (int step = 0; step < budget; step++)
        {
            (int x, int y, string direction)? targetPosition = logic.GetPlayerPosition(targetId);
            (int x, int y, string direction)? ownPosition = logic.GetPlayerPosition(enemyId);
            if (!targetPosition.HasValue || !ownPosition.HasValue)
            {
                yield break;
            }
            if (logic.ChebyshevFromEntity(enemyId, targetPosition.Value.x, targetPosition.Value.y) <= 1)
            {
                yield break;
            }

            (int x, int y)? nextCell = BestStep(logic, ownPosition.Value.x, ownPosition.Value.y, targetPosition.Value.x, targetPosition.Value.y);
            if (!nextCell.HasValue)
            {
                yield break;
            }
            // Grid logic is moved first, so the next iteration and BestStep see the new anchor.
            // The communicator and visuals then follow, keeping the old facing direction in logic.
            logic.SetPlayerPosition(enemyId, nextCell.Value.x, nextCell.Value.y, ownPosition.Value.direction);
            context.GridCommunicator?.SetCharacterPosition(enemyId, nextCell.Value.x, nextCell.Value.y);
            visualManager?.SetPlayerFacingTowardsGridPosition(enemyId, targetPosition.Value.x, targetPosition.Value.y);
            visualManager?.AnimatePlayerVisualPosition(enemyId, nextCell.Value.x, nextCell.Value.y, StepSeconds, travelSteps, false);
            // Each step blocks for its animation time, so the slither plays one cell after
            // another.
            yield return new WaitForSeconds(StepSeconds);
        }
    }

    private (int x, int y)? BestStep(GridLogic logic, int anchorX, int anchorY, int targetX, int targetY)
    {
        (int width, int height) footprint = logic.GetEntityFootprint(enemyId);
        // Distances are measured from the whole footprint rectangle, and only moves that strictly
        // beat the current distance are accepted.
        int bestDistance = GridActionResolver.RectChebyshev(anchorX, anchorY, footprint.width, footprint.height, targetX, targetY);
        (int x, int y)? best = null;
        for (int deltaX = -1; deltaX <= 1; deltaX++)
        {
            for (int deltaY = -1; deltaY <= 1; deltaY++)
            {
                if (deltaX == 0 && deltaY == 0)
                {
                    continue;
                }
                int candidateX = anchorX + deltaX;
                int candidateY = anchorY + deltaY;
                // Each of the 8 neighbouring anchors is tested for the whole footprint through
                // CanEntityOccupy.
                if (!logic.CanEntityOccupy(enemyId, candidateX, candidateY))
                {
                    continue;
                }
                int candidateDistance = GridActionResolver.RectChebyshev(candidateX, candidateY, footprint.width, footprint.height, targetX, targetY);
                // A strict comparison means ties go to the first candidate in scan order, with
                // deltaX from -1, then deltaY from -1. A null result means the boss is stuck or
                // cannot get closer.
                if (candidateDistance < bestDistance)
                {
                    bestDistance = candidateDistance;
                    best = (candidateX, candidateY);
                }
            }
        }
        return best;
    }

    private string NearestLivingPlayer(GridLogic logic, Syretec.StatsService stats)
    {
        string bestId = null;
        int bestDistance = int.MaxValue;
        foreach (KeyValuePair<string, (int x, int y, string direction)> entry in logic.AllPlayerPositions)
        {
            string candidateId = entry.Key;
            if (candidateId == enemyId || GridEnemyRoster.IsEnemyId(candidateId) ||
                !stats.IsAlive(candidateId) ||
                (context.CombatCoordinator != null && context.CombatCoordinator.IsCombatExcluded(candidateId)))
            {
                continue;
            }

            // This uses the same filters and tie-break as FindSwallowTarget, but with no range
            // limit and no swallow rules.
            int distance = logic.ChebyshevFromEntity(enemyId, entry.Value.x, entry.Value.y);
            bool isEarlierTieBreak = distance == bestDistance && bestId == plan.LastRegurgitatedPlayerId;
            if (distance < bestDistance || isEarlierTieBreak)
            {
                bestDistance = distance;
                bestId = candidateId;
            }
        }
        return bestId;
    }

    private bool CanSwallow(string targetId)
    {
        if (plan.SwallowedPlayerId != null)
        {
            return false;
        }

        GridLogic logic = context.GridManager?.Logic;
        Syretec.StatsService stats = context.Game?.Stats;
        if (logic == null || stats == null)
        {
            return false;
        }

        // Counts living non-enemy players other than the boss and the candidate, so it tells
        // whether anyone would be left standing after the swallow.
        int livingPlayerCount = 0;
        foreach (KeyValuePair<string, (int x, int y, string direction)> entry in logic.AllPlayerPositions)
        {
            if (entry.Key == enemyId || entry.Key == targetId || GridEnemyRoster.IsEnemyId(entry.Key) || !stats.IsAlive(entry.Key))
            {
                continue;
            }
            livingPlayerCount++;
        }

        // A swallow is allowed in a game with one player or no player table. Otherwise at least
        // one other living player must remain, so the last survivor of a group is never swallowed.
        return context.Game?.Players == null ||
               context.Game.Players.Count <= 1 ||
               livingPlayerCount > 0;
    }

    private IEnumerator SwallowSequence(GridLogic logic, string targetId, int targetX, int targetY)
    {
        FaceTowardsCell(targetX, targetY);
        yield return WaitUntilFacingSettled();

        GridCharacterVisual bossVisual = BossVisual();
        if (bossVisual != null)
        {
            // The camera closes in on the boss for the swallow and returns to all players once the
            // choreography ends.
            context.CameraController?.SetFocusOnTransform(bossVisual.transform, profile: GridCameraController.FocusProfile.Closeup);
        }

        Syretec.ActionDefinition action = Syretec.ActionCatalog.Get("Swallow");
        List<string> responseTargetIds = PreviewRecipients(action, targetX, targetY);
        // The swallow's impact is a whole routine, covering the pull into the mouth and the grid
        // removal, run at the choreography's impact moment.
        yield return PlayAttackChoreography(action, targetX, targetY, responseTargetIds, () =>
            SwallowImpactRoutine(logic, action, targetId, targetX, targetY, responseTargetIds));
        context.CameraController?.SetFocusAllPlayers();
    }

    private IEnumerator SwallowImpactRoutine(GridLogic logic, Syretec.ActionDefinition action, string targetId, int targetX, int targetY, List<string> responseTargetIds)
    {
        GridCharacterVisualManager visuals = context.GridManager?.CharacterVisuals;
        GoldSnakeVisualDriver bossDriver = BossDriver(out GridCharacterVisual _);
        GridCharacterVisual victimVisual = null;
        Vector3 victimScale = Vector3.one;
        if (visuals != null && visuals.TryGetPlayerVisual(targetId, out victimVisual) && victimVisual != null)
        {
            victimScale = victimVisual.transform.localScale;
            victimVisual.StopMove();
            // The mouth position is read on every frame through the lambda, so the victim follows
            // a moving mouth. Without a driver, the victim shrinks in place.
            yield return TravelVictim(victimVisual,
                () => bossDriver != null ? bossDriver.MouthWorldPosition : victimVisual.transform.position,
                victimScale, victimScale * VictimShrinkScale, easeIn: true);
        }
        else
        {
            // With no victim visual, the same travel time is waited so the timing matches.
            yield return new WaitForSeconds(VictimTravelSeconds);
        }

        // Damage resolves only after the victim reaches the mouth, and the victim leaves the grid
        // only after that.
        yield return ResolveAttack(action, targetX, targetY, responseTargetIds);
        plan.NoteSwallowed(targetId);
        swallowedFromCell = (targetX, targetY);
        context.PlayerController?.CancelPendingMovement(targetId);
        // Pending movement is cancelled before the victim's grid position is removed, and the
        // communicator then records the victim as inside the boss.
        logic.RemovePlayerPosition(targetId);
        context.GridCommunicator?.SetCharacterInsideObject(targetId, enemyId);
        visuals?.SetPlayerVisualHidden(targetId, true);
        if (victimVisual != null)
        {
            // Scale is restored while the visual is hidden, because RegurgitateRoutine reads
            // localScale as the victim's full size.
            victimVisual.transform.localScale = victimScale;
        }
        // The turn order is refreshed because the victim has just left the grid.
        context.CombatCoordinator?.RefreshTurnOrder();
        ActivateBossResponse(BellyFullResponse);
        ShowSystemLineOnce(ref swallowedLineShown, SwallowedLineKey, targetId);
    }

    private IEnumerator TravelVictim(GridCharacterVisual victimVisual, Func<Vector3> targetPosition, Vector3 startScale, Vector3 endScale, bool easeIn)
    {
        Vector3 start = victimVisual.transform.position;
        float elapsed = 0f;
        while (elapsed < VictimTravelSeconds)
        {
            elapsed += Time.deltaTime;
            float progress = Mathf.Clamp01(elapsed / VictimTravelSeconds);
            // Quadratic easing: at half time, ease-in gives 0.25 of the way and ease-out gives
            // 0.75.
            float eased = easeIn ? progress * progress : 1f - (1f - progress) * (1f - progress);
            victimVisual.SetWorldPosition(Vector3.LerpUnclamped(start, targetPosition(), eased));
            victimVisual.transform.localScale = Vector3.LerpUnclamped(startScale, endScale, eased);
            yield return null;
        }
        // After the loop, the visual is set exactly on the end point and end scale, reading the
        // target once more.
        victimVisual.SetWorldPosition(targetPosition());
        victimVisual.transform.localScale = endScale;
    }

    private void ShowSystemLineOnce(ref bool shownFlag, string lineKey, string playerId)
    {
        if (shownFlag)
        {
            return;
        }
        // The flag is set before the line is built, so each line is shown at most once per boss
        // instance.
        shownFlag = true;

        string playerName = context.Game.GetPlayerName(playerId);
        string line = Syretec.Localization.T(lineKey, ("player", playerName));
        // The line is started as a separate coroutine on the game, so its one-second delay does
        // not hold up the boss's turn.
        context.Game?.StartCoroutine(ShowSystemLineAfterBeat(line));
    }

    private IEnumerator ShowSystemLineAfterBeat(string line)
    {
        yield return new WaitForSeconds(SystemLineDelaySeconds);
        context.CombatCoordinator?.ShowSystemLine(line);
    }

    private void FaceTowardsCell(int targetX, int targetY)
    {
        GridCharacterVisualManager visualManager = context.GridManager?.CharacterVisuals;
        if (visualManager == null)
        {
            return;
        }
        visualManager.SetPlayerFacingTowardsGridPosition(enemyId, targetX, targetY);
    }

    private IEnumerator WaitUntilFacingSettled()
    {
        yield return Model3DCharacterRepresentation.WaitUntilYawSettled(BossVisual()?.Representation);
    }

    private List<string> PreviewRecipients(Syretec.ActionDefinition action, int targetX, int targetY)
    {
        // An empty list is returned when the coordinator or resolver is missing, so callers never
        // get null.
        return context.CombatCoordinator?.ActionResolver?.PreviewRecipientIds(enemyId, action, targetX, targetY) ?? new List<string>();
    }


    private IEnumerator PlayAttackChoreography(Syretec.ActionDefinition action, int targetX, int targetY, List<string> responseTargetIds, Func<IEnumerator> impactMoment)
    {
        GridCharacterVisual visual = BossVisual();
        // Without a boss visual or action definition, the impact runs at once with no animation,
        // so the game effect still happens.
        if (visual == null || action == null)
        {
            yield return impactMoment();
            yield break;
        }

        // The choreography calls impactMoment at its own impact point. Targets are given lazily so
        // they reflect the recipient list at the moment they are requested.
        yield return visual.PlayActionChoreography(action.id, impactMoment, () => GridActionTargets.ForRecipients(context.GridManager, responseTargetIds, targetX, targetY, action, enemyId));
    }

    /// <summary>
    /// Returns an IEnumerator that finishes at once, so it fits the impactMoment signature.
    /// </summary>
    private IEnumerator ResolveAttack(Syretec.ActionDefinition action, int targetX, int targetY, List<string> responseTargetIds)
    {
        GridActionOutcome outcome = context.CombatCoordinator?.ActionResolver?.Resolve(enemyId, action, targetX, targetY);
        GridActionTargets.RewriteWithActualRecipients(responseTargetIds, outcome);
        yield break;
    }

    private GridCharacterVisual BossVisual()
    {
        GridCharacterVisualManager visuals = context.GridManager?.CharacterVisuals;
        return visuals != null && visuals.TryGetPlayerVisual(enemyId, out GridCharacterVisual visual) && visual != null ? visual : null;
    }

    private void ActivateBossResponse(string responseName)
    {
        BossVisual()?.Representation?.responseHandler?.ActivateResponse(responseName);
    }

    private GoldSnakeVisualDriver BossDriver(out GridCharacterVisual bossVisual)
    {
        bossVisual = BossVisual();
        return bossVisual != null ? bossVisual.GetComponentInChildren<GoldSnakeVisualDriver>() : null;
    }

    /// <summary>
    /// Instant release with no animation, system line or tint. It is used when the boss has no
    /// representation and by ForceRegurgitateAll.
    /// </summary>
    private void Regurgitate()
    {
        string playerId = ReleaseSwallowedToGrid(out (int x, int y) releasedCell);
        if (playerId == null)
        {
            return;
        }

        ActivateBossResponse(BellyEmptyResponse);
        GridCharacterVisualManager visuals = context.GridManager?.CharacterVisuals;
        visuals?.SetPlayerVisualHidden(playerId, false);
        visuals?.UpdatePlayerVisualPosition(playerId, releasedCell.x, releasedCell.y);
    }


    private IEnumerator RegurgitateRoutine()
    {
        if (plan.SwallowedPlayerId == null)
        {
            yield break;
        }
        GoldSnakeVisualDriver bossDriver = BossDriver(out GridCharacterVisual bossVisual);
        CharacterRepresentation representation = bossVisual?.Representation;
        // Without a representation there is nothing to animate, so the release happens instantly.
        if (representation == null)
        {
            Regurgitate();
            yield break;
        }

        (int x, int y)? landingCell = context.GridManager?.Logic != null
            ? FindRegurgitateCell(context.GridManager.Logic)
            : ((int x, int y)?)null;
        if (landingCell.HasValue)
        {
            FaceTowardsCell(landingCell.Value.x, landingCell.Value.y);
            yield return WaitUntilFacingSettled();
        }

        representation.responseHandler?.ActivateResponse(RegurgitateResponse);
        ActivateBossResponse(BellyEmptyResponse);
        // The release waits for the mouth moment of the regurgitate animation.
        yield return new WaitForSeconds(RegurgitateMouthMomentSeconds);

        string playerId = ReleaseSwallowedToGrid(out (int x, int y) releasedCell, landingCell);
        if (playerId == null)
        {
            yield break;
        }

        ShowSystemLineOnce(ref regurgitateLineShown, RegurgitateLineKey, playerId);

        GridCharacterVisualManager visuals = context.GridManager?.CharacterVisuals;
        if (visuals != null && visuals.TryGetPlayerVisual(playerId, out GridCharacterVisual victimVisual) && victimVisual != null)
        {
            Vector3 fullScale = victimVisual.transform.localScale;
            Vector3 landingPosition = context.GridToWorld(releasedCell.x, releasedCell.y) + GridWorldLayout.CharacterVisualOffset;
            // The victim reappears at the mouth at a quarter of full size before travelling out
            // with ease-out to the landing cell's world position.
            victimVisual.SetWorldPosition(bossDriver != null ? bossDriver.MouthWorldPosition : victimVisual.transform.position);
            victimVisual.transform.localScale = fullScale * VictimShrinkScale;
            visuals.SetPlayerVisualHidden(playerId, false);
            yield return TravelVictim(victimVisual, () => landingPosition, fullScale * VictimShrinkScale, fullScale, easeIn: false);
            // After the flight, the visual is snapped to its grid cell, set to idle and tinted.
            // The id is stored so that ClearGoldCoat can find it.
            visuals.UpdatePlayerVisualPosition(playerId, releasedCell.x, releasedCell.y);
            victimVisual.PlayIdle();
            victimVisual.SetBodyTint(GoldCoatColor);
            goldCoatedPlayerId = playerId;
        }
        else
        {
            visuals?.SetPlayerVisualHidden(playerId, false);
            visuals?.UpdatePlayerVisualPosition(playerId, releasedCell.x, releasedCell.y);
        }

        yield return new WaitForSeconds(RegurgitateSettleSeconds);
    }

    public void ClearGoldCoat()
    {
        if (goldCoatedPlayerId == null)
        {
            return;
        }
        // The field is cleared before touching visuals, so a missing visual does not leave a stale
        // id.
        string playerId = goldCoatedPlayerId;
        goldCoatedPlayerId = null;
        GridCharacterVisualManager visuals = context.GridManager?.CharacterVisuals;
        if (visuals != null && visuals.TryGetPlayerVisual(playerId, out GridCharacterVisual visual) && visual != null)
        {
            visual.ClearBodyTint();
        }
    }

    private string ReleaseSwallowedToGrid(out (int x, int y) cell, (int x, int y)? landingCell = null)
    {
        cell = default;
        // The plan gives up the swallowed id; null means nobody was held.
        string playerId = plan.ReleaseSwallowed();
        if (playerId == null)
        {
            return null;
        }

        GridLogic logic = context.GridManager?.Logic;
        if (logic == null)
        {
            return null;
        }

        // A player no longer in the game's player table is only taken out of the boss, with no
        // grid position, and null is returned so no visuals run.
        if (context.Game?.Players != null && !context.Game.Players.ContainsKey(playerId))
        {
            context.GridCommunicator?.SetCharacterInsideObject(playerId, null);
            return null;
        }

        cell = landingCell ?? FindRegurgitateCell(logic);
        // The released player is placed facing "S", the communicator is updated, and the turn
        // order is refreshed because the player is back on the grid.
        logic.SetPlayerPosition(playerId, cell.x, cell.y, "S");
        context.GridCommunicator?.SetCharacterPosition(playerId, cell.x, cell.y);
        context.GridCommunicator?.SetCharacterInsideObject(playerId, null);
        context.CombatCoordinator?.RefreshTurnOrder();
        return playerId;
    }

    /// <summary>
    /// Releases any held player at once, removes the tint, clears the plan's tail swipe lock and
    /// turns off the warning, all without coroutines.
    /// </summary>
    public void ForceRegurgitateAll()
    {
        Regurgitate();
        ClearGoldCoat();
        plan.ClearTailSwipeLock();
        ActivateBossResponse(RattleWarningOffResponse);
    }

    private (int x, int y) FindRegurgitateCell(GridLogic logic)
    {
        (int x, int y, string direction)? bossPosition = logic.GetPlayerPosition(enemyId);
        (int width, int height) footprint = logic.GetEntityFootprint(enemyId);
        (int x, int y) fallback = swallowedFromCell;
        int bestDistance = int.MaxValue;
        bool found = false;
        // The search box is the boss footprint plus a one-cell border. A 2x2 boss at (5,5) scans x
        // and y from 4 to 7. With no boss position, it is the 3x3 block around the swallow cell.
        int minimumX = bossPosition.HasValue ? bossPosition.Value.x - 1 : swallowedFromCell.x - 1;
        int minimumY = bossPosition.HasValue ? bossPosition.Value.y - 1 : swallowedFromCell.y - 1;
        int maximumX = bossPosition.HasValue ? bossPosition.Value.x + footprint.width : swallowedFromCell.x + 1;
        int maximumY = bossPosition.HasValue ? bossPosition.Value.y + footprint.height : swallowedFromCell.y + 1;

        for (int x = minimumX; x <= maximumX; x++)
        {
            for (int y = minimumY; y <= maximumY; y++)
            {
                if (IsFreeCell(logic, x, y))
                {
                    // Free cells nearest the original swallow cell are preferred. A strict
                    // comparison means ties go to the first cell in scan order, with x outer and y
                    // inner.
                    int candidateDistance = GridActionResolver.Chebyshev(x, y, swallowedFromCell.x, swallowedFromCell.y);
                    if (candidateDistance >= bestDistance)
                    {
                        continue;
                    }
                    bestDistance = candidateDistance;
                    fallback = (x, y);
                    found = true;
                }
            }
        }

        if (found)
        {
            return fallback;
        }

        // If nothing near the boss is free, the first free cell is taken in a row-by-row scan of
        // the whole grid.
        for (int y = 0; y < logic.Height; y++)
        {
            for (int x = 0; x < logic.Width; x++)
            {
                if (IsFreeCell(logic, x, y))
                {
                    return (x, y);
                }
            }
        }

        // As a last resort, the swallow cell is returned even if it is not free.
        return swallowedFromCell;
    }

    private static bool IsFreeCell(GridLogic logic, int x, int y)
    {
        // A cell is free if it is walkable, holds no player and is not an exit.
        return logic.IsWalkable(x, y) && !logic.IsOccupiedByPlayer(x, y) && !logic.IsExitCell(x, y);
    }
}
