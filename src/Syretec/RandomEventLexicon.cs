using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Syretec
{
    /// <summary>
    /// IsRule compares the declared order, so adding, removing or reordering effect types ahead of
    /// the ninth silently changes which effects count as rules.
    /// </summary>
    public static class RandomEventEffectTypeExtensions
    {
        /// <summary>Rule effects are the first nine declared effect types.</summary>
        public static bool IsRule(this RandomEventEffectType type) => type >= 0 && (int)type <= 8;
    }

    // =========================================================
    // Effect types and lifetimes spelled camelCase, as the instance format names them.
    // =========================================================

    public static class RandomEventJson
    {
        /// <summary>
        /// camelCase, declared values only. The one serializer for the instance format's effect
        /// and lifetime enums.
        /// </summary>
        public static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter(new CamelCaseNamingStrategy(), allowIntegerValues: false) },
        });

        /// <summary>An enum value spelled exactly as the instance format names it.</summary>
        public static string Spelling<TEnum>(TEnum value) where TEnum : Enum
            => JToken.FromObject(value, Serializer).Value<string>();
    }

    /// <summary>
    /// Which authored text an instance reads in the host's locale. <see cref="Empty"/> never
    /// matches and replaces nothing, so authoring keeps the exact words.
    /// </summary>
    public sealed class RandomEventLexicon
    {
        /// <summary>
        /// The loaded locales' words and letters. Host words, single characters and spaceless
        /// scripts match as fragments; every other word must match whole.
        /// </summary>
        public RandomEventLexicon(LanguageCode hostLocale, IReadOnlyDictionary<LanguageCode, RandomEventLocaleEntry> entries)
        {
            // Either lookup can leave its field null; Replacement and SpawnName handle that by
            // falling back, and return null when both are missing.
            entries.TryGetValue(hostLocale, out host);
            entries.TryGetValue(LanguageCode.En, out english);

            // False friends come only from the host's entry and are normalized the same way as the
            // words, so the Contains check compares like with like.
            HashSet<string> falseFriends = new HashSet<string>(
                (host?.FalseFriends ?? Enumerable.Empty<string>()).Select(LocalizedAnswerMatcher.Normalize));
            // A false friend is dropped only from other locales' words; the host's own list keeps
            // it. Words that normalize to an empty string are discarded, because an empty fragment
            // would match every text.
            List<(bool host, string normalized)> words = entries.SelectMany(kvp => (kvp.Value?.Words ?? Enumerable.Empty<string>())
                .Select(word => (kvp.Key == hostLocale, LocalizedAnswerMatcher.Normalize(word))))
                .Where(w => w.Item2.Length > 0 && (w.Item1 || !falseFriends.Contains(w.Item2))).ToList();
            // A spaceless-script word has no whole-word boundary to match against, and a single
            // character never forms a whole word, so both go into the fragment list.
            bool IsFragment((bool host, string) w) => w.Item1 || w.Item2.Length == 1 || LocalizedAnswerMatcher.IsSpacelessScript(w.Item2);

            // Distinct applies within each list only. A word that is a host fragment and a whole
            // word in another locale sits in both lists, where a fragment match also covers any
            // whole match.
            fragmentWords = words.Where(IsFragment).Select(w => w.normalized).Distinct().ToList();
            wholeWords = words.Where(w => !IsFragment(w)).Select(w => w.normalized).Distinct().ToList();
            // Letters are lowercased with the invariant culture and deduplicated across every
            // loaded locale. For example, "Ab" and "ba" give "ab".
            Letters = new string(entries.Values.SelectMany(entry => (entry?.Letters ?? "").ToLowerInvariant()).Distinct().ToArray());
        }

        private readonly List<string> fragmentWords;
        private readonly List<string> wholeWords;
        private readonly RandomEventLocaleEntry host;
        private readonly RandomEventLocaleEntry english;

        /// <summary>Never matches, replaces nothing: authoring's own words, character by character.</summary>
        public static readonly RandomEventLexicon Empty = new RandomEventLexicon(
            LanguageCode.En, new Dictionary<LanguageCode, RandomEventLocaleEntry>());

        /// <summary>
        /// An instance's definition loaded in the host's locale. A combo that reads foreign text
        /// loads every supported locale's entry; locales without an entry are skipped.
        /// </summary>
        public static RandomEventLexicon Load(RandomEventDefinition definition, LanguageCode hostLocale)
        {
            // These effects and targets check answers written in any language, so they need every
            // locale's words, not just the host's and English.
            bool ReadsEveryLanguage() => definition.Effects.Any(effect =>
                effect.Type == RandomEventEffectType.RequireWord ||
                effect.Type == RandomEventEffectType.ForbidWord ||
                effect.Type == RandomEventEffectType.LoseIfWinnerHasWord ||
                effect.Target == RandomEventVoteTarget.WordInAnswer);
            // Distinct keeps English from loading twice when the host locale is English.
            IEnumerable<LanguageCode> locales = ReadsEveryLanguage()
                ? Language.SupportedLanguages
                : new[] { hostLocale, LanguageCode.En }.Distinct();

            Dictionary<LanguageCode, RandomEventLocaleEntry> loaded = new Dictionary<LanguageCode, RandomEventLocaleEntry>();
            foreach (LanguageCode locale in locales)
            {
                // A locale with no entry for this id is skipped, so the lexicon can hold fewer
                // locales than were asked for.
                if (EntriesIn(locale).TryGetValue(definition.Id, out RandomEventLocaleEntry entry) && entry != null)
                    loaded[locale] = entry;
            }
            return new RandomEventLexicon(hostLocale, loaded);
        }

        /// <summary>
        /// This is a process-wide cache, filled on first use per locale and never refreshed or
        /// locked. Reloading localization needs this cleared, and access stays on one thread.
        /// </summary>
        private static readonly Dictionary<LanguageCode, Dictionary<string, RandomEventLocaleEntry>> EntriesByLocale =
            new Dictionary<LanguageCode, Dictionary<string, RandomEventLocaleEntry>>();

        private static Dictionary<string, RandomEventLocaleEntry> EntriesIn(LanguageCode locale)
        {
            if (!EntriesByLocale.TryGetValue(locale, out Dictionary<string, RandomEventLocaleEntry> entries))
            {
                entries = Localization.LoadFamily<RandomEventLocaleEntry>("randomEvents", locale);
                EntriesByLocale[locale] = entries;
            }
            return entries;
        }

        public string Letters { get; }

        /// <summary>The host's replacement, else English's.</summary>
        public string Replacement => NonEmpty(host?.Replacement) ?? NonEmpty(english?.Replacement);

        /// <summary>The host's character name, else English's.</summary>
        public string SpawnName(CharacterId character)
        {
            string key = character.ToString();
            string Lookup(Dictionary<string, string> names) =>
                names != null && names.TryGetValue(key, out string spawnName) ? spawnName : null;
            return NonEmpty(Lookup(host?.SpawnNames)) ?? NonEmpty(Lookup(english?.SpawnNames));
        }

        public bool Matches(string text)
        {
            string normalized = LocalizedAnswerMatcher.Normalize(text);
            return LocalizedAnswerMatcher.ContainsFragmentNormalized(normalized, fragmentWords) ||
                   LocalizedAnswerMatcher.MatchesNormalized(normalized, wholeWords);
        }

        private static string NonEmpty(string text) => string.IsNullOrWhiteSpace(text) ? null : text;
    }

    [Serializable]
    public sealed class RandomEventLocaleEntry
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("description")] public string Description;
        [JsonProperty("words")] public List<string> Words;
        [JsonProperty("falseFriends")] public List<string> FalseFriends;
        [JsonProperty("letters")] public string Letters;
        [JsonProperty("replacement")] public string Replacement;
        [JsonProperty("spawnNames")] public Dictionary<string, string> SpawnNames;
    }
}
