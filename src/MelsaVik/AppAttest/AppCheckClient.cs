/*
 * Computes the SHA-256 client data hashes for App Attest, and talks to the Firebase App Check REST
 * exchange methods. Each public client method serializes a small request with limitedUse set and
 * passes it to PostAsync with a completeness test. PostAsync builds the URL from the shared
 * config, sends the API key header, and rejects non-2xx statuses. It also rejects bodies that fail
 * to parse, and parsed answers missing the fields the caller needs. Every failure surfaces as an
 * AppCheckException carrying the HTTP status.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using UnityEngine;
using UnityEngine.Networking;

namespace MelsaVik.AppAttest
{
    /// <summary>
    /// The SHA-256 client data hashes every App Attest call site uses. Pure so the
    /// nonce-binding rules have one tested implementation.
    /// </summary>
    public static class AppCheckHashing
    {
        /// <summary>
        /// Attestation binds to the challenge alone.
        /// </summary>
        public static byte[] AttestationClientDataHash(byte[] challenge)
        {
            using (var sha256 = SHA256.Create())
            {
                // A null challenge hashes as zero bytes, so it still yields a valid 32-byte digest
                // rather than throwing.
                return sha256.ComputeHash(challenge ?? Array.Empty<byte>());
            }
        }

        /// <summary>
        /// Subsequent assertions bind artifact + challenge.
        /// </summary>
        public static byte[] AssertionClientDataHash(byte[] artifact, byte[] challenge)
        {
            artifact = artifact ?? Array.Empty<byte>();
            challenge = challenge ?? Array.Empty<byte>();
            // The hash input is artifact bytes followed by challenge bytes. A 3-byte artifact and
            // a 2-byte challenge give a 5-byte buffer with the challenge starting at offset 3.
            // Swapping the order would produce a different hash.
            var combined = new byte[artifact.Length + challenge.Length];
            Buffer.BlockCopy(artifact, 0, combined, 0, artifact.Length);
            Buffer.BlockCopy(challenge, 0, combined, artifact.Length, challenge.Length);
            using (var sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(combined);
            }
        }

        public static byte[] FromBase64(string base64)
        {
            // Null or empty gives an empty array, which the hash methods treat like a null
            // argument. Malformed base64 makes Convert.FromBase64String throw a FormatException.
            return string.IsNullOrEmpty(base64) ? Array.Empty<byte>() : Convert.FromBase64String(base64);
        }
    }
    [Serializable]
    public class AppCheckChallengeResponse
    {
        public string challenge; // base64
        public string ttl;
    }

    [Serializable]
    public class AppCheckTokenResponse
    {
        public string token;
        public string ttl;
    }

    [Serializable]
    public class AppCheckAttestationResponse
    {
        public string artifact;          // base64
        public AppCheckTokenResponse appCheckToken;
    }

    [Serializable]
    public class AppCheckAttestationRequest
    {
        public string attestationStatement;
        public string challenge;
        public string keyId;
        public bool limitedUse;
    }

    [Serializable]
    public class AppCheckAssertionRequest
    {
        public string artifact;
        public string assertion;
        public string challenge;
        public bool limitedUse;
    }

    [Serializable]
    public class AppCheckDebugTokenRequest
    {
        public string debugToken;
        public bool limitedUse;
    }

    public sealed class AppCheckException : Exception
    {
        public AppCheckException(long statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public long StatusCode { get; }
        /// <summary>
        /// Covers 4xx only. A transport failure carries status 0 and is not a client error.
        /// </summary>
        public bool IsClientError => StatusCode >= 400 && StatusCode < 500;
    }

    public sealed class FirebaseAppCheckClient : IAppCheckClient
    {
        public const string ChallengeMethod = "generateAppAttestChallenge";
        public const string AttestationMethod = "exchangeAppAttestAttestation";
        public const string AssertionMethod = "exchangeAppAttestAssertion";
        public const string DebugTokenMethod = "exchangeDebugToken";
        public const int TimeoutSeconds = 30;

        private readonly FirebaseRestConfig config;

        public FirebaseAppCheckClient(FirebaseRestConfig config = null)
        {
            this.config = config ?? FirebaseRestConfig.CreateDefault();
        }

        /// <summary>
        /// Only the Apple app id is checked; an empty API key still counts as configured.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrEmpty(config.AppleAppId);

        public Task<AppCheckChallengeResponse> GenerateChallengeAsync()
        {
            // The challenge method takes an empty JSON object. The reply counts only if it
            // contains a non-empty challenge.
            return PostAsync<AppCheckChallengeResponse>(ChallengeMethod, "{}",
                r => !string.IsNullOrEmpty(r?.challenge));
        }

        public Task<AppCheckAttestationResponse> ExchangeAttestationAsync(string keyId, string attestationBase64, string challengeBase64)
        {
            var json = JsonUtility.ToJson(new AppCheckAttestationRequest
            {
                attestationStatement = attestationBase64,
                challenge = challengeBase64,
                keyId = keyId,
                limitedUse = true,
            });
            // A missing artifact or App Check token must not look like success.
            return PostAsync<AppCheckAttestationResponse>(AttestationMethod, json,
                r => !string.IsNullOrEmpty(r?.artifact) && !string.IsNullOrEmpty(r.appCheckToken?.token));
        }

        public Task<AppCheckTokenResponse> ExchangeAssertionAsync(string artifactBase64, string assertionBase64, string challengeBase64)
        {
            var json = JsonUtility.ToJson(new AppCheckAssertionRequest
            {
                artifact = artifactBase64,
                assertion = assertionBase64,
                challenge = challengeBase64,
                limitedUse = true,
            });
            return PostAsync<AppCheckTokenResponse>(AssertionMethod, json, r => !string.IsNullOrEmpty(r?.token));
        }

        public Task<AppCheckTokenResponse> ExchangeDebugTokenAsync(string debugToken)
        {
            var json = JsonUtility.ToJson(new AppCheckDebugTokenRequest { debugToken = debugToken, limitedUse = true });
            return PostAsync<AppCheckTokenResponse>(DebugTokenMethod, json, r => !string.IsNullOrEmpty(r?.token));
        }

        private async Task<T> PostAsync<T>(string method, string json, Func<T, bool> isComplete) where T : class
        {
            var url = config.BuildAppCheckUrl(method);
            using (var req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST))
            {
                req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                // A null API key is sent as an empty header value rather than leaving the header
                // out.
                req.SetRequestHeader("X-Goog-Api-Key", config.ApiKey ?? string.Empty);
                req.timeout = TimeoutSeconds;

                // Completes on any outcome, so the status check below is the only place network
                // and HTTP failures are caught.
                await SendAsync(req);

                var body = req.downloadHandler?.text ?? string.Empty;
                // Non-2xx includes status 0 for requests that never got an HTTP answer. In that
                // case Summarize falls back to the transport error text.
                if (!(req.responseCode >= 200 && req.responseCode < 300))
                {
                    throw new AppCheckException(req.responseCode, $"App Check {method} HTTP {req.responseCode}: {Summarize(body, req.error)}");
                }

                T parsed = null;
                try
                {
                    // Parse failures are swallowed here so that bad JSON and missing fields end in
                    // the same "unexpected answer" exception.
                    parsed = JsonUtility.FromJson<T>(body);
                }
                catch (Exception)
                {
                    // Reported below as an unexpected answer.
                }

                // A JSON body that parses but lacks required fields, such as {} for the challenge
                // call, is rejected here even with a 2xx status.
                if (parsed == null || !isComplete(parsed))
                {
                    throw new AppCheckException(req.responseCode, $"App Check {method}: unexpected answer");
                }

                return parsed;
            }
        }

        private static string Summarize(string body, string transportError)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return transportError ?? "request failed";
            }
            // Long bodies are cut to their first 300 characters plus an ellipsis, so a
            // 1000-character error page adds 301 characters to the message.
            return body.Length > 300 ? body.Substring(0, 300) + "…" : body;
        }

        private static Task SendAsync(UnityWebRequest request)
        {
            // Only ever sets a result, never an exception, so PostAsync always gets control back
            // to inspect the request.
            var tcs = new TaskCompletionSource<bool>();
            request.SendWebRequest().completed += _ => tcs.TrySetResult(true);
            return tcs.Task;
        }
    }
}
