/*
 * Plays one prompt line as a coroutine. It closes any line still open, has the speaker's playback
 * speak or reveal the text, waits for the reveal to finish, closes the line, and then yields the
 * hold for the line index. The openLine field pairs each began callback with at most one ended
 * callback.
 */
using System;
using System.Collections;
using Syretec.Tts;

namespace Syretec
{


    public sealed class PromptLineReader
    {
        readonly Func<string, SpeechPlayback> playbackFor;
        readonly Func<string, object> waitForTextOnly;
        readonly Func<int, object> holdAfterLine;
        readonly Action<int, string> began;
        readonly Action<string> startSpeaking;
        readonly Action<int, string> ended;

        (int lineIndex, string speakerId)? openLine;

        public PromptLineReader(
            Func<string, SpeechPlayback> playbackFor,
            Func<string, object> waitForTextOnly,
            Func<int, object> holdAfterLine,
            Action<int, string> began,
            Action<string> startSpeaking,
            Action<int, string> ended)
        {
            this.playbackFor = playbackFor;
            this.waitForTextOnly = waitForTextOnly;
            this.holdAfterLine = holdAfterLine;
            this.began = began;
            this.startSpeaking = startSpeaking;
            this.ended = ended;
        }

        /// <summary>
        /// The line counts as open only once playback invokes the first callback, which starts the
        /// reveal. If playback never invokes it, ended is not called for this line. finishReveal
        /// runs before the line is closed.
        /// </summary>
        public IEnumerator Read(
            int lineIndex,
            string text,
            string speakerId,
            bool narrationEnabled,
            bool useRemoteSpeech,
            Action<string, float?> reveal,
            Func<bool> isRevealing,
            Action finishReveal = null)
        {
            EndOpenLine();

            yield return playbackFor(speakerId).Speak(
                text,
                narrationEnabled,
                useRemoteSpeech,
                (spokenText, duration) =>
                {
                    reveal(spokenText, duration);
                    openLine = (lineIndex, speakerId);
                    began(lineIndex, speakerId);
                },
                () => startSpeaking(speakerId),
                () => waitForTextOnly(text));

            while (isRevealing())
                yield return null;

            finishReveal?.Invoke();
            EndOpenLine();
            yield return holdAfterLine(lineIndex);
        }

        /// <summary>
        /// Clears openLine before invoking ended, so a second call, or one made from within ended,
        /// does nothing.
        /// </summary>
        public void EndOpenLine()
        {
            if (!openLine.HasValue) return;
            var (lineIndex, speakerId) = openLine.Value;
            openLine = null;
            ended(lineIndex, speakerId);
        }
    }
}
