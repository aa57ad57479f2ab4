/*
 * Declares how a grid host loads, unloads and moves between rooms. It loads by id or from RoomData
 * with an optional entry group, and a coroutine steps to an adjacent section in a given direction.
 */
using System.Collections;

/// <summary>
/// DungeonGridManager's room-building surface.
/// </summary>
public interface IGridRoomLoader
{
    /// <summary>DungeonGridManager.IsInitialized.</summary>
    bool GridInitialized { get; }

    /// <summary>DungeonGridManager.HasFailedLoad.</summary>
    bool LoadFaulted { get; }

    void LoadRoom(string roomId);
    void LoadRoomFromData(RoomData roomData, string entryGroup = null);
    /// <summary>
    /// With the default arguments, the background is restored and the rest session is not kept.
    /// </summary>
    void UnloadRoom(bool restoreBackground = true, bool preserveRestSession = false);
    void UnloadRoomForTransition();
    void EndCombatForTransition();
    void ActivateGameplay();
    void ResumeMovement();
    void SetPendingArrivalAnchor((int x, int y)? cell);
    void SetPendingArrivalReciprocal(string fromSectionId);
    IEnumerator TransitionToAdjacentRoom(string targetSectionId, Syretec.Dungeon.Direction exitDirection);
}
