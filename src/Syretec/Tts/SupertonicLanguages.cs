using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Syretec.Tts
{
    // The game's two-letter languages versus the codes Supertonic wants on the wire. Plain maps, so they can
    // be checked on any host.
    public static class SupertonicLanguages
    {
        /// <summary>
        /// ModelFromVoiceId compares saved ids against these roots, so renaming one stops saved
        /// preferences from naming a model.
        /// </summary>
        public const string Supertonic3VoiceId = "supertonic3";
        public const string Supertonic2VoiceId = "supertonic2";

        // The pack folders exactly as they are named on disk.
        public const string Supertonic3PackFolder = "sherpa-onnx-supertonic-3-tts-int8-2026-05-11";
        public const string Supertonic2PackFolder = "sherpa-onnx-supertonic-tts-int8-2026-03-06";

        /// Supertonic's own code for this language, or null if the model has no such voice. `pt-BR` is the
        /// one outlier: Supertonic codes Portuguese as `pt`. The player still sees Português (Brasil), so the
        /// catalogue does not.
        public static string CodeFor(SupertonicModel model, LanguageCode language)
        {
            if (!Supports(model, language))
            {
                return null;
            }

            // For example, PtBr gives "pt", and every other supported language gives whatever
            // Language.ToCode returns for it.
            return language == LanguageCode.PtBr ? "pt" : Language.ToCode(language);
        }

        // One source of truth: the language the catalogue offers the row for is, by construction, the
        // language the model can synthesise -- so it cannot offer a voice the engine then refuses.
        public static bool Supports(SupertonicModel model, LanguageCode language) =>
            model switch
            {
                SupertonicModel.V2 => V2Languages.Contains(language),
                SupertonicModel.V3 => V3Languages.Contains(language),
                _ => false
            };

        /// <summary>
        /// With no style given, the id carries "M1", so V3 gives "supertonic3-m1".
        /// </summary>
        public static string VoiceIdOf(SupertonicModel model) => VoiceIdOf(model, "M1");

        /// The catalogue identity of a Supertonic voice -- a different voice and preference from the same
        /// model's. A null or empty style keeps the plain id, so a preference saved as "supertonic3" still
        /// names a voice.
        public static string VoiceIdOf(SupertonicModel model, string style)
        {
            var id = model switch
            {
                SupertonicModel.V3 => Supertonic3VoiceId,
                SupertonicModel.V2 => Supertonic2VoiceId,
                _ => ""
            };
            // An unknown model has no id, so no style is appended.
            if (id.Length == 0)
            {
                return "";
            }

            // Recorded lower-case so the persisted preference is the same on every host; compared without
            // case, which is what lets an old upper-case save still match.
            return string.IsNullOrEmpty(style) ? id : id + "-" + style.ToLowerInvariant();
        }

        /// <summary>The style a voice id names, or null when it names none.</summary>
        public static string StyleFromVoiceId(string voiceId)
        {
            if (string.IsNullOrEmpty(voiceId))
            {
                return null;
            }

            // Splits at the first dash, so "supertonic3-m1" gives "M1" and a style that itself
            // contains a dash is kept whole. No dash, or a trailing dash, means no style. The root
            // before the dash is not checked.
            var dash = voiceId.IndexOf('-');
            return dash < 0 || dash == voiceId.Length - 1 ? null : voiceId.Substring(dash + 1).ToUpperInvariant();
        }

        public static string PackFolderOf(SupertonicModel model) =>
            model switch
            {
                SupertonicModel.V2 => Supertonic2PackFolder,
                SupertonicModel.V3 => Supertonic3PackFolder,
                _ => ""
            };

        public static SupertonicModel ModelFromVoiceId(string voiceId)
        {
            if (string.IsNullOrEmpty(voiceId))
            {
                return SupertonicModel.None;
            }

            // "supertonic3-f3" names the model by its root; the style is not part of it.
            var dash = voiceId.IndexOf('-');
            // For example, "Supertonic2-F1" has the root "Supertonic2", which matches V2 because
            // the comparison ignores case.
            var root = dash < 0 ? voiceId : voiceId.Substring(0, dash);

            if (string.Equals(root, Supertonic3VoiceId, StringComparison.OrdinalIgnoreCase))
            {
                return SupertonicModel.V3;
            }

            if (string.Equals(root, Supertonic2VoiceId, StringComparison.OrdinalIgnoreCase))
            {
                return SupertonicModel.V2;
            }

            return SupertonicModel.None;
        }

        // Only these: not offering the row is better than finding out a sentence later.
        static readonly HashSet<LanguageCode> V3Languages = new HashSet<LanguageCode>
        {
            LanguageCode.En, LanguageCode.Ru, LanguageCode.Es, LanguageCode.PtBr, LanguageCode.De,
            LanguageCode.Ko, LanguageCode.Fr, LanguageCode.Ja, LanguageCode.Tr, LanguageCode.Pl, LanguageCode.It,
        };

        /// <summary>
        /// Every V2 language is also a V3 language.
        /// </summary>
        static readonly HashSet<LanguageCode> V2Languages = new HashSet<LanguageCode>
        {
            LanguageCode.En, LanguageCode.Ko, LanguageCode.Es, LanguageCode.PtBr, LanguageCode.Fr,
        };
    }

    // Where Supertonic's runtime assets live in the built player. This is asset-location policy, not machine
    // capability -- NarratorHostInfo.SupertonicSupported is the capability question.
    public static class SupertonicPaths
    {
        public const string StreamingSubfolder = "Supertonic";
        // Overridable so a test can point this at a fixture.
        public static string OverrideRoot { get; set; }

        /// <summary>
        /// A null or empty override falls back to StreamingAssets/Supertonic. For None,
        /// PackFolderOf gives "", so the result is that root itself.
        /// </summary>
        public static string PackDirectory(SupertonicModel model) =>
            Path.Combine(string.IsNullOrEmpty(OverrideRoot)
                            ? Path.Combine(Application.streamingAssetsPath, StreamingSubfolder)
                            : OverrideRoot,
                SupertonicLanguages.PackFolderOf(model));

        public static bool PackExists(SupertonicModel model)
        {
            // None is not a pack folder: PackDirectory(None) is the Supertonic root itself, so "no model"
            // must not be answered by looking there.
            if (model == SupertonicModel.None)
            {
                return false;
            }

            var directory = PackDirectory(model);
            // Both files must be present. A folder holding only one of them counts as no pack.
            return File.Exists(Path.Combine(directory, "tts.json"))
                   && File.Exists(Path.Combine(directory, "voice.bin"));
        }
    }
}
