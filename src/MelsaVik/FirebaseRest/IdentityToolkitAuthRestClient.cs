/*
 * Exchanges Firebase credentials over the Identity Toolkit and Secure Token REST endpoints, using
 * UnityWebRequest. Both public methods build an endpoint URL from the shared FirebaseRestConfig,
 * post a body through PostAsync, and map the JSON reply onto a FirebaseTokenResponse. A
 * custom-token sign-in is sent as JSON with camelCase reply fields, and a refresh is sent as a
 * form post with snake_case reply fields. Any unsuccessful request becomes a
 * FirebaseAuthRestException that carries the HTTP status code and the response body.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// Identity Toolkit REST auth (production + emulator). Custom tokens from Functions are
    /// exchanged once via accounts:signInWithCustomToken, then refreshed on securetoken:refresh.
    /// </summary>
    public sealed class IdentityToolkitAuthRestClient : IFirebaseAuthRestClient
    {
        /// <summary>
        /// UnityWebRequest.timeout is measured in seconds and applies separately to each request.
        /// </summary>
        private const int TimeoutSeconds = 30;

        private readonly FirebaseRestConfig config;

        public IdentityToolkitAuthRestClient(FirebaseRestConfig config)
        {
            // The config supplies every URL, so construction fails fast rather than at the first
            // request.
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public async Task<FirebaseTokenResponse> SignInWithCustomTokenAsync(string customToken)
        {
            string url = config.BuildSignInWithCustomTokenUrl();
            // Asking for returnSecureToken makes the reply include a refresh token as well as the
            // id token.
            string body = JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { "token", customToken },
                { "returnSecureToken", true }
            });

            string json = await PostAsync(url, body, "application/json");
            JObject o = JObject.Parse(json);

            // ExpiresInSeconds may come back as 0, and ApplyResponse then falls back to its own
            // default TTL.
            return new FirebaseTokenResponse
            {
                IdToken = (string)o["idToken"],
                RefreshToken = (string)o["refreshToken"],
                ExpiresInSeconds = ParseSeconds(o["expiresIn"]),
                UserId = null // only present on refresh; JWT claim is used instead
            };
        }

        public async Task<FirebaseTokenResponse> RefreshIdTokenAsync(string refreshToken)
        {
            string url = config.BuildSecureTokenUrl();
            // x-www-form-urlencoded body
            string body = "grant_type=refresh_token&refresh_token=" +
                          UnityWebRequest.EscapeURL(refreshToken);

            string json = await PostAsync(url, body, "application/x-www-form-urlencoded");
            JObject o = JObject.Parse(json);

            // The refresh reply uses snake_case keys, and only this path reports the user id
            // directly.
            return new FirebaseTokenResponse
            {
                IdToken = (string)o["id_token"],
                RefreshToken = (string)o["refresh_token"],
                ExpiresInSeconds = ParseSeconds(o["expires_in"]),
                UserId = (string)o["user_id"]
            };
        }

        private static async Task<string> PostAsync(string url, string body, string contentType)
        {
            // The using block disposes the native request on success and on throw.
            using (UnityWebRequest request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
            {
                byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(body);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", contentType);
                request.timeout = TimeoutSeconds;

                // Yields until the operation reports done, so the calling thread is not blocked
                // while the request runs.
                var operation = request.SendWebRequest();
                while (!operation.isDone)
                    await Task.Yield();

                // Connection, protocol (non-2xx) and data-processing errors all differ from
                // Success and therefore throw.
                bool success = request.result == UnityWebRequest.Result.Success;
                string text = request.downloadHandler != null
                    ? request.downloadHandler.text
                    : string.Empty;

                if (!success)
                {
                    // The body text goes into Message so that IsPermanentAuthFailure can find
                    // error codes such as INVALID_REFRESH_TOKEN there.
                    throw new FirebaseAuthRestException(
                        $"Firebase auth request failed: HTTP {request.responseCode} {request.error} — {text}",
                        request.responseCode);
                }

                return text;
            }
        }

        /// <summary>
        /// Turns the expiry value into an int from its text form, for example "3600" gives 3600; a
        /// missing or non-numeric value gives 0 instead of throwing.
        /// </summary>
        private static int ParseSeconds(JToken token)
        {
            if (token == null)
                return 0;
            return int.TryParse((string)token, out int seconds) ? seconds : 0;
        }
    }
}
