using System;
using Syretec;

/// <summary>
/// Per-turn memory for the Hasten bonus: a combatant who gains Hasten during a turn in which it
/// was not already counted gets its bonus moves once.
/// </summary>
public class GridHastenTurnTracker
{
    /// <summary>
    /// At most one grant per turn; reset only by BeginTurn.
    /// </summary>
    private bool counted;

    /// <summary>Snapshots the mover at the start of its turn: Hasten held now counts as already granted.</summary>
    public void BeginTurn(CombatantModel mover)
    {
        // A mover that starts its turn already hasted gets no mid-turn bonus for it.
        counted = mover != null && mover.HasStatus(StatusAilmentType.Hasten);
    }

    /// <summary>Grants the bonus at most once when the mover holds Hasten and has not had it counted
    /// this turn. The bonus is one move plus one per <paramref name="extraHastenCells"/>.</summary>
    public int OnStatusAdded(CombatantModel mover, int extraHastenCells = 0)
    {
        if (counted || mover == null || !mover.HasStatus(StatusAilmentType.Hasten))
        {
            return 0;
        }
        counted = true;
        // Negative extras clamp to zero, so the bonus is never below 1; e.g. extraHastenCells 2
        // gives 3 moves.
        return 1 + Math.Max(0, extraHastenCells);
    }
}
