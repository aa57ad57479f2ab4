using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Object-launcher throws (darts) sent by phones under submissions/objectThrows/{uid}/{throwId},
/// read through the room's parsed <see cref="RoomService.ObjectThrows"/>.
/// </summary>
public static class ObjectThrowCommunicator
{
    private const string SubmissionType = "objectThrows";

    /// <summary>
    /// Coroutine: removes every throw in the room and waits for the write to finish, so a poll
    /// started afterwards cannot replay old throws.
    /// </summary>
    public static IEnumerator ClearObjectThrows(RoomService roomService)
    {
        if (roomService == null) yield break;

        System.Threading.Tasks.Task task;
        try
        {
            task = roomService.ClearSubmissionType(SubmissionType);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[ObjectThrowCommunicator] Clearing throws failed: {ex.Message}");
            yield break;
        }

        if (task == null) yield break;
        yield return new WaitUntil(() => task.IsCompleted);
        if (task.IsFaulted)
            Debug.LogWarning($"[ObjectThrowCommunicator] Clearing throws failed: {task.Exception?.GetBaseException().Message}");
    }

    /// <summary>
    /// Hands each submitted throw not yet in <paramref name="seenThrowIds"/> to
    /// <paramref name="onNewThrow"/> (player id, throw), in the parser's per-player throw order,
    /// and marks it seen.
    /// </summary>
    public static void PollNewThrows(
        RoomService roomService,
        HashSet<string> seenThrowIds,
        Action<string, ObjectThrowSubmission> onNewThrow)
    {
        if (roomService == null || seenThrowIds == null) return;

        IReadOnlyDictionary<string, IReadOnlyList<ObjectThrowEntry>> throws = roomService.ObjectThrows;
        if (throws == null || throws.Count == 0) return;

        // Copied first: a handler may write to the room, which can swap the parsed model.
        foreach (var pair in new List<KeyValuePair<string, IReadOnlyList<ObjectThrowEntry>>>(throws))
        {
            if (pair.Value == null) continue;
            foreach (ObjectThrowEntry entry in pair.Value)
            {
                if (!entry.Submitted || string.IsNullOrEmpty(entry.ThrowId)) continue;
                // Throw ids are per player, so the seen key carries the player too.
                if (!seenThrowIds.Add(pair.Key + "/" + entry.ThrowId)) continue;

                onNewThrow?.Invoke(pair.Key, new ObjectThrowSubmission
                {
                    ThrowId = entry.ThrowId,
                    Type = entry.Type,
                    AngleDeg = entry.AngleDeg,
                    Speed = entry.Speed,
                });
            }
        }
    }
}
