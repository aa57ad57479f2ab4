using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

/// <summary>Player identity migration dependencies, assigned by the host.</summary>
public sealed class MigrationDeps
{
    /// <summary>Builds the uid re-key patch and re-keys host memory.</summary>
    public PlayerIdentityMigrator IdentityMigrator { get; set; }
}

/// <summary>
/// Seat keys and seat reclaims. A seated phone registers a secret under
/// submissions/seatKey/{uid}; a phone that comes back under a new uid (its sign-in changed)
/// submits that secret under submissions/reclaim/{newUid}. A matching key makes the new uid a
/// pending claim on the old seat, and once the room has been observed the player's room state
/// is moved old → new in one roster write (PlayerIdentityMigrator) and the host re-keys its own
/// memory. See SubmissionResolver.
/// </summary>
public class MigrationSubmissionHandler
{
    /// <summary>
    /// How long a freshly migrated uid counts as recent: long enough for the migration write to
    /// echo back before roster sweeps judge the new uid on its own submissions.
    /// </summary>
    private const double RecentMigrationSeconds = 10d;

    private readonly SubmissionResolver core;
    private readonly RoomService roomService;
    private readonly RosterLedger ledger;

    internal MigrationDeps Deps { get; set; } = new MigrationDeps();

    // uid → seat key, as the phones registered them.
    private readonly Dictionary<string, string> seatKeys = new Dictionary<string, string>(StringComparer.Ordinal);
    // new uid → old uid, for reclaims whose key matched and whose migration has not run yet.
    private readonly Dictionary<string, string> pendingClaims = new Dictionary<string, string>(StringComparer.Ordinal);
    // new uids whose migration write is in flight.
    private readonly HashSet<string> inFlight = new HashSet<string>(StringComparer.Ordinal);
    // old uid → new uid, for migrations done this session.
    private readonly Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.Ordinal);
    // new uid → time of its migration.
    private readonly Dictionary<string, long> migratedAt = new Dictionary<string, long>(StringComparer.Ordinal);
    // Bumped by Reset so a migration that finishes after a Stop leaves no trace.
    private int generation;

    internal MigrationSubmissionHandler(SubmissionResolver core, RoomService roomService, RosterLedger ledger)
    {
        this.core = core;
        this.roomService = roomService;
        this.ledger = ledger;
    }

    // ----- submissions -----

    /// <summary>submissions/seatKey: {uid: key} (a bare string or {seatKey|key: string}).</summary>
    internal void OnSeatKeySubmissions(Dictionary<string, object> submissions)
    {
        if (submissions == null) return;
        foreach (KeyValuePair<string, object> entry in submissions)
        {
            if (string.IsNullOrEmpty(entry.Key)) continue;
            string key = ExtractKey(entry.Value);
            if (!string.IsNullOrEmpty(key)) seatKeys[entry.Key] = key;
        }
    }

    /// <summary>
    /// submissions/reclaim: {newUid: key} (a bare string or {seatKey|key: string, oldUid?}).
    /// A key that names no seated player is refused and its request consumed.
    /// </summary>
    internal void OnReclaimSubmissions(Dictionary<string, object> submissions)
    {
        if (submissions == null || submissions.Count == 0) return;

        var refused = new Dictionary<string, object>();
        foreach (KeyValuePair<string, object> entry in submissions)
        {
            string newUid = entry.Key;
            if (string.IsNullOrEmpty(newUid) || inFlight.Contains(newUid)) continue;

            string key = ExtractKey(entry.Value);
            string named = (entry.Value as Dictionary<string, object>).GetString("oldUid");
            string oldUid = string.IsNullOrEmpty(key) ? null : SeatOf(key, named, newUid);
            if (oldUid == null)
            {
                GameLogger.LogWarning("SubmissionResolver",
                    "reclaim from " + newUid + " names no seat; consumed and refused");
                pendingClaims.Remove(newUid);
                refused["submissions/reclaim/" + newUid] = null;
                continue;
            }

            pendingClaims[newUid] = oldUid;
        }

        if (refused.Count > 0) core.ApplyProjection(refused, "reclaim");
        TryResolveMigrations();
    }

    /// <summary>
    /// Runs every pending claim whose seat can be moved now: the room has been observed and the
    /// old uid still holds a roster node. A claim whose old seat is gone is dropped.
    /// </summary>
    internal void TryResolveMigrations()
    {
        if (pendingClaims.Count == 0 || !roomService.IsSharedLoaded) return;

        foreach (KeyValuePair<string, string> claim in new List<KeyValuePair<string, string>>(pendingClaims))
        {
            string newUid = claim.Key;
            string oldUid = claim.Value;
            if (inFlight.Contains(newUid)) continue;

            if (!roomService.IsRostered(oldUid))
            {
                pendingClaims.Remove(newUid);
                GameLogger.LogWarning("SubmissionResolver",
                    "reclaim from " + newUid + " dropped: seat " + oldUid + " is no longer in the room");
                core.ApplyProjection(new Dictionary<string, object> { { "submissions/reclaim/" + newUid, null } }, "reclaim");
                continue;
            }

            if (Deps.IdentityMigrator == null)
            {
                // Held until the host wires the migrator.
                continue;
            }

            inFlight.Add(newUid);
            _ = Migrate(oldUid, newUid, generation);
        }
    }

    private async Task Migrate(string oldUid, string newUid, int gen)
    {
        try
        {
            Dictionary<string, object> patch = await Deps.IdentityMigrator.BuildMigrationPatch(oldUid, newUid);
            if (gen != generation) return;
            if (patch == null)
            {
                pendingClaims.Remove(newUid);
                return;
            }

            // The seat key follows the seat.
            if (seatKeys.TryGetValue(oldUid, out string key))
                patch["submissions/seatKey/" + newUid] = key;

            // The host's memory moves first: the write's echo reaches the room handlers at once
            // and would otherwise drop the old id's record before it could move.
            Deps.IdentityMigrator.RekeyHostMemory?.Invoke(oldUid, newUid);
            await core.WriteRosterPatch(patch);
            if (gen != generation) return;

            if (seatKeys.Remove(oldUid, out string movedKey)) seatKeys[newUid] = movedKey;
            aliases[oldUid] = newUid;
            migratedAt[newUid] = Stopwatch.GetTimestamp();
            pendingClaims.Remove(newUid);
            UnityEngine.Debug.Log("[SubmissionResolver] migrated seat " + oldUid + " -> " + newUid);
        }
        catch (Exception ex)
        {
            // The claim stays pending, so the next room change retries it.
            GameLogger.LogError("SubmissionResolver", "migration " + oldUid + " -> " + newUid + " failed: " + ex);
        }
        finally
        {
            if (gen == generation) inFlight.Remove(newUid);
        }
    }

    // ----- queries -----

    /// <summary>The known seat keys of these players, as the submissions/seatKey node holds them.</summary>
    internal Dictionary<string, object> SeatKeysOf(IEnumerable<string> playerIds)
    {
        var result = new Dictionary<string, object>();
        if (playerIds == null) return result;
        foreach (string playerId in playerIds)
        {
            if (!string.IsNullOrEmpty(playerId) && seatKeys.TryGetValue(playerId, out string key))
                result[playerId] = key;
        }
        return result;
    }

    /// <summary>True while a uid waits to take over a seat (its submissions must not be discarded).</summary>
    internal bool HasPendingClaim(string uid)
    {
        return !string.IsNullOrEmpty(uid) && (pendingClaims.ContainsKey(uid) || inFlight.Contains(uid));
    }

    /// <summary>
    /// True when <paramref name="claimedBy"/> is the old uid of <paramref name="playerId"/>:
    /// migrated to it, or being migrated.
    /// </summary>
    internal bool IsMigrationAlias(string claimedBy, string playerId)
    {
        if (string.IsNullOrEmpty(claimedBy) || string.IsNullOrEmpty(playerId)) return false;
        if (aliases.TryGetValue(claimedBy, out string migratedTo) && migratedTo == playerId) return true;
        return pendingClaims.TryGetValue(playerId, out string pendingOld) && pendingOld == claimedBy;
    }

    /// <summary>True for a uid that took over a seat within the last few seconds.</summary>
    internal bool IsRecentlyMigratedUid(string uid)
    {
        if (string.IsNullOrEmpty(uid) || !migratedAt.TryGetValue(uid, out long at)) return false;
        double seconds = (Stopwatch.GetTimestamp() - at) / (double)Stopwatch.Frequency;
        if (seconds <= RecentMigrationSeconds) return true;
        migratedAt.Remove(uid);
        return false;
    }

    /// <summary>
    /// Drops claims and migration state of the session. Seat keys stay: they belong to the seats,
    /// and a room reset writes them back (SeatKeysOf).
    /// </summary>
    internal void Reset()
    {
        generation++;
        pendingClaims.Clear();
        inFlight.Clear();
        aliases.Clear();
        migratedAt.Clear();
    }

    // ----- helpers -----

    /// <summary>
    /// The seated uid holding this key: the named one when given (and it matches), otherwise the
    /// only other uid registered with it.
    /// </summary>
    private string SeatOf(string key, string namedOldUid, string newUid)
    {
        if (!string.IsNullOrEmpty(namedOldUid))
            return seatKeys.TryGetValue(namedOldUid, out string namedKey) && namedKey == key && namedOldUid != newUid
                ? namedOldUid
                : null;

        string match = null;
        foreach (KeyValuePair<string, string> seat in seatKeys)
        {
            if (seat.Key == newUid || seat.Value != key) continue;
            // A key shared by two seats is ambiguous and matches neither.
            if (match != null) return null;
            match = seat.Key;
        }
        return match;
    }

    private static string ExtractKey(object value)
    {
        if (value is string s) return s;
        if (value is Dictionary<string, object> dict)
            return dict.GetString("seatKey") ?? dict.GetString("key");
        return null;
    }
}
