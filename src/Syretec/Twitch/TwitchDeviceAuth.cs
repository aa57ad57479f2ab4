/*
 * Runs the client side of Twitch's device-code sign-in over an injected form poster.
 * RequestCodeAsync posts the client id, checks the reply and returns a TwitchDeviceCode with the
 * polling interval and an absolute expiry taken from the injected clock. PollForAccessTokenAsync
 * then loops: it waits, checks expiry and posts to the token endpoint, until it gets a token, a
 * terminal answer or too many transient failures in a row. Because the clock and the delay can be
 * injected, the loop can be driven without real waiting. Failures arrive as
 * TwitchDeviceAuthException, categorised by IsTransient and by Classify on the lower-cased message
 * or error field of the JSON body.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Syretec.Twitch
{
    /// Twitch OAuth Device Code Grant: the game posts the public application Client ID, shows
    /// the returned code, and polls until the user authorizes. Polling cadence and slow_down
    /// backoff follow Twitch's rules.
    public sealed class TwitchDeviceAuth
    {
        public const string DeviceUrl = "https://id.twitch.tv/oauth2/device";
        public const string TokenUrl = "https://id.twitch.tv/oauth2/token";
        public const string DeviceCodeGrantType = "urn:ietf:params:oauth:grant-type:device_code";
        public const string ActivateUrl = "https://www.twitch.tv/activate";
        /// <summary>
        /// Per-request timeout handed to the form poster for both endpoints.
        /// </summary>
        public const int RequestTimeoutSeconds = 30;
        /// <summary>
        /// Counts only consecutive transient failures: the first and second retry, the third
        /// throws.
        /// </summary>
        public const int MaxConsecutiveTransientFailures = 3;

        /// <summary>
        /// Added on each slow_down and not reduced later in the same polling run: a 5 s interval
        /// becomes 10 s after one slow_down and 15 s after two.
        /// </summary>
        public static readonly TimeSpan SlowDownStep = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Used when the device response omits interval or expires_in, or gives zero or a negative
        /// number.
        /// </summary>
        public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan DefaultExpiry = TimeSpan.FromMinutes(30);

        /// Syretec requests no scopes.
        private const string NoScopes = "";

        private readonly string clientId;
        private readonly IFormRequester http;
        /// <summary>
        /// Source of UtcNow for both the absolute expiry built from expires_in and the expiry check
        /// before each poll; defaults to the system clock.
        /// </summary>
        private readonly MelsaVik.FirebaseRest.ISystemClock clock;
        /// <summary>
        /// Wait between polls. The default, Task.Delay with the token, lets cancellation end a wait
        /// early.
        /// </summary>
        private readonly Func<TimeSpan, CancellationToken, Task> delay;

        public TwitchDeviceAuth(string clientId, IFormRequester http,
            MelsaVik.FirebaseRest.ISystemClock clock = null,
            Func<TimeSpan, CancellationToken, Task> delay = null)
        {
            // A null or empty client id fails at construction rather than on the first request.
            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentException("A Twitch client id is required.", nameof(clientId));
            }
            this.clientId = clientId;
            this.http = http ?? throw new ArgumentNullException(nameof(http));
            this.clock = clock ?? new MelsaVik.FirebaseRest.SystemClock();
            this.delay = delay ?? ((duration, token) => Task.Delay(duration, token));
        }

        /// Requests a device code from Twitch's device endpoint (form-encoded like the token
        /// endpoint).
        public async Task<TwitchDeviceCode> RequestCodeAsync(CancellationToken cancellationToken)
        {
            var fields = new System.Collections.Generic.Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["scopes"] = NoScopes,
            };
            WebRequestResult result = await http.PostFormAsync(
                DeviceUrl, fields, RequestTimeoutSeconds, cancellationToken);
            // Checked again after the await, so a cancellation that arrived while the post ran
            // stops here even if the poster returned normally.
            cancellationToken.ThrowIfCancellationRequested();
            // A null result counts as transient and so becomes Network. Any other non-success is
            // classified from Twitch's message, and becomes Network if the message is missing.
            if (result == null || !result.IsSuccess)
            {
                throw Failure(result, IsTransient(result)
                    ? TwitchDeviceAuthFailure.Network : Classify(ReadMessage(result?.Body)));
            }
            JObject body = TryParse(result.Body);
            string deviceCode = Text(body?["device_code"]);
            string userCode = Text(body?["user_code"]);
            // Missing codes mean the answer cannot be used, so this is reported as Network rather
            // than as a refusal.
            if (string.IsNullOrEmpty(deviceCode) || string.IsNullOrEmpty(userCode))
            {
                throw new TwitchDeviceAuthException(TwitchDeviceAuthFailure.Network,
                    result.StatusCode, "device response is missing its codes");
            }
            // Example: interval 5 and expires_in 1800 give a 5 s cadence and an expiry 30 minutes
            // after clock.UtcNow.
            TimeSpan interval = Seconds(body["interval"], DefaultInterval);
            TimeSpan validity = Seconds(body["expires_in"], DefaultExpiry);
            // A verification_uri outside twitch.tv over https is swapped for ActivateUrl before
            // the caller ever sees it.
            return new TwitchDeviceCode(deviceCode, userCode,
                TwitchPageOrActivate(Text(body["verification_uri"])),
                interval, clock.UtcNow + validity);
        }

        /// Polls Twitch's token endpoint with the client id until the user authorizes, and
        /// returns the access token. authorization_pending continues, slow_down adds to the
        /// interval permanently, and expiry / denial end the loop.
        public async Task<string> PollForAccessTokenAsync(TwitchDeviceCode code, CancellationToken cancellationToken)
        {
            if (code == null)
            {
                throw new ArgumentNullException(nameof(code));
            }
            var fields = new System.Collections.Generic.Dictionary<string, string>
            {
                ["client_id"] = clientId,
                ["scopes"] = NoScopes,
                ["device_code"] = code.DeviceCode,
                ["grant_type"] = DeviceCodeGrantType,
            };
            // A local copy, so slow_down backoff changes only this run and not the
            // TwitchDeviceCode.
            TimeSpan interval = code.Interval;
            int transientFailures = 0;
            WebRequestResult result;
            string message;
            while (true)
            {
                // Waits before every post, including the first, so the first poll goes out one
                // interval after polling begins.
                await delay(interval, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // Checked after the wait, so no post is sent once clock.UtcNow reaches ExpiresAt;
                // this throws Expired with status 0.
                if (clock.UtcNow >= code.ExpiresAt)
                {
                    throw new TwitchDeviceAuthException(TwitchDeviceAuthFailure.Expired, 0,
                        "the device code expired before it was authorized");
                }
                result = await http.PostFormAsync(
                    TokenUrl, fields, RequestTimeoutSeconds, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (result != null && result.IsSuccess)
                {
                    JObject body = TryParse(result.Body);
                    string accessToken = Text(body?["access_token"]);
                    // A success reply without a string access_token is not retried; it fails at
                    // once as Network.
                    if (string.IsNullOrEmpty(accessToken))
                    {
                        throw new TwitchDeviceAuthException(TwitchDeviceAuthFailure.Network,
                            result.StatusCode, "token response has no access_token");
                    }
                    return accessToken;
                }
                if (IsTransient(result))
                {
                    // Transient results keep the current interval; a 429 does not widen it the way
                    // slow_down does.
                    transientFailures++;
                    // A blip retries on the ordinary cadence; a sustained run is reported as a
                    // network failure.
                    if (transientFailures < MaxConsecutiveTransientFailures)
                    {
                        continue;
                    }
                    throw Failure(result, TwitchDeviceAuthFailure.Network);
                }
                // Any answered, non-transient reply resets the count, so only an unbroken run of
                // blips counts toward the limit.
                transientFailures = 0;
                message = ReadMessage(result.Body);
                // Exact matches on the trimmed, lower-cased text. Any other message, null
                // included, leaves the loop and is classified.
                if (message == "authorization_pending")
                {
                    continue;
                }
                if (message == "slow_down")
                {
                    interval += SlowDownStep;
                    continue;
                }
                break;
            }
            // Reached only through break, with the result and message from the last pass; a null
            // message is classified as Network.
            throw Failure(result, Classify(message));
        }

        /// No response, a connection error, rate limiting or a server error is transient;
        /// anything else Twitch answered is classified.
        private static bool IsTransient(WebRequestResult result)
        {
            // Status 0 is grouped with connection errors: a reply with no HTTP status is treated
            // like no reply.
            return result == null || result.IsConnectionError || result.StatusCode == 0
                || result.StatusCode == 429 || result.StatusCode >= 500;
        }

        private static TwitchDeviceAuthFailure Classify(string message)
        {
            // Tests run in order, so text containing both "denied" and "expired" is Denied.
            // Examples: "access_denied" gives Denied, "invalid device code" gives Expired,
            // "invalid client" gives Rejected.
            if (message == null)
            {
                return TwitchDeviceAuthFailure.Network;
            }
            if (message.Contains("denied"))
            {
                return TwitchDeviceAuthFailure.Denied;
            }
            if (message.Contains("expired") || message == "invalid device code")
            {
                return TwitchDeviceAuthFailure.Expired;
            }
            return TwitchDeviceAuthFailure.Rejected;
        }

        private static TwitchDeviceAuthException Failure(WebRequestResult result, TwitchDeviceAuthFailure failure)
        {
            // Prefers Twitch's message or error field, then the transport's error text, then a
            // fixed fallback.
            string message = ReadMessage(result?.Body) ?? result?.Error ?? "no response";
            return new TwitchDeviceAuthException(failure, result?.StatusCode ?? 0, message);
        }

        private static string ReadMessage(string body)
        {
            JObject parsed = TryParse(body);
            // The message field wins over error, and non-string values are ignored. The text is
            // trimmed and lower-cased so the polling loop and Classify compare exact text.
            string message = Text(parsed?["message"]) ?? Text(parsed?["error"]);
            return string.IsNullOrWhiteSpace(message) ? null : message.Trim().ToLowerInvariant();
        }

        private static JObject TryParse(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }
            try
            {
                // A JSON array or scalar gives null through the as-cast, the same as malformed
                // JSON.
                return JToken.Parse(body) as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// Only https://twitch.tv pages ever reach Application.OpenURL.
        private static string TwitchPageOrActivate(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed) ||
                parsed.Scheme != Uri.UriSchemeHttps ||
                !(parsed.Host.Equals("twitch.tv", StringComparison.OrdinalIgnoreCase) ||
                    parsed.Host.EndsWith(".twitch.tv", StringComparison.OrdinalIgnoreCase)))
            {
                return ActivateUrl;
            }
            return uri;
        }

        private static string Text(JToken value)
        {
            // Only JSON strings count; a number or object under the key returns null.
            return value?.Type == JTokenType.String ? (string)value : null;
        }

        private static TimeSpan Seconds(JToken value, TimeSpan fallback)
        {
            // Accepts integer and float JSON numbers; a string such as "5" falls back.
            if (value?.Type != JTokenType.Integer && value?.Type != JTokenType.Float)
            {
                return fallback;
            }
            double seconds = value.Value<double>();
            // Zero or a negative value also falls back rather than producing a zero interval or an
            // expiry already passed.
            return seconds > 0 ? TimeSpan.FromSeconds(seconds) : fallback;
        }
    }

    public enum TwitchDeviceAuthFailure
    {
        /// The user denied the request on twitch.tv.
        Denied,
        /// The device code's window closed — or Twitch calls it invalid, which are
        /// two spellings of the same outcome ("start again").
        Expired,
        /// Twitch rejected the request (bad client id, malformed body).
        Rejected,
        /// Twitch unreachable or a response we cannot use.
        Network
    }

    /// The device-code flow failed in a way the UI reports distinctly.
    public sealed class TwitchDeviceAuthException : Exception
    {
        public TwitchDeviceAuthFailure Failure { get; }
        public long StatusCode { get; }
        public string TwitchMessage { get; }

        /// <summary>
        /// The message joins category, status and Twitch text. Status 0 marks cases with no HTTP
        /// status, such as expiry detected locally or no response at all.
        /// </summary>
        public TwitchDeviceAuthException(TwitchDeviceAuthFailure failure, long statusCode, string twitchMessage)
            : base($"Twitch device flow failed ({failure}, HTTP {statusCode}): {twitchMessage}")
        {
            Failure = failure;
            StatusCode = statusCode;
            TwitchMessage = twitchMessage;
        }
    }

    /// A live device login: the code to show, the page to open, and Twitch's polling rules.
    public sealed class TwitchDeviceCode
    {
        public string DeviceCode { get; }
        public string UserCode { get; }
        public string VerificationUri { get; }
        public TimeSpan Interval { get; }
        /// <summary>
        /// Absolute time fixed when the code was requested; polling compares it with the clock
        /// before each post.
        /// </summary>
        public DateTimeOffset ExpiresAt { get; }

        public TwitchDeviceCode(string deviceCode, string userCode, string verificationUri,
            TimeSpan interval, DateTimeOffset expiresAt)
        {
            DeviceCode = deviceCode;
            UserCode = userCode;
            VerificationUri = verificationUri;
            Interval = interval;
            ExpiresAt = expiresAt;
        }
    }
}
