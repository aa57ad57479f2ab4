using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// The exploration story day. Deliberately NOT GameState.CurrentDay: that field is
/// announcement bookkeeping owned by the RST engine and reset around party-arrival
/// handling, whereas this is just how many nights the party has camped out.
/// </summary>
public static class GridRunDay
{
    public static int Index(GridExplorationContext context)
    {
        // Clamped so a negative or missing count reads as day 0.
        return Mathf.Max(0, context?.Game?.CampsConsumed ?? 0);
    }
}
