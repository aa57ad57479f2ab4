/*
 * Acts as the Steam host: it checks Steam is initialised, decides whether a stored Firebase
 * session belongs to the signed-in Steam account by comparing uids, and signs in through the
 * scene's SteamAuthHandler. Uid ownership uses "steam:" plus the decimal SteamID. SignInAsync
 * never throws: a missing handler or a failed sign-in becomes HostSignInResult.Fail, and success
 * grants no packs.
 */
using System;
using System.Threading.Tasks;
using MelsaVik.AppAttest;
using MelsaVik.Steam;
using UnityEngine;
using Syretec;

namespace MelsaVik.Identity
{
    /// <summary>
    /// The Steam host: a Steam ticket is exchanged through the scene's SteamAuthHandler
    /// for a Firebase session.
    /// </summary>
    public sealed class SteamHostIdentity : IHostIdentityProvider
    {
        public const string UnavailableKey = "gameStart.steamInitFailed";
        public const string SignInFailedKey = "gameStart.steamLoginFailed";

        /// <summary>
        /// Prefix of the Firebase uid a given SteamID signs in as.
        /// </summary>
        public const string UidPrefix = "steam:";

        /// <summary>
        /// For example, UidFor(42) gives "steam:42".
        /// </summary>
        public static string UidFor(ulong steamId) => UidPrefix + steamId.ToString();

        /// <summary>
        /// Whether a stored Firebase session belongs to THIS Steam account.
        /// </summary>
        public static bool OwnsSession(string storedUserId, ulong steamId) =>
            !string.IsNullOrEmpty(storedUserId) && storedUserId == UidFor(steamId);

        public HostIdentityKind Kind => HostIdentityKind.Steam;
        public string DisplayName => "Steam";
        public string UnavailableErrorKey => UnavailableKey;
        public string SignInFailedErrorKey => SignInFailedKey;

        public async Task<bool> EnsureAvailableAsync()
        {
            // Returns false when Steam did not initialise in time, without checking for a restart.
            if (!await SteamBootstrap.EnsureInitializedAsync(10f))
                return false;

            SteamManager.Instance?.CheckRestartIfNecessary();
            return true;
        }

        public StoredSessionOwnership ClassifyStoredSession(string storedUserId)
        {
            // Without Steam, ownership cannot be decided, so HostBootSignIn leaves the session
            // alone and goes straight to this host's sign-in.
            if (!SteamManager.Initialized)
                return StoredSessionOwnership.Unknown;
            return OwnsSession(storedUserId, SteamManager.GetUsersSteamID_As_Ulong())
                ? StoredSessionOwnership.Reusable
                : StoredSessionOwnership.OtherAccount;
        }

        public async Task<HostSignInResult> SignInAsync()
        {
            SteamAuthHandler handler;
            try
            {
                // The lookup itself is wrapped so that even an exception here ends as a failure
                // result.
                handler = UnityEngine.Object.FindFirstObjectByType<SteamAuthHandler>();
            }
            catch (Exception ex)
            {
                // The contract is no-throw.
                return HostSignInResult.Fail(SignInFailedKey, "Could not locate SteamAuthHandler: " + ex.Message);
            }

            if (handler == null)
                return HostSignInResult.Fail(SignInFailedKey, "SteamAuthHandler not found in scene.");

            try
            {
                string userId = await SteamBootstrap.SignInWithRetryAsync(handler, 1, 1000);
                // No post-login entitlements yet; fail closed to none.
                Syretec.PackEntitlements.Apply(userId, Array.Empty<string>());
                // A null packs argument becomes an empty list in the result.
                return HostSignInResult.Ok(userId, packs: null);
            }
            catch (Exception ex)
            {
                // Only the message is kept, so the exception type is lost from Detail.
                return HostSignInResult.Fail(SignInFailedKey, ex.Message);
            }
        }
    }
}
