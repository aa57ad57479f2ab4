using System.Collections.Generic;
using MelsaVik.FirebaseRest;

/// Pure builder for the room tree the host opens a session on.
public static class RoomSessionReset
{
    /// <summary>
    /// Wire key under a player entry that AddKeptCharacterClaims reads back to seed claims.
    /// </summary>
    const string KeptCharacterKey = "characterId";
    public const string ClaimedByKey = "claimedBy";

    /// <summary>
    /// Single join entry. Maps the optional keptCharacterId to the wire key.
    /// </summary>
    public static Dictionary<string, object> BuildPlayerEntry(
        string playerId, string playerName, object joinTime, string keptCharacterId = null)
    {
        var entry = new Dictionary<string, object>
        {
            { "playerId", playerId },
            { "playerName", playerName },
            { "joinTime", joinTime },
            { "hasVoted", false },
            { "score", 0 },
            { "startGame", false },
        };
        // An empty id is treated like none, so no claim or selection is produced for it.
        if (!string.IsNullOrEmpty(keptCharacterId))
        {
            // Optional wire field; Build turns it into a kept-character claim.
            entry[KeptCharacterKey] = keptCharacterId;
        }
        return entry;
    }

    public static Dictionary<string, object> Build(
        string gameCode,
        int maxPlayers,
        string gamePackId,
        string ownerUid,
        string audienceId,
        Dictionary<string, object> players = null,
        Dictionary<string, object> bannedPlayers = null,
        Dictionary<string, object> accountLoadouts = null,
        Dictionary<string, object> seatKeys = null)
    {
        // The game starts in Lobby; other host-state keys sit under shared/ because RoomService
        // remaps unrooted paths there.
        var shared = new Dictionary<string, object>
        {
            { "gameCode", gameCode },
            { "maxPlayers", maxPlayers },
            { "state", GameState.Lobby.ToString() },
            { "gamePackId", gamePackId },
            { "schemaVersion", 18 },
        };

        // Host-owned seat bans.
        if (bannedPlayers != null && bannedPlayers.Count > 0)
            shared["bannedPlayers"] = bannedPlayers;

        var root = new Dictionary<string, object>
        {
            { "shared", shared },
            { "lastUpdated", FirebaseServerValue.Timestamp },
        };

        if (!string.IsNullOrEmpty(ownerUid))
            root["auth_owner"] = ownerUid;
        if (!string.IsNullOrEmpty(audienceId))
            root["audienceId"] = audienceId;

        // An empty players map writes no players node and no kept-character claims.
        if (players != null && players.Count > 0)
        {
            root["players"] = players;
            // Kept-character defaults become claims and selections both.
            AddKeptCharacterClaims(root, players);
        }
        if (accountLoadouts != null && accountLoadouts.Count > 0)
        {
            // Loadouts are room submissions (submissions/accountLoadout/{uid}).
            Submissions(root)["accountLoadout"] = accountLoadouts;
            // The loadout's dice style seats on the player wire node.
            AddDiceStyles(players, accountLoadouts);
        }
        if (seatKeys != null && seatKeys.Count > 0)
        {
            // Keys for filled seats, written as submissions/seatKey.
            Submissions(root)["seatKey"] = seatKeys;
        }

        return root;
    }

    /// <summary>
    /// Writes the account's dice style onto each accepted player's wire node
    /// for the loadouts this build carries. Loadouts with no style leave the
    /// key unset.
    /// </summary>
    static void AddDiceStyles(
        Dictionary<string, object> players,
        Dictionary<string, object> accountLoadouts)
    {
        // With no players map there is no node to carry the style, so loadouts are written to
        // submissions alone.
        if (players == null)
            return;

        foreach (var kv in accountLoadouts)
        {
            if (!players.TryGetValue(kv.Key, out var entryObj)
                || !(entryObj is Dictionary<string, object> entry))
                continue;
            if (!(kv.Value is Dictionary<string, object> loadout)
                || !loadout.TryGetValue("diceStyle", out var styleObj)
                || !(styleObj is string style)
                || string.IsNullOrEmpty(style))
                continue;

            entry["diceStyle"] = style;
        }
    }

    /// <summary>
    /// Returns the existing submissions node when present, so loadouts, seat keys and selections
    /// all share one node.
    /// </summary>
    static Dictionary<string, object> Submissions(Dictionary<string, object> root)
    {
        if (root.TryGetValue("submissions", out var existing)
            && existing is Dictionary<string, object> submissions)
        {
            return submissions;
        }
        var created = new Dictionary<string, object>();
        root["submissions"] = created;
        return created;
    }

    /// <summary>
    /// Writes the kept-character defaults as two parallel wire objects -
    /// characters/{characterId}/claimedBy and
    /// submissions/characterSelection/{playerId}.
    /// </summary>
    static void AddKeptCharacterClaims(
        Dictionary<string, object> root,
        Dictionary<string, object> players)
    {
        Dictionary<string, object> characters = null;
        Dictionary<string, object> selections = null;

        foreach (var kv in players)
        {
            if (!(kv.Value is Dictionary<string, object> entry))
                continue;
            if (!entry.TryGetValue(KeptCharacterKey, out var keptObj)
                || !(keptObj is string keptId)
                || string.IsNullOrEmpty(keptId))
                continue;

            characters ??= new Dictionary<string, object>();
            selections ??= new Dictionary<string, object>();

            // Two players keeping the same character leave only the later claim, while both keep
            // their selection entry.
            characters[keptId] = ClaimNode(kv.Key);
            selections[kv.Key] = keptId;
        }

        // Both maps are created together, so either being null means no player kept a character
        // and nothing is written.
        if (characters == null || selections == null)
            return;

        root["characters"] = characters;
        Submissions(root)["characterSelection"] = selections;
    }

    /// <summary>A claim node: a child with claimedBy.</summary>
    public static Dictionary<string, object> ClaimNode(string playerId)
        => new Dictionary<string, object> { { ClaimedByKey, playerId } };

    /// <summary>
    /// Adds a claim and its reverse index to a patch under construction.
    /// </summary>
    public static void AppendCharacterClaim(
        Dictionary<string, object> patch,
        string playerId,
        string characterId)
    {
        // Claim and reverse index go into the same patch so both paths are written in one
        // round-trip.
        patch["characters/" + characterId + "/" + ClaimedByKey] = playerId;
        patch["submissions/characterSelection/" + playerId] = characterId;
    }
}
