/*
 * Runs one SSE GET request through UnityWebRequest and delivers the parsed events. The download
 * handler stamps activity and copies each received chunk into a worker pipeline. Only one
 * background drain runs at a time, and it feeds the chunks to SseEventParser in order, so onEvent
 * is called on a thread-pool thread. RunAsync first takes the shared StreamConnectGate window and
 * releases it once a response code appears. It then checks for cancellation and stalls on every
 * yield. Finally it waits for the pipeline to drain and flush, and then either returns quietly or
 * throws SseTransportException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// Thrown when an SSE stream ends or fails, carrying the HTTP status so callers
    /// can react to it.
    /// </summary>
    public sealed class SseTransportException : Exception
    {
        public long StatusCode { get; }

        public SseTransportException(string message, long statusCode) : base(message)
        {
            StatusCode = statusCode;
        }
    }

    internal sealed class SseWorkerPipeline
    {
        private readonly SseEventParser parser;
        /// <summary>
        /// Chunks wait here in arrival order. Only the drain that owns workScheduled reads them, so
        /// the parser, which keeps per-line state, is never fed from two threads at once.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<byte[]> input = new();
        /// <summary>
        /// Set to 1 while a drain task owns the parser and to 0 when no drain is running.
        /// </summary>
        private int workScheduled;

        public SseWorkerPipeline(Action<string, string> onEvent)
        {
            parser = new SseEventParser(onEvent);
        }

        public void Feed(byte[] data, int length)
        {
            if (data == null || length < 1) return;
            // The handler is given a preallocated buffer that is refilled on the next receive. The
            // bytes are therefore copied before being queued.
            byte[] chunk = new byte[length];
            Buffer.BlockCopy(data, 0, chunk, 0, length);
            input.Enqueue(chunk);
            ScheduleDrain();
        }

        public async Task CompleteAsync()
        {
            // Waits until the queue is empty and no drain still holds the flag. Checking only the
            // queue would miss a chunk that has been dequeued but is still being parsed.
            while (!input.IsEmpty || Volatile.Read(ref workScheduled) != 0)
                await Task.Yield();

            // Flush sends a last event that no blank line has closed. It runs off the calling
            // thread like every other onEvent call.
            await Task.Run(parser.Flush);
        }

        private void ScheduleDrain()
        {
            // Only the caller that changes the flag from 0 to 1 starts a drain, so at most one
            // drain runs.
            if (Interlocked.CompareExchange(ref workScheduled, 1, 0) == 0)
                _ = Task.Run(DrainInput);
        }

        private void DrainInput()
        {
            while (true)
            {
                if (input.TryDequeue(out byte[] chunk))
                {
                    try
                    {
                        parser.Feed(chunk, chunk.Length);
                    }
                    catch (Exception ex)
                    {
                        // Framing/parse errors must not be lost inside a detached
                        // worker task; surface them through the Unity log.
                        Debug.LogError($"[SseWorkerPipeline] framing/parse failed: {ex}");
                    }
                    continue;
                }

                // The flag is cleared and the queue is checked again. A Feed that enqueued after
                // the failed TryDequeue may have seen the flag still at 1 and started no drain.
                // This loop then reclaims the flag and keeps draining. If another Feed has already
                // claimed the flag, this drain exits and leaves the work to it.
                Interlocked.Exchange(ref workScheduled, 0);
                if (input.IsEmpty || Interlocked.CompareExchange(ref workScheduled, 1, 0) != 0)
                    break;
            }
        }
    }

    public sealed class UnityWebRequestSseTransport : ISseTransport
    {
        private const int ReceiveBufferSize = 16 * 1024;

        /// <summary>
        /// No stream activity for this long and the connection is treated as dead
        /// and dropped for reconnect.
        /// </summary>
        public static float StallTimeoutSeconds = 60f;

        public async Task RunAsync(string url, Action<string, string> onEvent, CancellationToken cancellationToken)
        {
            // The query string is dropped so that log lines show only the path.
            string safePath = url;
            int qIdx = url.IndexOf('?');
            if (qIdx >= 0) safePath = url.Substring(0, qIdx);

            SseWorkerPipeline pipeline = new(onEvent);
            ActivityTracker activity = new();

            // Take the shared connect window so requests wait out this stream's
            // connect; it is released as soon as response headers arrive.
            StreamConnectGate.Ticket connectWindow;
            try
            {
                // If cancellation comes while waiting for the window, RunAsync returns without an
                // error and makes no request.
                connectWindow = await StreamConnectGate.Shared.BeforeStreamConnectAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // The using block also disposes the ticket when the attempt ends without connecting.
            // Ticket.Dispose acts only once, so the earlier Dispose on connect is harmless.
            using (connectWindow)
            using (UnityWebRequest request = new(url, UnityWebRequest.kHttpVerbGET))
            {
                request.downloadHandler = new SseScriptDownloadHandler(
                    new byte[ReceiveBufferSize], pipeline, activity);

                request.SetRequestHeader("Accept", "text/event-stream");
                request.redirectLimit = 5;
                // A timeout of 0 disables UnityWebRequest's overall timeout, which would otherwise
                // cut off a long-lived stream. The stall check below takes its place.
                request.timeout = 0;
                // Stamps the send time, so the stall timer counts from the request rather than
                // from LastActivityRealtime's initial value of 0.
                activity.Touch();

                UnityWebRequestAsyncOperation op = request.SendWebRequest();
                bool loggedConnected = false;
                bool stalled = false;

                while (!op.isDone)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        request.Abort();
                        break;
                    }

                    // A positive response code means the headers have arrived. Waiting requests
                    // are then let through without waiting for the hold cap.
                    if (!loggedConnected && request.responseCode > 0)
                    {
                        loggedConnected = true;
                        connectWindow.Dispose(); // stream connected; release the connect window

                    }
                    // Only received data refreshes activity. With the default of 60, a connection
                    // that receives no bytes for over 60 realtime seconds is aborted.
                    if (Time.realtimeSinceStartup - activity.LastActivityRealtime > StallTimeoutSeconds)
                    {
                        stalled = true;
                        GameLogger.LogWarning("SSE",
                            $"no stream activity for {StallTimeoutSeconds:F0}s; dropping connection for reconnect <- {safePath}");
                        request.Abort(); // op goes isDone -> falls to the
                                         // reconnect path below
                        break;
                    }

                    await Task.Yield();
                }

                // All received bytes are parsed and sent before RunAsync returns or throws, so
                // callers see every event before they learn the stream has ended.
                await pipeline.CompleteAsync();

                // After cancellation the method returns quietly, even though the abort left the
                // request unsuccessful.
                if (cancellationToken.IsCancellationRequested)
                    return;

                if (stalled)
                {
                    throw new SseTransportException(
                        $"SSE stream stalled: no activity for {StallTimeoutSeconds:F0}s",
                        request.responseCode);
                }

                // A request that finishes with Success returns normally. Any other finished result
                // throws with the HTTP status code.
                if (request.result != UnityWebRequest.Result.Success &&
                    request.result != UnityWebRequest.Result.InProgress)
                {
                    throw new SseTransportException(
                        $"SSE stream ended: {request.result} (HTTP {request.responseCode}) {request.error}",
                        request.responseCode);
                }
            }
        }
        private sealed class ActivityTracker
        {
            public float LastActivityRealtime;

            public void Touch()
            {
                LastActivityRealtime = Time.realtimeSinceStartup;
            }
        }

        private sealed class SseScriptDownloadHandler : DownloadHandlerScript
        {
            private readonly SseWorkerPipeline pipeline;
            private readonly ActivityTracker activity;

            public SseScriptDownloadHandler(
                byte[] preallocatedBuffer,
                SseWorkerPipeline pipeline,
                ActivityTracker activity)
                : base(preallocatedBuffer)
            {
                this.pipeline = pipeline;
                this.activity = activity;
            }

            protected override bool ReceiveData(byte[] data, int dataLength)
            {
                // Returning false tells Unity to stop the download.
                if (data == null || dataLength < 1) return false;
                activity.Touch();
                pipeline.Feed(data, dataLength);
                return true;
            }
        }
    }
}
