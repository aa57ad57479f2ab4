using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Orchestration: local skill-check memory (spent seal) and wire profile flags
/// (shared exhausted line) stay aligned for the same (room, object, action) token.
/// </summary>
public static class GridPlayerActionExhaustedSync
{
    /// <summary>
    /// Seals the attempt in local memory, then marks it on the wire without waiting:
    /// sealing is a fact even off-wire, and failures of the mark are logged.
    /// </summary>
    public static void MarkAttempted(GridSkillCheckMemory memory, IGridCommunicator communicator,
        string roomId, string objectId, string actionId, string playerId)
    {
        // Sealed locally first and unconditionally, so the attempt counts as spent even when
        // offline or when the wire mark fails.
        memory?.MarkResolved(GridSkillCheckMemory.ActionSkillCheckKey(roomId, objectId, actionId, playerId));
        // Fire-and-forget: the task is discarded, and its failures are caught and logged inside
        // it.
        _ = MarkExhaustedOnWire(communicator, playerId, roomId, objectId, actionId);
    }

    /// <summary>
    /// Marks the action exhausted for the player on the wire. Does nothing while
    /// disconnected or when an id is missing; failures are logged.
    /// </summary>
    public static async Task MarkExhaustedOnWire(IGridCommunicator communicator, string playerId, string roomId, string objectId, string actionId,
        CancellationToken ct = default)
    {
        // Disconnected is a silent no-op; SyncAllFromMemory can replay the marks later from
        // memory.
        if (communicator == null || !communicator.IsConnected)
        {
            return;
        }
        if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(roomId)
            || string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(actionId))
        {
            return;
        }
        try
        {
            await communicator.MarkPlayerGridActionExhausted(playerId, roomId, objectId, actionId, ct);
        }
        catch (Exception ex)
        {
            // Local memory still carries the seal.
            UnityEngine.Debug.LogError($"[GridPlayerActionExhaustedSync] MarkExhaustedOnWire failed for {playerId}: {ex}");
        }
    }

    /// <summary>
    /// Clears the exhausted actions of every listed player on the wire; a failure is
    /// logged and the remaining players are still cleared.
    /// </summary>
    public static async Task ClearAllOnWire(IGridCommunicator communicator, IEnumerable<string> playerIds,
        CancellationToken ct = default)
    {
        if (communicator == null || !communicator.IsConnected)
        {
            return;
        }
        // Awaited one at a time, so players are cleared in roster order, and one failure doesn't
        // stop the rest.
        foreach (string playerId in playerIds)
        {
            if (string.IsNullOrEmpty(playerId))
            {
                continue;
            }
            try
            {
                await communicator.ClearPlayerExhaustedGridActions(playerId, ct);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[GridPlayerActionExhaustedSync] ClearAllOnWire failed for {playerId}: {ex}");
            }
        }
    }

    /// <summary>
    /// Re-push known per-player exhausted tokens from memory after external DB clears.
    /// Caller supplies roster ids. Every token stores its player's id (MarkAttempted
    /// playerId), so this partitions per id in a single pass over the room memory.
    /// </summary>
    public static async Task SyncAllFromMemory(IGridCommunicator communicator, GridSkillCheckMemory memory,
        IEnumerable<string> playerIds, CancellationToken ct = default)
    {
        if (communicator == null || !communicator.IsConnected || memory == null)
        {
            return;
        }
        // Groups parsed tokens by player; keys that don't parse as action skill-check keys are
        // ignored.
        var keysByPlayer = new Dictionary<string, List<(string, string, string)>>();
        foreach (string k in memory.Snapshot())
        {
            if (GridSkillCheckMemory.TryParseActionSkillCheckKey(k, out string roomId, out string objectId, out string actionId, out string playerId))
            {
                if (!keysByPlayer.TryGetValue(playerId, out var list))
                {
                    list = new List<(string, string, string)>();
                    keysByPlayer[playerId] = list;
                }
                list.Add((roomId, objectId, actionId));
            }
        }
        // Nothing remembered means nothing to replay, so the roster is not walked.
        if (keysByPlayer.Count == 0)
        {
            return;
        }
        // Each listed player's wire mark replays exactly that player's own tokens.
        foreach (string playerId in playerIds)
        {
            // Players off the roster are never pushed, even when memory holds their tokens.
            if (!string.IsNullOrEmpty(playerId) && keysByPlayer.TryGetValue(playerId, out var own))
            {
                foreach (var (roomId, objectId, actionId) in own)
                {
                    // Sequential awaits; each mark logs its own failure, so one bad token doesn't
                    // stop the rest.
                    await MarkExhaustedOnWire(communicator, playerId, roomId, objectId, actionId, ct);
                }
            }
        }
    }
}
