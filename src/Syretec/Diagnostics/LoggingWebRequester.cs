/*
 * Decorates an IWebRequester so every POST is timed and written to the PlaySessionRecorder as a
 * function-call record, plus a remote-AI record holding the parsed request and response when the
 * URL names a remote AI function. PostAsync awaits the inner requester, catches any exception,
 * records the outcome, then rethrows that exception or returns the inner result unchanged.
 */
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;

namespace Syretec.Diagnostics
{
    /// <summary>
    /// Wraps another requester and records every call into the play session, with request and
    /// response for remote AI functions. A failed call is recorded first, then rethrown.
    /// </summary>
    public sealed class LoggingWebRequester : IWebRequester
    {
        private readonly IWebRequester inner;
        private readonly PlaySessionRecorder recorder;

        public LoggingWebRequester(IWebRequester inner, PlaySessionRecorder recorder)
        {
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
            this.recorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
        }

        public IWebRequester Inner => inner;

        public async Task<WebRequestResult> PostAsync(string url, string jsonBody, string authToken, int timeoutSeconds)
        {
            DateTime startedAt = recorder.Now;
            Stopwatch stopwatch = Stopwatch.StartNew();
            WebRequestResult result = null;
            ExceptionDispatchInfo failure = null;
            // The exception is captured, not rethrown here, so the call is recorded even when it
            // fails. ExceptionDispatchInfo keeps the original stack trace for the rethrow.
            try
            {
                result = await inner.PostAsync(url, jsonBody, authToken, timeoutSeconds);
            }
            catch (Exception exception)
            {
                failure = ExceptionDispatchInfo.Capture(exception);
            }

            stopwatch.Stop();
            Record(url, jsonBody, startedAt, stopwatch.ElapsedMilliseconds, result, failure?.SourceException);
            failure?.Throw();
            return result;
        }

        private void Record(string url, string jsonBody, DateTime startedAt, long durationMs, WebRequestResult result, Exception failure)
        {
            string function = PlaySessionRecorder.FunctionNameFromUrl(url);
            // Success needs no exception, a non-null result and IsSuccess. Status is 0 when no
            // result came back.
            bool ok = failure == null && result != null && result.IsSuccess;
            long status = result != null ? result.StatusCode : 0L;
            // Error text comes from the exception message first, then the result's Error, then "no
            // result"; it is null on success.
            string error = ok ? null : failure?.Message ?? result?.Error ?? "no result";
            string timestamp = recorder.FormatTimestamp(startedAt);
            // Back-dates the recorder's elapsed time to the call's start, clamped at 0. Example:
            // 12.5 s elapsed now and a 2000 ms call give 10.5 s.
            double elapsedSeconds = Math.Max(0d, recorder.ElapsedSeconds - durationMs / 1000d);

            recorder.RecordFunctionCall(new FunctionCallRecord
            {
                Timestamp = timestamp,
                ElapsedSeconds = elapsedSeconds,
                Function = function,
                DurationMs = durationMs,
                Ok = ok,
                Status = status,
                Error = error,
                RequestBytes = jsonBody != null ? Encoding.UTF8.GetByteCount(jsonBody) : 0,
                ResponseBytes = result != null && result.Body != null ? Encoding.UTF8.GetByteCount(result.Body) : 0,
                Url = url,
            });

            // Only remote AI functions get the second, detailed record with the request and
            // response bodies.
            if (!PlaySessionRecorder.IsRemoteAIFunction(function)) return;

            recorder.RecordRemoteAI(new RemoteAIRecord
            {
                Timestamp = timestamp,
                ElapsedSeconds = elapsedSeconds,
                Function = function,
                DurationMs = durationMs,
                Ok = ok,
                Status = status,
                Error = error,
                Request = PlaySessionRecorder.ParseJsonOrText(jsonBody),
                Response = PlaySessionRecorder.ParseJsonOrText(result?.Body),
            });
        }
    }
}
