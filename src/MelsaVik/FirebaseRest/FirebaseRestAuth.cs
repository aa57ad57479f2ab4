using MelsaVik.Steam;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// The process-wide auth provider, created lazily on first access.
    /// </summary>
    public static class FirebaseRestAuth
    {
        private static IFirebaseAuthProvider instance;

        public static IFirebaseAuthProvider Default
        {
            get
            {
                if (instance == null)
                    instance = CreateDefault();
                return instance;
            }
        }

        /// <summary>Override the provider (useful for tests or a custom integration).</summary>
        public static void SetDefault(IFirebaseAuthProvider provider)
        {
            instance = provider;
        }

        private static IFirebaseAuthProvider CreateDefault()
        {
            // The token store's key prefix follows the Auth Emulator host, so emulator and
            // production sessions persist under separate keys.
            var config = FirebaseRestConfig.CreateDefault();
            var client = new IdentityToolkitAuthRestClient(config);
            var clock = new SystemClock();
            // Persist the refresh token (emulator sessions kept apart via
            // PlayerPrefsRefreshTokenStore.KeyPrefix) so a restart does not re-run the
            // full provider sign-in.
            var provider = new RestFirebaseAuthProvider(
                client,
                clock,
                store: new PlayerPrefsRefreshTokenStore(config.AuthEmulatorHost));
            // Only a refresh token and uid are loaded here; no network call is made until the
            // first token request.
            provider.TryRestoreSession();

            // Revoked/changed refresh tokens: sign in again through the current host identity.
            provider.SetSessionRecoverer(() => FirebaseSessionRecovery.EnsureHostSignedInAsync());

            return provider;
        }
    }
}
