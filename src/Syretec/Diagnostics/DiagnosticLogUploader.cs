/*
 * Posts one session log as JSON to a cloud function and returns the short code from its JSON
 * answer. BuildRequest caps the log with FitToCap and adds platform, version and device fields;
 * UploadAsync sends it, waits on the request's completed event through SendAsync, parses the body
 * with TryParse and turns a non-2xx status or a missing code into a DiagnosticLogUploadException
 * carrying the status.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using UnityEngine;
using UnityEngine.Networking;

namespace Syretec.Diagnostics
{
    /// <summary>
    /// Posts one diagnostic log to the upload function and returns the short code it answers
    /// with. The log is capped to MaxLogChars, keeping the newest lines.
    /// </summary>
    public sealed class DiagnosticLogUploader : IDiagnosticLogUploader
    {
        public const string FunctionName = "uploadDiagnosticLog";
        public const int MaxLogChars = 262144;
        public const int TimeoutSeconds = 60;
        private const string TrimmedMarker = "… [older lines trimmed]\n";

        private readonly string endpoint;

        /// <summary>
        /// A blank or null override falls back to the configured functions base URL plus
        /// "/uploadDiagnosticLog"; a given override is used trimmed, as the full URL.
        /// </summary>
        public DiagnosticLogUploader(string endpointOverride = null)
        {
            endpoint = string.IsNullOrWhiteSpace(endpointOverride)
                ? FirebaseRestConfig.CreateDefault().FunctionsBaseUrl + "/" + FunctionName
                : endpointOverride.Trim();
        }

        public string Endpoint => endpoint;

        /// <summary>
        /// The header plus as much of the body's tail as fits in maxChars; a cut body starts
        /// after a trim marker, at the first whole line.
        /// </summary>
        public static string FitToCap(string header, string body, int maxChars = MaxLogChars)
        {
            header = header ?? string.Empty;
            body = body ?? string.Empty;
            // The header is never trimmed for the body. If it alone reaches maxChars, it is cut to
            // maxChars and the body is dropped.
            int room = maxChars - header.Length;
            if (room <= 0) return header.Substring(0, maxChars);
            if (body.Length <= room) return header + body;

            // Room is left for the 24-character marker. Example: maxChars 100, a 10-character
            // header and a 200-character body give room 90 and keep 66, the body's last 66
            // characters.
            int keep = Math.Max(0, room - TrimmedMarker.Length);
            string tail = body.Substring(body.Length - keep);
            int firstBreak = tail.IndexOf('\n');
            // The partial first line of the tail is dropped unless its only newline is the final
            // character, so a cut result can come out shorter than maxChars.
            if (firstBreak >= 0 && firstBreak < tail.Length - 1) tail = tail.Substring(firstBreak + 1);
            return header + TrimmedMarker + tail;
        }

        public static DiagnosticLogUploadRequest BuildRequest(string header, string body)
        {
            return new DiagnosticLogUploadRequest
            {
                log = FitToCap(header, body, MaxLogChars),
                platform = Application.platform.ToString(),
                appVersion = Application.version,
                device = SystemInfo.deviceModel + " / " + SystemInfo.operatingSystem,
            };
        }

        public async Task<string> UploadAsync(string header, string body)
        {
            string json = JsonUtility.ToJson(BuildRequest(header, body));
            using (var request = new UnityWebRequest(endpoint, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.timeout = TimeoutSeconds;
                await SendAsync(request);

                // The body is parsed before the status check so that a failing answer can supply
                // its own error text.
                DiagnosticLogUploadResponse response = TryParse(request.downloadHandler?.text ?? string.Empty);
                // A status below 200, including 0 when no response arrived, counts as a failure
                // like any non-2xx status. The message prefers the server's error, then Unity's
                // request error, then "request failed".
                if (request.responseCode < 200L || request.responseCode >= 300L)
                {
                    string error = string.IsNullOrEmpty(response?.error)
                        ? request.error ?? "request failed"
                        : response.error;
                    throw new DiagnosticLogUploadException(request.responseCode, $"HTTP {request.responseCode}: {error}");
                }

                if (response == null || string.IsNullOrEmpty(response.code))
                    throw new DiagnosticLogUploadException(request.responseCode, "no code in the answer");

                return response.code;
            }
        }

        /// <summary>
        /// Blank text or JSON that JsonUtility rejects yields null, which callers treat as "no
        /// usable answer".
        /// </summary>
        private static DiagnosticLogUploadResponse TryParse(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                return JsonUtility.FromJson<DiagnosticLogUploadResponse>(body);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Task SendAsync(UnityWebRequest request)
        {
            var completion = new TaskCompletionSource<bool>();
            // The task only ever completes successfully, never faulted, so failures must be read
            // from responseCode after the await.
            request.SendWebRequest().completed += _ => completion.TrySetResult(true);
            return completion.Task;
        }
    }

    [Serializable]
    public class DiagnosticLogUploadRequest
    {
        public string log;
        public string platform;
        public string appVersion;
        public string device;
    }

    [Serializable]
    public class DiagnosticLogUploadResponse
    {
        public string code;
        public string bucket;
        public string path;
        public string error;
    }

    public sealed class DiagnosticLogUploadException : Exception
    {
        public DiagnosticLogUploadException(long statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public long StatusCode { get; }
    }
}
