// Stand-in for ReadSpeaker (speechEngine SDK for Unity): voice engines, presets, speech characteristics and the
// TTSSpeaker component. A preset names its engine (voiceName, one of TTS.Engines) and holds the characteristics
// (volume, pitch, speed in percent; pause and commaPause in milliseconds).
using UnityEngine;

namespace ReadSpeaker
{
    public sealed class TTSEngine
    {
        private int loads;

        internal TTSEngine(string name, string language, int sampleRate)
        {
            this.name = name;
            this.language = language;
            this.sampleRate = sampleRate;
        }

        public string name { get; }
        public string language { get; }
        public int sampleRate { get; }

        /// <summary>0 on success, as the SDK answers.</summary>
        public int Load()
        {
            loads++;
            return 0;
        }

        public void Unload()
        {
            if (loads > 0) loads--;
        }

        public override string ToString() => name;
    }

    public class TTSVoicePreset : ScriptableObject
    {
        public string voiceName = "";
        public int volume = 100;
        public int pitch = 100;
        public int speed = 100;
        public int pause = 0;
        public int commaPause = 0;
    }

    public class TTSSpeechCharacteristics
    {
        public TTSSpeechCharacteristics(TTSEngine engine)
        {
            Engine = engine;
        }

        public TTSEngine Engine { get; set; }
        public int Volume { get; set; } = 100;
        public int Pitch { get; set; } = 100;
        public int Speed { get; set; } = 100;
        public int Pause { get; set; }
        public int CommaPause { get; set; }
    }

    public class TTSSpeaker : MonoBehaviour
    {
        public AudioSource audioSource;
        public bool usePreset = true;
        public TTSVoicePreset preset;

        /// <summary>The preset's characteristics; Engine is null when its voice is not installed. Null without a preset.</summary>
        public TTSSpeechCharacteristics GetSpeechCharacteristics()
        {
            if (preset == null) return null;
            return new TTSSpeechCharacteristics(TTS.GetEngine(preset.voiceName))
            {
                Volume = preset.volume,
                Pitch = preset.pitch,
                Speed = preset.speed,
                Pause = preset.pause,
                CommaPause = preset.commaPause
            };
        }

        /// <summary>Stops what this speaker is playing.</summary>
        public void Interrupt()
        {
            if (audioSource != null && audioSource.isPlaying) audioSource.Stop();
        }
    }
}
