using System.Collections.Generic;
using Crosstales.RTVoice;

namespace Syretec.Tts
{
    /// <summary>
    /// Live platform facts for the narrator-voice catalogue. It reads RTVoice and the game's ReadSpeaker
    /// presets; the catalogue itself (NarratorVoiceCatalog.cs) takes these values as parameters.
    /// </summary>
    public static class NarratorHostInfo
    {
        /// <summary>What this host is colouring the catalogue for: none without local voices, a TV, or
        /// a desktop.</summary>
        public static NarratorHost Host
        {
            get
            {
                PlatformProfile plat = PlatformCapabilities.Current;
                // A host without local voices gets an empty catalogue.
                if (!plat.HasLocalVoices) return NarratorHost.None;
                if (plat.IsTelevision) return NarratorHost.AppleTv;
                // This property never returns MacDesktop, so the macOS branch of the catalogue is
                // not reached from here.
                return NarratorHost.WindowsDesktop;
            }
        }

        /// <summary>Supertonic runs on desktop hosts that support a local TTS engine.</summary>
        public static bool SupertonicSupported
            => Host is NarratorHost.MacDesktop or NarratorHost.WindowsDesktop
               && PlatformCapabilities.Current.SupportsLocalTtsEngine;

        /// <summary>True once RTVoice has populated its voice list, and always true on a host without
        /// system voices.</summary>
        public static bool SystemVoicesReady
        {
            get
            {
                // Reports ready without system voices so callers do not wait for a list that will
                // never fill.
                if (!PlatformCapabilities.Current.SupportsSystemVoices) return true;
                var speaker = Speaker.Instance;
                // An empty list counts as not ready, since RTVoice fills it after start-up.
                return speaker != null && speaker.Voices != null && speaker.Voices.Count > 0;
            }
        }

        /// <summary>
        /// The named system voices RTVoice reports, or none on a host without system voices.
        /// </summary>
        public static List<SystemVoiceInfo> SystemVoices()
        {
            var result = new List<SystemVoiceInfo>();
            if (!PlatformCapabilities.Current.SupportsSystemVoices) return result;
            var speaker = Speaker.Instance;
            if (speaker == null || speaker.Voices == null) return result;
            foreach (var voice in speaker.Voices)
            {
                // Unnamed voices are skipped because the name is the voice's identifier in the
                // catalogue.
                if (voice == null || string.IsNullOrEmpty(voice.Name)) continue;
                result.Add(new SystemVoiceInfo(voice.Name, voice.Culture));
            }
            return result;
        }

        /// <summary>
        /// The game's ReadSpeaker presets (the speakers defined in TTSVoicePresetsConfiguration), one per
        /// preset identifier, on hosts that support a local TTS engine.
        /// </summary>
        public static List<NarratorVoiceInfo> ReadSpeakerVoices()
        {
            var result = new List<NarratorVoiceInfo>();
            // ReadSpeaker presets are offered only where a local TTS engine is supported.
            if (!PlatformCapabilities.Current.SupportsLocalTtsEngine) return result;
            var config = TTSVoicePresetsConfiguration.Instance;
            if (config == null) return result;
            // One row per preset identifier; presets without a voice or a display name are skipped.
            foreach (var (identifier, preset) in config.AllPresets())
            {
                if (preset.voicePreset == null || string.IsNullOrEmpty(preset.displayName)) continue;
                // The display name becomes the voice name, which Play later applies as the preset
                // name; the identifier is stored as the culture field.
                result.Add(new NarratorVoiceInfo(preset.displayName, identifier));
            }
            return result;
        }
    }
}
