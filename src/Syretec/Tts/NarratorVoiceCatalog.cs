using System;
using System.Collections.Generic;
using System.Linq;

namespace Syretec.Tts
{
    /// <summary>
    /// The narrator-voice catalogue in one place: which rows exist, their order, their display keys
    /// and notes, and the match rule. Nothing in here touches UI or a speaker; it is deliberately free of
    /// every framework call so the ordering rules can be exercised without Unity.
    /// </summary>
    public static class NarratorVoiceCatalog
    {
        /// <summary>Display-name keys for the fixed Supertonic rows.</summary>
        public const string Supertonic3NameKey = "voice.supertonic3";
        public const string Supertonic2NameKey = "voice.supertonic2";

        /// <summary>
        /// Novelty and character voices, which would otherwise pass every other filter.
        /// </summary>
        static readonly HashSet<string> NoveltyVoices = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Albert", "Bad News", "Bahh", "Bells", "Boing", "Bubbles", "Cellos", "Deranged", "Good News",
            "Jester", "Organ", "Superstar", "Trinoids", "Whisper", "Wobble", "Zarvox",
            "Grandma", "Grandpa", "Eddy", "Flo", "Reed", "Rocko", "Sandy", "Shelley", "Junior", "Ralph", "Fred",
            "Kathy", "Hysterical", "Pipe Organ"
        };

        /// <summary>Preferred system voices per language, best first, matched against the bare name.</summary>
        static readonly Dictionary<LanguageCode, string[]> PreferredSystemVoices = new Dictionary<LanguageCode, string[]>
        {
            { LanguageCode.En, new[] { "Daniel", "Nathan", "Aaron", "Samantha", "Karen", "Moira", "Rishi", "Alex", "David", "Mark", "Zira", "George", "Hazel" } },
            { LanguageCode.De, new[] { "Markus", "Anna", "Helena", "Stefan", "Hedda", "Katja" } },
            { LanguageCode.Es, new[] { "Jorge", "Mónica", "Monica", "Paulina", "Juan", "Pablo", "Helena", "Laura", "Raul", "Sabina" } },
            { LanguageCode.Fr, new[] { "Thomas", "Amélie", "Amelie", "Audrey", "Paul", "Hortense", "Julie" } },
            { LanguageCode.It, new[] { "Luca", "Alice", "Cosimo", "Elsa" } },
            { LanguageCode.Ja, new[] { "Kyoko", "Otoya", "Hattori", "Ichiro", "Ayumi", "Haruka" } },
            { LanguageCode.Ko, new[] { "Yuna", "Heami" } },
            { LanguageCode.Pl, new[] { "Zosia", "Krzysztof", "Adam", "Paulina" } },
            { LanguageCode.PtBr, new[] { "Luciana", "Felipe", "Daniel", "Maria" } },
            { LanguageCode.Ru, new[] { "Milena", "Yuri", "Pavel", "Irina" } },
            { LanguageCode.Tr, new[] { "Yelda", "Tolga" } },
            { LanguageCode.ZhCn, new[] { "Tingting", "Ting-Ting", "Huihui", "Kangkang", "Yaoyao" } }
        };

        /// <summary>
        /// Extra Supertonic 3 styles offered after the default row, with their display-name keys.
        /// </summary>
        public static readonly (string Style, string NameKey)[] AlternateStyles =
        {
            ("F1", "voice.supertonic3Female"),
            ("F5", "voice.supertonic3Female2"),
            ("M5", "voice.supertonic3Male2")
        };

        /// <summary>True for the fun voices that are kept out of the catalogue.</summary>
        public static bool IsNovelty(string voiceName)
        {
            return NoveltyVoices.Contains(BareName(voiceName));
        }

        /// <summary>
        /// The ordered catalogue for a host. A TV lists enhanced system voices, then standard ones.
        /// Windows lists the ReadSpeaker presets first, then Supertonic 3 and 2 and the system voices;
        /// on a reduced-performance host Supertonic 3 moves to the end of that group and carries a note.
        /// macOS lists enhanced voices, then Supertonic, then standard voices. The alternate Supertonic 3
        /// styles follow, and voices for other languages come last.
        /// </summary>
        public static List<NarratorVoiceOption> Build(NarratorCatalogContext ctx)
        {
            var list = new List<NarratorVoiceOption>();
            // An empty list for a host with no local voices; callers then find no match for any
            // stored selection.
            if (ctx == null || ctx.Host == NarratorHost.None) return list;
            bool v3 = ctx.Supertonic3Available && SupertonicLanguages.Supports(SupertonicModel.V3, ctx.Language)
                && ctx.Host != NarratorHost.AppleTv;
            bool v2 = ctx.Supertonic2Available && SupertonicLanguages.Supports(SupertonicModel.V2, ctx.Language)
                && ctx.Host != NarratorHost.AppleTv;
            bool reduced = ctx.PerformanceClass == NarratorPerformanceClass.Reduced;
            var readSpeaker = ctx.Host == NarratorHost.WindowsDesktop
                ? ReadSpeakerOptions(ctx.ReadSpeakerVoices, ctx.Language) : new List<NarratorVoiceOption>();
            var system = OrderSystemVoices(ctx.SystemVoices, ctx.Language);
            var enhanced = system.Where(v => v.IsEnhanced)
                .Select(v => SystemOption(v, NarratorVoiceKind.SystemEnhanced)).ToList();
            var standard = system.Where(v => !v.IsEnhanced)
                .Select(v => SystemOption(v, NarratorVoiceKind.System)).ToList();
            // On a reduced-performance host Supertonic 3 carries a note, which the alternate
            // styles below copy.
            NarratorVoiceOption sv3 = v3 ? Supertonic(SupertonicModel.V3, reduced ? NarratorVoiceNote.MayRunSlower : NarratorVoiceNote.None) : null;
            NarratorVoiceOption sv2 = v2 ? Supertonic(SupertonicModel.V2, NarratorVoiceNote.None) : null;
            switch (ctx.Host)
            {
                case NarratorHost.AppleTv:
                    list.AddRange(enhanced);
                    list.AddRange(standard);
                    break;
                case NarratorHost.WindowsDesktop:
                    list.AddRange(readSpeaker);
                    if (!reduced)
                    {
                        Add(list, sv3); Add(list, sv2);
                        list.AddRange(enhanced); list.AddRange(standard);
                    }
                    else
                    {
                        // With reduced performance Supertonic 3 is held back until after the
                        // system voices.
                        Add(list, sv2);
                        list.AddRange(enhanced); list.AddRange(standard);
                        Add(list, sv3);
                    }
                    break;
                case NarratorHost.MacDesktop:
                    list.AddRange(enhanced);
                    Add(list, sv3); Add(list, sv2);
                    list.AddRange(standard);
                    break;
            }
            // Alternate styles appear only when the default Supertonic 3 row does, and always
            // after the host's main group.
            if (sv3 != null)
            {
                foreach (var (style, nameKey) in AlternateStyles)
                    list.Add(Supertonic(SupertonicModel.V3, style, nameKey, sv3.Note));
            }
            // Voices without the narration language go last, grouped by language.
            foreach (var voice in OtherLanguageSystemVoices(ctx.SystemVoices, ctx.Language))
                list.Add(SystemOption(voice, voice.IsEnhanced ? NarratorVoiceKind.SystemEnhanced : NarratorVoiceKind.System, otherLanguage: true));
            return list;
        }

        /// <summary>The option that matches a stored selection, or null when it is not in the list.</summary>
        public static NarratorVoiceOption Find(IReadOnlyList<NarratorVoiceOption> options, string provider, string voiceId)
        {
            // A missing provider matches nothing; a null voiceId is passed on to Matches
            // unchanged.
            if (options == null || string.IsNullOrEmpty(provider)) return null;
            for (int i = 0; i < options.Count; i++)
                if (options[i].Matches(provider, voiceId)) return options[i];
            return null;
        }

        static List<NarratorVoiceOption> ReadSpeakerOptions(IReadOnlyList<NarratorVoiceInfo> voices, LanguageCode language)
        {
            var list = new List<NarratorVoiceOption>();
            if (voices == null) return list;
            string prefix = LanguagePrefix(language);
            foreach (var voice in voices)
            {
                // The culture must be the language itself or the language followed by a region;
                // "en" matches "en-GB" but not "eng".
                if (voice == null || voice.Name.Length == 0 || !CultureMatches(voice.Culture, prefix)) continue;
                list.Add(new NarratorVoiceOption
                {
                    Kind = NarratorVoiceKind.ReadSpeaker, Provider = "ReadSpeaker",
                    VoiceId = voice.Name, DisplayNameKey = ShownName(voice.Name),
                    DisplayNameIsKey = false, Note = NarratorVoiceNote.None
                });
            }
            return list;
        }

        /// <summary>
        /// Voices for the current language in display order: enhanced first, then by preference, then in
        /// the provider's own order. Novelty voices and duplicate names are left out.
        /// </summary>
        public static List<SystemVoiceInfo> OrderSystemVoices(IReadOnlyList<SystemVoiceInfo> voices, LanguageCode language)
        {
            string prefix = LanguagePrefix(language);
            string[] preferred = PreferredNames(language);
            return UsableVoices(voices)
                .Where(v => CultureMatches(v.Culture, prefix))
                .Select((v, i) => (v, i))
                // Enhanced floats above normal voices. Preference order comes next, then the provider's
                // own order as a tie-breaker.
                .OrderBy(t => t.v.IsEnhanced ? 0 : 1)
                .ThenBy(t => PreferenceRank(t.v.Name, preferred))
                .ThenBy(t => t.i)
                .Select(t => t.v)
                .ToList();
        }

        /// <summary>The lower-cased language part of a culture ("zh" for "zh-CN", "pt" for "pt_BR").</summary>
        public static string CultureLanguage(string culture)
        {
            string c = NormalizeCulture(culture);
            int dash = c.IndexOf('-');
            // A leading dash gives index 0, so the whole string is kept rather than an empty
            // language.
            string lang = dash > 0 ? c.Substring(0, dash) : c;
            return lang.ToLowerInvariant();
        }

        /// <summary>The culture trimmed and with hyphen separators, so "pt_BR" and "pt-BR" read alike;
        /// empty for a missing culture.</summary>
        public static string NormalizeCulture(string culture)
        {
            return string.IsNullOrEmpty(culture) ? "" : culture.Trim().Replace('_', '-');
        }

        /// <summary>Platform voices in the catalogue's dedup-and-filter shape: novelty voices out,
        /// duplicate names out. First name wins.</summary>
        static List<SystemVoiceInfo> UsableVoices(IReadOnlyList<SystemVoiceInfo> voices)
        {
            var result = new List<SystemVoiceInfo>();
            if (voices == null) return result;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var voice in voices)
            {
                // Duplicates are judged on the full name, case-insensitively; the first occurrence
                // in the provider's list is kept.
                if (voice == null || IsNovelty(voice.Name) || !seen.Add(voice.Name)) continue;
                result.Add(voice);
            }
            return result;
        }

        static string[] PreferredNames(LanguageCode language)
        {
            // A language without a list gives an empty array, so every voice ties on preference.
            return PreferredSystemVoices.TryGetValue(language, out var names) ? names : Array.Empty<string>();
        }

        /// <summary>Culture strings use RTVoice's language_REGION form ("ja_JP"); the code is its prefix.</summary>
        static string LanguagePrefix(LanguageCode language)
        {
            // Language.ToCode carries a region for these two, so only their language part is used.
            return language switch
            {
                LanguageCode.ZhCn => "zh",
                LanguageCode.PtBr => "pt",
                _ => Language.ToCode(language),
            };
        }

        static bool CultureMatches(string culture, string prefix)
        {
            if (string.IsNullOrEmpty(culture)) return false;
            // Hyphens and underscores are treated alike, so "pt_BR" and "pt-BR" both match "pt".
            string c = culture.Replace('_', '-');
            return c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                   && (c.Length == prefix.Length || c[prefix.Length] == '-');
        }

        static NarratorVoiceOption Supertonic(SupertonicModel model, NarratorVoiceNote note)
            => Supertonic(model, "M1",
                model == SupertonicModel.V3 ? Supertonic3NameKey : Supertonic2NameKey, note);

        static NarratorVoiceOption Supertonic(SupertonicModel model, string style, string nameKey, NarratorVoiceNote note)
        {
            return new NarratorVoiceOption
            {
                Kind = model == SupertonicModel.V3 ? NarratorVoiceKind.Supertonic3 : NarratorVoiceKind.Supertonic2,
                Provider = "Supertonic",
                VoiceId = SupertonicLanguages.VoiceIdOf(model, style), Style = style,
                DisplayNameKey = nameKey, DisplayNameIsKey = true, Note = note
            };
        }

        static NarratorVoiceOption SystemOption(SystemVoiceInfo voice, NarratorVoiceKind kind, bool otherLanguage = false)
        {
            return new NarratorVoiceOption
            {
                Kind = kind, Provider = "RTVoice",
                VoiceId = voice.Name, DisplayNameKey = SystemVoiceDisplayName(voice), DisplayNameIsKey = false,
                // A name with nothing left once its decorations are stripped counts as standard quality.
                Quality = BareName(voice.Name).Length == 0 ? SystemVoiceQuality.Standard : voice.Quality,
                Note = NarratorVoiceNote.None, Culture = NormalizeCulture(voice.Culture), OtherLanguage = otherLanguage
            };
        }

        static void Add(List<NarratorVoiceOption> list, NarratorVoiceOption option)
        {
            if (option != null) list.Add(option);
        }

        /// <summary>The usable platform voices whose language is not the current one, as the catalogue's
        /// final group: enhanced first, then by language, then by that language's preference, then in the
        /// provider's own order.</summary>
        public static List<SystemVoiceInfo> OtherLanguageSystemVoices(IReadOnlyList<SystemVoiceInfo> voices, LanguageCode language)
        {
            string prefix = LanguagePrefix(language);
            return UsableVoices(voices)
                .Where(v => !CultureMatches(v.Culture, prefix))
                .Select((v, i) => (v, i, lang: CultureLanguage(v.Culture)))
                .OrderBy(t => t.v.IsEnhanced ? 0 : 1)
                .ThenBy(t => t.lang, StringComparer.Ordinal)
                .ThenBy(t => PreferenceRank(t.v.Name, PreferredNamesForCulture(t.v.Culture)))
                .ThenBy(t => t.i)
                .Select(t => t.v)
                .ToList();
        }

        /// <summary>Preference names for another language, by its culture.</summary>
        static string[] PreferredNamesForCulture(string culture)
        {
            // The first table entry whose language matches the culture supplies the preference
            // order.
            foreach (var kv in PreferredSystemVoices)
            {
                string prefix = LanguagePrefix(kv.Key);
                if (CultureMatches(culture, prefix)) return kv.Value;
            }
            return Array.Empty<string>();
        }

        static int PreferenceRank(string voiceName, string[] preferred)
        {
            string bare = BareName(voiceName);
            for (int i = 0; i < preferred.Length; i++)
                if (string.Equals(bare, preferred[i], StringComparison.OrdinalIgnoreCase)) return i;
            return preferred.Length;
        }

        /// <summary>The name shown for a system voice: its bare name, or the full identifier when nothing
        /// is left of it.</summary>
        public static string SystemVoiceDisplayName(SystemVoiceInfo voice)
            => voice == null ? "" : ShownName(voice.Name);

        static string ShownName(string voiceName)
        {
            string bare = BareName(voiceName);
            return bare.Length > 0 ? bare : voiceName;
        }

        /// <summary>The short name a voice is quoted under, independent of the identifier the platform
        /// hands back. Strips the parenthesised summary after a '(' and the vendor prefix and suffixes
        /// Windows adds.</summary>
        public static string BareName(string voiceName)
        {
            if (string.IsNullOrEmpty(voiceName)) return "";
            string s = voiceName;
            int paren = s.IndexOf('(');
            // Only a parenthesis after the first character cuts the name; one at the start leaves
            // it whole.
            if (paren > 0) s = s.Substring(0, paren);
            s = s.Trim();
            // Windows identifiers are "Microsoft George Desktop" / "Microsoft George Mobile".
            if (s.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase)) s = s.Substring("Microsoft ".Length);
            // For example "Microsoft George Desktop" becomes "George", which is then matched
            // against the preference and novelty lists.
            if (s.EndsWith(" Desktop", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - " Desktop".Length);
            if (s.EndsWith(" Mobile", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - " Mobile".Length);
            return s.Trim();
        }
    }
}
