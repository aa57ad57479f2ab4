using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    public sealed class RandomEventSequencePlayer : MonoBehaviour
    {
        public bool IsPlaying { get; private set; }

        /// <summary>Waits its turn, plays the sequence, and resumes once the sequence hands the beat back.</summary>
        public IEnumerator Play(IEnumerator sequence)
        {
            while (IsPlaying) yield return null;
            // The flag is captured by the callback, which Guarded always runs, so this wait ends
            // even when the sequence throws.
            bool completed = false;
            StartCoroutine(PlayOwned(sequence, () => completed = true));
            while (!completed) yield return null;
        }

        private IEnumerator PlayOwned(IEnumerator sequence, Action onCompleted)
        {
            // IsPlaying is set before the coroutine's first step, so a waiting Play sees it
            // straight away. Guarded clears it in its finally block.
            IsPlaying = true;
            return Guarded(sequence, () => { IsPlaying = false; onCompleted(); });
        }

        /// <summary>
        /// Drives the sequence and its nested routines, disposing every finished or abandoned
        /// routine and always reporting the finish, even when a routine throws.
        /// </summary>
        public static IEnumerator Guarded(IEnumerator sequence, Action onFinished)
        {
            // Nested IEnumerators are stepped on this stack inline, without StartCoroutine, so one
            // owner can dispose all of them on finish or abort.
            Stack<IEnumerator> routines = new Stack<IEnumerator>();
            routines.Push(sequence);

            try
            {
                while (routines.Count > 0)
                {
                    IEnumerator frame = routines.Peek();
                    // A routine that has finished is popped and disposed, and its parent resumes
                    // in the same frame without waiting an extra frame.
                    if (!frame.MoveNext())
                    {
                        (routines.Pop() as IDisposable)?.Dispose();
                        continue;
                    }

                    if (frame.Current is IEnumerator nested) routines.Push(nested);
                    else yield return frame.Current;
                }
            }
            finally
            {
                // Routines still open when the loop is aborted are disposed from the innermost
                // outward. The inner finally runs onFinished even if a Dispose throws.
                try
                {
                    while (routines.Count > 0) (routines.Pop() as IDisposable)?.Dispose();
                }
                finally
                {
                    onFinished();
                }
            }
        }
    }
}
