using System;
using System.Collections.Generic;
using UnityEngine;
using MelsaVik.FirebaseRest;
using Syretec;
using Syretec.Dungeon.Save;

public sealed class RosterDeps {
    public IPlayerRemovalHandler PlayerRemoval { get; set; }
    public Func<CharacterRosterManager> LateJoinCharacterRoster { get; set; }
    public Action<string, string> CharacterClaimProjected { get; set; }
    public Func<bool> GameMasterSeatOpen { get; set; }
}

/// <summary>
/// Resolver for roster-owned submission types: character selection, joins and leaves. Reads
/// `players/*`, `characters/*` and the submission nodes from the room subscription cache and
/// writes the matching projection in one PATCH.
/// </summary>
public class RosterSubmissionHandler {
    private readonly SubmissionResolver core;
    private readonly RoomService roomService;
    private readonly MigrationSubmissionHandler migration;
    private readonly RosterLedger ledger;
    internal RosterDeps Deps { get; set; } = new RosterDeps();

    // The character each player's selection submission named at the last sweep; a refused
    // intent is consumed only while it still reads the same.
    private readonly Dictionary<string, string> liveIntents =
        new Dictionary<string, string>(StringComparer.Ordinal);

    internal RosterSubmissionHandler(
        SubmissionResolver core, RoomService roomService, MigrationSubmissionHandler migration,
        RosterLedger ledger) {
        this.core = core;
        this.roomService = roomService;
        this.migration = migration;
        this.ledger = ledger;
    }

    internal void OnCharacterSelectionSubmissions(Dictionary<string, object> submissions) {
        submissions = submissions ?? new Dictionary<string, object>();

        // Rebuilt on every sweep so AppendConsumes compares against the intents of this sweep
        // only.
        liveIntents.Clear();
        foreach (KeyValuePair<string, object> submission in submissions) {
            if (!string.IsNullOrEmpty(submission.Key)) {
                // Kept even for empty or non-id values, so a refusal is consumed only while the
                // intent still reads the same.
                liveIntents[submission.Key] = submission.Value?.ToString();
            }
        }

        IReadOnlyDictionary<string, Player> players = roomService.Players;
        Dictionary<string, object> patch = new Dictionary<string, object>();
        Dictionary<string, string> refused = new Dictionary<string, string>(StringComparer.Ordinal);

        List<(string playerId, string charId)> claimProjectedCallbacks = new List<(string, string)>();

        // Claims decided earlier in this sweep, keyed by character, so a second claim of the same
        // character in one sweep sees the first as held.
        Dictionary<string, string> staged = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (KeyValuePair<string, object> submission in submissions) {
            string playerId = submission.Key;
            string charIdStr = submission.Value?.ToString();
            if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(charIdStr)) continue;

            // A submission that isn't a character id is refused.
            if (!IsCharacterIdName(charIdStr)) {
                GameLogger.LogWarning("SubmissionResolver",
                    "characterSelection from " + playerId + " rejected: '" + charIdStr + "' is not a character id");
                refused[playerId] = charIdStr;
                continue;
            }

            string existing = ExtractCharacterId(players, playerId);
            // Re-selecting the character already held writes nothing and is not refused, so the
            // submission stays as it is.
            if (charIdStr == existing) continue;

            bool isGameMasterIntent = charIdStr == "GameMaster";
            if (isGameMasterIntent &&
                Deps.GameMasterSeatOpen?.Invoke() != true) {
                // GameMaster is selectable only while its seat is open.
                refused[playerId] = charIdStr;
                continue;
            }

            // Conflict resolution against the claims staged in this sweep, then the ledger's view
            // of the character's holder.
            staged.TryGetValue(charIdStr, out string staging);
            // A claim staged earlier in this sweep is checked before the ledger, because it is not
            // yet in the ledger.
            string claimedBy = staging ?? ClaimedBy(charIdStr);
            if (!string.IsNullOrEmpty(claimedBy) && claimedBy != playerId &&
                !migration.IsMigrationAlias(claimedBy, playerId)) {
                refused[playerId] = charIdStr;
                continue;
            }

            CharacterRosterManager lateJoin = isGameMasterIntent
                ? null
                : Deps.LateJoinCharacterRoster?.Invoke();
            if (lateJoin != null && !lateJoin.CanClaim(playerId, charIdStr, players)) {
                GameLogger.LogWarning("SubmissionResolver",
                    $"Roster rejected claim of {charIdStr} by {playerId} (actively held by a connected player, or roster full)");
                refused[playerId] = charIdStr;
                continue;
            }

            patch[$"players/{playerId}/characterId"] = charIdStr;
            patch[$"characters/{charIdStr}/claimedBy"] = playerId;
            // Releases other characters this player holds, judged with queued claims folded in, so
            // a player never ends up holding two.
            ledger.AppendClaimReleases(playerId, patch);
            staged[charIdStr] = playerId;
            claimProjectedCallbacks.Add((playerId, charIdStr));
        }

        // Release pass: a player holding a character who sent no submission this sweep has their
        // selection cleared. CPU players and recently migrated ids are skipped.
        foreach (KeyValuePair<string, Player> joined in players) {
            string playerId = joined.Key;
            if (string.IsNullOrEmpty(playerId)) continue;
            // A player with any submission this sweep, even a refused one, keeps their character.
            if (submissions.ContainsKey(playerId) || migration.IsRecentlyMigratedUid(playerId)) continue;
            if (CpuPlayers.IsCpu(playerId)) continue;
            string charId = ExtractCharacterId(players, playerId);
            if (string.IsNullOrEmpty(charId)) continue;

            // A claim still waiting on its echo must not be released.
            if (ledger.IsClaimPending(charId, playerId)) continue;

            patch[$"players/{playerId}/characterId"] = null;
            // The claim node is removed only when this player is its holder, so a claim already
            // taken by someone else stays.
            if (ClaimedBy(charId) == playerId) {
                patch[$"characters/{charId}"] = null;
            }
        }

        core.ApplyProjection(patch, "characterSelection", () => {
            foreach ((string playerId, string charId) in claimProjectedCallbacks) {
                // The callback runs after the write and skips players who left in the meantime.
                if (!ledger.IsAdmitted(playerId)) continue;
                Deps.CharacterClaimProjected?.Invoke(playerId, charId);
            }
        }, writtenPatch => AppendConsumes(refused, writtenPatch));
    }

    // Consumes each refused submission in the written patch, but only while the live intent
    // still names the refused character - a replaced intent gets its own sweep and decision.
    private void AppendConsumes(Dictionary<string, string> refused, Dictionary<string, object> patch) {
        foreach (KeyValuePair<string, string> refusal in refused) {
            // A missing or changed intent is left in place so the next sweep can judge it afresh.
            if (!liveIntents.TryGetValue(refusal.Key, out string live) || live != refusal.Value) continue;
            patch[$"submissions/characterSelection/{refusal.Key}"] = null;
        }
    }

    /// <summary>
    /// Commits the player's selected character to the character roster: claims the existing
    /// roster entry for that character, or adds a new one when the roster has room.
    /// </summary>
    internal void AppendRosterCommit(Dictionary<string, object> patch, string playerId) {
        CharacterRosterManager lateJoin = Deps.LateJoinCharacterRoster?.Invoke();
        if (lateJoin == null) return;
        IReadOnlyDictionary<string, Player> players = roomService.Players;
        string charId = ExtractCharacterId(players, playerId);
        // GameMaster is never rostered.
        if (string.IsNullOrEmpty(charId) || charId == "GameMaster") return;
        if (lateJoin.FindByCharacterId(charId) != null) {
            if (lateJoin.ClaimByCharacterId(playerId, charId, players,
                    out IReadOnlyList<string> claimReleased) is not { } record) {
                GameLogger.LogWarning("SubmissionResolver",
                    $"Roster commit of {charId} by {playerId} rejected (actively held by a connected player)");
                return;
            }
            patch[$"characterRoster/{charId}"] = CharacterRosterPublisher.BuildEntryPayload(record);
            // Characters the claim took over lose their mostRecentPlayerId pointer in the same
            // write.
            AppendReleasedRosterPointers(patch, claimReleased);
            return;
        }
        string name = players.TryGetValue(playerId, out Player joinPlayer) ? joinPlayer?.Name : null;
        DlcSavedCharacter draft = lateJoin.AddNewCharacter(playerId, charId, name,
            out IReadOnlyList<string> released);
        if (draft == null) {
            GameLogger.LogWarning("SubmissionResolver",
                $"Roster is full (8); accepted character {charId} for {playerId} not rostered");
            return;
        }
        AppendReleasedRosterPointers(patch, released);
        patch[$"characterRoster/{charId}"] = CharacterRosterPublisher.BuildEntryPayload(draft);
    }

    private static void AppendReleasedRosterPointers(
        Dictionary<string, object> patch, IReadOnlyList<string> releasedCharacterIds) {
        if (releasedCharacterIds == null) return;
        foreach (string released in releasedCharacterIds) {
            patch[$"characterRoster/{released}/mostRecentPlayerId"] = null;
        }
    }

    // Player joins: each valid join submission allocates a `players/{playerId}` entry; the
    // submission node is nulled out in the same write.
    internal void OnJoinSubmissions(Dictionary<string, object> submissions) {
        if (submissions == null || submissions.Count == 0) return;

        // The player cap is enforced here; banned players are never admitted.
        int maxPlayers = roomService.Shared.MaxPlayers ?? int.MaxValue;

        // Seated count including queued joins and leaves not yet echoed.
        int seated = ledger.SeatedCount();
        Dictionary<string, object> patch = new Dictionary<string, object>();
        foreach (KeyValuePair<string, object> intent in submissions) {
            string playerId = intent.Key;
            if (string.IsNullOrEmpty(playerId)) continue;

            // Every join submission is consumed, even one that is refused, so a refused join is
            // not retried.
            patch[$"submissions/join/{playerId}"] = null;

            bool seatHeld = ledger.IsSeated(playerId);
            bool banned = roomService.Shared.IsBanned(playerId);
            if (seatHeld || banned || seated >= maxPlayers) continue;

            patch[$"players/{playerId}"] = new Dictionary<string, object> {
                { "playerId", playerId },
                { "playerName", ExtractPlayerName(intent.Value) },
                { "score", 0 },
                { "characterId", null },
                { "joinTime", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() },
                { "hasVoted", false },
            };
            // Counted at once so later joins in the same sweep see this seat taken.
            seated++;
        }
        core.ApplyProjection(patch, "join");
    }

    // Player leave submissions: the removal is appended to the same write that consumes the
    // submission, and the removal cleanup runs once the projection is applied.
    internal void OnLeaveSubmissions(Dictionary<string, object> submissions) {
        if (submissions == null || submissions.Count == 0) return;
        // Without a removal handler the submissions are left unconsumed, to be handled on a later
        // sweep.
        if (Deps.PlayerRemoval == null) {
            Debug.LogError("[SubmissionResolver] PlayerRemoval not wired; ignoring leave submissions so roster entries aren't stranded.");
            return;
        }

        IPlayerRemovalHandler removal = Deps.PlayerRemoval;
        Dictionary<string, object> patch = new Dictionary<string, object>();
        List<string> leavingPlayers = new List<string>();
        foreach (KeyValuePair<string, object> leave in submissions) {
            string playerId = leave.Key;
            if (string.IsNullOrEmpty(playerId)) continue;
            patch[$"submissions/leave/{playerId}"] = null;
            removal.AppendRemovalPatch(playerId, patch);
            leavingPlayers.Add(playerId);
        }
        core.ApplyProjection(patch, "leave", () => {
            foreach (string playerId in leavingPlayers) { removal.RunCleanup(playerId); }
        });
    }

    /// <summary>
    /// Player name for a join submission: `{ playerName: string }` object form or bare
    /// string form. Empty otherwise.
    /// </summary>
    private static string ExtractPlayerName(object value) {
        if (value is Dictionary<string, object> dict && dict.TryGetValue("playerName", out object n) && n != null) {
            return n.ToString();
        }
        // Any other value falls back to its ToString, and null to an empty name.
        return value?.ToString() ?? "";
    }

    /// <summary>
    /// The chosen character id for a player, or null when the player's node is missing or has
    /// no selection.
    /// </summary>
    private static string ExtractCharacterId(IReadOnlyDictionary<string, Player> players, string playerId) {
        if (players != null && players.TryGetValue(playerId, out Player player) &&
            player != null && player.Character != CharacterId.GameMaster) {
            return player.Character.ToString();
        }
        return null;
    }

    /// <summary>
    /// The holder of a character: the mirrored `characters/{charId}` claim, or a queued one.
    /// </summary>
    private string ClaimedBy(string charId) => ledger.ClaimHolder(charId);

    /// <summary>
    /// True only for a defined `CharacterId` member written by its exact name.
    /// </summary>
    private static bool IsCharacterIdName(string charId) {
        // Rejects numeric strings such as "3", undefined values and a case mismatch; only a
        // defined name written exactly passes (GameMaster too, which the caller gates on its seat).
        return Enum.TryParse(charId, ignoreCase: false, out CharacterId parsed) &&
               Enum.IsDefined(typeof(CharacterId), parsed) &&
               parsed.ToString() == charId;
    }
}
