/*
 * Acts as the PlayStation host. Because PSN sign-in does not exist, ResolveMode decides between an
 * honest failure and a Functions-emulator debug login. The debug path reuses the App Attest login
 * client and state store: it keeps a persisted install id, posts a login with an emulator debug
 * token, retries transient failures, turns the returned custom token into a Firebase session, and
 * applies the granted packs. SignInAsync converts every failure into a HostSignInResult.Fail
 * instead of throwing.
 */
using System;
using System.Threading.Tasks;
using MelsaVik.AppAttest;
using MelsaVik.FirebaseRest;
using UnityEngine;
using Syretec;

namespace MelsaVik.Identity
{
    /// <summary>
    /// The PlayStation host. PlayStation Network sign-in is not implemented: without a
    /// Functions emulator host it fails with <see cref="NotImplementedDetail"/>; with one it
    /// posts a debug login through the App Attest Functions contract.
    /// </summary>
    public sealed class PlayStationHostIdentity : IHostIdentityProvider
    {
        /// <summary>
        /// An i18n key, passed through HostSignInResult.ErrorKey and UnavailableErrorKey.
        /// </summary>
        public const string UnavailableKey = "gameStart.psnUnavailable";
        public const string SignInFailedKey = "gameStart.psnLoginFailed";
        /// <summary>
        /// Sent as the login's platform field.
        /// </summary>
        public const string PlatformName = "ps5";

        public const string NotImplementedDetail =
            "PlayStation Network sign-in is not implemented yet; a PS5 can only sign in " +
            "through the Functions emulator dev loop (docs/ps5.md).";

        /// <summary>
        /// All four dependencies can be injected, so tests can run without PlayerPrefs, the network
        /// or the static Firebase provider.
        /// </summary>
        private readonly IAppAttestLoginClient login;
        private readonly IAppAttestStateStore store;
        /// <summary>
        /// A factory rather than an instance, so FirebaseRestAuth.Default is created only when a
        /// sign-in actually happens.
        /// </summary>
        private readonly Func<IFirebaseAuthProvider> auth;
        private readonly FirebaseRestConfig config;

        public PlayStationHostIdentity()
            : this(new AppAttestLoginClient(null), new PlayerPrefsAppAttestStateStore(),
                   () => FirebaseRestAuth.Default, FirebaseRestConfig.CreateDefault())
        {
        }

        public PlayStationHostIdentity(IAppAttestLoginClient login, IAppAttestStateStore store,
            Func<IFirebaseAuthProvider> auth, FirebaseRestConfig config)
        {
            this.login = login ?? throw new ArgumentNullException("login");
            this.store = store ?? throw new ArgumentNullException("store");
            this.auth = auth ?? throw new ArgumentNullException("auth");
            // Null checks run when the host is constructed, not later during sign-in.
            this.config = config ?? throw new ArgumentNullException("config");
        }

        public HostIdentityKind Kind => HostIdentityKind.PlayStation;
        public string DisplayName => "PlayStation Network";
        public string UnavailableErrorKey => UnavailableKey;
        public string SignInFailedErrorKey => SignInFailedKey;

        /// <summary>Which sign-in this host has today.</summary>
        public enum Mode
        {
            /// <summary>A Functions emulator host is configured.</summary>
            EmulatorDebug,
            /// <summary>No emulator host to talk to.</summary>
            Unavailable
        }

        /// <summary>
        /// Emulator debug login only when a Functions emulator host is configured.
        /// </summary>
        public Mode ResolveMode()
        {
            // An empty emulator host is treated as unset, the same as null.
            if (!string.IsNullOrEmpty(config.FunctionsEmulatorHost))
                return Mode.EmulatorDebug;
            return Mode.Unavailable;
        }

        // There is nothing to probe here; SignInAsync reports the failure and names it.
        public Task<bool> EnsureAvailableAsync()
        {
            // Always reports available; the missing emulator case is reported later by
            // SignInAsync.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Never returns Unknown, so HostBootSignIn either validates the stored session or signs it
        /// out.
        /// </summary>
        public StoredSessionOwnership ClassifyStoredSession(string storedUserId) =>
            AppAttestHostIdentity.OwnsSession(storedUserId)
                ? StoredSessionOwnership.Reusable
                : StoredSessionOwnership.OtherAccount;

        public async Task<HostSignInResult> SignInAsync()
        {
            if (ResolveMode() == Mode.Unavailable)
            {
                // Honest failure, not a stub that pretends to sign in.
                await Task.CompletedTask;
                // Without an emulator host no request is made, and the fixed detail tells the
                // reader why.
                return HostSignInResult.Fail(SignInFailedKey, NotImplementedDetail);
            }

            try
            {
                // A missing state and a state without an install id both end up with a new id,
                // which is saved before use so later boots log in as the same install.
                AppAttestState state = store.Load() ?? new AppAttestState();
                if (string.IsNullOrEmpty(state.InstallId))
                {
                    state.InstallId = AppAttestHostIdentity.NewInstallId();
                    store.Save(state);
                }

                Debug.LogWarning("[PlayStationHostIdentity] Functions emulator: debug login for install " +
                                 state.InstallId + " (no PSN proof).");

                // No entitlements are sent, and the debug token is formed from the install id.
                var request = new AppAttestLoginRequest
                {
                    installId = state.InstallId,
                    platform = PlatformName,
                    entitlements = Array.Empty<string>(),
                    debugToken = "emulator:" + state.InstallId
                };

                // 4xx AppAttestLoginExceptions fail at once; any other exception is retried, by
                // default once after 1000 ms, and the last failure is thrown if every attempt
                // fails.
                AppAttestLoginResponse response = await HostSignInRetry.RunAsync(
                    () => login.LoginAsync(request, null),
                    shouldRetry: ex => !(ex is AppAttestLoginException aa) || !aa.IsClientError);

                IFirebaseAuthProvider provider = auth();
                await provider.SignInWithCustomTokenAsync(response.customToken);
                // The user id comes from the Firebase session after sign-in, not from the login
                // response.
                string userId = provider.UserId;

                // Packs are applied before Ok is returned, so entitlements already match the new
                // session when the caller sees success.
                Syretec.PackEntitlements.Apply(userId, response.packs);
                return HostSignInResult.Ok(userId, response.packs);
            }
            catch (AppAttestLoginException ex)
            {
                // Login rejections keep their code and status in the diagnostic detail.
                return HostSignInResult.Fail(SignInFailedKey,
                    string.Format("appAttestLogin {0} ({1}): {2}", ex.Code, ex.StatusCode, ex.Message));
            }
            catch (Exception ex)
            {
                // Any other failure, including one from the Firebase exchange, is reported by type
                // name and message.
                return HostSignInResult.Fail(SignInFailedKey, ex.GetType().Name + ": " + ex.Message);
            }
        }
    }
}
