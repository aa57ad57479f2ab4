using System;
using System.Threading.Tasks;
using UnityEngine;

namespace MelsaVik.Steam
{
    /// <summary>
    /// Helpers for bringing Steam up and authenticating against Firebase at the
    /// start of a session.
    /// </summary>
    public static class SteamBootstrap
    {
        public const float DefaultInitTimeoutSeconds = 10f;
        public const int DefaultRetryDelayMs = 1000;

        /// <summary>
        /// Triggers Steam initialization and waits for it to complete or for
        /// the timeout to elapse.
        /// </summary>
        public static async Task<bool> EnsureInitializedAsync(float timeoutSeconds = DefaultInitTimeoutSeconds)
        {
            if (SteamManager.Initialized)
            {
                return true;
            }

            // When there is no SteamManager instance, this only waits, in case Steam is being
            // initialized elsewhere.
            if (SteamManager.Instance != null)
            {
                SteamManager.Instance.InitializeSteam();
            }

            float waited = 0f;
            // Polls every 100 ms, so the default 10 s timeout allows roughly 100 checks. Because
            // waited counts only the delay steps, the real elapsed time can be somewhat longer.
            while (!SteamManager.Initialized && waited < timeoutSeconds)
            {
                await Task.Delay(100);
                waited += 0.1f;
            }

            return SteamManager.Initialized;
        }

        /// <summary>
        /// Runs SteamAuthHandler.SignInWithSteamAsync, retrying on failure
        /// according to the given policy.
        /// </summary>
        public static async Task<string> SignInWithRetryAsync(
            SteamAuthHandler handler,
            int retries = 1,
            int retryDelayMs = DefaultRetryDelayMs)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            Exception lastError = null;
            for (int attempt = 0; attempt <= retries; attempt++)
            {
                if (attempt > 0)
                {
                    await Task.Delay(retryDelayMs);
                }

                try
                {
                    string uid = await handler.SignInWithSteamAsync();
                    return uid;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    Debug.LogWarning($"[SteamBootstrap] Steam sign-in attempt {attempt + 1}/{retries + 1} failed: {ex.Message}");
                }
            }

            // Rethrows the last failure, which resets its stack trace to this line.
            throw lastError ?? new Exception("Steam sign-in failed.");
        }
    }
}
