/*
 * Sends StoreKit app and purchase transaction JWS strings to the appStoreLogin HTTP function and
 * returns its parsed reply. Requests and replies are serialized with JsonUtility, so the public
 * field names are the wire names. A non-2xx status, including a transport failure with status 0,
 * or a 2xx reply without a customToken becomes an AppStoreLoginException with a short code.
 * SendAsync only waits for completion; all checks of the outcome happen in LoginAsync.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using UnityEngine;
using UnityEngine.Networking;

namespace MelsaVik.Identity
{
    /// <summary>
    /// Posts a StoreKit 2 app transaction (and any one-time purchase transactions) to the
    /// <c>appStoreLogin</c> Function and returns the Firebase custom token it mints.
    /// </summary>
    public sealed class AppStoreLoginClient : IAppStoreLoginClient
    {
        public const string FunctionName = "appStoreLogin";
        public const int TimeoutSeconds = 30;

        private readonly string endpoint;

        public AppStoreLoginClient(string endpointOverride = null)
        {
            // The endpoint is chosen once; by default it is the config's FunctionsBaseUrl followed
            // by "/appStoreLogin", and an override is only trimmed.
            endpoint = string.IsNullOrWhiteSpace(endpointOverride)
                ? FirebaseRestConfig.CreateDefault().FunctionsBaseUrl + "/" + FunctionName
                : endpointOverride.Trim();
        }

        public string Endpoint => endpoint;

        /// <exception cref="AppStoreLoginException">The function rejected the transaction or returned no token.</exception>
        public async Task<AppStoreLoginResponse> LoginAsync(AppStoreLoginRequest request)
        {
            if (request == null)
                throw new ArgumentNullException("request");
            // The caller's request object is changed in place, so after the call it holds an empty
            // array rather than null.
            if (request.entitlements == null)
                request.entitlements = Array.Empty<string>();

            string payload = JsonUtility.ToJson(request);
            using (var req = new UnityWebRequest(endpoint, UnityWebRequest.kHttpVerbPOST))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(payload));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = TimeoutSeconds;

                await SendAsync(req);

                string body = req.downloadHandler?.text ?? string.Empty;
                // A transport failure leaves responseCode at 0, which fails this test and yields
                // code "http-0" unless the body supplies one.
                if (req.responseCode < 200 || req.responseCode >= 300)
                {
                    // Error bodies are parsed into the same response type so that their error and
                    // code fields can be used; an unparseable body falls back to the HTTP status
                    // and req.error.
                    AppStoreLoginResponse error = TryParse(body);
                    string code = !string.IsNullOrEmpty(error?.code)
                        ? error.code
                        : "http-" + req.responseCode;
                    string message = string.IsNullOrEmpty(error?.error)
                        ? (req.error ?? "request failed")
                        : error.error;
                    throw new AppStoreLoginException(req.responseCode, code,
                        $"appStoreLogin HTTP {req.responseCode}: {message}");
                }

                AppStoreLoginResponse response = TryParse(body);
                // A 2xx reply without a token is still a failure, with code "no-token".
                if (response == null || string.IsNullOrEmpty(response.customToken))
                    throw new AppStoreLoginException(req.responseCode, "no-token",
                        "appStoreLogin did not return a customToken");
                // Callers can iterate packs without a null check.
                if (response.packs == null)
                    response.packs = Array.Empty<string>();
                return response;
            }
        }

        private static AppStoreLoginResponse TryParse(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return null;
            // Malformed JSON gives null, which both callers treat as having no usable reply.
            try { return JsonUtility.FromJson<AppStoreLoginResponse>(body); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The task completes when the request finishes and never faults, so LoginAsync has to read
        /// the status itself.
        /// </summary>
        private static Task SendAsync(UnityWebRequest request)
        {
            var tcs = new TaskCompletionSource<bool>();
            request.SendWebRequest().completed += _ => tcs.TrySetResult(true);
            return tcs.Task;
        }
    }

    [Serializable]
    public class AppStoreLoginRequest
    {
        /// <summary>StoreKit 2 <c>VerificationResult&lt;AppTransaction&gt;.jwsRepresentation</c>.</summary>
        public string appTransaction;
        /// <summary>StoreKit 2 <c>Transaction.jwsRepresentation</c> for each verified one-time purchase.</summary>
        public string[] entitlements;
    }

    [Serializable]
    public class AppStoreLoginResponse
    {
        /// <summary>
        /// The fields that are filled depend on the outcome: customToken and the entitlement data
        /// on success, error and code on failure.
        /// </summary>
        public string customToken;
        public bool   ownsApp;
        public string[] packs;
        public string environment;
        public string appTransactionId;
        public string error;
        public string code;
    }

    public sealed class AppStoreLoginException : Exception
    {
        public long StatusCode { get; }
        public string Code { get; }

        public AppStoreLoginException(long statusCode, string code, string message)
            : base(message)
        {
            StatusCode = statusCode;
            Code = code;
        }

        /// <summary>
        /// True only for 400 to 499; a "no-token" failure with status 200 or a transport failure
        /// with status 0 is not a client error.
        /// </summary>
        public bool IsClientError => StatusCode >= 400 && StatusCode < 500;
    }
}
