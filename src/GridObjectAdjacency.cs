/*
 * Decides whether a player stands within one cell, including diagonally, of any cell in a visible
 * object's footprint.
 */
using UnityEngine;

/// <summary>
/// Full 8-direction adjacency for pickpocket (tap must land next to merchant).
/// </summary>
public static class GridObjectAdjacency
{
    public static bool IsPlayerAdjacent(GridLogic logic, string playerId, string objectId)
    {
        if (logic == null || string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(objectId))
            return false;

        if (!logic.TryGetObject(objectId, out RoomObjectState objState) || objState.Hidden)
            return false;

        var playerPos = logic.GetPlayerPosition(playerId);
        if (playerPos == null || objState.Pos == null || objState.Pos.Length < 2)
            return false;

        foreach ((int objX, int objZ) in GridLogic.ExpandMultiCellPositions(objState.Pos, objState.Size))
        {
            // For example, a player at (4,6) and a footprint cell at (5,5) differ by 1 on both
            // axes, so they count as adjacent. Standing on a footprint cell also counts.
            if (Mathf.Abs(playerPos.Value.Item1 - objX) <= 1 && Mathf.Abs(playerPos.Value.Item2 - objZ) <= 1)
                return true;
        }

        return false;
    }
}
