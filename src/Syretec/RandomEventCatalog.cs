using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Syretec
{
    /// <summary>The on-disk shape of randomEvents.json: content, not configuration.</summary>
    [Serializable]
    public class RandomEventCatalogData
    {
        [JsonProperty("boards")]
        public Dictionary<string, List<string>> Boards = new Dictionary<string, List<string>>();

        [JsonProperty("events")]
        public List<RandomEventDefinition> Events = new List<RandomEventDefinition>();
    }

    /// <summary>
    /// The published event catalog, loaded once per game process. The JSON is tolerant per
    /// event: one bad entry is dropped, not the catalog.
    /// </summary>
    public static class RandomEventCatalog
    {
        public const string CatalogSubPath = "Crossplatform/randomEvents/randomEvents.json";
        public const string FallbackBoardKey = "anythingGoes";

        private static RandomEventCatalogData data;
        private static Dictionary<string, RandomEventDefinition> byId;
        private static bool initialized;

        /// <summary>Parses catalog JSON. Never throws for a single malformed event.</summary>
        public static RandomEventCatalogData Parse(string json)
        {
            // Blank JSON yields an empty catalog, but malformed JSON at the root throws out of
            // this method.
            JObject root = string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json);
            RandomEventCatalogData catalog = new RandomEventCatalogData
            {
                Boards = root["boards"]?.ToObject<Dictionary<string, List<string>>>()
                         ?? new Dictionary<string, List<string>>()
            };
            if (root["events"] is JArray events)
            {
                foreach (JToken token in events)
                {
                    if (TryParseEvent(token, out RandomEventDefinition definition, out string error))
                        catalog.Events.Add(definition);
                    else
                        Debug.LogError($"[RandomEventCatalog] Dropping event {(token as JObject)?["id"] ?? (JToken)"(no id)"}: {error}");
                }
            }
            return catalog;
        }

        private static bool TryParseEvent(JToken token, out RandomEventDefinition definition, out string error)
        {
            definition = null;
            try
            {
                // Only JsonException is caught. Any other exception from the conversion ends the
                // whole Parse call.
                definition = token?.ToObject<RandomEventDefinition>(RandomEventJson.Serializer);
            }
            catch (JsonException e)
            {
                error = e.Message;
                return false;
            }
            if (definition == null || string.IsNullOrWhiteSpace(definition.Id))
            {
                error = "no id";
                return false;
            }
            definition.Effects ??= new List<RandomEventEffect>();
            // The first effect error wins, prefixed with that effect's type; the event-level
            // Validate runs only when every effect passes.
            error = definition.Effects
                .Select(effect => effect == null ? "an empty effect" : effect.Validate() switch
                {
                    null => null,
                    string why => $"{effect.Type}: {why}"
                })
                .FirstOrDefault(why => why != null)
                ?? definition.Validate();
            return error == null;
        }

        private static void EnsureLoaded()
        {
            // The catalog loads once and is never reloaded; only ResetForTest clears it.
            if (initialized) return;
            try
            {
                string path = Path.Combine(Application.streamingAssetsPath, CatalogSubPath);
                if (File.Exists(path))
                    data = Parse(File.ReadAllText(path));
                else
                {
                    Debug.LogError($"[RandomEventCatalog] Catalog not found at: {path}");
                    data = new RandomEventCatalogData();
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[RandomEventCatalog] Failed to load catalog: {e.Message}");
                data = new RandomEventCatalogData();
            }

            byId = new Dictionary<string, RandomEventDefinition>(StringComparer.Ordinal);
            foreach (RandomEventDefinition definition in data.Events)
                byId[definition.Id] = definition;
            initialized = true;
        }

        public static IReadOnlyList<RandomEventDefinition> All { get { EnsureLoaded(); return data.Events; } }

        public static bool TryGet(string id, out RandomEventDefinition definition)
        {
            EnsureLoaded();
            definition = null;
            return !string.IsNullOrEmpty(id) && byId.TryGetValue(id, out definition);
        }

        /// <summary>The board for a rating; number k is entry k - 1.</summary>
        public static IReadOnlyList<string> GetBoard(ContentRating rating)
        {
            EnsureLoaded();
            return GetBoard(data, rating);
        }

        /// <summary>
        /// Resolves one number on the board: the requested number verbatim, or a playable
        /// row chosen uniformly at random when the request is 0. Events the party cannot
        /// play are never drawn. Returns false when the number has no event on the board.
        /// </summary>
        public static bool TryCreateRoll(ContentRating rating, int requestedNumber, IReadOnlyCollection<Player> party, out RandomEventRoll roll, System.Random random = null)
        {
            roll = null;
            IReadOnlyList<string> board = GetBoard(rating);
            int humans = party?.Count ?? 0;
            // A request of 0 draws a random playable row. When nothing is playable the draw gives
            // 0, which fails the range check below and returns false.
            int number = requestedNumber == 0
                ? RollPlayableNumber(board, id => TryGet(id, out RandomEventDefinition d) && IsPlayable(d, humans), random)
                : requestedNumber;
            // An explicit number skips the playability check; it only has to exist on the board
            // and resolve to a known event.
            if (number < 1 || number > board.Count || !TryGet(board[number - 1], out RandomEventDefinition definition))
                return false;
            roll = RandomEventRoll.Resolve(number, definition, party);
            return true;
        }

        /// <summary>Picks a random board number (1-based) whose event satisfies
        /// <paramref name="isPlayable"/>, or 0 when none does.</summary>
        public static int RollPlayableNumber(
            IReadOnlyList<string> board, Func<string, bool> isPlayable, System.Random rng)
        {
            List<int> playable = new List<int>();
            for (int i = 1; i <= (board?.Count ?? 0); i++)
                if (isPlayable(board[i - 1])) playable.Add(i);
            // A new Random is created when none is passed in, so a seed must be supplied for a
            // repeatable draw.
            return playable.Count > 0 ? playable[(rng ?? new System.Random()).Next(0, playable.Count)] : 0;
        }

        /// <summary>One human player has no one to give things to; everyone else fits any party.</summary>
        public static bool IsPlayable(RandomEventDefinition definition, int humanPartyMembers)
            => definition != null && !(definition.RequiresMultiplePlayers && humanPartyMembers < 2);

        /// <summary>Pure rating lookup, exposed for tests: exact rating, then fallback key, then empty.</summary>
        public static IReadOnlyList<string> GetBoard(RandomEventCatalogData catalog, ContentRating rating)
        {
            if (catalog?.Boards == null)
                return Array.Empty<string>();
            // An exact-rating board that is missing or empty falls back to the shared board. The
            // fallback board is returned even when it is empty.
            if (catalog.Boards.TryGetValue(rating.ToWireValue(), out List<string> exact) && exact != null && exact.Count > 0)
                return exact;
            if (catalog.Boards.TryGetValue(FallbackBoardKey, out List<string> fallback) && fallback != null)
                return fallback;
            return Array.Empty<string>();
        }

        /// <summary>Test seam: forget the process-wide load so the next access re-reads.</summary>
        public static void ResetForTest()
        {
            initialized = false;
            data = null;
            byId = null;
        }
    }
}
