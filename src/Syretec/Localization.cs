using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Syretec
{
    // Runtime i18n. Loads UI string files from StreamingAssets/i18n/<code>/ and
    // game-data files from StreamingAssets/Crossplatform/i18n/<code>/, and serves UI
    // strings, game-data names/descriptions, and plural/list formatting. Always
    // falls back to en-US for any missing key; a key that resolves in neither
    // locale is returned verbatim so the gap is visible in development.
    public static class Localization
    {
        private static LanguageCode currentLocale = LanguageCode.En;
        private static bool initialized = false;
        public static event Action OnLocaleChanged;

        // Additional UI string files, each merged into the UI tree under its own
        // file prefix. Quest files are merged separately by MergeQuestFiles.
        private static readonly string[] AdditionalUiFiles =
        {
            "rooms",
            "dialogues",
            "lions-labyrinth",
        };

        [Serializable]
        private class NameDescEntry
        {
            public string name;
            public string description;
            public string questDescription;
        }

        [Serializable]
        private class NameOnlyEntry
        {
            public string name;
        }

        // UI strings tree, parsed with Newtonsoft.Json.Linq for dotted-key
        // traversal.
        private static JObject uiTranslations;
        private static JObject fallbackTranslations;

        private static Dictionary<string, NameDescEntry> itemsDict = new Dictionary<string, NameDescEntry>();
        private static Dictionary<string, NameDescEntry> actionsDict = new Dictionary<string, NameDescEntry>();
        private static Dictionary<string, NameOnlyEntry> charsDict = new Dictionary<string, NameOnlyEntry>();
        private static Dictionary<string, RandomEventLocaleEntry> randomEventsDict = new Dictionary<string, RandomEventLocaleEntry>();
        private static Dictionary<string, NameDescEntry> tonguesDict = new Dictionary<string, NameDescEntry>();

        private static Dictionary<string, NameDescEntry> fallbackItemsDict = new Dictionary<string, NameDescEntry>();
        private static Dictionary<string, NameDescEntry> fallbackActionsDict = new Dictionary<string, NameDescEntry>();
        private static Dictionary<string, NameOnlyEntry> fallbackCharsDict = new Dictionary<string, NameOnlyEntry>();
        private static Dictionary<string, RandomEventLocaleEntry> fallbackRandomEventsDict = new Dictionary<string, RandomEventLocaleEntry>();
        private static Dictionary<string, NameDescEntry> fallbackTonguesDict = new Dictionary<string, NameDescEntry>();

        [Serializable]
        private class NameFlavorEntry
        {
            public string name;
            public string text;
            public string flavor;
        }

        // Vote Combat cards are game data, loaded like actions/items/etc. The
        // fallback dictionary is the English data file, not baked-in C# string
        // literals.
        private static Dictionary<string, NameFlavorEntry> voteCardsDict = new Dictionary<string, NameFlavorEntry>();
        private static Dictionary<string, NameFlavorEntry> fallbackVoteCardsDict = new Dictionary<string, NameFlavorEntry>();
        // Prefix marking voteCards.json keys that supply combat-only enemy
        // names. The suffix is the enemy's character id.
        public const string VoteCombatEnemyNamePrefix = "enemy.";

        private static readonly Regex InterpolationPattern = new Regex(@"\{\{(\w+)\}\}");

        public static void EnsureInitialized()
        {
            if (initialized)
                return;

            SetLocale(GameSettings.Language);
        }

        public static void SetLocale(LanguageCode locale)
        {
            currentLocale = locale;
            string code = Language.ToCode(locale);

            // The English fallback tables are loaded only once, on the first switch to a
            // non-English locale, and are kept for later switches. Starting in English skips this
            // because the English tables below become the fallback themselves.
            if (fallbackTranslations == null && locale != LanguageCode.En)
            {
                fallbackTranslations = LoadUiJsonObject("unity-ui", Language.ToCode(LanguageCode.En));
                MergeAdditionalUiFiles(fallbackTranslations, Language.ToCode(LanguageCode.En));
                MergeQuestFiles(fallbackTranslations, Language.ToCode(LanguageCode.En));
                fallbackItemsDict = LoadNameDescDict("items", Language.ToCode(LanguageCode.En));
                fallbackActionsDict = LoadNameDescDict("actions", Language.ToCode(LanguageCode.En));
                fallbackCharsDict = LoadNameOnlyDict("characters", Language.ToCode(LanguageCode.En));
                // randomEvents uses its own entry type.
                fallbackRandomEventsDict = LoadDict<RandomEventLocaleEntry>("randomEvents", Language.ToCode(LanguageCode.En));
                fallbackTonguesDict = LoadNameDescDict("tongues", Language.ToCode(LanguageCode.En));
                fallbackVoteCardsDict = LoadNameFlavorDict("voteCards", Language.ToCode(LanguageCode.En));
            }

            uiTranslations = LoadUiJsonObject("unity-ui", code);
            MergeAdditionalUiFiles(uiTranslations, code);
            MergeQuestFiles(uiTranslations, code);
            itemsDict = LoadNameDescDict("items", code);
            actionsDict = LoadNameDescDict("actions", code);
            charsDict = LoadNameOnlyDict("characters", code);
            randomEventsDict = LoadDict<RandomEventLocaleEntry>("randomEvents", code);
            tonguesDict = LoadNameDescDict("tongues", code);
            voteCardsDict = LoadNameFlavorDict("voteCards", code);

            // In English the active tables also serve as the fallback, so a key missing from both
            // lookups goes straight to the verbatim key instead of being looked up twice in two
            // copies.
            if (locale == LanguageCode.En)
            {
                fallbackTranslations = uiTranslations;
                fallbackItemsDict = itemsDict;
                fallbackActionsDict = actionsDict;
                fallbackCharsDict = charsDict;
                fallbackRandomEventsDict = randomEventsDict;
                fallbackTonguesDict = tonguesDict;
                fallbackVoteCardsDict = voteCardsDict;
            }

            // The flag is set only after every table has been replaced, so EnsureInitialized never
            // reports ready while a table is half loaded. Listeners run after all tables are
            // swapped in, so they read the new locale.
            initialized = true;
            Debug.Log($"[Localization] Locale set to {code} ({Language.ToDisplayName(locale)})");
            OnLocaleChanged?.Invoke();
        }

        public static LanguageCode CurrentLocale => currentLocale;

        // Culture for the active locale code; falls back to the invariant
        // culture when the code is not a known culture.
        public static CultureInfo CurrentCulture
        {
            get
            {
                try { return CultureInfo.GetCultureInfo(Language.ToCode(currentLocale)); }
                catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
            }
        }

        // Resolves a dotted UI key and fills its {{name}} placeholders.
        public static string T(this string key, params (string name, object value)[] parameters)
        {
            EnsureInitialized();
            // Lookup order is the current locale, then English, then the key itself. A key that is
            // missing, or that points at an object rather than a string, shows up on screen as its
            // dotted path.
            string raw = ResolveKey(uiTranslations, key) ?? ResolveKey(fallbackTranslations, key) ?? key;
            return Interpolate(raw, parameters);
        }

        // Intl.PluralRules analogue. Locales carry plural forms in
        // `key_<category>` entries. Selection: the locale's own category, then
        // the locale's `_other` form, then the English category, then the
        // English `_other` form, then the verbatim key. {{count}} is always
        // available to the string.
        public static string TPlural(string key, int count, params (string name, object value)[] parameters)
        {
            EnsureInitialized();
            string category = PluralCategory(currentLocale, count);
            // Example: Russian with count 3 looks for "key_few" first. If the locale has no such
            // form, "key_other" is tried next, and only after that English "key_other", since
            // English has category "other" for 3.
            string raw = ResolveKey(uiTranslations, key + "_" + category);
            if (raw == null)
                raw = ResolveKey(uiTranslations, key + "_other")
                      ?? ResolveKey(fallbackTranslations, key + "_" + PluralCategory(LanguageCode.En, count))
                      ?? ResolveKey(fallbackTranslations, key + "_other")
                      ?? key;
            var all = new (string name, object value)[(parameters?.Length ?? 0) + 1];
            // The count always goes in first with invariant digits. A caller parameter also named
            // "count" is never reached, because Interpolate takes the first name that matches.
            all[0] = ("count", count.ToString(CultureInfo.InvariantCulture));
            parameters?.CopyTo(all, 1);
            return Interpolate(raw, all);
        }

        // Minimal CLDR cardinal-plural rules, keyed off the locale's language —
        // one/few/many/other is shared CLDR data for the whole language, not a
        // per-key decision, so it doesn't belong in the translation file itself.
        internal static string PluralCategory(LanguageCode locale, int count)
        {
            // Negative counts use their absolute value, so -1 is "one" in English. Math.Abs throws
            // OverflowException for int.MinValue.
            int n = Math.Abs(count);
            int mod10 = n % 10, mod100 = n % 100;
            // "few" means the last digit is 2 to 4 and the number is not 12 to 14: 22 is few, 12
            // is not. The Russian and Polish cases share this rule.
            bool few = mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14);
            switch (locale)
            {
                case LanguageCode.ZhCn:
                case LanguageCode.Ko:
                case LanguageCode.Ja:
                    return "other";
                case LanguageCode.PtBr:
                case LanguageCode.Fr:
                    // French and Portuguese (Brazil) put 0 and 1 both under "one".
                    return n > 1 ? "other" : "one";
                case LanguageCode.Ru:
                    // Russian 21 is "one" but 11 is "many". Polish takes "one" only for exactly 1,
                    // so Polish 21 is "many".
                    if (mod10 == 1 && mod100 != 11) return "one";
                    return few ? "few" : "many";
                case LanguageCode.Pl:
                    if (n == 1) return "one";
                    return few ? "few" : "many";
                default:
                    return n == 1 ? "one" : "other";
            }
        }

        // Locale list separator (Intl.ListFormat analogue).
        public static string JoinList(IEnumerable<string> items)
        {
            return string.Join(T("common.listSeparator"), items);
        }

        // Culture-aware uppercasing for UI text. Rich text is only uppercased
        // OUTSIDE <...> tags so tag names and attribute values (<color>, <b>, ...)
        // are never corrupted. Casing goes through CurrentCulture so that Turkish
        // dotted/dotless I folds correctly.
        public static string ToUpper(string text, bool richText = false)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            var culture = CurrentCulture;
            if (!richText)
                return text.ToUpper(culture);

            var sb = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                // A '<' with no later '>' ends the tag scan, and the whole remaining text, the '<'
                // included, is uppercased as plain text.
                int open = text.IndexOf('<', i);
                int close = open < 0 ? -1 : text.IndexOf('>', open);
                if (close < 0) // no (more) tags: uppercase the rest
                {
                    sb.Append(text.Substring(i).ToUpper(culture));
                    break;
                }
                sb.Append(text.Substring(i, open - i).ToUpper(culture));
                // Only the tag from '<' to the first '>' is copied unchanged. Text between tags is
                // uppercased in the current culture.
                sb.Append(text, open, close - open + 1); // tag verbatim
                i = close + 1;
            }
            return sb.ToString();
        }

        // Interpolates {{name}} placeholders from a parameter dictionary, so callers
        // that already hold a string-keyed map reuse the runtime placeholder engine.
        public static string Interpolate(string raw, IReadOnlyDictionary<string, string> parameters)
        {
            // With no parameters the raw string comes back unchanged, so any {{name}} placeholders
            // stay visible.
            if (parameters == null || parameters.Count == 0)
                return raw;
            var all = new (string name, object value)[parameters.Count];
            int i = 0;
            foreach (var kv in parameters)
                all[i++] = (kv.Key, kv.Value);
            return Interpolate(raw, all);
        }

        private static string Interpolate(string raw, (string name, object value)[] parameters)
        {
            if (parameters == null || parameters.Length == 0)
                return raw;
            return InterpolationPattern.Replace(raw, match =>
            {
                string key = match.Groups[1].Value;
                foreach (var p in parameters)
                {
                    if (p.name == key)
                        return p.value?.ToString() ?? "";
                }
                return match.Value;
            });
        }

        public static string TActionName(string id)
        {
            EnsureInitialized();
            // An empty name counts as missing and falls through to English. Description lookups
            // below accept an empty string, and only null falls through.
            if (actionsDict.TryGetValue(id, out var entry) && !string.IsNullOrEmpty(entry.name))
                return entry.name;
            if (fallbackActionsDict.TryGetValue(id, out var fallback) && !string.IsNullOrEmpty(fallback.name))
                return fallback.name;
            return id;
        }

        public static string TActionDescription(string id)
        {
            EnsureInitialized();
            if (actionsDict.TryGetValue(id, out var entry) && entry.description != null)
                return entry.description;
            if (fallbackActionsDict.TryGetValue(id, out var fallback) && fallback.description != null)
                return fallback.description;
            return "";
        }

        public static string TActionQuestDescription(string id)
        {
            EnsureInitialized();
            if (actionsDict.TryGetValue(id, out var entry) && !string.IsNullOrEmpty(entry.questDescription))
                return entry.questDescription;
            if (fallbackActionsDict.TryGetValue(id, out var fallback) && !string.IsNullOrEmpty(fallback.questDescription))
                return fallback.questDescription;
            return "";
        }

        public static string TTongueName(string id)
        {
            EnsureInitialized();
            if (tonguesDict.TryGetValue(id, out var entry) && !string.IsNullOrEmpty(entry.name))
                return entry.name;
            if (fallbackTonguesDict.TryGetValue(id, out var fallback) && !string.IsNullOrEmpty(fallback.name))
                return fallback.name;
            return id;
        }

        public static string TTongueDescription(string id)
        {
            EnsureInitialized();
            if (tonguesDict.TryGetValue(id, out var entry) && entry.description != null)
                return entry.description;
            if (fallbackTonguesDict.TryGetValue(id, out var fallback) && fallback.description != null)
                return fallback.description;
            return "";
        }

        public static string TTongueQuestDescription(string id)
        {
            EnsureInitialized();
            if (tonguesDict.TryGetValue(id, out var entry) && !string.IsNullOrEmpty(entry.questDescription))
                return entry.questDescription;
            if (fallbackTonguesDict.TryGetValue(id, out var fallback) && !string.IsNullOrEmpty(fallback.questDescription))
                return fallback.questDescription;
            return "";
        }

        // Runtime overrides win over the baked locale file, for items whose
        // names/descriptions are built at runtime.
        private static readonly Dictionary<string, NameDescEntry> runtimeItemsDict
            = new Dictionary<string, NameDescEntry>();

        public static void RegisterRuntimeItemText(string id, string name, string description)
        {
            if (string.IsNullOrEmpty(id))
                return;
            // A blank name is rejected with a warning instead of being registered.
            if (string.IsNullOrWhiteSpace(name))
            {
                Debug.LogWarning($"[Localization] Refusing to register a blank runtime name for item '{id}'");
                return;
            }
            // Registering again for the same id replaces the earlier entry. A null description is
            // stored as "" so TItemDescription stops here and never reaches the locale files.
            runtimeItemsDict[id] = new NameDescEntry { name = name, description = description ?? "" };
        }

        public static void ClearRuntimeItemText(string id)
        {
            if (string.IsNullOrEmpty(id))
                return;
            runtimeItemsDict.Remove(id);
        }

        public static void ClearAllRuntimeItemText() => runtimeItemsDict.Clear();

        public static string TItemName(string id)
        {
            EnsureInitialized();
            if (runtimeItemsDict.TryGetValue(id, out var runtime) && !string.IsNullOrEmpty(runtime.name))
                return runtime.name;
            if (itemsDict.TryGetValue(id, out var entry) && !string.IsNullOrEmpty(entry.name))
                return entry.name;
            if (fallbackItemsDict.TryGetValue(id, out var fallback) && !string.IsNullOrEmpty(fallback.name))
                return fallback.name;
            return id;
        }

        public static string TItemDescription(string id)
        {
            EnsureInitialized();
            if (runtimeItemsDict.TryGetValue(id, out var runtime) && runtime.description != null)
                return runtime.description;
            if (itemsDict.TryGetValue(id, out var entry) && entry.description != null)
                return entry.description;
            if (fallbackItemsDict.TryGetValue(id, out var fallback) && fallback.description != null)
                return fallback.description;
            return "";
        }

        public static string TCharacterName(string id)
        {
            EnsureInitialized();
            if (charsDict.TryGetValue(id, out var entry) && !string.IsNullOrEmpty(entry.name))
                return entry.name;
            if (fallbackCharsDict.TryGetValue(id, out var fallback) && !string.IsNullOrEmpty(fallback.name))
                return fallback.name;
            return id;
        }

        // Random Event titles/descriptions come from the randomEvents locale file
        // and may carry runtime {{placeholder}} slots filled from parameters.
        public static string TRandomEventTitle(string id, IReadOnlyDictionary<string, string> parameters = null)
        {
            EnsureInitialized();
            // A null/empty id skips the dictionary lookups (a null key would
            // throw) and resolves to "".
            if (!string.IsNullOrEmpty(id)
                && randomEventsDict.TryGetValue(id, out var entry)
                && !string.IsNullOrEmpty(entry.Name))
                return Interpolate(entry.Name, parameters);
            if (!string.IsNullOrEmpty(id)
                && fallbackRandomEventsDict.TryGetValue(id, out var fallback)
                && !string.IsNullOrEmpty(fallback.Name))
                return Interpolate(fallback.Name, parameters);
            // An id with no title resolves to the id itself. A missing description resolves to ""
            // instead.
            return id ?? "";
        }

        public static string TRandomEventDescription(string id, IReadOnlyDictionary<string, string> parameters = null)
        {
            EnsureInitialized();
            // Same null/empty-id guard as TRandomEventTitle above.
            if (!string.IsNullOrEmpty(id)
                && randomEventsDict.TryGetValue(id, out var entry)
                && !string.IsNullOrEmpty(entry.Description))
                return Interpolate(entry.Description, parameters);
            if (!string.IsNullOrEmpty(id)
                && fallbackRandomEventsDict.TryGetValue(id, out var fallback)
                && !string.IsNullOrEmpty(fallback.Description))
                return Interpolate(fallback.Description, parameters);
            return "";
        }

        // Vote Combat card name/text/flavor by card id. A missing entry falls back
        // to the English voteCards data.
        public static string TVoteCardName(string id)
        {
            EnsureInitialized();
            // A null id returns empty before any lookup, because Dictionary.TryGetValue throws on
            // a null key. The text and flavor lookups below use the same guard.
            if (id == null)
                return string.Empty;
            if (voteCardsDict.TryGetValue(id, out var entry) && !string.IsNullOrEmpty(entry.name))
                return entry.name;
            if (fallbackVoteCardsDict.TryGetValue(id, out var fallback) && !string.IsNullOrEmpty(fallback.name))
                return fallback.name;
            return id;
        }

        public static string TVoteCardText(string id)
        {
            EnsureInitialized();
            if (id == null)
                return string.Empty;
            if (voteCardsDict.TryGetValue(id, out var entry) && !string.IsNullOrEmpty(entry.text))
                return entry.text;
            if (fallbackVoteCardsDict.TryGetValue(id, out var fallback) && !string.IsNullOrEmpty(fallback.text))
                return fallback.text;
            return string.Empty;
        }

        public static string TVoteCardFlavor(string id)
        {
            EnsureInitialized();
            if (id == null)
                return string.Empty;
            if (voteCardsDict.TryGetValue(id, out var entry) && !string.IsNullOrEmpty(entry.flavor))
                return entry.flavor;
            if (fallbackVoteCardsDict.TryGetValue(id, out var fallback) && !string.IsNullOrEmpty(fallback.flavor))
                return fallback.flavor;
            return string.Empty;
        }

        // Combat-only enemy names from voteCards.json ("enemy.<id>").
        public static string TVoteCombatEnemyName(string key)
        {
            EnsureInitialized();
            if (string.IsNullOrEmpty(key))
                return T("voteCombat.enemy.unknown");
            string id = VoteCombatEnemyNamePrefix + key;
            if (voteCardsDict.TryGetValue(id, out var entry) && !string.IsNullOrEmpty(entry.name))
                return entry.name;
            if (fallbackVoteCardsDict.TryGetValue(id, out var fallback) && !string.IsNullOrEmpty(fallback.name))
                return fallback.name;
            // Without an "enemy.<id>" entry, the shared character name is used.
            if (charsDict.TryGetValue(key, out var ch) && !string.IsNullOrEmpty(ch.name))
                return ch.name;
            if (fallbackCharsDict.TryGetValue(key, out var cfb) && !string.IsNullOrEmpty(cfb.name))
                return cfb.name;
            return T("voteCombat.enemy.unknown");
        }

        // Folds each additional UI file (`i18n/<code>/<prefix>.<code>.json`) into
        // the UI tree under its own prefix as the top key, so a dotted lookup like
        // rooms.<id>.name resolves. Empty or missing files are skipped.
        private static void MergeAdditionalUiFiles(JObject root, string localeCode)
        {
            foreach (var prefix in AdditionalUiFiles)
            {
                var domain = LoadUiJsonObject(prefix, localeCode);
                // A missing or unreadable file gives an empty object. The check keeps that from
                // replacing a subtree that already exists under this prefix.
                if (domain.HasValues)
                    root[prefix] = domain;
            }
        }

        // Stitches every JSON file in the locale's quests/ directory into one
        // "quests" tree keyed by the file name up to its first '.'.
        private static void MergeQuestFiles(JObject root, string localeCode)
        {
            string dir = Path.Combine(Application.streamingAssetsPath, "i18n", localeCode, "quests");
            if (!Directory.Exists(dir))
                return;

            // Files are merged into any "quests" tree already in the UI file. A quest file whose
            // prefix matches an existing key replaces that key's whole subtree.
            var quests = root["quests"] as JObject ?? new JObject();
            foreach (var file in Directory.GetFiles(dir, "*.json"))
            {
                try
                {
                    // Example: "intro.en-US.json" is stored under quests.intro. Two files with the
                    // same prefix overwrite each other in directory order.
                    string filePrefix = Path.GetFileName(file).Split('.')[0];
                    if (string.IsNullOrEmpty(filePrefix))
                        continue;
                    quests[filePrefix] = JObject.Parse(File.ReadAllText(file));
                }
                catch (Exception e)
                {
                    Debug.LogError($"[Localization] Failed to load quest locale file {file}: {e.Message}");
                }
            }
            if (quests.HasValues)
                root["quests"] = quests;
        }

        private static string GetI18nPath(string filePrefix, string localeCode)
        {
            return Path.Combine(Application.streamingAssetsPath, "Crossplatform", "i18n", localeCode, $"{filePrefix}.{localeCode}.json");
        }

        // UI string files live under StreamingAssets/i18n/; game-data files
        // (items/actions/characters/randomEvents/tongues/voteCards) are read from
        // StreamingAssets/Crossplatform/i18n/ via GetI18nPath.
        private static string GetUiI18nPath(string filePrefix, string localeCode)
        {
            return Path.Combine(Application.streamingAssetsPath, "i18n", localeCode, $"{filePrefix}.{localeCode}.json");
        }

        private static JObject LoadUiJsonObject(string filePrefix, string localeCode)
        {
            string path = GetUiI18nPath(filePrefix, localeCode);
            try
            {
                if (!File.Exists(path))
                {
                    Debug.LogWarning($"[Localization] File not found: {path}");
                    return new JObject();
                }
                return JObject.Parse(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Debug.LogError($"[Localization] Failed to load {path}: {e.Message}");
                return new JObject();
            }
        }

        // Loads a game-data family file (e.g. 'characters') for the given locale
        // from the Crossplatform root via GetI18nPath.
        public static Dictionary<string, T> LoadFamily<T>(string family, LanguageCode locale)
        {
            return LoadDict<T>(family, Language.ToCode(locale));
        }

        private static Dictionary<string, T> LoadDict<T>(string filePrefix, string localeCode)
        {
            string path = GetI18nPath(filePrefix, localeCode);
            try
            {
                if (!File.Exists(path))
                {
                    Debug.LogWarning($"[Localization] File not found: {path}");
                    return new Dictionary<string, T>();
                }
                // A JSON "null" document deserializes to null, so it is replaced with an empty
                // table. The lookups never check the table itself for null.
                return JsonConvert.DeserializeObject<Dictionary<string, T>>(File.ReadAllText(path)) ?? new Dictionary<string, T>();
            }
            catch (Exception e)
            {
                Debug.LogError($"[Localization] Failed to load {path}: {e.Message}");
                return new Dictionary<string, T>();
            }
        }

        private static Dictionary<string, NameDescEntry> LoadNameDescDict(string filePrefix, string localeCode)
        {
            return LoadDict<NameDescEntry>(filePrefix, localeCode);
        }

        private static Dictionary<string, NameOnlyEntry> LoadNameOnlyDict(string filePrefix, string localeCode)
        {
            return LoadDict<NameOnlyEntry>(filePrefix, localeCode);
        }

        private static Dictionary<string, NameFlavorEntry> LoadNameFlavorDict(string filePrefix, string localeCode)
        {
            return LoadDict<NameFlavorEntry>(filePrefix, localeCode);
        }

        private static string ResolveKey(JObject obj, string dottedKey)
        {
            if (obj == null)
                return null;

            JToken node = obj;
            // Keys are not escaped, so a JSON key that contains '.' can never be reached.
            foreach (var part in dottedKey.Split('.'))
            {
                if (!(node is JObject))
                    return null;
                // Indexing into a non-object token such as a string or an array throws. Stepping
                // past a string leaf therefore ends the lookup with null.
                node = node[part];
            }

            // Only string leaves count as translations. An object at this
            // path returns null so the lookup falls back instead of surfacing
            // raw JSON text.
            return node?.Type == JTokenType.String ? node.Value<string>() : null;
        }
    }
}
