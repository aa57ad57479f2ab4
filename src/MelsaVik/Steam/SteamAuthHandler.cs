/*
 * Signs the logged-on Steam user into Firebase in several steps. It asks Steam for a Web API auth
 * ticket and waits for the ticket to arrive through a Steamworks callback. It then hex-encodes the
 * ticket and POSTs it with the running app ID to a steamLogin HTTPS function. Finally it exchanges
 * the returned custom token through FirebaseRestAuth. SignInWithSteamAsync and OnTicketReady share
 * ticketTcs and currentTicketHandle: the method creates the completion source and records the
 * handle, the callback completes the source, and a finally block cancels the handle. Every HTTP
 * exchange, failed or not, is recorded in PlaySessionLog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Steamworks;
using MelsaVik.FirebaseRest;
using Syretec.Diagnostics;
using Debug = UnityEngine.Debug;

namespace MelsaVik.Steam
{
    public class SteamAuthHandler : MonoBehaviour
    {
        /// <summary>
        /// Field names are the JSON keys JsonUtility matches, and missing keys keep their defaults.
        /// Only customToken is examined in this class; the ownsApp and ban flags are not read here.
        /// </summary>
        [Serializable]
        private class SteamLoginResponse
        {
            public string customToken;
            public bool ownsApp;
            public string usedAppId;
            public bool vacbanned;
            public bool publisherbanned;
            public string error;
            public string details;
        }

        /// <summary>
        /// Serialized with JsonUtility, so the body is {"ticket":..., "appid":...}, with appid sent
        /// as a decimal string.
        /// </summary>
        [Serializable]
        private class SteamLoginRequestBody
        {
            public string ticket;
            public string appid;
        }

        /// <summary>
        /// Trimmed before use, so a value made only of whitespace also falls back to the derived
        /// URL.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional override for the HTTPS function URL. If empty, it is derived from the Firebase ProjectId.")]
        private string steamLoginUrlOverride = "";

        [SerializeField]
        [Tooltip("Identity string passed to SteamUser.GetAuthTicketForWebApi to bind the ticket to your verifier.")]
        private string ticketIdentity = "firebase";

        public event Action<string> OnFirebaseSignInSucceeded;
        public event Action<string> OnFirebaseSignInFailed;

        /// <summary>
        /// Created on the first sign-in and kept in this field, so later calls reuse the same
        /// registration.
        /// </summary>
        private Callback<GetTicketForWebApiResponse_t> ticketReadyCallback;
        /// <summary>
        /// Replaced at the start of every sign-in, so the callback always completes the most recent
        /// request's source.
        /// </summary>
        private TaskCompletionSource<byte[]> ticketTcs;
        private HAuthTicket currentTicketHandle = HAuthTicket.Invalid;

        /// <summary>
        /// async void lets UI events call this directly. Every exception from the sign-in is caught
        /// here and reported through OnFirebaseSignInFailed with its message, so nothing escapes
        /// the void method.
        /// </summary>
        public async void TrySignInWithSteam()
        {
            try
            {
                string uid = await SignInWithSteamAsync().ConfigureAwait(false);
                RunOnMainThread(() =>
                {
                    Debug.Log($"[SteamAuth] Firebase sign-in successful: {uid}");
                    OnFirebaseSignInSucceeded?.Invoke(uid);
                });
            }
            catch (Exception ex)
            {
                RunOnMainThread(() =>
                {
                    Debug.LogError($"[SteamAuth] Sign-in failed: {ex.Message}\n{ex}");
                    OnFirebaseSignInFailed?.Invoke(ex.Message);
                });
            }
        }

        public async Task<string> SignInWithSteamAsync()
        {
            // Both precondition checks throw before a ticket is requested, so no handle exists yet
            // that needs cancelling.
            if (!SteamManager.Initialized)
            {
                throw new InvalidOperationException("SteamManager is not initialized.");
            }

            if (!SteamUser.BLoggedOn())
            {
                throw new InvalidOperationException("Steam user is not logged on.");
            }

            if (ticketReadyCallback == null)
            {
                ticketReadyCallback = Callback<GetTicketForWebApiResponse_t>.Create(OnTicketReady);
            }

            // The source is created before the ticket request, so a callback that fires for this
            // request finds something to complete.
            ticketTcs = new TaskCompletionSource<byte[]>();
            currentTicketHandle = SteamUser.GetAuthTicketForWebApi(ticketIdentity);
            // This throw sits outside the try block, so the finally does not run; with an invalid
            // handle there is nothing to cancel.
            if (currentTicketHandle == HAuthTicket.Invalid)
            {
                throw new Exception("Failed to request Steam Web API auth ticket.");
            }

            try
            {
                // If Steam does not answer within 20 seconds, a TimeoutException propagates and
                // the finally block still cancels the ticket.
                byte[] ticketBytes = await WithTimeout(ticketTcs.Task, TimeSpan.FromSeconds(20));
                // For example, the ticket bytes {0x0A, 0xFF} become "0aff".
                string ticketHex = BytesToHex(ticketBytes);
                string endpoint = ResolveSteamLoginUrl();

                Debug.Log($"[SteamAuth] Runtime AppID={SteamUtils.GetAppID().m_AppId}");

                SteamLoginRequestBody requestBody = new SteamLoginRequestBody
                {
                    ticket = ticketHex,
                    appid = SteamUtils.GetAppID().m_AppId.ToString()
                };
                string json = JsonUtility.ToJson(requestBody);

                using (UnityWebRequest req = new UnityWebRequest(endpoint, UnityWebRequest.kHttpVerbPOST))
                {
                    byte[] payload = Encoding.UTF8.GetBytes(json);
                    req.uploadHandler = new UploadHandlerRaw(payload);
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.SetRequestHeader("Content-Type", "application/json");

                    DateTime requestStartedAt = DateTime.Now;
                    Stopwatch requestStopwatch = Stopwatch.StartNew();
                    await SendUnityWebRequestAsync(req);

                    // Only 2xx codes count as success; any other code is treated as a failure
                    // below.
                    bool success = req.responseCode >= 200 && req.responseCode < 300;
                    // Logged before the success check, so failed calls appear in the session log
                    // with their code and error.
                    PlaySessionLog.RecordFunctionCall(
                        "steamLogin",
                        endpoint,
                        requestStartedAt,
                        requestStopwatch.ElapsedMilliseconds,
                        success,
                        req.responseCode,
                        req.error,
                        payload.Length,
                        (long)req.downloadedBytes);

                    if (!success)
                    {
                        // The response body is put into the exception message so the function's
                        // error details reach OnFirebaseSignInFailed.
                        string responseText = req.downloadHandler?.text ?? string.Empty;
                        throw new Exception($"HTTP {req.responseCode}: {req.error} {responseText}");
                    }

                    SteamLoginResponse result = JsonUtility.FromJson<SteamLoginResponse>(req.downloadHandler?.text ?? string.Empty);
                    // Covers an empty body, JSON without the key, and an empty token value.
                    if (result == null || string.IsNullOrEmpty(result.customToken))
                    {
                        throw new Exception("steamLogin did not return a valid customToken");
                    }

                    await FirebaseRestAuth.Default.SignInWithCustomTokenAsync(result.customToken);
                    // UserId is read only after the custom-token sign-in has completed.
                    return FirebaseRestAuth.Default.UserId;
                }
            }
            finally
            {
                // Runs on success, HTTP failure, timeout or a failed token exchange. Resetting to
                // Invalid also switches off the handle filter in OnTicketReady until the next
                // request.
                if (currentTicketHandle != HAuthTicket.Invalid)
                {
                    SteamUser.CancelAuthTicket(currentTicketHandle);
                    currentTicketHandle = HAuthTicket.Invalid;
                }
            }
        }

        private void OnTicketReady(GetTicketForWebApiResponse_t cb)
        {
            try
            {
                // A callback that arrives before any sign-in has started is ignored.
                if (ticketTcs == null)
                {
                    return;
                }

                // This check runs before the handle comparison, so an error result faults the
                // current wait whichever ticket it belongs to.
                if (cb.m_eResult != EResult.k_EResultOK)
                {
                    ticketTcs.TrySetException(new Exception($"Steam returned error for Web API ticket: {cb.m_eResult}"));
                    return;
                }

                // Ignores callbacks for a different ticket. When no handle is recorded, any
                // successful callback is accepted.
                if (currentTicketHandle != HAuthTicket.Invalid && cb.m_hAuthTicket != currentTicketHandle)
                {
                    return;
                }

                if (cb.m_rgubTicket == null || cb.m_cubTicket == 0)
                {
                    ticketTcs.TrySetException(new Exception("Steam returned an empty Web API ticket."));
                    return;
                }

                // Only the first m_cubTicket bytes of m_rgubTicket form the ticket, so exactly
                // that many are copied.
                byte[] ticket = new byte[cb.m_cubTicket];
                Buffer.BlockCopy(cb.m_rgubTicket, 0, ticket, 0, (int)cb.m_cubTicket);
                ticketTcs.TrySetResult(ticket);
            }
            catch (Exception ex)
            {
                // Any failure while copying faults the awaiting task instead of propagating into
                // Steam's callback dispatch.
                ticketTcs?.TrySetException(ex);
            }
        }

        private string ResolveSteamLoginUrl()
        {
            // The override wins. Otherwise the result is the Functions base URL plus
            // "/steamLogin", so a base B gives "B/steamLogin".
            string configuredUrl = (steamLoginUrlOverride ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(configuredUrl))
            {
                return configuredUrl;
            }

            FirebaseRestConfig config = FirebaseRestConfig.CreateDefault();
            return config.FunctionsBaseUrl + "/steamLogin";
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits. A null or empty array gives an empty string.
        /// </summary>
        private static string BytesToHex(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString("x2"));
            }

            return sb.ToString();
        }

        private static string ExtractCustomToken(object data)
        {
            if (data == null)
            {
                return null;
            }

            if (data is string raw && !string.IsNullOrEmpty(raw))
            {
                return raw;
            }

            if (data is IDictionary<string, object> stringKeyMap)
            {
                if (stringKeyMap.TryGetValue("customToken", out object customTokenObj) &&
                    customTokenObj is string customToken && !string.IsNullOrEmpty(customToken))
                {
                    return customToken;
                }

                if (stringKeyMap.TryGetValue("token", out object tokenObj) &&
                    tokenObj is string token && !string.IsNullOrEmpty(token))
                {
                    return token;
                }

                if (stringKeyMap.TryGetValue("result", out object resultObj) &&
                    resultObj is string result && !string.IsNullOrEmpty(result))
                {
                    return result;
                }
            }

            if (data is IDictionary<object, object> objectKeyMap)
            {
                if (objectKeyMap.TryGetValue("customToken", out object customTokenObj) &&
                    customTokenObj is string customToken && !string.IsNullOrEmpty(customToken))
                {
                    return customToken;
                }

                if (objectKeyMap.TryGetValue("token", out object tokenObj) &&
                    tokenObj is string token && !string.IsNullOrEmpty(token))
                {
                    return token;
                }

                if (objectKeyMap.TryGetValue("result", out object resultObj) &&
                    resultObj is string result && !string.IsNullOrEmpty(result))
                {
                    return result;
                }
            }

            return null;
        }


        /// <summary>
        /// Races the task against a delay. On timeout the delay's task is not cancelled and the
        /// original task keeps running. Otherwise awaiting the task again returns its value or
        /// rethrows its own exception.
        /// </summary>
        private static async Task<T> WithTimeout<T>(Task<T> task, TimeSpan timeout)
        {
            Task delay = Task.Delay(timeout);
            Task winner = await Task.WhenAny(task, delay);
            if (winner == delay)
            {
                throw new TimeoutException("Operation timed out.");
            }

            return await task;
        }

        /// <summary>
        /// The returned task only completes and never faults. Callers read the outcome from the
        /// request's responseCode and error afterwards.
        /// </summary>
        private static Task SendUnityWebRequestAsync(UnityWebRequest request)
        {
            var tcs = new TaskCompletionSource<bool>();
            request.SendWebRequest().completed += _ => tcs.TrySetResult(true);
            return tcs.Task;
        }

        private static void RunOnMainThread(Action action)
        {
            action?.Invoke();
        }
    }
}
