/*
 * Describes one selectable narrator voice, deriving its engine and Supertonic model from its kind,
 * and bundles the plain inputs a voice catalog is built from.
 */
using System;
using System.Collections.Generic;

namespace Syretec.Tts
{
    /// <summary>One selectable narrator voice — one row, one sample slot, and one engine choice.</summary>
    public sealed class NarratorVoiceOption
    {
        public NarratorVoiceKind Kind;
        public string Provider;
        public string VoiceId;
        public string Style;
        public string DisplayNameKey;
        public bool DisplayNameIsKey;
        public SystemVoiceQuality Quality;
        public NarratorVoiceNote Note;
        public bool OtherLanguage;
        public string Culture = "";
        public bool IsSupertonic => Kind == NarratorVoiceKind.Supertonic3 || Kind == NarratorVoiceKind.Supertonic2;

        /// <summary>
        /// Both Supertonic kinds map to the Supertonic engine, ReadSpeaker to its own engine, and
        /// every other kind to SystemVoice.
        /// </summary>
        public NarratorEngine Engine => IsSupertonic
            ? NarratorEngine.Supertonic
            : Kind == NarratorVoiceKind.ReadSpeaker
                ? NarratorEngine.ReadSpeaker
                : NarratorEngine.SystemVoice;

        /// <summary>
        /// Any kind that is not Supertonic gets SupertonicModel.None.
        /// </summary>
        public SupertonicModel Model => Kind == NarratorVoiceKind.Supertonic3 ? SupertonicModel.V3
            : Kind == NarratorVoiceKind.Supertonic2 ? SupertonicModel.V2
            : SupertonicModel.None;

        /// <summary>
        /// Provider must match case-sensitively, while the voice id ignores case, so "Alice"
        /// matches "alice" only under the identical provider string.
        /// </summary>
        public bool Matches(string provider, string voiceId) =>
            string.Equals(Provider, provider, StringComparison.Ordinal)
            && string.Equals(VoiceId, voiceId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The inputs to a catalog — pure data, so the ordering and gating policy is testable without a device.</summary>
    public sealed class NarratorCatalogContext
    {
        public NarratorHost Host;
        public NarratorPerformanceClass PerformanceClass;
        /// <summary>
        /// Both voice lists start as empty arrays, so they are not null unless a caller assigns
        /// null.
        /// </summary>
        public IReadOnlyList<SystemVoiceInfo> SystemVoices = Array.Empty<SystemVoiceInfo>();
        public IReadOnlyList<NarratorVoiceInfo> ReadSpeakerVoices = Array.Empty<NarratorVoiceInfo>();
        public LanguageCode Language;
        public bool Supertonic3Available;
        public bool Supertonic2Available;
    }
}
