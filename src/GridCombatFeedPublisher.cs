using System;
using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// Combat-feed broadcast, host only (design §3.3). Every resolved attack whose target lives
/// on this device lands here. This presenter fans those out two ways:
///
/// - locally, as a floating attack number (Miss/Crit) over the defending character;
/// - remotely, as a combat-feed event for other players' UIs, carrying the full resolved
///   roll (hit or miss).
///
/// Results are buffered and published once per frame, grouped by attacker and action, so an
/// AoE sweep reads as one strike against N targets rather than N unrelated rolls.
/// </summary>
public class GridCombatFeedPublisher
{
    /// <summary>
    /// Grey for a miss and gold for a crit; an ordinary hit never floats, so it has no colour here.
    /// </summary>
    private static readonly Color MissColor = new Color32(185, 180, 168, 255);
    private static readonly Color CritColor = new Color32(245, 197, 66, 255);
    private const float FloatFontSize = 72f;

    private readonly GridManager gridManager;
    private readonly IGridCommunicator communicator;
    private readonly ICoroutineRunner coroutineRunner;

    private readonly List<(string kind, GridAttackRollResult roll)> pending =
        new List<(string kind, GridAttackRollResult roll)>();
    private bool flushScheduled;
    private string currentKind = "attack";

    // Monotonic per-connection sequence attached to every published event.
    private long seq;

    public GridCombatFeedPublisher(GridManager gridManager, IGridCommunicator communicator,
        ICoroutineRunner coroutineRunner)
    {
        this.gridManager = gridManager;
        this.communicator = communicator;
        this.coroutineRunner = coroutineRunner;
    }

    /// <summary>Buffer one resolved attack for the next feed flush. Local float is immediate.</summary>
    public void Add(GridAttackRollResult roll)
    {
        // The float is shown before buffering, so the local pop never waits on the one-frame flush
        // or on the connection.
        PresentFloat(roll);
        pending.Add((currentKind, roll));
        // Only one flush coroutine is queued per frame; without a runner results pile up in the
        // buffer until some later Add finds one.
        if (!flushScheduled && coroutineRunner != null)
        {
            flushScheduled = true;
            // Every Add in the same synchronous sweep joins this one scheduled flush.
            coroutineRunner.StartCoroutine(FlushNextFrame());
        }
    }

    /// <summary>
    /// Run <paramref name="body"/> with every attack it adds tagged as
    /// <paramref name="kind"/> on the feed. Nesting restores the outer tag; the null/empty
    /// kind leaves the current one alone.
    /// </summary>
    public void WithKind(string kind, Action body)
    {
        string previous = currentKind;
        // A null or empty kind keeps the outer tag instead of clearing it.
        currentKind = string.IsNullOrEmpty(kind) ? previous : kind;
        try
        {
            body();
        }
        finally
        {
            // Restored in finally so an exception in the body cannot leave later attacks tagged
            // with this kind.
            currentKind = previous;
        }
    }

    /// <summary>
    /// One frame of slack: an AoE sweep resolves its targets in a tight loop, finishing
    /// within the same synchronous call — so "this frame" is exactly the strike's batch.
    /// </summary>
    private System.Collections.IEnumerator FlushNextFrame()
    {
        yield return null;
        // Cleared before Flush so an Add made during the flush schedules a fresh one.
        flushScheduled = false;
        Flush();
    }

    private void Flush()
    {
        if (pending.Count == 0)
            return;

        // With no connection the batch is dropped rather than kept, so a reconnect never replays
        // stale rolls.
        if (communicator == null || !communicator.IsConnected)
        {
            pending.Clear();
            return;
        }

        // Group by (kind, actor, action) in first-seen order.
        var groups = new List<(string kind, string actorId, string actionId,
            List<Dictionary<string, object>> results)>();
        // A linear scan keeps groups in first-seen order; a batch holds few distinct attackers, so
        // the quadratic cost stays small.
        foreach (var (kind, roll) in pending)
        {
            List<Dictionary<string, object>> results = null;
            foreach (var group in groups)
            {
                if (group.kind == kind && group.actorId == roll.ActorId
                    && group.actionId == roll.ActionId)
                {
                    results = group.results;
                    break;
                }
            }

            if (results == null)
            {
                results = new List<Dictionary<string, object>>();
                groups.Add((kind, roll.ActorId, roll.ActionId, results));
            }

            results.Add(new Dictionary<string, object>
            {
                { "targetId", roll.RecipientId },
                { "d20", roll.D20 },
                { "bonus", roll.AttackBonus },
                { "height", roll.HeightBonus },
                { "defense", roll.Defense },
                { "outcome", OutcomeString(roll.Verdict) },
                { "damage", roll.DamageDealt }
            });
        }

        // Cleared before publishing, so the buffer is empty even if a publish call throws.
        pending.Clear();

        foreach (var (kind, actorId, actionId, results) in groups)
        {
            var data = new Dictionary<string, object>
            {
                { "seq", ++seq },
                { "kind", kind },
                { "actorId", actorId },
                { "actionId", actionId },
                { "results", results },
                { "ts",
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }
            };

            communicator?.PublishCombatFeedEvent(data);
        }
    }

    private static string OutcomeString(GridAttackVerdict verdict)
    {
        switch (verdict)
        {
            case GridAttackVerdict.Miss: return "miss";
            case GridAttackVerdict.Crit: return "crit";
            // Every verdict other than Miss or Crit is reported as "hit".
            default: return "hit";
        }
    }

    /// <summary>
    /// The host-side Miss/Crit pop; an ordinary Hit shows no float. Skipped for recipients
    /// without a player visual on this grid.
    /// </summary>
    private void PresentFloat(GridAttackRollResult roll)
    {
        if (roll.Verdict == GridAttackVerdict.Hit)
            return;

        if (gridManager == null)
            return;

        // Only recipients with a player visual on this grid get a float; anyone else is skipped
        // silently.
        if (!gridManager.CharacterVisuals.TryGetPlayerVisual(roll.RecipientId, out var visual)
            || visual == null)
            return;

        bool crit = roll.Verdict == GridAttackVerdict.Crit;
        string text = Localization.T(crit ? "gridCombat.critFloat" : "gridCombat.missFloat");
        Color color = crit ? CritColor : MissColor;
        // Lifted 0.35 world units above the anchor so the text clears the character's own labels.
        Vector3 start = visual.FloatingTextPosition + Vector3.up * 0.35f;

        CombatFloatingTextManager.SpawnTextWithUpwardFloatStyle(
            text,
            start,
            FloatFontSize,
            color,
            popInDuration: 0.2f,
            floatUpDistance: 110f,
            fadeOutDuration: 0.6f,
            floatDuration: 0.6f);
    }
}
