/*
 * Turns a raw room dictionary into typed collections of players, answers and per-player stat
 * customization, while keeping the source dictionary alongside. Parse returns null for null input.
 * Otherwise each helper reads one top-level key and skips entries that are not nested
 * dictionaries. It returns an empty collection when the key is absent or holds another type, so a
 * non-null snapshot never carries null collections.
 */
using System.Collections.Generic;

/// <summary>
/// Typed snapshot of a Firebase room's state, parsed from the raw room data.
/// <see cref="RawData"/> keeps the dictionary it was parsed from.
/// </summary>
public class RoomSnapshot {
    public Dictionary<string, Player> Players { get; set; }
    public List<Answer> Answers { get; set; }
    public Dictionary<string, PlayerStatCustomization> StatCustomization { get; set; }
    public Dictionary<string, object> RawData { get; set; }

    /// <summary>
    /// Parses the initial room data snapshot to the most strongly typed data class possible
    /// </summary>
    public static RoomSnapshot Parse(Dictionary<string, object> rawData) {
        if (rawData == null) return null;

        return new RoomSnapshot {
            RawData = rawData,
            Players = ParsePlayers(rawData),
            Answers = ParseAnswers(rawData),
            StatCustomization = ParseStatCustomization(rawData)
        };
    }

    static Dictionary<string, Player> ParsePlayers(Dictionary<string, object> rawData) {
        var players = new Dictionary<string, Player>();
        if (!rawData.TryGetValue("players", out var playersRaw)) return players;

        var playersDict = playersRaw as Dictionary<string, object>;
        if (playersDict == null) return players;

        foreach (var kvp in playersDict) {
            if (kvp.Value is not Dictionary<string, object> playerData) continue;
            var player = Player.ParseFromDictionary(playerData, kvp.Key);
            // Entries are keyed by the parsed player's Id, not the raw key, so if two entries
            // yield the same Id, the later one in enumeration order replaces the earlier.
            players[player.Id] = player;
        }

        return players;
    }

    static List<Answer> ParseAnswers(Dictionary<string, object> rawData) {
        var answers = new List<Answer>();
        if (!rawData.TryGetValue("answers", out var answersRaw)) return answers;

        var answersDict = answersRaw as Dictionary<string, object>;
        if (answersDict == null) return answers;

        foreach (var kvp in answersDict) {
            if (kvp.Value is not Dictionary<string, object> answerData) continue;
            // The raw key goes to the parser, and list order follows the dictionary's enumeration
            // order.
            answers.Add(Answer.ParseFromDictionary(answerData, kvp.Key));
        }

        return answers;
    }

    static Dictionary<string, PlayerStatCustomization> ParseStatCustomization(Dictionary<string, object> rawData) {
        var result = new Dictionary<string, PlayerStatCustomization>();
        if (!rawData.TryGetValue("statCustomization", out var raw)) return result;
        if (raw is not Dictionary<string, object> dict) return result;

        foreach (var kvp in dict) {
            if (kvp.Value is not Dictionary<string, object> entry) continue;
            var parsed = PlayerStatCustomization.ParseFromDictionary(entry);
            // A null parse drops the entry, so that key is simply missing from the result.
            if (parsed != null) result[kvp.Key] = parsed;
        }

        return result;
    }
}
