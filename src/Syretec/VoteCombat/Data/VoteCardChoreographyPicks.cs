using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// Vote-card choreography picks: card id -> character id -> the action whose choreography that character plays for the card. The inner object uses the reserved CardDefaultKey sentinel for the card's default — every character without its own pick.
    /// </summary>
    public sealed class VoteCardChoreographyPicks
    {
        public const string PicksKey = "picks";
        /// <summary>
        /// This reserved character key holds the card's default pick for every character without
        /// its own.
        /// </summary>
        public const string CardDefaultKey = "*";

        private readonly Dictionary<string, Dictionary<string, string>> byCard;

        public VoteCardChoreographyPicks(IReadOnlyDictionary<string, Dictionary<string, string>> picks)
        {
            // The input is copied, dropping empty or null cards, so later changes to the caller's
            // maps can't reach this table.
            byCard = Copy(picks);
        }

        /// <summary>The resting file: no picks at all.</summary>
        public static readonly VoteCardChoreographyPicks Empty = new VoteCardChoreographyPicks(null);

        /// <summary>
        /// The total number of picks across all cards, including default picks.
        /// </summary>
        public int Count => byCard.Values.Sum(characters => characters.Count);

        /// <summary>The pick for this card and character id, or null when it has none.</summary>
        public string Get(string cardId, string characterId)
        {
            // An empty stored action id counts as no pick here, though TryGetRaw still reports it.
            return TryGetRaw(cardId, characterId, out var actionId) && !string.IsNullOrEmpty(actionId)
                ? actionId
                : null;
        }

        /// <summary>The card's default pick — what every character without its own pick plays. Null when the card has none.</summary>
        public string CardDefault(string cardId) => Get(cardId, CardDefaultKey);

        /// <summary>The pick exactly as the table holds it, or false when there is no key at all.</summary>
        public bool TryGetRaw(string cardId, string characterId, out string actionId)
        {
            actionId = null;
            return cardId != null && characterId != null
                && byCard.TryGetValue(cardId, out var characters)
                && characters.TryGetValue(characterId, out actionId);
        }

        /// <summary>Set or clear (actionId == null) one pick; an emptied card disappears. The card default keys CardDefaultKey.</summary>
        public VoteCardChoreographyPicks With(string cardId, string characterId, string actionId)
        {
            // Each change works on a copy, so an existing instance never changes.
            var copy = Copy(byCard);
            if (!copy.TryGetValue(cardId, out var characters))
            {
                characters = new Dictionary<string, string>(StringComparer.Ordinal);
                copy[cardId] = characters;
            }
            // Removing a card's last pick leaves it empty; Copy in the constructor then drops the
            // card.
            if (actionId == null) characters.Remove(characterId);
            else characters[characterId] = actionId;
            return new VoteCardChoreographyPicks(copy);
        }

        public Dictionary<string, Dictionary<string, string>> ToDictionary() => Copy(byCard);

        /// <summary>This table as file text — the inverse of Parse.</summary>
        public string ToJson(string comment) => Serialize(byCard, comment);

        /// <summary>
        /// Strict parse: a malformed picks object throws. A missing picks object reads as empty.
        /// </summary>
        public static VoteCardChoreographyPicks Parse(string json)
        {
            // Blank text reads as no picks, and it does not throw.
            if (string.IsNullOrWhiteSpace(json)) return Empty;
            var root = JObject.Parse(json);
            var byCard = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            // A missing or non-object picks value reads as empty rather than failing.
            if (root[PicksKey] is JObject picks)
                foreach (var card in picks.Properties())
                {
                    if (!(card.Value is JObject characters))
                        throw new FormatException($"vote-card-choreography: '{card.Name}' is not an object of character → action.");
                    var each = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var entry in characters.Properties())
                    {
                        // null = cleared: skipped, so an emptied card drops out.
                        if (entry.Value.Type == JTokenType.Null) continue;
                        // Any non-string value, numbers included, is rejected, so a bad hand edit
                        // fails loudly.
                        if (entry.Value.Type != JTokenType.String)
                            throw new FormatException($"vote-card-choreography: '{card.Name}.{entry.Name}' is not an action id.");
                        each[entry.Name] = (string)entry.Value;
                    }
                    // A card whose entries were all null is dropped.
                    if (each.Count > 0) byCard[card.Name] = each;
                }
            return new VoteCardChoreographyPicks(byCard);
        }

        /// <summary>The tab-indented text format, cards and characters in ordinal key order.</summary>
        public static string Serialize(
            IReadOnlyDictionary<string, Dictionary<string, string>> picks, string comment)
        {
            var sb = new StringBuilder();
            sb.Append("{\n");
            if (!string.IsNullOrEmpty(comment))
                sb.Append("\t\"comment\": ").Append(JsonConvert.ToString(comment)).Append(",\n");
            sb.Append('\t').Append(JsonConvert.ToString(PicksKey)).Append(": {");
            // Cards with no picks are left out. Sorting keys ordinally keeps the file order
            // stable, so diffs stay small.
            var cards = (picks ?? new Dictionary<string, Dictionary<string, string>>())
                .Where(card => card.Value != null && card.Value.Count > 0)
                .OrderBy(card => card.Key, StringComparer.Ordinal)
                .ToList();
            for (int i = 0; i < cards.Count; i++)
            {
                sb.Append(i == 0 ? "\n" : ",\n");
                sb.Append("\t\t").Append(JsonConvert.ToString(cards[i].Key)).Append(": { ");
                sb.Append(string.Join(", ", cards[i].Value
                    .OrderBy(character => character.Key, StringComparer.Ordinal)
                    .Select(character => JsonConvert.ToString(character.Key) + ": " +
                                         JsonConvert.ToString(character.Value ?? string.Empty))));
                sb.Append(" }");
            }
            // With no cards, the output is a compact "picks": {} on one line.
            sb.Append(cards.Count > 0 ? "\n\t}\n" : "}\n");
            sb.Append("}\n");
            return sb.ToString();
        }

        /// <summary>
        /// Copies both levels with ordinal comparers and skips cards that have an empty key, a null
        /// map or no entries.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> Copy(
            IReadOnlyDictionary<string, Dictionary<string, string>> source)
        {
            var copy = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            if (source == null) return copy;
            foreach (var card in source)
            {
                if (string.IsNullOrEmpty(card.Key) || card.Value == null || card.Value.Count == 0) continue;
                copy[card.Key] = new Dictionary<string, string>(card.Value, StringComparer.Ordinal);
            }
            return copy;
        }
    }
}
