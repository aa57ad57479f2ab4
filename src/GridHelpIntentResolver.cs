using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Validates a downed sibling's Help intent and lifts their HP back to 1.
/// This resolver only mechanises the state change.
///
/// Rejection rules:
///   - target missing
///   - target equals caller (can't help yourself)
///   - target not downed
///   - target dead
///   - positions unknown or not adjacent under 8-way Chebyshev
///
/// HP becomes 1, not basePool: "struggling back to their feet". Deps injected
/// so the resolver is testable.
/// </summary>
public class GridHelpIntentResolver
{
    readonly StatsService stats;
    readonly System.Func<string, bool> isPlayerDowned;
    readonly System.Func<string, bool> isPlayerDead;

    public GridHelpIntentResolver(
        StatsService stats,
        System.Func<string, bool> isPlayerDowned,
        System.Func<string, bool> isPlayerDead)
    {
        this.stats = stats;
        this.isPlayerDowned = isPlayerDowned;
        this.isPlayerDead = isPlayerDead;
    }

    /// <summary>
    /// Apply the Help resolution to the caller's downed sibling.
    /// Returns true if the revive was applied; false on any validation
    /// failure (unknown target, self-target, not downed, not adjacent,
    /// dead — only Nap/Camp revive from dead).
    /// </summary>
    public bool Resolve(string callerId, Dictionary<string, object> intent, GridLogic gridLogic)
    {
        // A missing key and a null value both end up as a null targetId, which is rejected just
        // below.
        string targetId = intent.ContainsKey("targetPlayerId")
            ? intent["targetPlayerId"]?.ToString() : null;

        if (string.IsNullOrEmpty(targetId))
        {
            Debug.LogWarning($"[GridHelpIntentResolver] Help intent from {callerId} missing targetPlayerId");
            return false;
        }
        if (callerId == targetId)
        {
            Debug.LogWarning($"[GridHelpIntentResolver] Help intent from {callerId} targets self — rejected");
            return false;
        }
        // When the downed check is not injected, every target is rejected; when the dead check is
        // not injected, the dead rule is skipped.
        if (isPlayerDowned == null || !isPlayerDowned(targetId))
        {
            Debug.LogWarning($"[GridHelpIntentResolver] Help target {targetId} is not downed — rejected");
            return false;
        }
        // This runs after the downed check, so a target that is both downed and dead is still
        // rejected here.
        if (isPlayerDead != null && isPlayerDead(targetId))
        {
            Debug.LogWarning($"[GridHelpIntentResolver] Help target {targetId} is dead (max injuries) — only Nap/Camp can revive");
            return false;
        }
        if (stats == null)
        {
            Debug.LogError("[GridHelpIntentResolver] StatsService not set; cannot resolve Help");
            return false;
        }

        // Both positions must be known and adjacent; an unknown endpoint
        // rejects the intent.
        (int, int, string)? caller = gridLogic?.GetPlayerPosition(callerId);
        (int, int, string)? target = gridLogic?.GetPlayerPosition(targetId);
        if (caller.HasValue && target.HasValue)
        {
            int dx = System.Math.Abs(caller.Value.Item1 - target.Value.Item1);
            int dy = System.Math.Abs(caller.Value.Item2 - target.Value.Item2);
            // Adjacency uses Chebyshev distance exactly 1, so diagonals count; distance 0, a
            // shared cell, is rejected. The third tuple field is not compared.
            if (System.Math.Max(dx, dy) != 1)
            {
                Debug.LogWarning($"[GridHelpIntentResolver] Help target {targetId} not adjacent to {callerId} (dx={dx}, dy={dy})");
                return false;
            }
        }
        else
        {
            Debug.LogWarning($"[GridHelpIntentResolver] Help cannot resolve positions for {callerId} / {targetId}");
            return false;
        }

        // HP 1 (not basePool) — "struggling back to their feet."
        stats.SetHp(targetId, 1);
        Debug.Log($"[GridHelpIntentResolver] {callerId} helped {targetId} back up");
        return true;
    }
}
