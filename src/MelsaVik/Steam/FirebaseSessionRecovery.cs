/*
 * Ensures the host has an active Firebase REST sign-in: returns true at once when a session
 * exists, otherwise makes the current host identity available, signs in through it and logs
 * whichever step fails.
 */
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using MelsaVik.Identity;
using UnityEngine;

namespace MelsaVik.Steam
{
    // Signs the host in on demand when no session is active yet.
    public static class FirebaseSessionRecovery
    {
        public static async Task<bool> EnsureHostSignedInAsync()
        {
            if (FirebaseRestAuth.Default.IsSignedIn)
            {
                return true;
            }

            IHostIdentityProvider identity = HostIdentity.Current;
            if (!await identity.EnsureAvailableAsync())
            {
                Debug.LogError($"[FirebaseSessionRecovery] {identity.DisplayName} is not available; cannot auto sign-in.");
                return false;
            }

            HostSignInResult result = await identity.SignInAsync();
            if (!result.Success)
            {
                Debug.LogError($"[FirebaseSessionRecovery] {identity.DisplayName} sign-in failed: {result.Detail}");
            }

            // The outcome is read from the auth state rather than result.Success, so callers learn
            // whether a session now actually exists.
            return FirebaseRestAuth.Default.IsSignedIn;
        }
    }
}
