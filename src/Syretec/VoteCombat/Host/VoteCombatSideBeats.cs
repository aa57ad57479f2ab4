using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// One timeline per combat side. Each beat is driven by an explicit stack driver:
    /// nested routines are pushed and stepped in place, and a cancelled beat disposes
    /// its whole stack so every routine's finally runs.
    /// </summary>
    internal sealed class VoteCombatSideBeats
    {
        /// <summary>
        /// A null runner is allowed; Run then drives the beat inline, and Start returns null.
        /// </summary>
        readonly ICoroutineRunner runner;
        readonly List<Beat> running = new List<Beat>();

        public VoteCombatSideBeats(ICoroutineRunner runner)
        {
            this.runner = runner;
        }

        public bool HasHost { get { return runner != null; } }

        /// <summary>Beats that have not finished yet.</summary>
        public int RunningCount
        {
            get
            {
                Prune();
                return running.Count;
            }
        }

        /// <summary>
        /// Returns null without a runner or a routine, and callers must handle that.
        /// </summary>
        public Beat Start(IEnumerator routine)
        {
            if (runner == null || routine == null)
            {
                return null;
            }
            // Finished beats are dropped before the add so the list does not grow across a long
            // fight.
            Prune();
            var beat = new Beat(routine);
            running.Add(beat);
            // Handle is assigned only after StartCoroutine returns, so a routine that cancels
            // itself during its first synchronous step is stopped through Cancel and not through
            // the handle.
            beat.Handle = runner.StartCoroutine(Drive(beat));
            return beat;
        }

        /// <summary>Play <paramref name="routine"/> on this side until it ends or
        /// <paramref name="keepRunning"/> turns false. Without a runner the beat is driven
        /// inline by this enumerator. A fault raised by the routine is rethrown at the end.</summary>
        public IEnumerator Run(IEnumerator routine, System.Func<bool> keepRunning)
        {
            // Checked once before any work; a routine that is already unwanted never starts.
            if (routine == null || !keepRunning())
            {
                yield break;
            }
            System.Exception fault = null;
            // The guard catches the routine's exception into fault so the beat's stack can unwind
            // before Run rethrows it.
            var body = VoteCombatRoutineGuard.Run(routine, error => fault = error);
            var beat = Start(body);
            IEnumerator driver = null;
            // This is the inline path. Without a runner, this enumerator itself steps Drive and
            // passes each wait up to whoever iterates Run.
            if (beat == null)
            {
                beat = new Beat(body);
                running.Add(beat);
                driver = Drive(beat);
            }
            try
            {
                // When a runner exists, driver stays null and this loop just yields null each
                // frame until the beat finishes or keepRunning turns false.
                while (!beat.IsDone && keepRunning())
                {
                    if (driver != null && !driver.MoveNext())
                    {
                        break;
                    }
                    yield return driver?.Current;
                }
                // Rethrown inside the try so the finally still stops the beat before the fault
                // leaves Run.
                if (fault != null)
                {
                    throw fault;
                }
            }
            finally
            {
                // Runs on normal exit, on fault and when the caller abandons Run. A finished beat
                // is only removed; an unfinished one is cancelled.
                Stop(beat);
                (driver as System.IDisposable)?.Dispose();
            }
        }

        /// <summary>Cancel one beat. A running beat gets the runner's Stop; a finished
        /// beat is only removed.</summary>
        public void Stop(Beat beat)
        {
            if (beat == null)
            {
                return;
            }
            // Removed before the IsDone check so finished beats leave the list too.
            running.Remove(beat);
            if (beat.IsDone)
            {
                return;
            }
            beat.Cancel();
            if (beat.Handle != null)
            {
                runner?.StopCoroutine(beat.Handle);
            }
        }

        /// <summary>Cancel every beat that is still running.</summary>
        public void StopAll()
        {
            // Copied and cleared first so Cancel, and the disposals it triggers, can't change the
            // list being walked.
            var beats = new List<Beat>(running);
            running.Clear();
            foreach (Beat beat in beats)
            {
                if (beat.IsDone)
                {
                    continue;
                }
                beat.Cancel();
                if (beat.Handle != null)
                {
                    runner?.StopCoroutine(beat.Handle);
                }
            }
        }

        void Prune()
        {
            running.RemoveAll(beat => beat.IsDone);
        }

        /// <summary>
        /// Step the beat's own stack to exhaustion, yielding each step's waits. A nested
        /// routine is pushed and stepped first, so the waits it yields still reach Unity.
        /// The cancel check runs after each step returns, before that step's yield is passed on.
        /// </summary>
        internal static IEnumerator Drive(Beat beat)
        {
            try
            {
                while (!beat.Cancelled && beat.Stack.Count > 0)
                {
                    IEnumerator level = beat.Stack.Peek();
                    // Stepping stops Cancel from disposing the stack while MoveNext is on it.
                    // Drive sees Cancelled right after and disposes through its finally.
                    beat.Stepping = true;
                    bool hasMore;
                    try
                    {
                        hasMore = level.MoveNext();
                    }
                    finally
                    {
                        beat.Stepping = false;
                    }
                    // Checked before the step's yield is passed on, so a cancel raised during the
                    // step never reaches Unity.
                    if (beat.Cancelled)
                    {
                        yield break;
                    }
                    if (!hasMore)
                    {
                        beat.Stack.Pop();
                        (level as System.IDisposable)?.Dispose();
                        continue;
                    }
                    // A yielded IEnumerator is run as a nested level inside this beat, not handed
                    // to Unity, so cancelling the beat also disposes it.
                    if (level.Current is IEnumerator nested)
                    {
                        beat.Stack.Push(nested);
                        continue;
                    }
                    yield return level.Current;
                }
            }
            finally
            {
                // Runs on exhaustion, cancel, fault or disposal of Drive, so every level still on
                // the stack is disposed exactly once.
                beat.Finish();
            }
        }

        /// <summary>One beat: its routine stack and the coroutine handle driving it.</summary>
        internal sealed class Beat
        {
            public Stack<IEnumerator> Stack { get; } = new Stack<IEnumerator>();

            public Beat(IEnumerator routine)
            {
                Stack.Push(routine);
            }

            public Coroutine Handle { get; set; }
            public bool IsDone { get; private set; }
            public bool Cancelled { get; private set; }

            /// <summary>True while <see cref="Drive"/> is moving a step — the driver then
            /// finishes the beat itself.</summary>
            public bool Stepping { get; set; }

            /// <summary>
            /// Calling this again or after finish does nothing.
            /// </summary>
            public void Cancel()
            {
                if (IsDone)
                {
                    return;
                }
                Cancelled = true;
                if (!Stepping)
                {
                    Finish();
                }
            }

            /// <summary>Mark the beat done and dispose the whole stack so every routine's
            /// finally runs.</summary>
            public void Finish()
            {
                // Popping top-first disposes the innermost routine before its callers.
                IsDone = true;
                while (Stack.Count > 0)
                {
                    (Stack.Pop() as System.IDisposable)?.Dispose();
                }
            }
        }
    }
}
