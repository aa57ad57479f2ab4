using System;
using System.Collections.Generic;
using Syretec;

/// <summary>
/// Rules for opportunity attacks: the free melee attack each opponent gets on a mover that steps
/// out of her melee reach.
/// <para>
/// A reactor must be alive, an opponent of the mover, not stunned, downed or excluded, not invisible
/// herself, and able to see the mover.
/// </para>
/// </summary>
public static class GridOpportunityAttackRules
{
    /// <summary>Reach of a standing melee attack.</summary>
    public const int Reach = 1;

    /// <summary>Opponents are combatants on different teams, or on the same team with different
    /// hostility.</summary>
    public static bool AreOpponents(CombatantModel a, CombatantModel b)
    {
        if (a == null || b == null || a.Id == b.Id)
        {
            return false;
        }
        // Example: same team with one hostile and one not counts as opponents; same team and same
        // hostility do not.
        if (a.team != b.team)
        {
            return true;
        }
        return a.hostile != b.hostile;
    }

    /// <summary>
    /// True when the move from (<paramref name="fromX"/>,<paramref name="fromY"/>) to
    /// (<paramref name="toX"/>,<paramref name="toY"/>) leaves the reactor's melee reach.
    /// </summary>
    public static bool LeavesReach(GridLogic logic, string reactorId, int fromX, int fromY, int toX, int toY)
    {
        if (logic == null)
        {
            return false;
        }
        // Only stepping from inside reach to outside provokes; moving within reach, or into it,
        // does not.
        return InReach(logic, reactorId, fromX, fromY) && !InReach(logic, reactorId, toX, toY);
    }

    /// <summary>True when the cell lies within melee reach of the reactor's footprint.</summary>
    public static bool InReach(GridLogic logic, string reactorId, int x, int y)
    {
        if (logic == null)
        {
            return false;
        }
        var self = logic.GetPlayerPosition(reactorId);
        if (!self.HasValue)
        {
            return false;
        }
        // Reach is measured from the whole footprint, so a large reactor threatens cells around
        // all of its tiles.
        var (reactorWidth, reactorHeight) = logic.GetEntityFootprint(reactorId);
        return GridRangeShapes.FootprintInMeleeReach(
            logic, self.Value.x, self.Value.y, reactorWidth, reactorHeight, x, y);
    }

    /// <summary>
    /// The reactors that can answer the mover and whose reach this step leaves.
    /// </summary>
    public static List<string> EligibleReactors(
        GridLogic logic,
        StatsService stats,
        string moverId,
        int fromX,
        int fromY,
        int toX,
        int toY,
        Func<string, bool> isDowned = null,
        Func<string, bool> isExcluded = null)
    {
        var eligible = new List<string>();
        if (logic == null || stats == null)
        {
            return eligible;
        }
        var mover = stats.Get(moverId);
        if (mover == null)
        {
            return eligible;
        }
        foreach (var entry in logic.AllPlayerPositions)
        {
            var reactorId = entry.Key;
            if (reactorId == moverId)
            {
                continue;
            }
            if (!CanReact(stats.Get(reactorId), mover, reactorId, isDowned, isExcluded))
            {
                continue;
            }
            if (!LeavesReach(logic, reactorId, fromX, fromY, toX, toY))
            {
                continue;
            }
            eligible.Add(reactorId);
        }
        // The positions dictionary is unordered: sort so simultaneous reactors resolve deterministically.
        eligible.Sort(StringComparer.Ordinal);
        return eligible;
    }

    /// <summary>
    /// Whether any opponent that could react currently has the mover's tile in melee reach.
    /// Same gates as <see cref="EligibleReactors"/>.
    /// </summary>
    public static bool IsThreatened(
        GridLogic logic,
        StatsService stats,
        string moverId,
        Func<string, bool> isDowned = null,
        Func<string, bool> isExcluded = null)
    {
        if (logic == null || stats == null)
        {
            return false;
        }
        var mover = stats.Get(moverId);
        var moverPos = logic.GetPlayerPosition(moverId);
        if (mover == null || !moverPos.HasValue)
        {
            return false;
        }
        foreach (var entry in logic.AllPlayerPositions)
        {
            var reactorId = entry.Key;
            if (reactorId == moverId)
            {
                continue;
            }
            if (!CanReact(stats.Get(reactorId), mover, reactorId, isDowned, isExcluded))
            {
                continue;
            }
            // Unlike EligibleReactors this checks the current tile only, with no step involved.
            if (InReach(logic, reactorId, moverPos.Value.x, moverPos.Value.y))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>True when the reactor could answer at all: alive, an opponent of the mover, not
    /// stunned, downed or excluded, not invisible herself, and able to see the mover.</summary>
    private static bool CanReact(CombatantModel reactor, CombatantModel mover, string reactorId,
        Func<string, bool> isDowned, Func<string, bool> isExcluded)
    {
        if (reactor == null || !reactor.IsAlive)
        {
            return false;
        }
        if (!AreOpponents(reactor, mover))
        {
            return false;
        }
        if (reactor.HasStatus(StatusAilmentType.Stunned))
        {
            return false;
        }
        if (isDowned != null && isDowned(reactorId))
        {
            return false;
        }
        if (isExcluded != null && isExcluded(reactorId))
        {
            return false;
        }
        // The reactor must be visible herself and must see the mover; an invisible mover slips
        // away unanswered.
        if (GridInvisibilityRules.IsInvisible(reactor) || GridInvisibilityRules.IsConcealedFrom(reactor, mover))
        {
            return false;
        }
        return true;
    }

    /// <summary>First attack in the kit a reaction can swing with: listed order, melee range, no
    /// placed object or grid effect, and at least one rolling step. When the kit has none, the
    /// unarmed strike is tried.</summary>
    /// <param name="lookup">Action definition by id.</param>
    /// <returns>The action and the step that rolls, or null when the combatant could not attack at all.</returns>
    public static (ActionDefinition Action, int StepIndex)? PickMeleeAttack(
        IReadOnlyList<string> kit, Func<string, ActionDefinition> lookup)
    {
        if (lookup == null)
        {
            return null;
        }
        // A null kit falls straight through to the unarmed strike.
        foreach (var id in kit ?? new List<string>())
        {
            var candidate = Candidate(lookup(id));
            if (candidate != null)
            {
                return candidate;
            }
        }
        // A null result from lookup for UnarmedStrike yields null, meaning no attack.
        return Candidate(lookup("UnarmedStrike"));
    }

    private static (ActionDefinition, int)? Candidate(ActionDefinition action)
    {
        // gridRange above 1 is not melee; zero or 1 passes.
        if (action == null || action.gridRange > 1)
        {
            return null;
        }
        if (!string.IsNullOrEmpty(action.placesObject) || !string.IsNullOrEmpty(action.gridEffect))
        {
            return null;
        }
        var steps = action.steps;
        if (steps == null)
        {
            return null;
        }
        for (var i = 0; i < steps.Count; i++)
        {
            // Returns the first rolling step only; later rolling steps of the same action are not
            // used.
            if (GridToHitRules.StepRolls(steps[i]))
            {
                return (action, i);
            }
        }
        return null;
    }
}
