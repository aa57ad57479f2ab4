using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using UnityEngine;

/// <summary>
/// Owns the room's public audience feed at <c>audience/{audienceId}</c>: the
/// endpoint the join page's spectator mode watches while the party plays. It
/// publishes a session heartbeat, the round's ballot and answer desk, and reads
/// the per-item votes back when a round resolves — through RoomService writes
/// and reads.
///
/// Every audience write travels through one serialized queue, so writes land in
/// the order they were issued. ReadVoteCounts additionally waits out the
/// round-open entry.
/// </summary>
public class AudienceManager
{
    // How long a round read waits out a pending round-open write before reading
    // anyway — a stalled or dropped write must degrade to "possibly stale votes".
    public static readonly TimeSpan DefaultOpenWriteWaitLimit = TimeSpan.FromSeconds(5);

    private readonly RoomService roomService;
    private readonly ISystemClock clock;
    private readonly TimeSpan openWriteWaitLimit;
    private readonly TimeSpan heartbeatInterval;
    private CancellationTokenSource heartbeat;
    private long lastRoundId;
    // Guards the serialized write queue's tail and the pending round-open write.
    private readonly object queueLock = new object();
    /// <summary>
    /// New writes chain onto this tail; Flush hands it out to await everything issued so far.
    /// </summary>
    private Task writeTail = Task.CompletedTask;
    private Task roundOpenWrite = Task.CompletedTask;

    public AudienceManager(RoomService roomService, ISystemClock clock = null, TimeSpan? openWriteWaitLimit = null, TimeSpan? heartbeatInterval = null)
    {
        this.roomService = roomService ?? throw new ArgumentNullException(nameof(roomService));
        this.clock = clock ?? new SystemClock();
        this.openWriteWaitLimit = openWriteWaitLimit ?? DefaultOpenWriteWaitLimit;
        this.heartbeatInterval = heartbeatInterval ?? TimeSpan.FromSeconds(60);
    }

    public string AudienceId { get; private set; }
    public long CurrentRound { get; private set; }
    public bool IsRoundOpen => CurrentRound != 0;

    public Task Flush()
    {
        lock (queueLock)
        {
            return writeTail;
        }
    }

    public async Task<string> LoadAudienceId()
    {
        var existing = await roomService.GetValue("audienceId") as string;
        if (string.IsNullOrEmpty(existing) && roomService.UsesLiveBackend)
        {
            Debug.LogWarning("[AudienceManager] This room has no audienceId (it was not made by GenerateRoomCode); spectators can't follow it.");
        }
        // Without a stored id a random one is used, so writes still work locally but no spectator
        // can find the feed.
        AudienceId = string.IsNullOrEmpty(existing) ? Guid.NewGuid().ToString("N") : existing;
        return AudienceId;
    }

    public Task StartSession()
    {
        // Stopping first prevents two heartbeat loops from running after a restart.
        StopHeartbeat();

        var cts = new CancellationTokenSource();
        heartbeat = cts;

        var started = EnqueueAudiencePatch("session start", new Dictionary<string, object>
        {
            ["sessionActive"] = true,
            ["aliveAt"] = FirebaseServerValue.Timestamp,
        });
        // Not awaited: the loop runs until its token is cancelled by StopHeartbeat.
        BeatUntilStopped(cts.Token);
        return started;
    }

    public void StopHeartbeat()
    {
        heartbeat?.Cancel();
        heartbeat = null;
    }

    // ----- Round lifecycle -----
    // The local CurrentRound switch is synchronous, so answers and votes resolved
    // before the open write lands count against the new round.

    public long OpenRound(string prompt, int? audienceSlots)
    {
        // Round ids are milliseconds since the Unix epoch, forced strictly increasing; two opens
        // in the same ms give, say, 1700 then 1701.
        var roundId = NextRoundId();
        CurrentRound = roundId;
        // The ballot diff restarts per round, so old-round ids never produce vote clears under the
        // new round key.
        mirroredIds.Clear();

        var data = new Dictionary<string, object>
        {
            ["round"] = roundId,
            ["prompt"] = prompt ?? "",
        };
        if (audienceSlots.HasValue) data["audienceSlots"] = audienceSlots.Value;

        var opened = Enqueue("open round", async () =>
        {
            // Clear the room's audience answers, then open the round.
            await roomService.ApplyPatch(new Dictionary<string, object>
            {
                ["submissions/audienceAnswers"] = null,
                ["audienceAnswers"] = null,
            }, WriteDelivery.BestEffort);
            await ApplyAudiencePatch(new Dictionary<string, object>
            {
                ["data"] = data,
                ["votes"] = null,
            });
        });
        // Recorded so ReadVoteCounts can wait for this specific open to land.
        lock (queueLock) { roundOpenWrite = opened; }
        Debug.Log($"[AudienceManager] Opened audience round {roundId} (slots: {(audienceSlots.HasValue ? audienceSlots.Value.ToString() : "closed")})");
        return roundId;
    }

    // ----- Ballot mirroring -----

    public Task MirrorAnswersToAudience(string prompt, IEnumerable<Answer> answers)
    {
        if (!IsRoundOpen)
        {
            // Defensive: open a round rather than drop the answers.
            OpenRound(prompt, null);
        }
        var data = new Dictionary<string, object> { ["data/prompt"] = prompt ?? "" };
        AddBallot(answers, data);
        return EnqueueDataPatch("mirror ballot", data);
    }

    public Task RepublishAnswersToAudience(IEnumerable<Answer> answers)
    {
        if (!IsRoundOpen) return Task.CompletedTask;
        var data = new Dictionary<string, object>();
        AddBallot(answers, data);
        return EnqueueDataPatch("republish ballot", data);
    }

    public Task PublishAnswerDesk(Dictionary<string, object> acceptedAnswers, int remainingSlots, Dictionary<string, object> entryStatuses)
    {
        if (!IsRoundOpen) return Task.CompletedTask;
        // The round is captured now; a queued desk write keeps the round it was issued for.
        var round = CurrentRound;
        // Negative slot counts are published as zero.
        var slots = Math.Max(0, remainingSlots);
        return Enqueue("answer desk", async () =>
        {
            // Room copy first, then the audience feed.
            await roomService.ApplyPatch(new Dictionary<string, object>
            {
                ["audienceAnswers"] = acceptedAnswers,
            }, WriteDelivery.BestEffort);
            await ApplyAudiencePatch(new Dictionary<string, object>
            {
                ["data/round"] = round,
                ["data/audienceSlots"] = slots,
                ["data/audienceEntries"] = entryStatuses,
            });
        });
    }

    public Task PublishAudienceHost(string playerId)
    {
        return Enqueue("audience host", () =>
            roomService.ApplyPatch(new Dictionary<string, object>
            {
                ["audienceHostId"] = string.IsNullOrEmpty(playerId) ? null : playerId,
            }, WriteDelivery.BestEffort));
    }

    public async Task<Dictionary<string, object>> ReadVoteCounts()
    {
        try
        {
            var round = CurrentRound;
            // With no round open or no connection an empty tally is returned rather than reading.
            if (round == 0 || !roomService.IsConnected)
            {
                return new Dictionary<string, object>();
            }

            // Bounded wait for the round-open write: a stalled or dropped write must not wedge the read.
            Task openWrite;
            lock (queueLock) { openWrite = roundOpenWrite; }
            // Timing out does not cancel the write; the read may just miss it.
            if (await Task.WhenAny(openWrite, Task.Delay(openWriteWaitLimit)) != openWrite)
            {
                Debug.LogWarning($"[AudienceManager] The round-open write has not landed after {openWriteWaitLimit.TotalSeconds:0.#}s; reading the votes anyway.");
            }
            // A non-dictionary or missing value reads as no votes.
            return await roomService.GetAudienceValue($"{RequireAudienceId()}/votes/{round}") as Dictionary<string, object>
                   ?? new Dictionary<string, object>();
        }
        catch (Exception ex)
        {
            Debug.LogError($"[AudienceManager] Failed to read the audience votes: {ex.Message}");
            return new Dictionary<string, object>();
        }
    }

    public Task ClearAudienceData()
    {
        // Reset synchronously so IsRoundOpen is false right away, before the queued clear runs.
        CurrentRound = 0;
        mirroredIds.Clear();
        return Enqueue("clear", async () =>
        {
            await ApplyAudiencePatch(new Dictionary<string, object>
            {
                ["data"] = null,
                ["votes"] = null,
            });
            await roomService.ApplyPatch(new Dictionary<string, object>
            {
                ["submissions/audienceAnswers"] = null,
                ["audienceAnswers"] = null,
            }, WriteDelivery.BestEffort);
            Debug.Log("[AudienceManager] Cleared audience data.");
        });
    }

    /// <summary>
    /// Serializable ballot payload: id → { content, time [, drawingUrl] [, audienceName] [, itemName] [, itemDescription] }.
    /// Entries without a drawing omit `drawingUrl` so spectators don't attempt a load.
    /// </summary>
    public static Dictionary<string, object> BuildAnswersPayload(IEnumerable<Answer> answers)
    {
        var payload = new Dictionary<string, object>();
        if (answers == null) return payload;
        foreach (var answer in answers)
        {
            if (answer == null || string.IsNullOrEmpty(answer.Id)) continue;
            var entry = new Dictionary<string, object>
            {
                ["content"] = answer.Content ?? "",
                ["time"] = answer.Time,
            };
            if (answer.ContainsDrawing && !string.IsNullOrEmpty(answer.DrawingUrl))
            {
                entry["drawingUrl"] = answer.DrawingUrl;
            }
            if (!string.IsNullOrEmpty(answer.AudienceName)) entry["audienceName"] = answer.AudienceName;
            if (!string.IsNullOrEmpty(answer.ItemName)) entry["itemName"] = answer.ItemName;
            if (!string.IsNullOrEmpty(answer.ItemDescription)) entry["itemDescription"] = answer.ItemDescription;
            payload[answer.Id] = entry;
        }
        return payload;
    }

    // Answer ids of the last mirrored ballot; votes for ids that drop out are cleared.
    private readonly HashSet<string> mirroredIds = new HashSet<string>(StringComparer.Ordinal);

    private void AddBallot(IEnumerable<Answer> answers, Dictionary<string, object> patch)
    {
        var payload = BuildAnswersPayload(answers);
        patch["data/answers"] = payload;
        foreach (var id in mirroredIds)
        {
            // Votes for answers removed from the ballot are nulled under the current round so
            // stale counts disappear.
            if (!payload.ContainsKey(id)) patch[$"votes/{CurrentRound}/{id}"] = null;
        }
        mirroredIds.Clear();
        mirroredIds.UnionWith(payload.Keys);
    }

    // ----- The one write path -----

    private long NextRoundId()
    {
        var now = clock.UtcNow.ToUnixTimeMilliseconds();
        // Clock going backwards or repeating still yields a fresh id one above the last.
        if (now <= lastRoundId) return ++lastRoundId;
        lastRoundId = now;
        return now;
    }

    private async Task BeatUntilStopped(CancellationToken stop)
    {
        try
        {
            while (true)
            {
                await Task.Delay(heartbeatInterval, stop);
                // A disconnected room ends the loop for good; StartSession must be called again to
                // resume beats.
                if (stop.IsCancellationRequested || !roomService.IsConnected) return;
                EnqueueAudiencePatch("heartbeat", new Dictionary<string, object>
                {
                    ["aliveAt"] = FirebaseServerValue.Timestamp,
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private string RequireAudienceId()
    {
        return AudienceId ?? throw new InvalidOperationException("the room's audience id has not been loaded");
    }

    private Task ApplyAudiencePatch(Dictionary<string, object> patch)
    {
        var id = RequireAudienceId();
        var full = new Dictionary<string, object>(patch.Count);
        foreach (var pair in patch) full[id + "/" + pair.Key] = pair.Value;
        return roomService.ApplyAudiencePatch(full);
    }

    private Task EnqueueAudiencePatch(string label, Dictionary<string, object> patch)
    {
        return Enqueue(label, () => ApplyAudiencePatch(patch));
    }

    private Task EnqueueDataPatch(string label, Dictionary<string, object> dataPatch)
    {
        // Every data write carries its round: a delayed write of one round can
        // never re-stamp a round that has since changed.
        dataPatch["data/round"] = CurrentRound;
        return EnqueueAudiencePatch(label, dataPatch);
    }

    // The serialized queue — the sole audience write path. Each write awaits its
    // predecessor before sending; failures are logged and leave the tail usable.
    private Task Enqueue(string label, Func<Task> write)
    {
        // Continuations run asynchronously so completing a write never runs the next write inline
        // while holding the caller's stack.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task previous;
        lock (queueLock)
        {
            previous = writeTail;
            writeTail = done.Task;
        }
        // Not awaited; callers observe completion through done.Task.
        RunAfter(previous, label, write, done);
        return done.Task;
    }

    private async Task RunAfter(Task previous, string label, Func<Task> write, TaskCompletionSource<bool> done)
    {
        await previous;
        try
        {
            // While disconnected the write is skipped, not retried, yet the queue still advances.
            if (roomService.IsConnected) await write();
        }
        catch (Exception ex)
        {
            Debug.LogError($"[AudienceManager] Failed to write {label}: {ex.Message}");
        }
        finally
        {
            // Always completes, even on failure, so one bad write never blocks the queue.
            done.TrySetResult(true);
        }
    }

}
