/*
 * Sends the install's login request to the appAttestLogin function and turns the reply into either
 * a parsed response or a typed AppAttestLoginException. LoginAsync serializes the request to JSON,
 * posts it with an optional App Check header, and waits for the web request to finish. It then
 * judges the outcome by HTTP status and body content. Failures carry the server's error code when
 * the body has one, and a synthetic code otherwise.
 */
using System;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using UnityEngine;
using UnityEngine.Networking;

namespace MelsaVik.AppAttest
{
    [Serializable]
    public class AppAttestLoginRequest
    {
        public string installId;
        public string platform;
        public string[] entitlements;
        public string debugToken;
    }

    [Serializable]
    public class AppAttestLoginResponse
    {
        public string customToken;
        public string[] packs;
        public string installId;
        public string provider;
        public string error;
        public string code;
    }

    /// <summary>
    /// Typed failure from appAttestLogin, carrying the HTTP status and the server's error code.
    /// </summary>
    public sealed class AppAttestLoginException : Exception
    {
        public AppAttestLoginException(long statusCode, string code, string message) : base(message)
        {
            StatusCode = statusCode;
            Code = code;
        }

        public long StatusCode { get; }
        public string Code { get; }
        /// <summary>
        /// True only for 4xx statuses. A transport failure reports status 0, and a 2xx reply
        /// without a token keeps its 2xx status, so neither counts as a client error.
        /// </summary>
        public bool IsClientError => StatusCode >= 400 && StatusCode < 500;
    }

    public sealed class AppAttestLoginClient : IAppAttestLoginClient
    {
        public const string FunctionName = "appAttestLogin";

        public const string AppCheckHeader = "X-Firebase-AppCheck";
        public const int TimeoutSeconds = 30;

        private readonly string endpoint;

        public AppAttestLoginClient(string endpointOverride = null)
        {
            // A blank or null override falls back to the default functions base URL joined to the
            // function name, so a base B gives B/appAttestLogin. An override is only trimmed and
            // used as given.
            endpoint = string.IsNullOrWhiteSpace(endpointOverride)
                ? FirebaseRestConfig.CreateDefault().FunctionsBaseUrl + "/" + FunctionName
                : endpointOverride.Trim();
        }

        public string Endpoint => endpoint;

        public async Task<AppAttestLoginResponse> LoginAsync(AppAttestLoginRequest request, string appCheckToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            // A null array is replaced in the caller's own request object, so the caller sees the
            // change after the call.
            if (request.entitlements == null)
            {
                request.entitlements = Array.Empty<string>();
            }

            var json = JsonUtility.ToJson(request);
            using (var req = new UnityWebRequest(endpoint, UnityWebRequest.kHttpVerbPOST))
            {
                req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                // The header is left off entirely when the token is null or empty, rather than
                // being sent blank.
                if (!string.IsNullOrEmpty(appCheckToken))
                {
                    req.SetRequestHeader(AppCheckHeader, appCheckToken);
                }
                req.timeout = TimeoutSeconds;

                // This await finishes whether the request succeeded or not. Success is judged
                // afterwards from responseCode alone.
                await SendAsync(req);

                var body = req.downloadHandler?.text ?? string.Empty;
                // A transport failure has responseCode 0, so it takes this branch too. With no
                // body it ends up as code "http-0", with req.error as the detail.
                if (!(req.responseCode >= 200 && req.responseCode < 300))
                {
                    var failure = TryParse(body);
                    // The server's code is preferred. Without one, a 503 with an empty or
                    // unparseable body becomes "http-503".
                    var code = !string.IsNullOrEmpty(failure?.code) ? failure.code : "http-" + req.responseCode;
                    var detail = string.IsNullOrEmpty(failure?.error) ? (req.error ?? "request failed") : failure.error;
                    throw new AppAttestLoginException(req.responseCode, code,
                        $"appAttestLogin HTTP {req.responseCode}: {detail}");
                }

                var parsed = TryParse(body);
                // A 2xx answer is still a failure if it lacks a customToken. It is thrown with the
                // real status and code "no-token".
                if (parsed == null || string.IsNullOrEmpty(parsed.customToken))
                {
                    throw new AppAttestLoginException(req.responseCode, "no-token", "appAttestLogin did not return a customToken");
                }
                if (parsed.packs == null)
                {
                    parsed.packs = Array.Empty<string>();
                }
                return parsed;
            }
        }

        private static AppAttestLoginResponse TryParse(string body)
        {
            // Returns null for blank bodies and for JSON that JsonUtility rejects, so callers can
            // treat any unparseable body the same as an absent one.
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }
            try
            {
                return JsonUtility.FromJson<AppAttestLoginResponse>(body);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Task SendAsync(UnityWebRequest request)
        {
            // The task is only ever given a result, never faulted. This keeps every outcome,
            // including network errors, in the status checks that follow.
            var tcs = new TaskCompletionSource<bool>();
            request.SendWebRequest().completed += _ => tcs.TrySetResult(true);
            return tcs.Task;
        }
    }
}
