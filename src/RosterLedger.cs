using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using Syretec.Dungeon.Save;

/// <summary>
/// Tracks roster and claim writes that have been sent but not yet reflected in the mirrored
/// room state, so decisions made before the echo arrives see the pending values. Entries are
/// retired once the mirror shows them (<see cref="Reconcile()"/>) or when their write fails.
/// </summary>
internal sealed class RosterLedger {
    private readonly RoomService roomService;

    // Sequence numbers for queued patches, and the order in which patches were sent.
    private int lastSeq;
    private int lastWrite;
    private readonly Dictionary<string, List<Pending<bool>>> seats =
        new Dictionary<string, List<Pending<bool>>>(StringComparer.Ordinal);
    private readonly Dictionary<string, List<Pending<string>>> holders =
        new Dictionary<string, List<Pending<string>>>(StringComparer.Ordinal);

    // One entry per still-pending write of a node, in the order they were queued.
    private struct Pending<T> {
        public int Seq;
        public T Value;
        // Send order of the patch that carried this value (0 until it is sent).
        public int WrittenAt;
    }

    internal RosterLedger(RoomService roomService) {
        this.roomService = roomService;
    }

    // Rostered in the mirror and not queued to leave.
    internal bool IsAdmitted(string playerId) {
        // Parsed as (!found) | queued, so a player with nothing queued is admitted on the mirror
        // alone, and one whose newest queued entry is a leave is not.
        return roomService.IsRostered(playerId) &&
               !Latest(seats, playerId, out bool queued) | queued;
    }

    // The newest queued seat state, or the mirror's when nothing is queued.
    internal bool IsSeated(string playerId) {
        // Queued values win over the mirror even before they are sent, so a second join in the
        // same sweep sees the first seat as taken.
        return !Latest(seats, playerId, out bool queued) ? roomService.IsRostered(playerId) : queued;
    }

    // Capacity counts queued joins and leaves the projection has not carried yet, so admitting
    // someone can't push the room past its cap before the echo arrives.
    internal int SeatedCount() {
        // Starts from the mirror and adjusts only for nodes whose newest queued value differs from
        // it. Example: 3 mirrored, one queued join of an unmirrored player and one queued leave of
        // a mirrored one gives 3 + 1 - 1 = 3.
        int count = roomService.Players.Count;
        foreach (KeyValuePair<string, List<Pending<bool>>> pending in seats) {
            bool mirrored = roomService.IsRostered(pending.Key);
            bool queued = pending.Value[pending.Value.Count - 1].Value;
            if (queued && !mirrored) {
                count++;
            } else if (!queued && mirrored) {
                count--;
            }
        }
        return count;
    }

    // The mirrored holder of a character, or the newest queued one when the mirror has none.
    internal string ClaimHolder(string charId) {
        if (string.IsNullOrEmpty(charId)) return null;
        string mirrored = roomService.Characters.TryGetValue(charId, out CharacterClaim claim)
            ? claim?.ClaimedBy
            : null;
        // A mirrored holder outranks any queued one, so a queued claim never hides a claim the
        // server already shows.
        return mirrored ?? (Latest(holders, charId, out string queued) ? queued : null);
    }

    internal bool IsClaimPending(string charId, string playerId) {
        // The null check keeps a queued release from matching a null player id.
        return Latest(holders, charId, out string queued) && queued != null && queued == playerId;
    }

    // The releases implied by claiming for this player, judged against the mirrored claims with
    // the queued ones folded over them.
    internal List<string> AppendClaimReleases(string playerId, Dictionary<string, object> patch) {
        return PlayerRosterManager.AppendClaimReleases(EffectiveClaims(), playerId, patch);
    }

    // Records the seat and claim values a patch carries before it goes out, and returns the
    // sequence number they were recorded under.
    internal int Queued(Dictionary<string, object> patch) {
        // Sequence numbers start at 1, so 0 never names a real patch.
        int seq = ++lastSeq;

        // A roster entry written as nothing is an exit rather than a join.
        List<string> leavingPlayers = null;
        foreach (KeyValuePair<string, object> change in patch) {

            string playerId = WholeNodeId(change.Key, "players/");
            if (playerId != null) {
                // Only whole-node keys count as seats; deep keys such as players/x/score leave the
                // seat state alone.
                Record(seats, playerId, seq, change.Value != null);
                if (change.Value == null) {
                    (leavingPlayers ?? (leavingPlayers = new List<string>())).Add(playerId);
                }
            } else {
                string charId = WholeNodeId(change.Key, "characters/");
                if (charId != null) {
                    // A whole characters/{id} write records its claimedBy field, or null when the
                    // node is deleted or has none.
                    Record(holders, charId, seq, ClaimedByOf(change.Value));
                } else {
                    string held = ClaimNodeId(change.Key);
                    if (held != null) {
                        Record(holders, held, seq, change.Value as string);
                    }
                }
            }
        }

        if (leavingPlayers == null) return seq;

        // A leaving player also releases every character they hold; the releases join the same
        // patch and are recorded under the same sequence number.
        Dictionary<string, CharacterClaim> claims = EffectiveClaims();
        foreach (string playerId in leavingPlayers) {
            foreach (string freed in
                PlayerRosterManager.AppendClaimReleases(claims, playerId, patch)) {
                // Releases go into the patch and the ledger under the same seq, so a failed write
                // retires them together with the leave.
                Record(holders, freed, seq, null);
            }
        }
        return seq;
    }

    // Queues and sends a patch; a failed write un-records what it queued.
    internal async Task Write(Dictionary<string, object> patch, string type) {
        int seq = Queued(patch);
        try {
            await roomService.ApplyPatch(BeforeWrite(patch, seq, type), WriteDelivery.BestEffort);
        } catch {

            // No echo is coming for a write that never reached the database, so the entries this
            // call queued are retired here.
            Failed(seq);
            // Rethrown after retiring so callers still see the failure.
            throw;
        }
    }

    // Drops writes into players who are neither seated nor added by this same patch, and stamps
    // the patch's queued entries with their send order.
    internal Dictionary<string, object> BeforeWrite(
        Dictionary<string, object> patch, int seq, string type) {
        List<string> dropped = null;
        foreach (KeyValuePair<string, object> change in patch) {
            // Deletes are always kept; only writes that would create data under a player are
            // checked.
            if (change.Value == null) continue;
            string playerId = PlayerWrittenInto(change.Key, change.Value);
            // Judged by sent order, not queue order: a join queued but not yet sent does not count
            // as a seat here.
            if (playerId == null || SeatedNow(playerId)) continue;

            // A write is kept when the same patch creates the player's entry, since the join and
            // its data land together.
            if ((!patch.TryGetValue("players/" + playerId, out object entry) || entry == null)) {
                (dropped ?? (dropped = new List<string>())).Add(change.Key);
            }
        }
        // Marked at send time: the order the server applies patches in is the order they go out in.
        int writeOrder = ++lastWrite;
        MarkWritten(seats, seq, writeOrder);
        MarkWritten(holders, seq, writeOrder);
        if (dropped == null) return patch;

        Dictionary<string, object> trimmed = new Dictionary<string, object>(patch);
        foreach (string key in dropped) {
            trimmed.Remove(key);
            // A claim that is not sent will never echo, so its queued holder goes with it.
            string charId = ClaimNodeId(key);
            if (charId != null) RemoveEntry(holders, charId, seq);
        }
        GameLogger.LogWarning("SubmissionResolver",
            type + ": dropped writes into players not on the roster: [" + string.Join(",", dropped) + "]");
        return trimmed;
    }

    // Un-records everything a failed patch queued.
    internal void Failed(int seq) {
        RemoveSeq(seats, seq);
        RemoveSeq(holders, seq);
    }

    // Retires the sent entries the mirror already reflects.
    internal void Reconcile() {
        Reconcile(seats, id => roomService.IsRostered(id));
        Reconcile(holders, id => roomService.Characters.TryGetValue(id, out CharacterClaim claim)
            ? claim?.ClaimedBy
            : null);
    }

    // Drops every pending entry.
    internal void Reset() {
        seats.Clear();
        holders.Clear();
    }

    private bool SeatedNow(string playerId) {
        int wrote = 0;
        bool seated = roomService.IsRostered(playerId);
        // With nothing queued, the mirror alone decides.
        if (!seats.TryGetValue(playerId, out List<Pending<bool>> entries)) return seated;

        foreach (Pending<bool> entry in entries) {
            // The entry with the highest send order wins; unsent entries keep WrittenAt 0 and
            // never replace the mirror.
            if (entry.WrittenAt > wrote) {
                wrote = entry.WrittenAt;
                seated = entry.Value;
            }
        }
        return seated;
    }

    private Dictionary<string, CharacterClaim> EffectiveClaims() {
        Dictionary<string, CharacterClaim> claims = new Dictionary<string, CharacterClaim>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, CharacterClaim> pair in roomService.Characters) {
            claims[pair.Key] = pair.Value;
        }
        foreach (KeyValuePair<string, List<Pending<string>>> pending in holders) {
            // The newest queued holder replaces the mirrored claim, so a queued release shows as
            // an unclaimed entry and not as a missing one.
            claims[pending.Key] = new CharacterClaim(pending.Key,
                pending.Value[pending.Value.Count - 1].Value);
        }
        return claims;
    }

    // The newest queued value for a key, if any.
    private static bool Latest<T>(Dictionary<string, List<Pending<T>>> pending, string key, out T value) {
        value = default;
        if (string.IsNullOrEmpty(key) || !pending.TryGetValue(key, out List<Pending<T>> entries)) {
            return false;
        }
        value = entries[entries.Count - 1].Value;
        return true;
    }

    private static void Record<T>(
        Dictionary<string, List<Pending<T>>> pending, string key, int seq, T value) {
        if (!pending.TryGetValue(key, out List<Pending<T>> entries)) {
            pending[key] = entries = new List<Pending<T>>();
        }
        // Appended in order: within one patch the last setter of a node is the one that stands.
        entries.Add(new Pending<T> { Seq = seq, Value = value });
    }

    private static void MarkWritten<T>(
        Dictionary<string, List<Pending<T>>> pending, int seq, int writeOrder) {
        foreach (List<Pending<T>> entries in pending.Values) {
            for (int i = 0; i < entries.Count; i++) {
                if (entries[i].Seq == seq) {
                    entries[i] = new Pending<T> { Seq = seq, Value = entries[i].Value, WrittenAt = writeOrder };
                }
            }
        }
    }

    private static void RemoveEntry<T>(Dictionary<string, List<Pending<T>>> pending, string key, int seq) {
        if (!pending.TryGetValue(key, out List<Pending<T>> entries)) return;
        entries.RemoveAll(entry => entry.Seq == seq);
        if (entries.Count == 0) pending.Remove(key);
    }

    private static void RemoveSeq<T>(Dictionary<string, List<Pending<T>>> pending, int seq) {
        List<string> empty = null;
        foreach (KeyValuePair<string, List<Pending<T>>> pair in pending) {
            pair.Value.RemoveAll(entry => entry.Seq == seq);
            if (pair.Value.Count == 0) (empty ?? (empty = new List<string>())).Add(pair.Key);
        }
        if (empty == null) return;
        foreach (string key in empty) pending.Remove(key);
    }

    // The newest sent entry whose value the mirror shows confirms itself and every earlier sent
    // entry of the same node.
    private static void Reconcile<T>(
        Dictionary<string, List<Pending<T>>> pending, Func<string, T> mirrored) {
        List<string> retired = null;
        foreach (KeyValuePair<string, List<Pending<T>>> pair in pending) {
            List<Pending<T>> entries = pair.Value;
            T state = mirrored(pair.Key);
            int shown = 0;
            foreach (Pending<T> entry in entries) {
                // Scanned in queue order, so the latest sent entry matching the mirror sets the
                // mark. Example: sent values true@1, false@2, true@3 against a mirrored true
                // retire all three.
                if (entry.WrittenAt <= shown) continue;
                if (EqualityComparer<T>.Default.Equals(entry.Value, state)) shown = entry.WrittenAt;
            }
            if (shown == 0) continue;
            // Unsent entries (WrittenAt 0) are never retired here, even when their value already
            // matches the mirror.
            entries.RemoveAll(entry => entry.WrittenAt > 0 && entry.WrittenAt <= shown);
            if (entries.Count == 0) (retired ?? (retired = new List<string>())).Add(pair.Key);
        }
        if (retired == null) return;
        foreach (string key in retired) pending.Remove(key);
    }

    private static string ClaimedByOf(object node) {
        return node is Dictionary<string, object> entry && entry.TryGetValue("claimedBy", out object value)
            ? value as string
            : null;
    }

    // The player a key writes into: a deep write under players/ or a player-keyed subtree, or the
    // value of a claimedBy write.
    private static string PlayerWrittenInto(string key, object value) {
        string playerId = DeepWriteId(key, "players/");
        foreach (string root in PlayerIdentityMigrator.PlayerKeyedSubtrees) {
            if (playerId != null) break;
            // Stops at the first root that matches; players/ is checked before the player-keyed
            // subtrees.
            playerId = DeepWriteId(key, root);
        }
        if (playerId == null) {
            if (ClaimNodeId(key) == null) return null;
            // A claimedBy write names its player in the value; a null value yields no player.
            playerId = value as string;
        }
        return playerId;
    }

    private static string ClaimNodeId(string key) {
        if (!key.EndsWith("/claimedBy", StringComparison.Ordinal)) return null;
        return WholeNodeId(key.Substring(0, key.Length - "/claimedBy".Length), "characters/");
    }

    private static string DeepWriteId(string key, string root) {
        string prefix = root.EndsWith("/", StringComparison.Ordinal) ? root : root + "/";
        if (!key.StartsWith(prefix, StringComparison.Ordinal)) return null;
        int end = key.IndexOf('/', prefix.Length);
        // An empty id segment, as in players//x, yields null; a key with no further slash is a
        // whole-node write, not a deep one.
        return end <= prefix.Length ? null : key.Substring(prefix.Length, end - prefix.Length);
    }

    private static string WholeNodeId(string key, string prefix) {
        if (!key.StartsWith(prefix, StringComparison.Ordinal) || key.Length == prefix.Length) return null;
        // Only a single segment directly under the prefix counts; deeper keys return null.
        return key.IndexOf('/', prefix.Length) < 0 ? key.Substring(prefix.Length) : null;
    }
}
