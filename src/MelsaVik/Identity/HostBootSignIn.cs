using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using UnityEngine;

namespace MelsaVik.Identity
{
    /// <summary>
    /// Reuses this host's stored Firebase session instead of re-running the full
    /// provider flow on every boot.
    ///
    /// The stored session is checked against the CURRENT account through
    /// <see cref="IHostIdentityProvider.ClassifyStoredSession"/> before it is trusted:
    /// another account's session is signed out, and a reusable one is validated with the
    /// server first. Whenever the session is not restored, the provider's own sign-in
    /// flow runs.
    /// </summary>
    public static class HostBootSignIn
    {
        public static async Task<HostSignInResult> SignInAsync(
            IHostIdentityProvider identity, IFirebaseAuthProvider auth)
        {
            if (identity == null)
                throw new System.ArgumentNullException("identity");
            if (auth == null)
                throw new System.ArgumentNullException("auth");

            // Only a stored session is classified. With none, the provider's sign-in runs
            // directly.
            if (auth.IsSignedIn)
            {
                string storedUserId = auth.UserId;
                switch (identity.ClassifyStoredSession(storedUserId))
                {
                    case StoredSessionOwnership.OtherAccount:
                        Debug.Log("[HostBootSignIn] Stored session " + storedUserId +
                                  " is not the current " + identity.DisplayName + " account's; signing in again.");
                        // Signing out clears the persisted refresh token too, so the other
                        // account's session is not restored on the next boot.
                        auth.SignOut();
                        break; // fall through to the provider's own sign-in flow

                    // The stored session is neither signed out nor validated. The provider flow
                    // runs and may replace it.
                    case StoredSessionOwnership.Unknown:
                        Debug.Log("[HostBootSignIn] " + identity.DisplayName + " cannot say whose session " +
                                  storedUserId + " is; signing in through it.");
                        break;

                    default:
                        try
                        {
                            // A forced refresh that discovers a revoked token returns false and
                            // clears the session. Network or 5xx failures throw instead and leave
                            // the session in place.
                            if (await auth.TryValidateRestoredSessionAsync())
                                return HostSignInResult.Restored(auth.UserId);
                            Debug.Log("[HostBootSignIn] Stored session " + storedUserId +
                                      " was rejected; signing in through " + identity.DisplayName + ".");
                        }
                        catch (System.Exception ex)
                        {
                            Debug.LogWarning("[HostBootSignIn] Could not validate the stored session (" + ex.Message +
                                             "); signing in through " + identity.DisplayName + ".");
                        }

                        break;
                }
            }

            // This is reached whenever the session was not restored, including after a failed
            // validation.
            return await identity.SignInAsync();
        }
    }
}
