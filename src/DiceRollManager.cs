using System;
using System.Collections.Generic;
using System.Linq;
using Syretec;
using UnityEngine;

/// <summary>
/// Helpers for the host's dice-roll session: building the per-player roll spec,
/// polling each dice communicator for new web-app submissions, detecting when
/// every player's dice has settled, and assigning default rolls for anyone who
/// never produced 3D dice (so the session can still resolve).
///
/// Stateless static class: the caller owns the `playerIds`, `rolls`, and spec
/// dictionaries.
/// </summary>
public static class DiceRollManager
{
    /// <summary>
    /// Build a uniform roll spec: every player rolls `count` dice of `diceType`.
    /// Returns the per-player dictionary keyed by ID.
    /// </summary>
    public static Dictionary<string, PlayerRollSpec> UniformRollSpecs(
        IEnumerable<string> playerIds, DiceType diceType, int count = 1)
    {
        // A duplicate ID in playerIds overwrites its earlier entry, so the result has one spec per
        // distinct ID.
        var specs = new Dictionary<string, PlayerRollSpec>();
        foreach (var id in playerIds)
            specs[id] = new PlayerRollSpec(diceType, count);
        return specs;
    }

    /// <summary>True once every player has landed a die AND that die's
    /// physics object has come to a complete rest this frame.</summary>
    public static bool AreAllDiceSettled(
        IEnumerable<string> playerIds,
        Dictionary<string, PlayerRollState> rolls)
    {
        // An empty playerIds yields true, since All over no elements is vacuously satisfied.
        return playerIds.All(id =>
            rolls.TryGetValue(id, out var state)
            && state.HasLanded
            && state.LaunchedDice != null
            && state.LaunchedDice.CurrentActivityStatus == DeterministicDice.ActivityStatus.Resting);
    }

    /// <summary>
    /// True once every roller has submitted their FULL expected roll count
    /// (`expectedRollCounts[rollerId]`, default 1) with each die landed and resting.
    /// Unlike AreAllDiceSettled (presence-keyed), this gates on the per-roller
    /// submission count so the host waits out a multi-dice roll before resolving,
    /// and so that a roller who disconnects can have their count trimmed via
    /// ForfeitUnthrownDice without blocking forever.
    /// </summary>
    public static bool AreAllMultiDiceSettled(
        List<string> playerIds,
        Dictionary<string, List<PlayerRollState>> rolls,
        Dictionary<string, int> expectedRollCounts)
    {
        foreach (var rollerId in playerIds)
        {
            // A roller missing from expectedRollCounts is expected to throw exactly one die.
            var required = expectedRollCounts.TryGetValue(rollerId, out var c) ? c : 1;
            // Extra submissions beyond `required` are tolerated; only the first `required` entries
            // are checked.
            if (!rolls.TryGetValue(rollerId, out var states) || states.Count < required)
                return false;
            for (int i = 0; i < required; i++)
            {
                // Default-filled states have no LaunchedDice, so a roller padded by
                // AssignDefaultMultiRolls never passes this check.
                var s = states[i];
                if (!s.HasLanded || s.LaunchedDice == null
                    || s.LaunchedDice.CurrentActivityStatus != DeterministicDice.ActivityStatus.Resting)
                    return false;
            }
        }
        return true;
    }

    /// <summary>True once every roller has at least one landed die.</summary>
    public static bool EveryRollerHasLandedADie(
        IEnumerable<string> playerIds,
        Dictionary<string, List<PlayerRollState>> rolls)
    {
        // Unlike AreAllMultiDiceSettled, this ignores expected counts and resting status; one
        // landed die is enough.
        return playerIds.All(id =>
            rolls.TryGetValue(id, out var states)
            && states.Any(state => state.HasLanded));
    }

    /// <summary>
    /// Refund dice a roller will never submit (e.g. they disconnected mid web-app
    /// roll) by trimming their expected count down to what they actually
    /// submitted. Rollers with no submissions are left untouched. This unblocks
    /// AreAllMultiDiceSettled, which otherwise stalls on a missing per-roller count.
    /// </summary>
    public static void ForfeitUnthrownDice(
        IEnumerable<string> playerIds,
        Dictionary<string, List<PlayerRollState>> rolls,
        Dictionary<string, int> expectedRollCounts)
    {
        foreach (var id in playerIds)
        {
            // A roller with zero submissions is skipped so they still count as owing dice, rather
            // than being trimmed to an expected count of zero.
            int submitted = rolls.TryGetValue(id, out var states) ? states.Count : 0;
            // Counts are only lowered, never raised: a roller with 3 expected and 1 submitted ends
            // at 1, while 3 expected and 4 submitted stays at 3.
            if (submitted > 0 && expectedRollCounts.TryGetValue(id, out var expected)
                && submitted < expected)
                expectedRollCounts[id] = submitted;
        }
    }

    /// <summary>
    /// Stamp each player who never submitted with `defaultFaceValue`, so action
    /// adjudication still has a number to work with.
    /// </summary>
    public static void AssignDefaultRolls(
        IEnumerable<string> playerIds,
        Dictionary<string, PlayerRollState> rolls,
        int defaultFaceValue = 1)
    {
        foreach (var id in playerIds)
        {
            // Existing entries are kept even when not yet landed; only absent players receive the
            // default.
            if (!rolls.ContainsKey(id))
            {
                // Submitted stays false so callers can tell a default from a real web-app roll.
                rolls[id] = new PlayerRollState
                {
                    FaceValue = defaultFaceValue,
                    HasLanded = true,
                    Submitted = false
                };
            }
        }
    }

    /// <summary>
    /// Default-fill any roller with fewer than their expected number of rolls,
    /// so a single non-submitting roller doesn't stall the multi-roll flow.
    /// </summary>
    public static void AssignDefaultMultiRolls(
        List<string> playerIds,
        Dictionary<string, List<PlayerRollState>> rolls,
        Dictionary<string, int> expectedRollCounts,
        int defaultFaceValue = 1)
    {
        foreach (var rollerId in playerIds)
        {
            var required = expectedRollCounts.TryGetValue(rollerId, out var c) ? c : 1;
            if (!rolls.TryGetValue(rollerId, out var list))
            {
                list = new List<PlayerRollState>();
                // The new list is stored before filling so the caller's dictionary sees the
                // defaults.
                rolls[rollerId] = list;
            }
            // Real submissions already present are kept; only the shortfall is padded, e.g. 1
            // submitted of 3 expected adds 2 defaults.
            while (list.Count < required)
            {
                list.Add(new PlayerRollState
                {
                    FaceValue = defaultFaceValue,
                    HasLanded = true,
                    Submitted = false
                });
            }
        }
    }

    /// <summary>
    /// Swap a roller's old ID for a new one throughout a session's composition: the
    /// pending roll-player list, the accumulated rolls, and the expected-roll counts,
    /// so a swap keeps prior submissions instead of discarding them.
    /// Returns false (and changes nothing) if the old ID isn't present or the IDs match.
    /// </summary>
    public static bool RekeyRoller(
        List<string> playerIds,
        Dictionary<string, List<PlayerRollState>> rolls,
        Dictionary<string, int> expectedRollCounts,
        string oldPlayerId,
        string newPlayerId)
    {
        // Identical IDs return false before any lookup, so a self-swap is a no-op.
        if (string.IsNullOrEmpty(newPlayerId) || oldPlayerId == newPlayerId) return false;
        // A null playerIds list is treated as "old ID not present".
        int idx = playerIds?.IndexOf(oldPlayerId) ?? -1;
        if (idx < 0) return false;
        // The position in playerIds is kept, so roll order is unchanged by the swap.
        playerIds[idx] = newPlayerId;
        // Any entry already under newPlayerId is overwritten by the moved one.
        if (rolls.Remove(oldPlayerId, out var moved)) rolls[newPlayerId] = moved;
        if (expectedRollCounts.Remove(oldPlayerId, out var count)) expectedRollCounts[newPlayerId] = count;
        return true;
    }

    // ---------- communicator polling ----------

    /// <summary>
    /// Single-die poller: for each playerId still missing a roll, ask the
    /// communicator for a Web App submission and, if one is found, record it.
    /// Fires onNewSubmission(playerId, state) for each newly captured submission
    /// so the caller can kick off its UI callback.
    /// </summary>
    public static void PollNewSubmissions(
        IDiceRollCommunicator communicator,
        IEnumerable<string> playerIds,
        Dictionary<string, PlayerRollState> rolls,
        Action<string, PlayerRollState> onNewSubmission)
    {
        foreach (var playerId in playerIds)
        {
            // A player who already has a state, including a default, is never polled again.
            if (rolls.ContainsKey(playerId)) continue;
            if (communicator.TryGetPlayerRollSubmission(playerId,
                    out var worldUnitsPerSecond,
                    out var yRpm,
                    out var xRpm,
                    out var xOffsetNormalized))
            {
                var state = new PlayerRollState
                {
                    WebAppVelocity = new Vector3(worldUnitsPerSecond, yRpm, xRpm),
                    WebAppXOffsetNormalized = xOffsetNormalized,
                    Submitted = true
                };
                rolls[playerId] = state;
                // The callback fires after the state is stored, so it can read rolls for this
                // player.
                onNewSubmission?.Invoke(playerId, state);
            }
        }
    }

    /// <summary>
    /// Multi-die poller (also web-app only): for each playerId, append any new
    /// submissions from this communicator's list, up to the player's expected
    /// per-roller count. Side-effect free on anything but a new submission.
    /// </summary>
    public static void PollNewMultiSubmissions(
        IDiceRollCommunicator communicator,
        List<string> playerIds,
        Dictionary<string, List<PlayerRollState>> rolls,
        Dictionary<string, int> expectedRollCounts,
        Action<string, PlayerRollState> onNewSubmission)
    {
        // One scratch list is reused across rollers to avoid a per-roller allocation; it is
        // cleared before each fill.
        var scratch = new List<PlayerRollState>();
        foreach (var rollerId in playerIds)
        {
            var required = expectedRollCounts.TryGetValue(rollerId, out var c) ? c : 1;
            if (!rolls.TryGetValue(rollerId, out var list))
            {
                list = new List<PlayerRollState>();
                rolls[rollerId] = list;
            }
            // Rollers already at their expected count are not queried, so later web-app
            // submissions are ignored.
            if (list.Count >= required) continue;

            scratch.Clear();
            communicator.GetPlayerRollSubmissions(rollerId, scratch);
            // The communicator returns the full submission history, so indexing starts at
            // list.Count to append only the unseen ones; e.g. 1 held, 3 returned, 2 required
            // appends only index 1.
            for (int i = list.Count; i < scratch.Count && i < required; i++)
            {
                list.Add(scratch[i]);
                onNewSubmission?.Invoke(rollerId, scratch[i]);
            }
        }
    }
}
