using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Syretec;

/// <summary>
/// Resolves grid attack / ability actions into footprints, recipients, effects, and push displacement.
/// </summary>
public class GridActionResolver
{
    private readonly Func<GridLogic> logicProvider;
    private readonly StatsService stats;
    private readonly Func<string, bool> isExcluded;
    private readonly Action<ActionDefinition, IReadOnlyList<(int cellX, int cellY)>> onFootprintResolved;
    private readonly Action<GridAttackRollResult> onAttackRoll;
    /// <summary>
    /// Null until SetD20Provider is called; while null no step ever rolls, so every step lands at
    /// full magnitude.
    /// </summary>
    private Func<int> d20Provider;

    public const string NoValidTargetFailReason = "no-valid-target";

    /// <summary>
    /// Injury count written on a lethal hit; the same value marks a recipient as dead from injuries
    /// for the downed-target checks.
    /// </summary>
    private const int LethalInjuries = 3;

    public GridActionResolver(
        Func<GridLogic> logicProvider,
        StatsService stats,
        Func<string, bool> isExcluded = null,
        Action<ActionDefinition, IReadOnlyList<(int cellX, int cellY)>> onFootprintResolved = null,
        Action<GridAttackRollResult> onAttackRoll = null)
    {
        this.logicProvider = logicProvider;
        this.stats = stats;
        this.isExcluded = isExcluded;
        this.onFootprintResolved = onFootprintResolved;
        this.onAttackRoll = onAttackRoll;
    }

    /// <summary>Injects the attack d20 source; <c>null</c> keeps every step guaranteed-landing.</summary>
    public void SetD20Provider(Func<int> provider) => d20Provider = provider;

    /// <summary>
    /// Resolve to a final outcome with all steps flushed immediately (back-compat for callers
    /// and tests that don't care about staggered delivery).
    /// </summary>
    /// <param name="friendlyFire">Lets the action hit the actor's allies; the actor itself follows <c>includeActor</c>.</param>
    public GridActionOutcome Resolve(string actorId, ActionDefinition action, int targetX, int targetY,
        bool friendlyFire = false, bool includeActor = false, bool includeExcluded = false)
    {
        var resolution = new GridActionResolution();
        // Draining the iterator runs every step with no wait; the yielded delays are discarded and
        // only the final outcome matters.
        foreach (float _ in ResolveStepped(actorId, action, targetX, targetY, resolution,
                     friendlyFire, includeActor, includeExcluded)) { }
        return resolution.Outcome;
    }

    /// <summary>
    /// Stepwise variant: yields the requested pause (seconds) after each step's effects apply, so
    /// callers can animate them in spec order. Mutates <paramref name="resolution"/> in place —
    /// caller reads <see cref="GridActionResolution.Outcome"/> after iteration completes
    /// (push displacement runs once after every step).
    /// </summary>
    public IEnumerable<float> ResolveStepped(string actorId, ActionDefinition action, int targetX, int targetY,
        GridActionResolution resolution,
        bool friendlyFire = false, bool includeActor = false, bool includeExcluded = false)
    {
        // A null resolution still lets the steps apply, but the caller then has no way to read the
        // outcome.
        if (resolution == null)
            resolution = new GridActionResolution();

        var logic = logicProvider?.Invoke();
        if (logic == null)
        {
            resolution.Complete(GridActionOutcome.Failed("no-grid"));
            yield break;
        }

        if (action == null)
        {
            resolution.Complete(GridActionOutcome.Failed("unknown-action"));
            yield break;
        }

        var actor = stats.Get(actorId);
        if (actor == null || !actor.IsAlive)
        {
            resolution.Complete(GridActionOutcome.Failed("actor-unavailable"));
            yield break;
        }

        var actorPos = logic.GetPlayerPosition(actorId);
        if (!actorPos.HasValue)
        {
            resolution.Complete(GridActionOutcome.Failed("actor-off-grid"));
            yield break;
        }

        if (!logic.IsInBounds(targetX, targetY))
        {
            resolution.Complete(GridActionOutcome.Failed("target-out-of-bounds"));
            yield break;
        }

        // Chebyshev distance is measured from the actor's footprint, and a negative range counts
        // as 0, so only cells reached at distance 0 pass.
        if (logic.ChebyshevFromEntity(actorId, targetX, targetY) > Mathf.Max(0, action.gridRange))
        {
            resolution.Complete(GridActionOutcome.Failed("out-of-range"));
            yield break;
        }

        // The gates run in a fixed order and the first one that fails names the fail reason, so
        // reordering them changes which reason a caller sees.
        if (!GridRangeShapes.IsCellInRangeShape(action.gridRangeShape, actorPos.Value.x, actorPos.Value.y,
                logic.GetEntityFootprint(actorId).width, logic.GetEntityFootprint(actorId).height, targetX, targetY))
        {
            resolution.Complete(GridActionOutcome.Failed("out-of-range-shape"));
            yield break;
        }

        if (!GridRangeShapes.IsWithinMeleeReach(action, logic, actorPos.Value.x, actorPos.Value.y,
                logic.GetEntityFootprint(actorId).width, logic.GetEntityFootprint(actorId).height, targetX, targetY))
        {
            resolution.Complete(GridActionOutcome.Failed("out-of-reach-height"));
            yield break;
        }


        if (GridRangeShapes.RequiresLineOfSight(action) && !GridRangeShapes.HasLineOfSightFromFootprint(logic,
                actorPos.Value.x, actorPos.Value.y,
                logic.GetEntityFootprint(actorId).width, logic.GetEntityFootprint(actorId).height, targetX, targetY))
        {
            resolution.Complete(GridActionOutcome.Failed("no-line-of-sight"));
            yield break;
        }

        // The actor's width and height go in so frontArc and aroundSelf shapes start from the edge
        // of a large actor rather than from its anchor cell.
        var footprint = FootprintCells(action, actorPos.Value.x, actorPos.Value.y, targetX, targetY, logic.Width, logic.Height,
            logic.GetEntityFootprint(actorId).width, logic.GetEntityFootprint(actorId).height);
        foreach (float delay in ResolveFootprintStepped(logic, actor, actorPos.Value.x, actorPos.Value.y,
                     targetX, targetY, action, footprint, resolution,
                     friendlyFire, includeActor, includeExcluded))
        {
            yield return delay;
        }
    }

    /// <summary>
    /// Applies an action footprint at an explicit cell without requiring an acting entity to be on
    /// the grid. Legacy entity attacks still use <see cref="Resolve"/>; this entry point is for
    /// cell-anchored systems effects such as explosions, while using the same footprint, target-team,
    /// status, and damage-resolution path as grid actions.
    /// </summary>
    public GridActionOutcome ResolveAtCell(ActionDefinition action, int originX, int originY,
        bool includeExcluded = false, string sourceId = null)
    {
        var logic = logicProvider?.Invoke();
        if (logic == null)
            return GridActionOutcome.Failed("no-grid");
        if (action == null)
            return GridActionOutcome.Failed("unknown-action");
        if (!logic.IsInBounds(originX, originY))
            return GridActionOutcome.Failed("target-out-of-bounds");

        // The origin is both actor and target, with a 1×1 size, so frontArc collapses to the
        // single origin cell and aroundSelf rings the origin.
        var footprint = FootprintCells(action, originX, originY, originX, originY,
            logic.Width, logic.Height, 1, 1);
        var resolution = new GridActionResolution();
        // friendlyFire and includeActor are forced on so a blast strikes every team, and
        // rollsEnabled is off so it always lands, even with a d20 source set.
        foreach (float _ in ResolveFootprintStepped(logic, BlastActor(sourceId), originX, originY,
                     originX, originY, action, footprint, resolution,
                     friendlyFire: true, includeActor: true, includeExcluded,
                     rollsEnabled: false)) { }
        return resolution.Outcome;
    }

    // Minimal stand-in so team/hostility resolution has an actor (team enemies, hostile); a
    // provided sourceId keeps concealment and aggro attributed to the right entity.
    private static CombatantModel BlastActor(string sourceId) =>
        new CombatantModel { Id = string.IsNullOrEmpty(sourceId) ? "blast" : sourceId,
                             team = Team.Enemies, hp = 1, maxHp = 1 };

    private IEnumerable<float> ResolveFootprintStepped(GridLogic logic, CombatantModel actor, int originX, int originY,
        int targetX, int targetY,
        ActionDefinition action, List<(int cellX, int cellY)> footprint, GridActionResolution resolution,
        bool friendlyFire, bool includeActor, bool includeExcluded, bool rollsEnabled = true)
    {
        // Fires before the target check, so listeners see the footprint even when the action is
        // then rejected for having no valid target.
        onFootprintResolved?.Invoke(action, footprint);
        var entitiesInArea = EntitiesInCells(logic, footprint, includeExcluded);
        // Snapshot of who was already down before any step ran: they stay eligible on every step,
        // while creatures downed by an earlier step are skipped unless the step can target the dead.
        var downedAtStart = new HashSet<string>();
        foreach (var e in entitiesInArea)
            if (!e.IsAlive)
                downedAtStart.Add(e.Id);
        // affected holds only recipients a step landed on and drives push; recipientIds holds
        // everyone a step was applied to, whether it landed or not.
        var affected = new List<string>();
        var recipientIds = new List<string>();
        var rolls = new List<GridAttackRollResult>();
        // One settlement per target across a multi-step action: steps 2+ ride along on a landed
        // step 1 and never roll again.
        var hitLedger = new AttackRollLedger();

        // An aimed step (anything but Self/None) with no legal recipient rejects the whole action
        // before anything applies.
        var aimedSteps = action.steps ?? new List<ActionStep>();
        // Self/None steps always find the actor, so without this gate a mixed action would spend
        // its self-buff even though its aimed part had nobody to hit.
        if (HasAimedStep(aimedSteps)
            && !AnyAimedStepHasRecipient(logic, actor, aimedSteps, entitiesInArea, downedAtStart, friendlyFire, includeActor))
        {
            LogNoValidTarget(actor, action, targetX, targetY, entitiesInArea, friendlyFire);
            resolution.Complete(GridActionOutcome.Failed(NoValidTargetFailReason));
            yield break;
        }

        bool any = false;
        var steps = action.steps ?? new List<ActionStep>();
        for (int s = 0; s < steps.Count; s++)
        {
            var step = steps[s];
            // Recipients are resolved again on every step, so a step sees the hp and statuses that
            // earlier steps left behind.
            var recipients = ResolveStepRecipients(logic, actor, step, entitiesInArea, friendlyFire, includeActor);
            if (recipients.Count == 0)
                continue;

            bool canRaise = step.CanTargetDead();
            bool appliedThisStep = false;
            foreach (var r in recipients)
            {
                // Skips creatures downed by an earlier step of this same action, so a follow-up
                // blow doesn't injure a target the first step just dropped.
                if (!r.IsAlive && !canRaise && !downedAtStart.Contains(r.Id))
                    continue;
                // A recipient applied to but missed is still added to recipientIds below, but not
                // to affected, so it is never pushed.
                bool hit = ApplyStep(actor, action, s, step, r, hitLedger, out var roll, rollsEnabled: rollsEnabled);
                appliedThisStep = true;
                if (roll.HasValue)
                    rolls.Add(roll.Value);
                if (!recipientIds.Contains(r.Id))
                    recipientIds.Add(r.Id);
                if (hit && !affected.Contains(r.Id))
                    affected.Add(r.Id);
            }
            // A step whose recipients were all skipped adds no pause and doesn't count toward
            // success.
            if (!appliedThisStep)
                continue;

            any = true;

            // Stagger: pause after each applied step except the last so the caller can
            // animate the effects in order. Negative delays clamp to zero.
            if (s < steps.Count - 1)
            {
                float delay = Mathf.Max(0f, step.delayAfterSeconds);
                yield return delay;
            }
        }

        // Reached when every step was skipped, for example when only Self-less steps remained and
        // all their recipients were downed during the action.
        if (!any)
        {
            LogNoValidTarget(actor, action, targetX, targetY, entitiesInArea, friendlyFire);
            resolution.Complete(GridActionOutcome.Failed(NoValidTargetFailReason));
            yield break;
        }

        // Push displacement runs after all steps so a knockback that accompanies a power-hit feels
        // like a single turn rather than "damage then teleport then damage again".
        List<(string entityId, int oldX, int oldY, int newX, int newY)> displacements = null;
        // A push of 0 or less leaves the displacements null rather than an empty list.
        if (action.gridPushCells > 0)
            displacements = ApplyPushDisplacements(logic, actor, originX, originY, affected, action.gridPushCells);

        resolution.Complete(GridActionOutcome.Succeeded(affected, displacements, recipientIds, rolls));
    }

    /// <summary>
    /// Returns the entity ids that would be acted on if this action were performed right now, without
    /// mutating anything. Used for hover previews so the player sees who will be acted on before
    /// committing to a cell.
    /// </summary>
    public List<string> PreviewRecipientIds(string actorId, ActionDefinition action, int targetX, int targetY,
        bool friendlyFire = false, bool includeActor = false, bool includeExcluded = false)
    {
        var result = new List<string>();
        var logic = logicProvider?.Invoke();
        if (logic == null || action == null)
            return result;

        var actor = stats.Get(actorId);
        if (actor == null || !actor.IsAlive)
            return result;

        // Mirror Resolve's reject gates (bounds, range, range shape, reach, line of sight) so the
        // hover preview never promises a target Resolve would reject.
        var actorPos = logic.GetPlayerPosition(actorId);
        if (!actorPos.HasValue)
            return result;
        if (!logic.IsInBounds(targetX, targetY))
            return result;
        if (logic.ChebyshevFromEntity(actorId, targetX, targetY) > Mathf.Max(0, action.gridRange))
            return result;
        if (!GridRangeShapes.IsCellInRangeShape(action.gridRangeShape, actorPos.Value.x, actorPos.Value.y,
                logic.GetEntityFootprint(actorId).width, logic.GetEntityFootprint(actorId).height, targetX, targetY))
            return result;
        if (!GridRangeShapes.IsWithinMeleeReach(action, logic, actorPos.Value.x, actorPos.Value.y,
                logic.GetEntityFootprint(actorId).width, logic.GetEntityFootprint(actorId).height, targetX, targetY))
            return result;
        if (GridRangeShapes.RequiresLineOfSight(action) && !GridRangeShapes.HasLineOfSightFromFootprint(logic,
                actorPos.Value.x, actorPos.Value.y,
                logic.GetEntityFootprint(actorId).width, logic.GetEntityFootprint(actorId).height, targetX, targetY))
            return result;


        // No recipient filtering by life state happens here, so the preview can list a target that
        // ResolveFootprintStepped would skip as downed mid-action.
        var footprint = FootprintCells(action, actorPos.Value.x, actorPos.Value.y, targetX, targetY, logic.Width, logic.Height,
            logic.GetEntityFootprint(actorId).width, logic.GetEntityFootprint(actorId).height);
        var entitiesInArea = EntitiesInCells(logic, footprint, includeExcluded);
        var steps = action.steps ?? new List<ActionStep>();
        foreach (var step in steps)
        {
            // Self/None steps are left out so the preview lists only the targets the player aims
            // at, not the caster.
            if (!IsAimedStep(step))
                continue;
            foreach (var r in ResolveStepRecipients(logic, actor, step, entitiesInArea, friendlyFire, includeActor))
            {
                if (!result.Contains(r.Id))
                    result.Add(r.Id);
            }
        }
        return result;
    }

    private static bool IsAimedStep(ActionStep step) =>
        step != null && step.targetType != TargetType.Self && step.targetType != TargetType.None;

    private static bool HasAimedStep(List<ActionStep> steps)
    {
        foreach (var s in steps)
            if (IsAimedStep(s))
                return true;
        return false;
    }

    // Uses the same eligibility check as ResolveFootprintStepped: a recipient counts when it is
    // alive, when the step can target the dead, or when it was already down at the start.
    private bool AnyAimedStepHasRecipient(GridLogic logic, CombatantModel actor,
        List<ActionStep> steps, List<CombatantModel> entitiesInArea, HashSet<string> downedAtStart,
        bool friendlyFire, bool includeActor)
    {
        foreach (var step in steps)
        {
            if (!IsAimedStep(step))
                continue;
            bool canRaise = step.CanTargetDead();
            foreach (var r in ResolveStepRecipients(logic, actor, step, entitiesInArea, friendlyFire, includeActor))
            {
                // downedAtStart is the same snapshot the step loop uses, so this check and the
                // loop agree on who counts before anything applies.
                if (r.IsAlive || canRaise || downedAtStart.Contains(r.Id))
                    return true;
            }
        }
        return false;
    }

    private static void LogNoValidTarget(CombatantModel actor, ActionDefinition action,
        int targetX, int targetY, List<CombatantModel> entitiesInArea, bool friendlyFire)
    {
        var listing = new List<string>();
        foreach (var e in entitiesInArea)
            listing.Add($"{e.Id}({e.team}{(e.hostile ? ", hostile" : string.Empty)})");
        Debug.Log($"[GridActionResolver] {actor.Id} ({actor.team}) '{action.id}' at ({targetX},{targetY}) "
            + $"rejected: no valid target among [{string.Join(", ", listing)}] (friendlyFire={friendlyFire})");
    }

    /// <summary>
    /// Recipients a step reaches in this area — target-type filter, concealment, taunt restriction
    /// and protector redirect — without rolling or applying anything.
    /// </summary>
    private List<CombatantModel> ResolveStepRecipients(GridLogic logic, CombatantModel actor,
        ActionStep step, List<CombatantModel> entitiesInArea, bool friendlyFire, bool includeActor = false)
    {
        var recipients = RecipientsFor(actor, step, entitiesInArea, friendlyFire, includeActor);
        // Order matters: taunt narrows the pool first, then the protector redirect works on the
        // single remaining recipient.
        recipients = ApplyTauntRestriction(actor, step, recipients);
        ApplyProtectorRedirect(logic, actor, step, recipients);
        return recipients;
    }

    // Moves each affected target 1 cell per push from the actor's position in a straight line,
    // stopping early if the next cell is blocked, off the grid, or occupied. Deals no collision
    // damage. Returns the displaced pairs so the panel can animate.
    private List<(string entityId, int oldX, int oldY, int newX, int newY)> ApplyPushDisplacements(GridLogic logic,
        CombatantModel actor, int actorX, int actorY, List<string> affected, int pushCells)
    {
        var moved = new List<(string entityId, int oldX, int oldY, int newX, int newY)>();
        foreach (var id in affected)
        {
            // The actor is never pushed, even when friendly fire or includeActor put it among the
            // affected.
            if (id == actor.Id)
                continue;
            var defender = stats.Get(id);
            if (defender == null || !defender.IsAlive)
                continue;
            var position = logic.GetPlayerPosition(id);
            if (!position.HasValue)
                continue;
            // Entities bigger than 1×1 are not pushed.
            var footprint = logic.GetEntityFootprint(id);
            if (footprint.width > 1 || footprint.height > 1)
                continue;

            // The direction is the sign per axis, so a target two cells east and one north is
            // pushed diagonally north-east, one cell per push.
            int dx = Math.Sign(position.Value.x - actorX);
            int dy = Math.Sign(position.Value.y - actorY);
            // A target on the origin cell has no direction to be pushed in and stays put.
            if (dx == 0 && dy == 0)
                continue;

            int curX = position.Value.x;
            int curY = position.Value.y;
            bool flying = logic.IsFlying(id);
            for (int step = 0; step < pushCells; step++)
            {
                int nx = curX + dx;
                int ny = curY + dy;
                // A hole counts even on an unwalkable cell, so the target moves into it and the
                // push ends there.
                bool knockedOver = logic.HoleAt(nx, ny) != null;
                // An unwalkable cell stops the push unless there is a hole to fall into.
                if (!knockedOver && !logic.IsWalkable(nx, ny))
                    break;
                if (logic.IsExitCell(nx, ny))
                    break; // a push never drags a creature off the map through the exit
                // The pushed entity's own id is passed so its current cell doesn't count as
                // occupied.
                if (logic.IsOccupiedByPlayer(nx, ny, id))
                    break;
                // A climb of more than one level blocks the push unless the target flies.
                int fromLevel = logic.ElevationAt(curX, curY);
                int toLevel = logic.ElevationAt(nx, ny);
                // Only climbing is limited; a drop of any height passes this check and is then
                // handled as a ledge.
                if (!flying && toLevel - fromLevel > 1)
                    break;
                // Going over a ledge (non-fliers only) or into a hole ends the push on that cell.
                bool ledge = !flying && GridElevation.IsLedge(fromLevel, toLevel);
                curX = nx;
                curY = ny;
                if (knockedOver || ledge)
                    break;
            }
            if (curX != position.Value.x || curY != position.Value.y)
            {
                // Facing is kept; only cells that actually changed produce a displacement entry.
                logic.SetPlayerPosition(id, curX, curY, position.Value.facing);
                moved.Add((id, position.Value.x, position.Value.y, curX, curY));
            }
        }
        return moved;
    }

    /// <summary>Chebyshev distance between two cells.</summary>
    public static int Chebyshev(int ax, int ay, int bx, int by) =>
        Math.Max(Math.Abs(ax - bx), Math.Abs(ay - by));

    /// <summary>
    /// Footprint cells for an action, clipped to grid bounds. Shape "frontArc" uses
    /// <see cref="FrontArcCells"/>, "aroundSelf" uses <see cref="AroundSelfCells"/>, and any other
    /// shape a Chebyshev disc of <c>gridAoeRadius</c> around the target.
    /// </summary>
    public static List<(int cellX, int cellY)> FootprintCells(ActionDefinition action,
        int actorX, int actorY, int targetX, int targetY, int gridWidth, int gridHeight,
        int actorW = 1, int actorH = 1)
    {
        List<(int cellX, int cellY)> cells;
        if ("frontArc".Equals(action?.gridAoeShape, StringComparison.Ordinal))
            cells = FrontArcCells(actorX, actorY, targetX, targetY, actorW, actorH);
        else if ("aroundSelf".Equals(action?.gridAoeShape, StringComparison.Ordinal))
            cells = AroundSelfCells(actorX, actorY, actorW, actorH,
                Math.Max(0, action?.gridAoeRadius ?? 0));
        else
            cells = RadiusCells(targetX, targetY, Math.Max(0, action?.gridAoeRadius ?? 0));

        // Clipping happens after the shape is built, so a disc at a corner keeps only its in-grid
        // cells, e.g. radius 1 at (0,0) gives 4 cells.
        var filtered = new List<(int cellX, int cellY)>(cells.Count);
        foreach ((int cx, int cy) in cells)
        {
            if (cx < 0 || cx >= gridWidth || cy < 0 || cy >= gridHeight)
                continue;
            filtered.Add((cx, cy));
        }
        return filtered;
    }

    /// <summary>Chebyshev disc of <paramref name="radius"/> around the target.</summary>
    private static List<(int cellX, int cellY)> RadiusCells(int targetX, int targetY, int radius)
    {
        var cells = new List<(int cellX, int cellY)>();
        // Side is 2r+1, e.g. radius 2 gives 25 cells before clipping.
        for (int cy = targetY - radius; cy <= targetY + radius; cy++)
            for (int cx = targetX - radius; cx <= targetX + radius; cx++)
                cells.Add((cx, cy));
        return cells;
    }

    /// <summary>
    /// The "frontArc" footprint: the cells directly in front of the actor on the side facing the
    /// target. For an orthogonal direction this is the row or column just past the actor's near face,
    /// spanning the actor's width or height plus one cell on each side (three cells for a 1×1 actor).
    /// For a diagonal direction it is the diagonal cell beyond the actor's near corner plus its two
    /// orthogonal neighbours next to the actor. A target inside the actor's footprint yields just
    /// the target cell.
    /// </summary>
    public static List<(int cellX, int cellY)> FrontArcCells(
        int actorX, int actorY, int targetX, int targetY, int actorW = 1, int actorH = 1)
    {
        int aw = Math.Max(1, actorW);
        int ah = Math.Max(1, actorH);
        // Direction is judged against the actor's whole footprint; a target sharing a row or
        // column span with it gives 0 on that axis.
        int ddx = targetX > actorX + aw - 1 ? 1 : (targetX < actorX ? -1 : 0);
        int ddy = targetY > actorY + ah - 1 ? 1 : (targetY < actorY ? -1 : 0);
        if (ddx == 0 && ddy == 0)
            return new List<(int, int)> { (targetX, targetY) };

        if (ddx == 0)
        {
            // Vertical approach: the perimeter row just past the near face, the width of the actor
            // plus one perpendicular cell each side — a 1×1 gives the 3-cell arc.
            int y = ddy > 0 ? actorY + ah : actorY - 1;
            var row = new List<(int, int)>(aw + 2);
            for (int cx = actorX - 1; cx <= actorX + aw; cx++)
                row.Add((cx, y));
            return row;
        }

        if (ddy == 0)
        {
            // Horizontal (east/west) approach: the perimeter column just past the near face plus
            // one perpendicular cell top and bottom, spanning the actor's height — a 1×1 gives the
            // 3-cell arc.
            int x = ddx > 0 ? actorX + aw : actorX - 1;
            var column = new List<(int, int)>(ah + 2);
            for (int cy = actorY - 1; cy <= actorY + ah; cy++)
                column.Add((x, cy));
            return column;
        }

        // Diagonal approach: from the actor's corner nearest the target, the diagonal cell beyond it
        // and the two orthogonal cells beside that diagonal.
        int cx0 = ddx > 0 ? actorX + aw - 1 : actorX;
        int cy0 = ddy > 0 ? actorY + ah - 1 : actorY;
        return new List<(int, int)>
        {
            (cx0 + ddx, cy0),
            (cx0 + ddx, cy0 + ddy),
            (cx0, cy0 + ddy)
        };
    }

    /// <summary>
    /// The "aroundSelf" footprint: every cell whose rectangle Chebyshev distance from the actor's
    /// rectangle is between 1 and <paramref name="radius"/> inclusive, in row-major order. The
    /// actor's own cells (distance 0) are excluded, so the AoE never hits the caster. The origin
    /// is the actor's top-left anchor; for a 1×1 self this degenerates to the plain Chebyshev
    /// ring around its cell.
    /// </summary>
    public static List<(int cellX, int cellY)> AroundSelfCells(
        int actorX, int actorY, int actorW, int actorH, int radius)
    {
        int aw = Math.Max(1, actorW);
        int ah = Math.Max(1, actorH);
        int r = Math.Max(0, radius);
        var cells = new List<(int cellX, int cellY)>();
        if (r <= 0)
            return cells;
        int minX = actorX - r;
        // Bounds span the actor's size plus r each way, e.g. a 2×2 at (0,0) with r 1 scans x and y
        // from -1 to 2, giving 12 ring cells.
        int maxX = actorX + aw - 1 + r;
        int minY = actorY - r;
        int maxY = actorY + ah - 1 + r;
        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                int rd = RectChebyshev(actorX, actorY, aw, ah, x, y);
                if (rd >= 1 && rd <= r)
                    cells.Add((x, y));
            }
        return cells;
    }

    /// <summary>Chebyshev distance from the cell (<paramref name="x"/>, <paramref name="y"/>) to the
    /// w×h rectangle whose top-left anchor is (<paramref name="anchorX"/>, <paramref name="anchorY"/>);
    /// 0 when the cell lies inside the rectangle.</summary>
    public static int RectChebyshev(int anchorX, int anchorY, int w, int h, int x, int y)
    {
        // Zero on an axis when the cell lies within the rectangle's span, e.g. x 5 against a
        // 2-wide anchor at 3: max(-2, 1, 0) = 1.
        int dx = Math.Max(Math.Max(anchorX - x, x - (anchorX + w - 1)), 0);
        int dy = Math.Max(Math.Max(anchorY - y, y - (anchorY + h - 1)), 0);
        return Math.Max(dx, dy);
    }

    // Footprint → entities: a big entity counts as in the area if any of its footprint cells falls
    // inside it, so an AoE overlapping any part of a large target hits it (it isn't immune just
    // because the footprint overlaps only some of its cells). 1×1 short-circuits to the anchor test.
    private List<CombatantModel> EntitiesInCells(GridLogic logic, List<(int cellX, int cellY)> cells,
        bool includeExcluded = false) =>
        EntitiesInFootprint(logic, (x, y) => cells.Contains((x, y)), includeExcluded);

    private List<CombatantModel> EntitiesInFootprint(GridLogic logic, Func<int, int, bool> inFootprint,
        bool includeExcluded = false)
    {
        var entities = new List<CombatantModel>();
        foreach (var kvp in logic.AllPlayerPositions)
        {
            if (!EntityIntersectsFootprint(logic, kvp.Key, kvp.Value.x, kvp.Value.y, inFootprint))
                continue;
            // Excluded entities are dropped unless includeExcluded is set; a null isExcluded
            // excludes nobody.
            if (!includeExcluded && isExcluded != null && isExcluded(kvp.Key))
                continue;
            // Positions with no model in stats are skipped silently.
            var model = stats.Get(kvp.Key);
            if (model != null)
                entities.Add(model);
        }
        return entities;
    }

    /// <summary>True when any of the entity's footprint cells (anchored at its top-left,
    /// w×h) is inside the footprint.</summary>
    private static bool EntityIntersectsFootprint(GridLogic logic, string entityId, int anchorX, int anchorY,
        Func<int, int, bool> inFootprint)
    {
        var (w, h) = logic.GetEntityFootprint(entityId);
        if (w == 1 && h == 1)
            return inFootprint(anchorX, anchorY);
        for (int dy = 0; dy < h; dy++)
            for (int dx = 0; dx < w; dx++)
                if (inFootprint(anchorX + dx, anchorY + dy))
                    return true;
        return false;
    }

    private List<CombatantModel> RecipientsFor(CombatantModel actor, ActionStep step, List<CombatantModel> entitiesInArea,
        bool friendlyFire = false, bool includeActor = false)
    {
        var result = new List<CombatantModel>();
        if (step == null)
            return result;

        switch (step.targetType)
        {
            case TargetType.None:
            case TargetType.Self:
                // The actor is added without a life or position check; callers have already
                // rejected a dead actor, and a blast actor counts as alive.
                result.Add(actor);
                break;

            case TargetType.SingleEnemy:
            case TargetType.AllEnemies:
            case TargetType.RandomEnemy:
            {
                // A downed creature is only a valid recipient of a damaging step, and only while it
                // isn't already dead from injuries and the step is lethal or comes from a hostile
                // actor of another team.
                bool destructive = !step.isHeal
                    && Mathf.Max(0, step.power + StatBonusCalculator.ComputeStatBonus(actor, step.GetScalingStat())) > 0;
                foreach (var e in entitiesInArea)
                {
                    if (!e.IsAlive
                        && !(destructive && !e.IsDeadFromInjuries && (step.lethal || (actor.hostile && e.team != actor.team))))
                        continue;
                    // AllEnemies ignores concealment, so area sweeps still catch hidden creatures
                    // while single and random picks can't see them.
                    if (step.targetType != TargetType.AllEnemies
                        && GridInvisibilityRules.IsConcealedFrom(actor, e))
                        continue;

                    if (e.team != actor.team)
                    {
                        result.Add(e);
                    }
                    else if (friendlyFire)
                    {
                        // With friendly fire on, allies are hit too; the actor itself only when
                        // includeActor is set.
                        if (includeActor || e.Id != actor.Id)
                            result.Add(e);
                    }
                }
                break;
            }

            case TargetType.SingleAlly:
            case TargetType.AllAllies:
            case TargetType.RandomAlly:
                foreach (var e in entitiesInArea)
                {
                    // Ally steps never look at friendlyFire and always include the actor when it
                    // stands in the area.
                    if (e.IsAlive && e.team == actor.team)
                        result.Add(e);
                }
                break;

            case TargetType.SingleDeadAlly:
                foreach (var e in entitiesInArea)
                {
                    if (!e.IsAlive && e.team == actor.team)
                        result.Add(e);
                }
                break;

            case TargetType.Any:
                foreach (var e in entitiesInArea)
                {
                    if (e.IsAlive)
                        result.Add(e);
                }
                break;
        }

        return result;
    }

    private List<CombatantModel> ApplyTauntRestriction(CombatantModel actor, ActionStep step, List<CombatantModel> recipients)
    {
        if (step == null || recipients.Count == 0)
            return recipients;
        if (step.targetType != TargetType.SingleEnemy && step.targetType != TargetType.RandomEnemy)
            return recipients;

        var taunt = actor.GetStatus(StatusAilmentType.Taunted);
        if (taunt == null || string.IsNullOrEmpty(taunt.TargetId))
            return recipients;

        // Taunt is concealable: a source that can't see its taunter is not forced to
        // attack them and keeps its normal target pool.
        var taunter = stats.Get(taunt.TargetId);
        if (taunter == null || !taunter.IsAlive
            || GridInvisibilityRules.IsConcealedFrom(actor, taunter))
            return recipients;

        // When the taunter isn't in the pool the result is empty, so a taunted actor's
        // single-enemy step finds no target at all.
        return recipients.FindAll(r => r.Id == taunt.TargetId);
    }

    /// <summary>
    /// A damaging (non-heal) single or random enemy step with exactly one recipient is redirected
    /// to a combatant protecting that recipient, if there is one.
    /// </summary>
    private void ApplyProtectorRedirect(GridLogic logic, CombatantModel actor, ActionStep step,
        List<CombatantModel> recipients)
    {
        if (step == null || step.isHeal || recipients.Count != 1)
            return;
        if (step.targetType != TargetType.SingleEnemy && step.targetType != TargetType.RandomEnemy)
            return;
        int magnitude = step.power + StatBonusCalculator.ComputeStatBonus(actor, step.GetScalingStat());
        // A step whose magnitude clamps to 0 isn't redirected, so pure status attacks still reach
        // the chosen victim.
        if (!(Mathf.Max(0, magnitude) > 0))
            return;

        var protector = FindProtector(logic, recipients[0]);
        // The protector replaces the victim even when it stands outside the footprint or on the
        // actor's own team.
        if (protector != null)
            recipients[0] = protector;
    }

    /// <summary>First alive other combatant guarding this specific victim (deterministic by id
    /// so two guards can't both claim a strike). Null when nobody guards them.</summary>
    private CombatantModel FindProtector(GridLogic logic, CombatantModel victim)
    {
        CombatantModel best = null;
        foreach (var kvp in logic.AllPlayerPositions)
        {
            if (kvp.Key == victim.Id)
                continue;
            var candidate = stats.Get(kvp.Key);
            if (candidate == null || !candidate.IsAlive)
                continue;
            var protecting = candidate.GetStatus(StatusAilmentType.Protecting);
            if (protecting == null || protecting.TargetId != victim.Id)
                continue;
            // Ordinal compare keeps the choice independent of dictionary order and culture.
            if (best == null || string.CompareOrdinal(candidate.Id, best.Id) < 0)
                best = candidate;
        }
        return best;
    }

    private int HeightModifier(string attackerId, string targetId)
    {
        var logic = logicProvider?.Invoke();
        int? attackerLevel = logic?.StandingLevelOf(attackerId);
        int? targetLevel = logic?.StandingLevelOf(targetId);
        // Either combatant without a standing level, such as the blast actor, gets no height
        // modifier.
        if (!attackerLevel.HasValue || !targetLevel.HasValue)
            return 0;
        return GridToHitRules.HeightModifier(attackerLevel.Value, targetLevel.Value);
    }


    /// <summary>
    /// Applies one step to one recipient. When a d20 source is set, rolls are enabled and the step
    /// rolls to hit, the attack is rolled against the recipient's defense: a miss applies nothing,
    /// a crit boosts the magnitude, and a landing applies damage and the step's statuses. Otherwise
    /// the step applies in full unless the recipient already dodged an earlier roll of this action.
    /// Returns false when nothing was applied to the recipient.
    /// </summary>
    private bool ApplyStep(CombatantModel actor, ActionDefinition action, int stepIndex, ActionStep step,
        CombatantModel recipient, AttackRollLedger hitLedger,
        out GridAttackRollResult? roll, int defenseBonus = 0, bool rollsEnabled = true)
    {
        roll = null;
        int statBonus = StatBonusCalculator.ComputeStatBonus(actor, step.GetScalingStat());
        int magnitude = Mathf.Max(0, step.power + statBonus);
        // Only steps that roll to hit consume a d20; all others land without a roll.
        if (rollsEnabled && d20Provider != null && GridToHitRules.StepRollsToHit(step))
        {
            int d20 = d20Provider();
            // defenseBonus is only non-zero from ResolveSingleStepDirect, which has already
            // clamped it to 0 or more.
            int defense = GridToHitRules.DefenseFor(recipient) + defenseBonus;
            // Attacker above the target: the rise adds the height bonus; below: the same
            // rise subtracts it (GridToHitRules.HeightModifier).
            int heightBonus = GridRangeShapes.RequiresLineOfSight(action)
                ? HeightModifier(actor.Id, recipient.Id)
                : 0;
            var verdict = GridToHitRules.Evaluate(d20, statBonus + heightBonus, defense);
            bool landed = verdict != GridAttackVerdict.Miss;
            // Recorded before damage, so steps later in the action see this result even if this
            // one applies nothing.
            hitLedger.Record(recipient.Id, landed);

            int logged = 0;
            if (landed)
            {
                if (verdict == GridAttackVerdict.Crit)
                    magnitude = GridToHitRules.CritMagnitude(magnitude);
                // The attack's logged damage is the modified amount against a living target, and 0
                // against a downed one that took an injury.
                logged = DealDamageOrInjury(actor, recipient, magnitude, step.lethal);
            }

            var rollResult = new GridAttackRollResult(actor.Id, recipient.Id,
                action != null ? action.id : null, stepIndex,
                d20, statBonus, defense, verdict, logged, heightBonus);
            roll = rollResult;
            onAttackRoll?.Invoke(rollResult);
            if (!landed)
                return false;
            ApplyStepStatuses(actor, step, recipient);
            return true;
        }

        // Riders of a step whose attack missed the recipient earlier in this action never
        // land — riders hang on a landed attack only.
        if (!hitLedger.AllowsRider(recipient.Id))
            return false;

        // No roll: full magnitude, dodges ignored.
        if (step.isHeal)
        {
            if (magnitude > 0)
            {
                // A raising step revives the creature AND strips its wounds: the Heal service
                // only restores hp, so injuries carried over would otherwise remain.
                if (step.CanTargetDead() && !recipient.IsAlive)
                    stats.ClearInjuries(recipient.Id);
                stats.Heal(recipient.Id, magnitude);
            }
        }
        else
        {
            DealDamageOrInjury(actor, recipient, magnitude, step.lethal);
        }

        ApplyStepStatuses(actor, step, recipient);
        return true;
    }

    /// <summary>
    /// Deals modified damage to a living recipient and returns it; a lethal hit also drops it to
    /// 0 hp with maximum injuries. A downed recipient takes an injury instead (all of them when
    /// lethal) and 0 is returned. Invincible recipients and zero magnitude take nothing.
    /// </summary>
    private int DealDamageOrInjury(CombatantModel actor, CombatantModel recipient, int magnitude, bool lethal = false)
    {
        // A heal-free 0 magnitude and Invincible both skip DamageModifierCalculator, so a modifier
        // can't turn 0 into damage.
        if (magnitude <= 0 || recipient.HasStatus(StatusAilmentType.Invincible))
            return 0;

        int damage = DamageModifierCalculator.ComputeModifiedDamage(actor, recipient, magnitude);
        if (recipient.IsAlive)
        {
            stats.ApplyDamage(recipient.Id, damage);
            // Lethal only finishes the target when the modified damage is positive, so a hit
            // reduced to 0 leaves it standing.
            if (lethal && damage > 0)
            {
                // Re-reads IsAlive after ApplyDamage, on the assumption that the model reflects
                // the new hp.
                if (recipient.IsAlive)
                    stats.SetHp(recipient.Id, 0);
                stats.SetInjuries(recipient.Id, LethalInjuries);
            }
            return damage;
        }

        // A creature already dead from injuries takes no more injuries; lethal jumps straight to
        // the maximum.
        if (damage > 0 && !recipient.IsDeadFromInjuries)
        {
            if (lethal)
                stats.SetInjuries(recipient.Id, LethalInjuries);
            else
                stats.ApplyInjury(recipient.Id);
        }
        return 0;
    }

    /// <summary>Adds the step's status effects to their living recipients, extending timed
    /// effects by the actor's charisma duration bonus.</summary>
    private void ApplyStepStatuses(CombatantModel actor, ActionStep step, CombatantModel recipient)
    {
        int durationBonus = StatBonusCalculator.ComputeCharismaDurationBonus(actor);
        foreach (var (target, effect) in step.CreateStatusEffectsWithRecipients(actor, recipient, actor.Id))
        {
            // Statuses may go to someone other than the recipient, such as the actor, and only
            // living targets receive them.
            if (!target.IsAlive)
                continue;
            // Permanent effects, with a duration of 0 or less, are never extended.
            if (durationBonus > 0 && effect.GetDuration() > 0)
                effect.ExtendDuration(durationBonus);
            stats.AddStatus(target.Id, effect);
        }
    }

    /// <summary>
    /// Settlement of one attack ACROSS a multi-step action: the first rolling step against a
    /// target decides whether later riders land on it. A target no step ever rolled for is
    /// eligible when nothing rolled at all or when some roll of the action landed.
    /// </summary>
    private sealed class AttackRollLedger
    {
        private readonly Dictionary<string, bool> verdicts = new Dictionary<string, bool>();
        private bool anyRoll;
        private bool anyHit;

        public void Record(string recipientId, bool hit)
        {
            // A later roll against the same recipient overwrites the earlier verdict.
            verdicts[recipientId] = hit;
            anyRoll = true;
            anyHit |= hit;
        }

        /// <summary>True when the recipient's roll landed; for a recipient that never rolled,
        /// true when nothing rolled at all or some roll in the action landed.</summary>
        public bool AllowsRider(string recipientId) =>
            !verdicts.TryGetValue(recipientId, out bool hit) ? (!anyRoll || anyHit) : hit;
    }

    /// <summary>
    /// Applies one step of an action from one actor to one recipient, without the grid gates,
    /// and returns the attack roll if one was made. Returns null when either combatant is missing
    /// or dead, or the step index is out of range. A negative defense bonus counts as 0.
    /// </summary>
    public GridAttackRollResult? ResolveSingleStepDirect(string actorId, ActionDefinition action,
        int stepIndex, string recipientId, int defenseBonus = 0)
    {
        var actor = stats.Get(actorId);
        var recipient = stats.Get(recipientId);
        var steps = action?.steps;
        if (actor == null || !actor.IsAlive || recipient == null || !recipient.IsAlive)
            return null;
        if (steps == null || stepIndex < 0 || stepIndex >= steps.Count)
            return null;
        // A fresh ledger each call means riders never depend on earlier direct calls; rollsEnabled
        // stays on, so a set d20 source does roll here.
        ApplyStep(actor, action, stepIndex, steps[stepIndex], recipient,
            new AttackRollLedger(), out var roll, Mathf.Max(0, defenseBonus));
        return roll;
    }
}
