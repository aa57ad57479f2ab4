using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Roster-aware gating for submissions. Slices are held until their sender is
/// admitted by the roster ledger; a slice from a uid with no roster node and no
/// pending join or claim gets its submissions deleted.
/// </summary>
internal sealed class RosterGate
{
    readonly SubmissionResolver core;
    readonly RoomService roomService;
    readonly RosterLedger ledger;
    readonly MigrationSubmissionHandler migration;

    SubmissionGate joinGate;
    bool attached;
    bool passQueued;

    readonly List<(string type, SubmissionGate gate, bool perPush)> gates = new List<(string, SubmissionGate, bool)>();
    readonly HashSet<string> joinIntents = new HashSet<string>(StringComparer.Ordinal);

    internal RosterGate(SubmissionResolver core, RoomService roomService, RosterLedger ledger, MigrationSubmissionHandler migration)
    {
        this.core = core;
        this.roomService = roomService;
        this.ledger = ledger;
        this.migration = migration;
    }

    /// <summary>
    /// Builds a roster gate for a submission kind. Returns the handler the
    /// caller subscribes in place of a direct listener.
    /// </summary>
    /// <param name="perPush">
    /// True for kinds keyed by push id: an off-roster sender's held pushes are
    /// discarded one by one rather than the whole node.
    /// </param>
    internal Action<Dictionary<string, object>> Gate(string type, Action<Dictionary<string, object>> projection, bool perPush = false)
    {
        // Only kinds cleared on player removal may be gated, because discarding an off-roster
        // sender deletes their submissions.
        if (Array.IndexOf(PlayerSubmissionTypes.ClearedOnRemoval, type) < 0)
        {
            throw new InvalidOperationException(
                $"'{type}' must be in PlayerSubmissionTypes.ClearedOnRemoval to be gated");
        }

        var gate = new SubmissionGate(ledger.IsAdmitted, projection);
        gates.Add((type, gate, perPush));

        return slice =>
        {
            gate.OnSlice(slice);
            // A pass is queued only while something is held; a slice fully admitted needs no
            // reconcile.
            if (gate.HeldKeys.Count > 0)
                QueuePass();
        };
    }

    /// <summary>Roster-gated delivery for the kind the roster itself is a proposal of.</summary>
    internal Action<Dictionary<string, object>> JoinGate(Action<Dictionary<string, object>> onJoins)
    {
        // A join proposal cannot be gated on the roster it proposes; the room
        // must be observed first.
        joinGate = new SubmissionGate(_ => roomService.IsSharedLoaded, onJoins);

        return slice =>
        {
            // Intents mirror the latest join slice, so a uid whose join disappears can be
            // discarded on the next pass.
            joinIntents.Clear();
            if (slice != null)
                joinIntents.UnionWith(slice.Keys);
            joinGate.OnSlice(slice);
            QueuePass();
        };
    }

    /// <summary>
    /// Delivers joins deferred while the room had not been observed.
    /// </summary>
    internal void FlushDeferredJoins()
    {
        if (joinGate != null)
            Replay(joinGate);
    }

    internal void Attach()
    {
        roomService.PlayersChanged += OnPlayersChanged;
        roomService.CharactersChanged += ledger.Reconcile;
        attached = true;
    }

    internal void Detach()
    {
        // Drops the gates and join intents so nothing held from this session
        // is replayed later.
        roomService.PlayersChanged -= OnPlayersChanged;
        roomService.CharactersChanged -= ledger.Reconcile;
        attached = false;
        gates.Clear();
        joinGate = null;
        joinIntents.Clear();
    }

    void OnPlayersChanged()
    {
        ledger.Reconcile();
        QueuePass();
    }

    /// <summary>
    /// The reconcile pass is deferred to the Unity scheduler rather than run
    /// inline, and queued at most once at a time.
    /// </summary>
    void QueuePass()
    {
        // Only one pass is pending at a time; a detached gate queues nothing.
        if (passQueued || !attached)
            return;

        passQueued = true;
        Task.Factory.StartNew(RunPass, System.Threading.CancellationToken.None, TaskCreationOptions.None, core.UnityScheduler);
    }

    void RunPass()
    {
        // Cleared first so a change raised during this pass can queue another.
        passQueued = false;
        if (!attached)
            return;

        Dictionary<string, object> discard = null;
        foreach (var (type, gate, perPush) in gates)
        {
            // Replay the held slice against the current ledger.
            Replay(gate);

            foreach (var uid in gate.HeldKeys)
            {
                // A pending join or claim may still adopt this uid.
                if (joinIntents.Contains(uid) || migration.HasPendingClaim(uid))
                    continue;

                discard ??= new Dictionary<string, object>();
                // Per-push kinds delete only the held push ids, so pushes added after this slice
                // survive.
                if (perPush && gate.TryGetHeld(uid, out var pushes) && pushes is Dictionary<string, object> pushMap)
                {
                    // Push ids are keys too (submissions/<type>/<uid>/<pushId>);
                    // delete the held pushes, not the node.
                    foreach (string pushId in pushMap.Keys)
                        discard[$"submissions/{type}/{uid}/{pushId}"] = null;
                }
                else
                {
                    discard[$"submissions/{type}/{uid}"] = null;
                }
            }
        }

        // Nothing held off-roster means no write and no warning.
        if (discard == null)
            return;

        GameLogger.LogWarning(nameof(SubmissionResolver),
            $"Discarding submissions from uids off the roster with no join pending: [{string.Join(",", discard.Keys)}]");
        core.ApplyProjection(discard, "rosterDiscard");
    }

    static void Replay(SubmissionGate gate)
    {
        // A throwing gate is logged and skipped so the other gates still get their replay.
        try { gate.Reevaluate(); }
        catch (Exception e)
        {
            GameLogger.LogError(nameof(SubmissionResolver), $"Replaying held submissions threw: {e}");
        }
    }
}
