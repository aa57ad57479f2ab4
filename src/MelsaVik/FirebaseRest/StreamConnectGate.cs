using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// Coordinates stream connects with ordinary requests on the shared up link.
    /// <para>
    /// <list type="bullet">
    /// <item><description>a request waits while a stream-connect window is open (it
    /// closes when the stream connects, when its ticket is disposed, or when the
    /// hold cap expires);</description></item>
    /// <item><description>a stream connect starting shortly after a request waits out
    /// the rest of the request head start, then keeps the window held until the
    /// stream connects or the hold cap expires.</description></item>
    /// </list>
    /// The cap bounds how long a stream CONNECT can hold up requests, not how
    /// long a healthy stream lives.
    /// </para>
    /// </summary>
    public sealed class StreamConnectGate
    {
        public static readonly TimeSpan DefaultMaxHold = TimeSpan.FromSeconds(3);
        public static readonly TimeSpan DefaultRequestHeadStart = TimeSpan.FromMilliseconds(50);

        /// <summary>
        /// Shared by every <see cref="UnityWebRequestDatabaseRestClient"/> /
        /// <see cref="UnityWebRequestSseTransport"/> pair in the process: the up link
        /// is one per device, not one per client instance.
        /// </summary>
        public static readonly StreamConnectGate Shared = new();

        private readonly TimeSpan maxHold;
        private readonly TimeSpan requestHeadStart;
        private readonly ISystemClock clock;
        private readonly Func<TimeSpan, CancellationToken, Task> delay;
        private readonly object sync = new();
        private Ticket holder;
        private TaskCompletionSource<bool> closed;
        private DateTimeOffset? lastRequestSent;

        public StreamConnectGate(
            TimeSpan? maxHold = null,
            TimeSpan? requestHeadStart = null,
            ISystemClock clock = null,
            Func<TimeSpan, CancellationToken, Task> delay = null)
        {
            this.maxHold = maxHold ?? DefaultMaxHold;
            this.requestHeadStart = requestHeadStart ?? DefaultRequestHeadStart;
            this.clock = clock ?? new SystemClock();
            this.delay = delay ?? ((d, ct) => Task.Delay(d, ct));
        }

        /// <summary>True while a stream connect (and its head start) is in flight.</summary>
        public bool IsHeld
        {
            get { lock (sync) return holder != null; }
        }

        /// <summary>
        /// Waits until no stream-connect window is open, then stamps the time the
        /// link was last used by a request (see <see cref="BeforeStreamConnectAsync"/>).
        /// </summary>
        public async Task BeforeRequestAsync(CancellationToken cancellationToken = default)
        {
            while (true)
            {
                Task windowClosed;
                lock (sync)
                {
                    if (holder == null)
                    {
                        lastRequestSent = clock.UtcNow;
                        // The request time is stamped under the lock, so a stream connect that
                        // starts right after sees this request and waits out its head start.
                        return;
                    }
                    // After the window closes, the loop checks again, because another stream may
                    // have opened a new window first.
                    windowClosed = closed.Task;
                }
                await WaitAsync(windowClosed, cancellationToken);
            }
        }

        /// <summary>
        /// Opens a stream-connect window once no other window is open. If a request
        /// was sent within the last <see cref="DefaultRequestHeadStart"/>, waits out
        /// the rest of that head start before returning. The window STAYS HELD until
        /// the ticket is disposed (stream connected) or the internal
        /// <see cref="DefaultMaxHold"/> cap expires.
        /// </summary>
        public async Task<Ticket> BeforeStreamConnectAsync(CancellationToken cancellationToken = default)
        {
            Ticket window;
            Task windowClosed;
            TimeSpan headStartLeft;
            while (true)
            {
                lock (sync)
                {
                    if (holder == null)
                    {
                        // The window is taken before any waiting, so requests queue behind it
                        // during the head start as well.
                        holder = window = new Ticket(this);
                        closed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        windowClosed = closed.Task;
                        // Example: a request sent 20ms ago with the 50ms default leaves 30ms of
                        // head start; a negative value means no wait.
                        headStartLeft = HeadStartLeftLocked();
                        break;
                    }
                    windowClosed = closed.Task;
                }
                await WaitAsync(windowClosed, cancellationToken);
            }

            // Closes on ticket disposal or at the hold cap, whichever comes first.
            _ = CloseAtTheBoundAsync(window, windowClosed);

            // Head start before the stream attempt; the gate stays held meanwhile.
            if (headStartLeft > TimeSpan.Zero)
            {
                try
                {
                    await delay(headStartLeft, cancellationToken);
                }
                catch
                {
                    // On cancel the window is released so requests are not held until the cap.
                    window.Dispose();
                    throw;
                }
            }

            return window;
        }

        /// <summary>
        /// What is left of the request head start since the last request, capped at
        /// the head start itself.
        /// </summary>
        private System.TimeSpan HeadStartLeftLocked()
        {
            if (!lastRequestSent.HasValue) return System.TimeSpan.Zero;

            var left = lastRequestSent.Value + requestHeadStart - clock.UtcNow;
            // The cap keeps a clock stepping backwards from giving a wait longer than the head
            // start.
            return left > requestHeadStart ? requestHeadStart : left;
        }

        private async Task CloseAtTheBoundAsync(Ticket window, Task windowClosed)
        {
            using (CancellationTokenSource bound = new CancellationTokenSource())
            {
                await Task.WhenAny(windowClosed, delay(maxHold, bound.Token)).ConfigureAwait(false);
                // Stops the cap delay once the window is closed early.
                bound.Cancel();
            }
            window.Dispose();
        }

        private static async Task WaitAsync(Task windowClosed, CancellationToken cancellationToken)
        {
            if (cancellationToken.CanBeCanceled)
            {
                TaskCompletionSource<bool> cancelled = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
                {
                    await Task.WhenAny(windowClosed, cancelled.Task);
                }
                // Throws only when the token fired; a normal close returns and the caller's loop
                // checks again.
                cancellationToken.ThrowIfCancellationRequested();
                return;
            }

            await windowClosed;
        }

        private void Close()
        {
            TaskCompletionSource<bool> window;
            lock (sync)
            {
                holder = null;
                window = closed;
                closed = null;
            }

            // The closed task is completed outside the lock because waiters loop back and take the
            // lock.
            window.TrySetResult(true);
        }

        /// <summary>
        /// Returned by <see cref="BeforeStreamConnectAsync"/>; dispose it when the
        /// stream connection is established or the attempt fails. Disposing more
        /// than once is harmless; the hold cap stays as a defensive backstop for a
        /// caller that never disposes.
        /// </summary>
        public sealed class Ticket : IDisposable
        {
            private StreamConnectGate gate;

            internal Ticket(StreamConnectGate gate)
            {
                this.gate = gate;
            }

            public void Dispose()
            {
                // Exchange makes Close run at most once per ticket, whether disposal comes from
                // the caller or the cap.
                StreamConnectGate owner = System.Threading.Interlocked.Exchange(ref gate, null);
                owner?.Close();
            }
        }
    }
}
