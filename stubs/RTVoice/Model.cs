// Stand-in for Crosstales RT-Voice (system text-to-speech plug-in): Voice and Wrapper, the model types.
using UnityEngine;

namespace Crosstales.RTVoice.Model
{
    /// <summary>A voice the system offers.</summary>
    public class Voice
    {
        public Voice(string name, string culture)
        {
            Name = name;
            Culture = culture;
        }

        public string Name { get; }
        public string Culture { get; }

        public override string ToString() => $"{Name} ({Culture})";
    }

    /// <summary>One speech request: its uid, text, voice and the audio source it renders into (if any).</summary>
    public class Wrapper
    {
        internal Wrapper(string uid, string text, AudioSource source, Voice voice, float rate, bool speakImmediately)
        {
            Uid = uid;
            Text = text;
            Source = source;
            Voice = voice;
            Rate = rate;
            SpeakImmediately = speakImmediately;
        }

        public string Uid { get; }
        public string Text { get; }
        public AudioSource Source { get; }
        public Voice Voice { get; }
        public float Rate { get; }
        public bool SpeakImmediately { get; }
    }
}
