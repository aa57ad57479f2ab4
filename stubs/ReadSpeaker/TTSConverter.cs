// Stand-in for ReadSpeaker (speechEngine SDK for Unity): TTSConverter turns text into audio samples. Here the
// audio is silence whose length follows the text: about 14 characters a second at speed 100 (speed is in percent),
// plus the pauses after sentences and commas, at the engine's sample rate, one channel.
using System.Threading;

namespace ReadSpeaker
{
    public class TTSConverter
    {
        private const float CharactersPerSecond = 14f;

        private volatile bool finished;
        private float[] audio;

        public TTSEngine Engine { get; set; }
        public string Text { get; set; }
        public int Volume { get; set; } = 100;
        public int Pitch { get; set; } = 100;
        public int Speed { get; set; } = 100;
        public int Pause { get; set; }
        public int CommaPause { get; set; }
        public bool IsAsync { get; set; }

        /// <summary>Converts on the calling thread (the SDK's worker entry); FinishedConverting turns true at the end.</summary>
        public void ConvertToBufferThreadProc(object state)
        {
            float[] result = null;
            if (Engine != null && !string.IsNullOrEmpty(Text))
            {
                float speed = Speed > 0 ? Speed / 100f : 1f;
                float seconds = Text.Length / (CharactersPerSecond * speed);
                foreach (char c in Text)
                {
                    if (c == '.' || c == '!' || c == '?') seconds += Pause / 1000f;
                    else if (c == ',') seconds += CommaPause / 1000f;
                }

                result = new float[System.Math.Max(1, (int)System.Math.Ceiling(seconds * Engine.sampleRate))];
            }

            Interlocked.Exchange(ref audio, result);
            finished = true;
        }

        public bool FinishedConverting() => finished;

        /// <summary>The samples (silence); null when there was nothing to convert or no engine.</summary>
        public float[] GetAudioData() => finished ? audio : null;
    }
}
