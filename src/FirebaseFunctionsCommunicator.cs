using System;
using System.Collections.Generic;
using MelsaVik.FirebaseRest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// Production implementation of IFunctionsCommunicator that makes HTTP POST requests
/// to Firebase callable Cloud Functions with Firebase Auth ID token authentication.
/// Supports retry with delays for transient failures.
/// Retry configuration is per-instance; the default delays are 2s and 4s.
/// Factory methods create instances with sensible defaults for each environment.
/// </summary>
public class FirebaseFunctionsCommunicator : IFunctionsCommunicator
{
    private readonly IWebRequester webRequester;
    private readonly Func<System.Threading.Tasks.Task<string>> getIdToken;
    private readonly string functionsBaseUrl;
    private readonly int[] retryDelaysMs;

    private static readonly int[] DefaultRetryDelaysMs = { 2000, 4000 };
    /// <summary>
    /// Three attempts in total; a delay array of any other length is clamped or partly unused.
    /// </summary>
    private const int MaxRetryAttempts = 1 + 2; // 1 original + 2 retries
    /// <summary>
    /// Passed to the web requester on each attempt; the worst case is three timeouts plus the retry
    /// delays.
    /// </summary>
    private const int RequestTimeoutSeconds = 55;

    /// <summary>
    /// Globally pre-registered call-data entries that get merged into every Cloud
    /// Function request. null means no extra entries.
    /// </summary>
    public static Func<IReadOnlyDictionary<string, object>> DefaultExtraCallData { get; set; }

    /// <summary>
    /// Per-instance extra call data. When set on this instance, takes precedence over
    /// DefaultExtraCallData. Lets a subsystem opt into different overrides without
    /// flipping the global default.
    /// </summary>
    public Func<IReadOnlyDictionary<string, object>> ExtraCallData { get; set; }

    public FirebaseFunctionsCommunicator(IWebRequester webRequester, Func<System.Threading.Tasks.Task<string>> getIdToken, string functionsBaseUrl, int[] retryDelaysMs = null)
    {
        this.webRequester = webRequester ?? throw new ArgumentNullException(nameof(webRequester));
        this.getIdToken = getIdToken ?? throw new ArgumentNullException(nameof(getIdToken));
        this.functionsBaseUrl = functionsBaseUrl ?? throw new ArgumentNullException(nameof(functionsBaseUrl));
        // Null falls back to the shared default array; it must not be empty, or the retry index
        // goes out of range.
        this.retryDelaysMs = retryDelaysMs ?? DefaultRetryDelaysMs;
    }

    /// <summary>
    /// Creates a communicator configured for production Firebase endpoints.
    /// Retry delays: 2s, 4s (2 retries, 3 total attempts).
    /// </summary>
    public static FirebaseFunctionsCommunicator CreateDefault()
    {
        var config = FirebaseRestConfig.CreateDefault();

        return new FirebaseFunctionsCommunicator(
            Syretec.Diagnostics.PlaySessionLog.WrapRequester(new UnityWebRequester()),
            () => FirebaseRestAuth.Default.GetIdTokenAsync(false),
            config.FunctionsBaseUrl,
            null);
    }

    /// <summary>
    /// Creates a communicator configured for local Firebase emulator.
    /// Default retry delays: 2s, 4s.
    /// </summary>
    public static FirebaseFunctionsCommunicator CreateForEmulator(
        string host = "localhost",
        int port = 5001,
        string projectId = "demo-project")
    {
        string baseUrl = $"http://{host}:{port}/{projectId}/us-central1";

        return new FirebaseFunctionsCommunicator(
            Syretec.Diagnostics.PlaySessionLog.WrapRequester(new UnityWebRequester()),
            () => FirebaseRestAuth.Default.GetIdTokenAsync(false),
            baseUrl,
            null);
    }

    public async System.Threading.Tasks.Task<T> CallFunction<T>(string functionName, Dictionary<string, object> callData)
    {
        string url = $"{functionsBaseUrl}/{functionName}";

        // Firebase onCall expects {"data": {...}} at the top level
        var requestBody = new Dictionary<string, object> { { "data", MergeExtraCallData(callData) } };
        string jsonPayload = JsonConvert.SerializeObject(requestBody);

        Exception lastException = null;

        for (int attempt = 0; attempt < MaxRetryAttempts; attempt++)
        {
            if (attempt > 0)
            {
                // The index is clamped to the last entry, so attempts beyond the array reuse the
                // final delay. Defaults: attempt 1 waits 2000 ms, attempt 2 waits 4000 ms.
                int delay = retryDelaysMs[Math.Min(attempt - 1, retryDelaysMs.Length - 1)];
                UnityEngine.Debug.Log($"[FunctionsCommunicator] Retry {attempt}/{MaxRetryAttempts - 1} for {functionName} after {delay}ms");
                await System.Threading.Tasks.Task.Delay(delay);
            }

            try
            {
                // The token is fetched on every attempt so a retry can pick up a refreshed token.
                var idToken = await getIdToken();
                return await SendRequest<T>(functionName, url, idToken, jsonPayload);
            }
            catch (NonRetryableRequestException)
            {
                // Permanent failure (4xx, content_blocked): retrying just repeats the
                // same failure and delays the caller's handling. Surface it immediately.
                throw;
            }
            catch (Exception ex)
            {
                lastException = ex;
                GameLogger.LogError($"[FunctionsCommunicator] {functionName} failed (attempt {attempt + 1}/{MaxRetryAttempts}): {ex.Message}");
            }
        }

        GameLogger.LogError($"[FunctionsCommunicator] All {MaxRetryAttempts} attempts failed for {functionName}");
        // Rethrows the last transient failure; the fallback exception only applies if no attempt
        // ran.
        throw lastException ?? new Exception($"Function call '{functionName}' failed after all retries");
    }

    private async System.Threading.Tasks.Task<T> SendRequest<T>(
        string functionName, string url, string idToken, string jsonPayload)
    {
        var result = await webRequester.PostAsync(url, jsonPayload, idToken, RequestTimeoutSeconds);

        if (!result.IsSuccess)
        {
            string message = $"HTTP {result.StatusCode}: {result.Error} — {result.Body}";
            // The content_blocked check comes first, so a block is reported as
            // ContentBlockedException whatever its HTTP status.
            if (TryParseCallableError(result.Body, out var fnMessage, out var fnDetails)
                && fnMessage == ContentBlockedException.ErrorMessage)
            {
                var categories = fnDetails?["categories"]?.ToObject<List<string>>();
                var tier = fnDetails?["tier"]?.ToString();
                throw new ContentBlockedException(categories, tier, message);
            }
            // 4xx other than 429 become NonRetryableRequestException, which ends the retry loop in
            // CallFunction.
            if (!IsRetryableError(result.IsConnectionError, result.StatusCode))
                throw new NonRetryableRequestException(message);
            throw new Exception(message);
        }

        string responseText = UnwrapFunctionResponse(result.Body);
        // An envelope holding "result": null unwraps to "null", which is non-empty and
        // deserializes to default.
        if (string.IsNullOrEmpty(responseText))
            throw new Exception($"Empty response from {functionName}");

        return JsonConvert.DeserializeObject<T>(responseText);
    }

    /// <summary>
    /// Merges ExtraCallData into the caller's dictionary. Per-instance wins over global
    /// default. Per-call entries win over both — explicit caller intent is preserved
    /// so individual call sites can opt out if they need to.
    /// </summary>
    public Dictionary<string, object> MergeExtraCallData(Dictionary<string, object> callData)
    {
        var extra = ExtraCallData ?? DefaultExtraCallData;
        var globals = extra?.Invoke();
        // With no extras the caller's own dictionary is returned, not a copy, and it may be null.
        if (globals == null || globals.Count == 0) return callData;
        var merged = callData != null
            ? new Dictionary<string, object>(callData)
            : new Dictionary<string, object>();
        foreach (var kv in globals)
        {
            // Keys the caller already set are never overwritten. Example: caller {a:1}, extras
            // {a:2,b:3} gives {a:1,b:3}.
            if (!merged.ContainsKey(kv.Key)) merged[kv.Key] = kv.Value;
        }
        return merged;
    }

    /// <summary>
    /// Parses the Firebase callable error envelope {"error":{"status","message","details"}}.
    /// Returns false when the body isn't one (e.g. a gateway 502 page).
    /// </summary>
    public static bool TryParseCallableError(string body, out string message, out JToken details)
    {
        message = null;
        details = null;
        if (string.IsNullOrWhiteSpace(body)) return false;
        try
        {
            var root = JObject.Parse(body);
            // A body whose "error" is missing or is not an object is rejected.
            if (root["error"] is not JObject error) return false;
            message = error["message"]?.ToString();
            details = error["details"];
            // An envelope without a message does not count as a callable error.
            return message != null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Firebase callable functions wrap responses in {"result": ...}.
    /// This extracts just the result portion as a raw JSON string,
    /// preserving the exact JSON structure for deserialization.
    /// </summary>
    public static string UnwrapFunctionResponse(string responseText)
    {
        if (string.IsNullOrEmpty(responseText))
            return null;

        try
        {
            var envelope = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
            if (envelope != null && envelope.ContainsKey("result"))
            {
                // Re-serializing keeps the result as raw JSON so the caller's type decides how it
                // is shaped.
                return JsonConvert.SerializeObject(envelope["result"]);
            }

            // No result wrapper — return raw response
            return responseText;
        }
        catch (JsonException)
        {
            // Not valid JSON dict — return raw
            return responseText;
        }
    }

    /// <summary>
    /// Connection errors, 5xx and 429 are retryable; everything else, including other 4xx, is
    /// permanent.
    /// </summary>
    public static bool IsRetryableError(bool isConnectionError, long statusCode)
    {
        if (isConnectionError)
            return true;

        // 5xx server errors
        if (statusCode >= 500 && statusCode < 600)
            return true;

        // 429 rate limited
        if (statusCode == 429)
            return true;

        return false;
    }
}

/// <summary>
/// Wraps an HTTP request attempt that will not succeed on retry
/// (a 4xx or content_blocked response).
/// </summary>
public class NonRetryableRequestException : Exception
{
    public NonRetryableRequestException(string message) : base(message) { }
}
