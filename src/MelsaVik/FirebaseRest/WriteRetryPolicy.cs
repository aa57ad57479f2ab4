using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// Runs a write with a per-attempt deadline and retries it when the attempt times out or
    /// fails with an exception the caller marks as retryable.
    ///
    /// A timed-out attempt may still have stored on the server, so this policy is only meant
    /// for writes that are safe to send more than once.
    /// </summary>
    public sealed class WriteRetryPolicy
    {
        /// <summary>Attempts made in total by default.</summary>
        public const int DefaultMaxAttempts = 2;

        /// <summary>
        /// Per-attempt deadline, indexed by zero-based attempt. Attempts past the end of the
        /// list use its last entry.
        /// </summary>
        public static readonly IReadOnlyList<TimeSpan> DefaultPerAttemptTimeouts = new[]
        {
            TimeSpan.FromSeconds(8),
            TimeSpan.FromSeconds(16),
        };

        /// <summary>
        /// Pause before each retry, indexed by zero-based attempt. Attempts past the end of the
        /// list use its last entry.
        /// </summary>
        public static readonly IReadOnlyList<TimeSpan> DefaultBackoffs = new[]
        {
            TimeSpan.FromMilliseconds(500),
        };

        private readonly Func<Exception, bool> isRetryable;
        private readonly int maxAttempts;
        private readonly IReadOnlyList<TimeSpan> perAttemptTimeouts;
        private readonly IReadOnlyList<TimeSpan> backoffs;
        private readonly Func<TimeSpan, CancellationToken, Task> delay;

        public WriteRetryPolicy(
            Func<Exception, bool> isRetryable,
            int maxAttempts = DefaultMaxAttempts,
            IReadOnlyList<TimeSpan> perAttemptTimeouts = null,
            IReadOnlyList<TimeSpan> backoffs = null,
            Func<TimeSpan, CancellationToken, Task> delay = null)
        {
            if (maxAttempts < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxAttempts));
            }

            this.isRetryable = isRetryable ?? throw new ArgumentNullException(nameof(isRetryable));
            this.maxAttempts = maxAttempts;
            this.perAttemptTimeouts = perAttemptTimeouts ?? DefaultPerAttemptTimeouts;
            this.backoffs = backoffs ?? DefaultBackoffs;
            this.delay = delay ?? ((d, ct) => Task.Delay(d, ct));
        }

        /// <summary>
        /// Executes <paramref name="attempt"/>, retrying when it times out or fails with a
        /// retryable exception.
        ///
        /// <para>The attempt is cancelled by whichever comes first: the caller's
        /// <paramref name="callerToken"/> (the intentional way to stop a write) or that
        /// attempt's own deadline (the way an unknown outcome is bounded). They are linked
        /// so that each attempt gets its own deadline while still honouring the caller's
        /// cancellation.</para>
        /// </summary>
        /// <param name="callerToken">
        /// Cancellation owned by the caller; it is rethrown rather than retried.
        /// </param>
        /// <param name="isSuperseded">
        /// Checked before every retry only. When it returns true the write is no longer
        /// wanted and the policy returns without retrying. Omitted, every retry runs.
        /// </param>
        /// <param name="retryUntilSuperseded">
        /// Keeps retrying failures until <paramref name="isSuperseded"/> returns true,
        /// regardless of the attempt limit.
        /// </param>
        /// <param name="onAttemptTimedOut">
        /// Invoked with the attempt's <see cref="TimeoutException"/> when its own deadline
        /// fires, before any retry.
        /// </param>
        public async Task ExecuteAsync(
            Func<CancellationToken, Task> attempt,
            CancellationToken callerToken = default,
            Func<bool> isSuperseded = null,
            bool retryUntilSuperseded = false,
            Action<TimeoutException> onAttemptTimedOut = null)
        {
            if (attempt == null)
            {
                throw new ArgumentNullException(nameof(attempt));
            }

            Exception last = null;

            // With retryUntilSuperseded the attempt limit is ignored, so only success, caller
            // cancellation, a non-retryable exception or isSuperseded ends the loop.
            for (int i = 0; retryUntilSuperseded || i < maxAttempts; i++)
            {
                // Checked before every attempt so a cancellation that arrives during a backoff
                // stops the loop before another write is sent.
                callerToken.ThrowIfCancellationRequested();

                bool timedOut = false;

                // The first attempt always runs; supersession only skips retries, because a write
                // nobody has sent yet cannot be stale.
                if (i > 0 && isSuperseded != null && isSuperseded())
                {
                    return;
                }

                // The linked source lives for one attempt only, so each attempt starts with a
                // fresh deadline and the caller's token still cancels it.
                using (CancellationTokenSource attemptCts =
                           CancellationTokenSource.CreateLinkedTokenSource(callerToken))
                {
                    // With the defaults, attempt 0 gets 8s and attempts 1 and later get 16s.
                    TimeSpan timeout = TimeoutFor(i);
                    // An infinite timeout comes from an empty or null list; CancelAfter is skipped
                    // so the attempt waits only on the caller's token.
                    if (timeout != Timeout.InfiniteTimeSpan)
                    {
                        attemptCts.CancelAfter(timeout);
                    }

                    try
                    {
                        await attempt(attemptCts.Token);
                        return;
                    }
                    catch (OperationCanceledException) when (callerToken.IsCancellationRequested)
                    {
                        // Genuine caller cancellation: surface it rather than retry.
                        throw;
                    }
                    catch (OperationCanceledException ex)
                    {
                        // Our own deadline fired, not the caller's. The write may still have
                        // stored.
                        last = new TimeoutException(
                            string.Format(
                                "Write attempt {0} timed out after {1:0.#}s",
                                i + 1,
                                timeout.TotalSeconds),
                            ex);
                        // Recorded so the timeout callback runs after the using block has disposed
                        // the attempt's token source.
                        timedOut = true;
                    }
                    catch (Exception ex) when (isRetryable(ex))
                    {
                        // A non-retryable exception matches no catch clause and propagates at
                        // once, without backoff.
                        last = ex;
                    }
                }

                if (timedOut)
                {
                    // The cast holds because timedOut is set only in the branch that stores a
                    // TimeoutException in last.
                    onAttemptTimedOut?.Invoke((TimeoutException)last);
                }

                bool retryUnbounded = retryUntilSuperseded;
                // With the defaults (2 attempts, 500ms backoff) the sequence is: attempt 0, 500ms
                // pause, attempt 1, then throw with no pause.
                if (retryUnbounded || i < maxAttempts - 1)
                {
                    // Backoff sits between attempts only; a final failure is reported
                    // without waiting.
                    TimeSpan backoff = BackoffFor(i);
                    if (backoff > TimeSpan.Zero)
                    {
                        // The pause uses the caller's token, so cancelling during backoff throws
                        // from the delay itself.
                        await delay(backoff, callerToken);
                    }
                }
            }

            // Reached only after maxAttempts failures, and last is then set, because success
            // returns and other exceptions propagate.
            throw last;
        }

        private TimeSpan TimeoutFor(int attemptIndex)
        {
            return Pick(perAttemptTimeouts, attemptIndex, Timeout.InfiniteTimeSpan);
        }

        private TimeSpan BackoffFor(int attemptIndex)
        {
            return Pick(backoffs, attemptIndex, TimeSpan.Zero);
        }

        /// <summary>
        /// Returns the entry for the attempt, the last entry for attempts past the end of the
        /// list, or <paramref name="fallback"/> when the list is null or empty.
        /// </summary>
        private static TimeSpan Pick(IReadOnlyList<TimeSpan> values, int attemptIndex, TimeSpan fallback)
        {
            if (values == null || values.Count == 0)
            {
                return fallback;
            }

            // Clamping reuses the last entry, e.g. attempt 5 with two timeouts gets timeouts[1].
            int index = Math.Min(attemptIndex, values.Count - 1);
            return values[index];
        }
    }
}
