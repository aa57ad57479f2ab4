using UnityEngine;

/// <summary>
/// Removes an NPC for the remainder of the run: destroys its visual and strips its authored record
/// so no room reload brings it back.
/// </summary>
public static class GridNpcDespawn
{
    public static void Remove(
        GridManager gridManager,
        IGridCommunicator communicator,
        GridSkillCheckMemory memory,
        string npcObjectId)
    {
        if (string.IsNullOrEmpty(npcObjectId))
            return;

        // The visual goes first, then the shared record, then the authored record so a reload
        // finds nothing to rebuild.
        gridManager?.RoomObjects?.DestroySpawnedObject(npcObjectId);

        if (communicator != null)
            communicator.RemoveObject(npcObjectId);

        gridManager?.CurrentRoom?.objects?.RemoveAll(obj => obj != null && obj.id == npcObjectId);

        // Marks the NPC gone so dialogue checks treat it as resolved.
        memory?.MarkResolved(GridSkillCheckMemory.DialogueNpcGoneKey(npcObjectId));

        Debug.Log($"[GridNpcDespawn] '{npcObjectId}' is gone for the run");
    }
}
