/*
 * Turns loosely typed room segments, nested dictionaries and lists of boxed values, into typed
 * models for the rest of the room code. Each parser takes one segment and returns an empty result
 * (or the type's Empty value) when the segment is null or not a dictionary. Per-entry values of
 * the wrong shape are skipped, and missing or malformed numbers become 0. The throw and roll
 * parsers sort entry keys ordinally, so the output order does not depend on dictionary enumeration
 * order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syretec;

#pragma warning disable IDE1006

public static class AccountLoadoutParser
{
    public static AccountLoadout Parse(object value)
    {
        var dict = value as Dictionary<string, object>;
        if (dict == null) return AccountLoadout.Empty;

        var items = new List<string>();
        // accountItems may arrive as a list or as a keyed map; for a map, only its values are
        // read, in the map's enumeration order.
        if (dict.TryGetValue("accountItems", out var itemsObj))
        {
            IEnumerable<object> values = itemsObj switch
            {
                List<object> list => list,
                Dictionary<string, object> successors => successors.Values,
                _ => null,
            };
            if (values != null)
            {
                foreach (var v in values)
                {
                    // Keeps non-empty strings and drops repeats, keeping first-seen order: ["a",
                    // "b", "a", "", 3] gives ["a", "b"].
                    if (v is string s && !string.IsNullOrEmpty(s) && !items.Contains(s))
                        items.Add(s);
                }
            }
        }

        return new AccountLoadout(dict.GetString("diceStyle"), items);
    }
}

public static class AnswersParser
{
    /// <summary>roster may be null — player names are then left as parsed.</summary>
    public static IReadOnlyList<Answer> Parse(
        Dictionary<string, object> segment,
        IReadOnlyDictionary<string, Player> roster)
    {
        var result = new List<Answer>();
        if (segment == null) return result;
        foreach (var kv in segment)
        {
            var dict = kv.Value as Dictionary<string, object>;
            if (dict == null) continue;
            var answer = Answer.ParseFromDictionary(dict, kv.Key);
            // The node key overwrites any id parsed from the answer body, because answers are
            // stored one per player under the player's uid.
            answer.Id = kv.Key;      // node key == player uid
            answer.PlayerId = kv.Key;
            // The roster name replaces the parsed name only when the roster has this uid and a
            // non-empty name.
            if (roster != null && roster.TryGetValue(kv.Key, out var player)
                && !string.IsNullOrEmpty(player?.Name))
                answer.PlayerName = player.Name;
            result.Add(answer);
        }
        return result;
    }
}

public static class CharactersParser
{
    public static IReadOnlyDictionary<string, CharacterClaim> Parse(
        Dictionary<string, object> segment)
    {
        var result = new Dictionary<string, CharacterClaim>();
        if (segment == null) return result;
        foreach (var kv in segment)
        {
            var dict = kv.Value as Dictionary<string, object>;
            // Non-dictionary values are passed on as null instead of being skipped, so every key
            // in the segment gets an entry holding whatever ParseFromDictionary returns for it.
            result[kv.Key] = CharacterClaim.ParseFromDictionary(kv.Key, dict);
        }
        return result;
    }
}

public static class ObjectThrowsParser
{
    public static IReadOnlyDictionary<string, IReadOnlyList<ObjectThrowEntry>> Parse(
        Dictionary<string, object> segment)
    {
        var result = new Dictionary<string, IReadOnlyList<ObjectThrowEntry>>();
        if (segment == null) return result;

        foreach (var kv in segment)
        {
            if (!(kv.Value is Dictionary<string, object> playerMap)) continue;

            var entries = new List<ObjectThrowEntry>();
            // Ordinal sorting compares characters, not numbers or culture rules, so "o10" comes
            // before "o2", and every client builds the list in the same order.
            var sortedKeys = playerMap.Keys.OrderBy(k => k, StringComparer.Ordinal);
            foreach (var oid in sortedKeys)
            {
                if (!(playerMap[oid] is Dictionary<string, object> throwData)) continue;
                // Only submitted throws are kept; "dart" is passed as the fallback type name.
                if (!throwData.GetBool("submitted")) continue;

                var type = throwData.GetString("type", "dart");
                var angle = ToFloat(throwData, "angleDeg");
                var speed = ToFloat(throwData, "speed");
                entries.Add(new ObjectThrowEntry(oid, type, angle, speed, true));
            }

            // A player with no submitted throws gets no key at all, so callers can treat a missing
            // key as "nothing submitted".
            if (entries.Count > 0)
                result[kv.Key] = entries;
        }

        return result;
    }

    /// <summary>
    /// Parses the value's string form with float.TryParse; a missing key, a null value or
    /// unparseable text gives 0.
    /// </summary>
    private static float ToFloat(Dictionary<string, object> dict, string key)
    {
        if (dict.TryGetValue(key, out var value) && value != null
            && float.TryParse(value.ToString(), out var f))
            return f;
        return 0f;
    }
}

public static class PlayersParser
{
    public static IReadOnlyDictionary<string, Player> Parse(Dictionary<string, object> segment)
    {
        var result = new Dictionary<string, Player>();
        if (segment == null) return result;
        foreach (var kv in segment)
        {
            var dict = kv.Value as Dictionary<string, object>;
            if (dict == null) continue;
            var player = Player.ParseFromDictionary(dict, kv.Key);
            // Keyed by the parsed player's Id rather than the node key, so if two records parse to
            // the same Id, the later one replaces the earlier.
            result[player.Id] = player;
        }
        return result;
    }
}

public static class RollsParser
{
    private const string VelocityXKey = "velocityX";
    private const string VelocityYKey = "velocityY";
    private const string VelocityZKey = "velocityZ";
    private const string XOffsetNormalizedKey = "xOffsetNormalized";

    /// <summary>
    /// submissions/rolls/{playerId}: either a single flat object
    /// (submitted + the four flick fields), or one such object per die id.
    /// Entries are returned in ordinal die-id order, so every client sees
    /// them in the same order.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<RollSubmissionEntry>> Parse(
        Dictionary<string, object> segment)
    {
        var result = new Dictionary<string, IReadOnlyList<RollSubmissionEntry>>();
        if (segment == null) return result;

        foreach (var kv in segment)
        {
            if (!(kv.Value is Dictionary<string, object> playerMap)) continue;

            var entries = new List<RollSubmissionEntry>();
            // A "submitted" key directly on the player's object selects the flat form: {submitted:
            // true, velocityX: 2} gives one entry with a null die id. {d1: {...}, d2: {...}} gives
            // one entry per die.
            if (playerMap.ContainsKey("submitted"))
            {
                // Single flat submission: no die id.
                if (TryParseEntry(null, playerMap, out var legacy) && legacy.Submitted)
                    entries.Add(legacy);
            }
            else
            {
                var sortedKeys = playerMap.Keys.OrderBy(k => k, StringComparer.Ordinal);
                foreach (var diceId in sortedKeys)
                {
                    if (!(playerMap[diceId] is Dictionary<string, object> fields)) continue;
                    if (!TryParseEntry(diceId, fields, out var entry)) continue;
                    if (entry.Submitted) entries.Add(entry);
                }
            }

            // Players whose entries are all unsubmitted are left out of the result.
            if (entries.Count > 0)
                result[kv.Key] = entries;
        }

        return result;
    }

    private static bool TryParseEntry(string key, Dictionary<string, object> dict, out RollSubmissionEntry entry)
    {
        // Fails only on a null dictionary; missing fields become false or 0 rather than rejecting
        // the entry.
        entry = default;
        if (dict == null) return false;

        bool submitted = dict.GetBool("submitted", false);
        var (velocity, xOffset) = ParseFlick(dict);
        entry = new RollSubmissionEntry(key, velocity, xOffset, submitted);
        return true;
    }

    /// <summary>
    /// Reads the four flick fields off one submission object. Missing,
    /// malformed or non-finite values come back as 0.
    /// </summary>
    public static (UnityEngine.Vector3 velocity, float xOffsetNormalized) ParseFlick(
        Dictionary<string, object> fields)
    {
        var velocity = new UnityEngine.Vector3(
            FiniteNumber(fields, VelocityXKey),
            FiniteNumber(fields, VelocityYKey),
            FiniteNumber(fields, VelocityZKey));
        return (velocity, FiniteNumber(fields, XOffsetNormalizedKey));
    }

    private static float FiniteNumber(Dictionary<string, object> fields, string key)
    {
        // Accepts boxed double, float, long and int values, plus strings parsed with the invariant
        // culture, so "1.5" reads the same under any locale. Any other type gives 0.
        if (fields == null || !fields.TryGetValue(key, out var raw) || raw == null) return 0f;
        double v;
        switch (raw)
        {
            case double d: v = d; break;
            case float f: v = f; break;
            case long l: v = l; break;
            case int i: v = i; break;
            case string s:
                if (!double.TryParse(s,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v))
                    return 0f;
                break;
            default: return 0f;
        }
        // The finiteness check runs after narrowing to float, so a double too large for float,
        // such as 1e39, becomes infinity and is returned as 0, the same as a NaN or infinite
        // input.
        var f32 = (float)v;
        return float.IsFinite(f32) ? f32 : 0f;
    }
}

public static class SharedStateParser
{
    public static SharedState Parse(Dictionary<string, object> segment)
    {
        if (segment == null) return SharedState.Empty;

        var gameState = segment.GetString("state");
        // Null means no limit is stored. If the key is present, int.MaxValue is passed to GetInt
        // as the fallback value.
        int? maxPlayers = segment.ContainsKey("maxPlayers")
            ? segment.GetInt("maxPlayers", int.MaxValue)
            : (int?)null;

        // Only the set of banned ids matters here.
        var bannedIds = new HashSet<string>();
        // If bannedPlayers is missing or is not a keyed map, the banned set stays empty.
        if (segment.TryGetValue("bannedPlayers", out var bannedRaw)
            && bannedRaw is Dictionary<string, object> bannedDict)
        {
            foreach (var uid in bannedDict.Keys)
                bannedIds.Add(uid);
        }

        return new SharedState(gameState, maxPlayers, bannedIds);
    }
}

public static class StatCustomizationParser
{
    public static IReadOnlyDictionary<string, PlayerStatCustomization> Parse(
        Dictionary<string, object> segment)
    {
        var result = new Dictionary<string, PlayerStatCustomization>();
        if (segment == null) return result;
        foreach (var kv in segment)
        {
            var dict = kv.Value as Dictionary<string, object>;
            if (dict == null) continue;
            var parsed = PlayerStatCustomization.ParseFromDictionary(dict);
            // Entries for which ParseFromDictionary returns null are dropped rather than stored as
            // null.
            if (parsed != null) result[kv.Key] = parsed;
        }
        return result;
    }
}
