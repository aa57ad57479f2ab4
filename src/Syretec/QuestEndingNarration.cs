/*
 * Begin keeps at most one pending narration request, keyed by ending and message, together with
 * its cancellation source. Await calls Begin, polls the task once per frame with the caller's
 * deltaTime, and stops when it completes or the grace runs out. It then resets and passes the
 * result or null to read.
 */
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;

namespace Syretec {
    // Requests the ending narration for the outcome the party reached, waiting a bounded
    // grace if the LLM is still writing.

    public sealed class QuestEndingNarration {
        public const float ReadGraceSeconds = 4f;
        public const float VerdictWaitSeconds = 10f;

        QuestState askedFor;
        AIChatMessage askedAfter;
        CancellationTokenSource cancellation;
        Task<PreparedNarration> reply;

        public static bool Writes(QuestState ending) {
            return ending == QuestState.Success
                || ending == QuestState.Failed
                || ending == QuestState.TimedOut;
        }

        public void Begin(IAIInteractor narrator, QuestState ending, AIChatMessage after) {
            if (narrator == null || !Writes(ending)) {
                Reset();
                return;
            }

            // The same ending and the same message object (compared by reference) reuse the
            // pending request instead of starting another.
            if (reply != null && askedFor == ending && ReferenceEquals(askedAfter, after)) {
                return;
            }

            Reset();
            askedFor = ending;
            askedAfter = after;
            cancellation = new CancellationTokenSource();
            reply = narrator.RequestEndingNarrationAsync(ending, cancellation.Token);
        }

        public IEnumerator Await(IAIInteractor narrator, QuestState ending, AIChatMessage after,
                                 Func<float> deltaTime, Action<PreparedNarration> read) {
            Begin(narrator, ending, after);
            // A local copy keeps the loop and the result check on this task even if the field is
            // replaced while the coroutine yields.
            var pending = reply;
            float waited = 0f;
            while (pending != null && !pending.IsCompleted && waited < ReadGraceSeconds) {
                waited += deltaTime();
                yield return null;
            }

            // A faulted or cancelled task, or one still running after four seconds, yields null.
            PreparedNarration verdict = pending != null && pending.Status == TaskStatus.RanToCompletion
                ? pending.Result
                : null;
            // Reset comes before read, so an unfinished request is cancelled and the next Begin
            // starts a new one.
            Reset();
            read(verdict);
        }

        public void Reset() {
            cancellation?.Cancel();
            cancellation?.Dispose();
            cancellation = null;
            reply = null;
            askedAfter = null;
        }
    }
}
