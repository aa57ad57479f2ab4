using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Syretec;
using Syretec.Achievements;

/// <summary>
/// Event-driven rest votes, camps, and naps. Subscribes to the room's
/// <c>restVotes</c> submissions node and reacts to projected-snapshot changes,
/// majority vote tallies, and downed-state signals — no fixed polling timer.
/// </summary>
public class RestController : IDisposable
{
    /// <summary>
    /// Starting budget for a run; the constructor uses it when no saved count is passed, and it is
    /// floored at zero.
    /// </summary>
    public const int DefaultCampsPerRun = 3;
    /// <summary>
    /// ConsumeCamp resets naps to this value on every camp, so each camp gives a fresh nap budget.
    /// </summary>
    public const int DefaultNapsPerCamp = 2;

    private readonly Func<GameState> getCurrentState;
    private readonly Func<bool> isCampActive;
    private readonly Func<bool> isVotingSuspended;
    private readonly StatsService stats;
    private readonly IGridCommunicator gridCommunicator;
    private readonly DownedCoordinator downed;
    private readonly Action onBeginCamp;
    private readonly Action onEndCamp;
    private readonly Action onEmergencyReset;
    private readonly Func<IEnumerable<string>> companionIdsProvider;
    /// <summary>
    /// Supplies the per-action tier charges replenished on nap and sleep. May be null.
    /// </summary>
    private readonly Func<GridActionChargeTracker> chargeTracker;
    private readonly Func<bool> allowUnlimitedCamps;

    private readonly RoomService roomService;
    private readonly Action<Dictionary<string, object>> restVotesHandler;

    // Latest projected submission snapshot for the restVotes node; kept so roster
    // additions (TrackPlayer) decode the current state without a round trip.
    private Dictionary<string, object> latestSubmissions;

    private readonly Dictionary<string, RestVoteSnapshot> latestVotes = new Dictionary<string, RestVoteSnapshot>();
    private readonly HashSet<string> subscribedPlayers = new HashSet<string>();

    // Players with a submission-clear write in flight (vote just cast). The projected
    // snapshot still briefly reflects their old vote, so decode to "no vote" for them
    // until the confirmed snapshot (flow being empty) arrives.
    private readonly HashSet<string> pendingVoteClears = new HashSet<string>();

    public int CampsRemaining { get; private set; }
    public int NapsRemaining { get; private set; }
    public int CampsConsumed { get; private set; }

    /// <summary>
    /// Unlimited camps bypass the counter entirely, so the camp vote can pass even at zero camps
    /// remaining.
    /// </summary>
    public bool HasCampAvailable => (allowUnlimitedCamps?.Invoke() ?? false) || CampsRemaining > 0;
    private bool disposed;
    private bool emergencyResetTriggered;

    public RestController(StatsService stats,
                  IGridCommunicator gridCommunicator,
                  DownedCoordinator downed,
                  Action onBeginCamp,
                  Action onEndCamp,
                  Action onEmergencyReset,
                  Func<GameState> getCurrentState,
                  int initialCampsRemaining = DefaultCampsPerRun,
                  int initialNapsRemaining = DefaultNapsPerCamp,
                  Func<IEnumerable<string>> companionIdsProvider = null,
                  Func<GridActionChargeTracker> chargeTracker = null,
                  Func<bool> allowUnlimitedCamps = null,
                  Func<bool> isCampActive = null,
                  int initialCampsConsumed = 0,
                  RoomService roomService = null,
                  Func<bool> isVotingSuspended = null)
    {
        this.getCurrentState = getCurrentState ?? throw new ArgumentNullException(nameof(getCurrentState));
        this.isCampActive = isCampActive;
        this.isVotingSuspended = isVotingSuspended;
        this.stats = stats ?? throw new ArgumentNullException(nameof(stats));
        this.gridCommunicator = gridCommunicator ?? throw new ArgumentNullException(nameof(gridCommunicator));
        this.downed = downed;
        this.onBeginCamp = onBeginCamp;
        this.onEndCamp = onEndCamp;
        this.onEmergencyReset = onEmergencyReset;
        this.companionIdsProvider = companionIdsProvider;
        this.chargeTracker = chargeTracker;
        this.allowUnlimitedCamps = allowUnlimitedCamps;

        // Saved counters are floored at zero; a negative restore value would otherwise block camps
        // and naps and show wrongly on the overlay.
        CampsRemaining = Math.Max(0, initialCampsRemaining);
        NapsRemaining = Math.Max(0, initialNapsRemaining);
        CampsConsumed = Math.Max(0, initialCampsConsumed);

        this.roomService = roomService;

        if (this.roomService != null)
        {
            // The delegate is kept in a field so Dispose can unsubscribe that same instance.
            restVotesHandler = OnRestVoteSubmissions;
            this.roomService.SubscribeSubmissions("restVotes", restVotesHandler);
        }

        // Initialize overlay state.
        gridCommunicator.SetRestCounters(CampsRemaining, NapsRemaining);
    }

    /// <summary>
    /// Register a player so their rest votes are counted. No polling loop needed —
    /// the shared RoomService retains the subscription and fires the callback on changes.
    /// </summary>
    public void TrackPlayer(string playerId)
    {
        // Re-tracking a player is a no-op, so a duplicate join never double-counts their vote.
        if (string.IsNullOrEmpty(playerId) || subscribedPlayers.Contains(playerId))
        {
            return;
        }

        subscribedPlayers.Add(playerId);
        // Decode from the cached snapshot at once so a late joiner's existing vote counts, then
        // recheck because the majority threshold moved.
        latestVotes[playerId] = DecodeVotesFor(playerId);
        EvaluateTallies();
    }

    public void UntrackPlayer(string playerId)
    {
        if (string.IsNullOrEmpty(playerId))
        {
            return;
        }

        // Removing a player does not re-tally; the smaller roster only takes effect on the next
        // submission or explicit reevaluation.
        if (!subscribedPlayers.Remove(playerId))
        {
            return;
        }

        latestVotes.Remove(playerId);
        pendingVoteClears.Remove(playerId);
    }

    private void OnRestVoteSubmissions(Dictionary<string, object> submissions)
    {
        if (disposed)
        {
            return;
        }

        latestSubmissions = submissions;

        // A confirmed empty flow for a pending-cleared player means the projection has
        // caught up with the vote write — resume trusting the snapshot for them.
        if (pendingVoteClears.Count > 0)
        {
            // A player leaves the pending set once their flow is missing, is not a dictionary, or
            // is empty; a null snapshot releases everyone.
            pendingVoteClears.RemoveWhere(id =>
                submissions == null || !submissions.TryGetValue(id, out var sub)
                || !(sub is Dictionary<string, object> flow) || flow.Count == 0);
        }

        // Every tracked player is re-decoded, not just changed ones, because the handler receives
        // the whole node each time.
        foreach (var playerId in subscribedPlayers)
        {
            latestVotes[playerId] = DecodeVotesFor(playerId);
        }

        EvaluateTallies();
    }

    /// <summary>Test hook: drive the projected-submission handler directly.</summary>
    internal void ProcessRestVoteSubmissions(Dictionary<string, object> submissions)
    {
        OnRestVoteSubmissions(submissions);
    }

    private RestVoteSnapshot DecodeVotesFor(string playerId)
    {
        // Pending-clear players decode as no vote even if the snapshot still shows a vote, so a
        // stale ballot cannot re-trigger the rest just taken.
        if (pendingVoteClears.Contains(playerId))
        {
            return new RestVoteSnapshot();
        }

        return latestSubmissions != null
               && latestSubmissions.TryGetValue(playerId, out var submission)
               && submission is Dictionary<string, object> flow
            ? RestVoteSnapshot.Parse(flow)
            : new RestVoteSnapshot();
    }

    /// <summary>
    /// Called when the downed state changes — re-arms or triggers party wipe
    /// detection without any polling.
    /// </summary>
    public void OnDownedStateChanged()
    {
        if (disposed)
        {
            return;
        }

        if (downed == null)
        {
            return;
        }

        // Any player back up re-arms the wipe latch, so a later full wipe fires the reset again.
        if (!downed.AreAllDownedOrDead())
        {
            emergencyResetTriggered = false;
            return;
        }

        TriggerEmergencyReset();
    }

    /// <summary>
    /// Re-evaluates the rest-vote tally against the currently-projected votes.
    /// </summary>
    public void ReevaluateTallies()
    {
        if (disposed)
        {
            return;
        }

        EvaluateTallies();
    }

    public void ClearAllRestVotes()
    {
        if (disposed) return;

        ClearAllVotes();
    }

    // --- Internal ---

    private void EvaluateTallies()
    {
        // Suspended voting skips the tally entirely; votes stay cached and count at the next
        // evaluation.
        if (isVotingSuspended?.Invoke() ?? false) return;
        var currentState = getCurrentState();
        var inCamp = isCampActive?.Invoke() ?? false;

        // While the whole party is downed outside camp, no rest vote resolves.
        if (downed != null && downed.AreAllDownedOrDead() && !inCamp)
        {
            return;
        }

        var playerIds = GetTrackedPlayerIds();
        var totalPlayers = playerIds.Count;
        if (totalPlayers == 0) return;

        // Strict majority: with 4 players, 3 votes are needed; with 3 players, 2; with 1 player,
        // 1.
        var requiredVotes = totalPlayers / 2 + 1;

        // Sleep majority only matters during an actual camp session.
        if (inCamp)
        {
            // During camp only sleep votes are read; nap and camp votes are ignored, and the
            // method returns even without a majority.
            int sleepVotes = CountVotes(playerIds, v => v.VotedToSleep);
            if (sleepVotes >= requiredVotes)
            {
                TriggerSleep();
            }
            return;
        }

        // Camp is evaluated first: a camp majority with a camp available wins over a nap majority.
        if (currentState == GameState.GridExploration)
        {
            var napVotes = CountVotes(playerIds, v => v.VotedToNap);
            int campVotes = CountVotes(playerIds, v => v.VotedToCamp);

            if (campVotes >= requiredVotes && HasCampAvailable)
            {
                TriggerCamp();
                return;
            }

            // A nap needs a nap left; with none remaining, a nap majority is silently ignored.
            if (napVotes >= requiredVotes && NapsRemaining > 0)
            {
                TriggerNap();
            }
        }
    }

    private int CountVotes(List<string> playerIds, Func<RestVoteSnapshot, bool> selector)
    {
        var count = 0;
        foreach (var id in playerIds)
        {
            if (latestVotes.TryGetValue(id, out var votes) && votes != null && selector(votes))
            {
                count++;
            }
        }
        return count;
    }

    private List<string> GetTrackedPlayerIds()
    {
        // A copy is taken because triggers clear votes and invoke callbacks that could change the
        // roster during counting.
        return new List<string>(subscribedPlayers);
    }

    private void TriggerNap()
    {
        Debug.Log($"[RestController] Nap triggered — restoring all players (napsRemaining {NapsRemaining} -> {NapsRemaining - 1})");
        // The count is lowered before votes are cleared, so a re-entrant tally cannot take a
        // second nap on the same votes.
        NapsRemaining = Math.Max(0, NapsRemaining - 1);
        FullRestoreAllPlayers();
        chargeTracker?.Invoke()?.ReplenishNapTierForAll();
        gridCommunicator.SetRestCounters(CampsRemaining, NapsRemaining);

        // Votes are cleared last, after counters and restore, so the overlay and stats reflect the
        // nap before new votes arrive.
        ClearAllVotes();
    }

    private void TriggerCamp()
    {
        Debug.Log($"[RestController] Camp triggered — handing off to camp coordinator (campsRemaining {CampsRemaining}, napsRemaining reset to {DefaultNapsPerCamp})");
        ConsumeCamp();
        onBeginCamp?.Invoke();
    }

    /// <summary>
    /// Commit a camp visit (decrement the counters) WITHOUT entering camp.
    /// </summary>
    public void ConsumeCamp()
    {
        // With unlimited camps the remaining count stays put, but CampsConsumed still rises so the
        // visit is recorded.
        if (allowUnlimitedCamps?.Invoke() != true)
        {
            CampsRemaining = Math.Max(0, CampsRemaining - 1);
        }
        CampsConsumed++;
        // Naps reset to the per-camp default, not added to any remaining naps.
        NapsRemaining = DefaultNapsPerCamp;
        gridCommunicator.SetRestCounters(CampsRemaining, NapsRemaining);

        // Clearing here also covers callers who consume a camp without entering it, so leftover
        // camp votes never resolve twice.
        ClearAllVotes();
    }

    private void TriggerSleep()
    {
        Debug.Log("[RestController] Sleep triggered — handing off to camp coordinator for recovery");
        chargeTracker?.Invoke()?.ReplenishAllForAll();
        // Votes are cleared before onEndCamp so the camp coordinator's state change cannot re-read
        // the sleep majority.
        ClearAllVotes();
        onEndCamp?.Invoke();
    }

    /// <summary>
    /// Triggered when every player is downed/dead — the party wipe path. Fires once
    /// until the party is no longer all downed.
    /// </summary>
    private void TriggerEmergencyReset()
    {
        // A latch that is reset only by OnDownedStateChanged once someone is up, so repeated
        // downed signals unlock the achievement and reset once per wipe.
        if (emergencyResetTriggered)
        {
            return;
        }

        emergencyResetTriggered = true;
        Debug.LogWarning("[RestController] Party wipe — all players downed/dead, handing off to coordinator");
        AchievementService.Unlock(AchievementId.PartyWiped);
        onEmergencyReset?.Invoke();
    }

    /// <summary>
    /// Full-restore every player and companion.
    /// </summary>
    public void FullRestoreAllPlayers()
    {
        // Union with companions; the HashSet drops an id that is both a player and a companion, so
        // nobody is restored twice.
        var playerIds = new HashSet<string>(subscribedPlayers);
        if (companionIdsProvider != null)
        {
            var companionIds = companionIdsProvider();
            if (companionIds != null)
            {
                foreach (var companionId in companionIds)
                {
                    playerIds.Add(companionId);
                }
            }
        }

        foreach (var playerId in playerIds)
        {
            var stats = this.stats.Get(playerId);
            // Ids without stats, such as unknown companions, are skipped rather than failing the
            // whole restore.
            if (stats == null)
            {
                continue;
            }

            this.stats.ClearInjuries(playerId);
            // Only statuses kept by EquipmentStatuses survive the restore; every other status is
            // replaced.
            this.stats.ReplaceStatuses(playerId, PlayerEquipmentService.EquipmentStatuses(stats.StatusEffects.Values));
            this.stats.SetHp(playerId, stats.maxHp);
        }
    }

    /// <summary>
    /// Clear each player's <c>restVotes</c> submission and reset local tallies.
    /// </summary>
    private void ClearAllVotes()
    {
        foreach (var playerId in subscribedPlayers)
        {
            latestVotes[playerId] = new RestVoteSnapshot();
            // Only mark a pending clear when the projected snapshot still holds votes
            // for the player.
            if (latestSubmissions != null
                && latestSubmissions.TryGetValue(playerId, out var submission)
                && submission is Dictionary<string, object> flow
                && flow.Count > 0)
            {
                pendingVoteClears.Add(playerId);
            }
            // Each player's server submission is cleared as well, so the shared node converges to
            // empty.
            gridCommunicator.ClearPlayerRestVotes(playerId);
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;

        if (roomService != null && restVotesHandler != null)
        {
            roomService.UnsubscribeSubmissions("restVotes", restVotesHandler);
        }

        // Cached state is dropped after unsubscribing so a late callback, already guarded by
        // disposed, has nothing stale to use.
        latestSubmissions = null;
        subscribedPlayers.Clear();
        latestVotes.Clear();
        pendingVoteClears.Clear();
    }
}
