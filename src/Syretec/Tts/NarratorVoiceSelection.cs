using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.Tts
{
    // The player-choice layer over NarratorVoiceCatalog: assembles the snapshot it needs, persists the
    // intent, and swaps the speaker. Static: no MonoBehaviour for menus to hold.
    public static class NarratorVoiceSelection
    {
        // Test seam: the Settings screens render through here, and their tests must not depend on which
        // model packs and OS voices the machine running them happens to have.
        internal static Func<List<NarratorVoiceOption>> OptionsOverrideForTests;

        /// <summary>
        /// Built fresh on each call, so a pack installed or a system voice added since the last
        /// call shows up. Nothing here is cached.
        /// </summary>
        public static NarratorCatalogContext Context() => new NarratorCatalogContext
        {
            Host = NarratorHostInfo.Host,
            PerformanceClass = NarratorCalibration.Current(),
            Language = GameSettings.Language,
            // Per model, not per host: a device may have one pack, both or neither.
            Supertonic3Available = NarratorHostInfo.SupertonicSupported && SupertonicPaths.PackExists(SupertonicModel.V3),
            Supertonic2Available = NarratorHostInfo.SupertonicSupported && SupertonicPaths.PackExists(SupertonicModel.V2),
            SystemVoices = NarratorHostInfo.SystemVoices(),
            ReadSpeakerVoices = NarratorHostInfo.ReadSpeakerVoices()
        };

        /// <summary>
        /// The override wins whenever it is set, so a test that sets it must clear it again, or
        /// later tests keep seeing its list.
        /// </summary>
        public static List<NarratorVoiceOption> Options()
            => OptionsOverrideForTests != null ? OptionsOverrideForTests() : NarratorVoiceCatalog.Build(Context());

        /// <summary>The saved choice if it is still offered, otherwise the default first option.</summary>
        public static NarratorVoiceOption Current(IReadOnlyList<NarratorVoiceOption> options)
        {
            // An empty catalogue gives null rather than an exception, so callers must handle
            // having no voice at all.
            if (options == null || options.Count == 0)
            {
                return null;
            }

            // The saved provider and name must both match. When neither matches, the first option
            // is shown but the saved choice is left unchanged.
            return NarratorVoiceCatalog.Find(options, GameSettings.VoiceProvider, GameSettings.VoiceName)
                   ?? options[0];
        }

        /// <summary>
        /// Rebuilds the whole catalogue on every call. When calling repeatedly, pass an already
        /// built list to the overload.
        /// </summary>
        public static NarratorVoiceOption Current() => Current(Options());

        /// <summary>
        /// Whether this option is the saved choice *as-is*. Not the same as <see cref="Current"/>: Current()
        /// falls back to the default first option when the saved choice is no longer available, so a saved
        /// choice that is gone would otherwise show the first row as checked just because it happens to be first.
        /// </summary>
        public static bool IsSaved(NarratorVoiceOption option)
            => option != null && option.Matches(GameSettings.VoiceProvider, GameSettings.VoiceName);

        public static void Apply(NarratorVoiceOption option)
        {
            if (option == null)
            {
                return;
            }

            // Saved before the live swap, so the choice persists even when no TextSpeaker exists
            // yet.
            GameSettings.SetVoiceSettings(option.VoiceId, option.Provider);
            GameSettings.Save();
            // Logged evidence that the change took. A click that lands and does nothing looks exactly like
            // a click that was never registered, which is indistinguishable from a broken voice menu.
            Debug.Log($"[Narrator] voice selected: {option.Kind} {option.VoiceId}");

            // Swap the live speaker so the choice takes effect now.
            if (TextSpeaker.Instance != null)
            {
                TextSpeaker.Instance.SwitchToChosenVoice(option);
            }
        }

        public static string DisplayName(NarratorVoiceOption option)
        {
            if (option == null)
            {
                return "";
            }

            // DisplayNameKey is a localisation key only when DisplayNameIsKey is set. Otherwise it
            // is the voice's own name, shown as is or inside a quality label.
            if (option.DisplayNameIsKey)
            {
                return Localization.T(option.DisplayNameKey);
            }

            // A voice in the game's language, or one with no culture to name, gets only its
            // quality label.
            if (!option.OtherLanguage || string.IsNullOrEmpty(option.Culture))
            {
                return option.Quality switch
                {
                    SystemVoiceQuality.Premium => Localization.T("voice.systemPremium", ("name", option.DisplayNameKey)),
                    SystemVoiceQuality.Enhanced => Localization.T("voice.systemEnhanced", ("name", option.DisplayNameKey)),
                    _ => option.DisplayNameKey
                };
            }

            // The voice belongs to a language the build is not translated into, so saying so is the whole
            // point: otherwise it reads as a mis-localised game.
            var language = LanguageName(option.Culture);
            return option.Quality switch
            {
                SystemVoiceQuality.Premium => Localization.T("voice.otherLanguagePremium",
                    ("name", option.DisplayNameKey), ("language", language)),
                SystemVoiceQuality.Enhanced => Localization.T("voice.otherLanguageEnhanced",
                    ("name", option.DisplayNameKey), ("language", language)),
                _ => Localization.T("voice.otherLanguage", ("name", option.DisplayNameKey), ("language", language))
            };
        }

        /// The language a system voice is *in*, for saying the voice is not in the game's language. Falls
        /// back to the normalised culture when there is no localised name for its language.
        public static string LanguageName(string culture)
        {
            var normalised = NarratorVoiceCatalog.NormalizeCulture(culture);
            var language = NarratorVoiceCatalog.CultureLanguage(normalised);
            // With no language part there is nothing to look up, so the normalised culture is
            // shown instead.
            if (language.Length == 0)
            {
                return normalised;
            }

            var key = "voice.language." + language;
            var name = Localization.T(key);
            // A lookup that returns the key itself is taken to mean there is no translation for
            // that language.
            return name == key ? normalised : name;
        }

        /// <summary>
        /// Only MayRunSlower has text. Every other note, and a null option, shows nothing.
        /// </summary>
        public static string NoteText(NarratorVoiceOption option) =>
            option == null ? ""
            : option.Note == NarratorVoiceNote.MayRunSlower ? Localization.T("voice.mayRunSlower")
            : "";
    }
}
