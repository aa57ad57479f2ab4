/*
 * Persists a Firebase refresh token and its user id in PlayerPrefs, under one key prefix for
 * production and another for the Auth Emulator. Load returns null whenever no refresh token is
 * stored. Save and Clear flush PlayerPrefs right away.
 */
using UnityEngine;

namespace MelsaVik.FirebaseRest
{
    public sealed class PlayerPrefsRefreshTokenStore : IRefreshTokenStore
    {
        /// <summary>Production auth sessions.</summary>
        private const string ProductionPrefix = "firebase.auth.";

        /// <summary>
        /// Separate namespace for the Auth Emulator, so emulator and production sessions
        /// never overwrite or reuse each other.
        /// </summary>
        private const string EmulatorPrefix = "firebase.auth.emulator.";

        /// <summary>
        /// Both keys are fixed at construction from the emulator host, so one instance always reads
        /// and writes a single namespace.
        /// </summary>
        private readonly string refreshTokenKey;
        private readonly string userIdKey;

        public PlayerPrefsRefreshTokenStore(string authEmulatorHost = null)
        {
            // A null or empty host means production, for example "firebase.auth.refreshToken"; any
            // host, whatever its value, selects the emulator keys.
            string prefix = KeyPrefix(authEmulatorHost);
            refreshTokenKey = prefix + "refreshToken";
            userIdKey = prefix + "userId";
        }

        /// <summary>Exposed so the namespacing is testable without reading PlayerPrefs.</summary>
        public static string KeyPrefix(string authEmulatorHost) =>
            string.IsNullOrEmpty(authEmulatorHost) ? ProductionPrefix : EmulatorPrefix;

        public StoredSession Load()
        {
            string refreshToken = PlayerPrefs.GetString(refreshTokenKey, string.Empty);
            // An empty stored token means no session, whatever user id may still be stored.
            if (string.IsNullOrEmpty(refreshToken))
                return null;
            // UserId comes back as an empty string, not null, when none was saved.
            return new StoredSession
            {
                RefreshToken = refreshToken,
                UserId = PlayerPrefs.GetString(userIdKey, string.Empty)
            };
        }

        public void Save(string refreshToken, string userId)
        {
            // An empty token is ignored, so a reply without a refresh token cannot erase the
            // stored session.
            if (string.IsNullOrEmpty(refreshToken))
                return;
            PlayerPrefs.SetString(refreshTokenKey, refreshToken);
            PlayerPrefs.SetString(userIdKey, userId ?? string.Empty);
            // Flushes at once, so the session survives a crash before a normal shutdown.
            PlayerPrefs.Save();
        }

        public void Clear()
        {
            // Deletes both keys so that a later Load returns null.
            PlayerPrefs.DeleteKey(refreshTokenKey);
            PlayerPrefs.DeleteKey(userIdKey);
            PlayerPrefs.Save();
        }
    }
}
