using System;
using System.Collections;

namespace Syretec.Tts
{
    /// <summary>
    /// Who speaks a line when text-to-speech is on. Remote narration is tried first when asked
    /// for; when it produced no audio, or was not asked for, the local voice speaks the line.
    /// </summary>
    public sealed class SpeechPlayback
    {
        private readonly Func<string, Action<string, float>, IEnumerator> speakRemote;
        private readonly Func<string, Action<string, float>, IEnumerator> speakLocal;

        public SpeechPlayback(Func<string, Action<string, float>, IEnumerator> speakRemote,
                              Func<string, Action<string, float>, IEnumerator> speakLocal)
        {
            this.speakRemote = speakRemote;
            this.speakLocal = speakLocal;
        }

        /// <param name="revealText">Shows the line, with the voice's duration when there is one.</param>
        /// <param name="startSpeaking">Signals that speaking has started.</param>
        /// <param name="waitForTextOnly">Waits the no-voice duration.</param>
        public IEnumerator Speak(string text, bool narrationEnabled, bool useRemoteSpeech,
                                 Action<string, float?> revealText, Action startSpeaking,
                                 Func<object> waitForTextOnly)
        {
            bool audioStarted = false;
            // Either voice reports its start through this callback; audioStarted then decides
            // whether the local voice and the text-only path still run.
            Action<string, float> onAudioStarted = (spokenText, duration) =>
            {
                audioStarted = true;
                revealText(spokenText, duration);
                startSpeaking();
            };

            if (narrationEnabled)
            {
                if (useRemoteSpeech && speakRemote != null)
                {
                    yield return speakRemote(text, onAudioStarted);
                }
                // The local voice also covers the case where the remote voice ran but produced no
                // audio.
                if (!audioStarted && speakLocal != null)
                {
                    yield return speakLocal(text, onAudioStarted);
                }
            }

            if (!audioStarted)
            {
                // A null duration means there is no voice, so the reveal uses its own timing.
                revealText(text, null);
                // With narration on but no audio, speaking is still signalled so listeners are not
                // left waiting.
                if (narrationEnabled)
                {
                    startSpeaking();
                }
                yield return waitForTextOnly();
            }
        }
    }
}
