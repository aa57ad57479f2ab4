/*
 * Signs the host into Firebase by picking one of four login paths from the bridge's support flag
 * and the config. For each path it gets proof, trades it at the login server for a custom token
 * and signs in with that token. ResolveMode is evaluated afresh by every property and method, so
 * the error keys, availability, stored-session ownership and sign-in all follow one current mode,
 * and Fallback hands each of them to the injected fallback provider. Persisted state holds an
 * install id plus an attested key id and artifact. The attest path reuses that key through an
 * assertion and re-attests a new key when the stored one is refused.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using MelsaVik.AppAttest;
using MelsaVik.FirebaseRest;
using Syretec;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace MelsaVik.Identity
{
    /// <summary>
    /// iOS·macOS 본체의 App Attest 신원 — UID는 <c>appattest:</c> 접두사를 가진다.
    /// 저장된 세션은 재시작 후에도 재사용하고, App Attest·에뮬레이터·debug token을
    /// 모두 쓸 수 없는 환경에서는 대체 신원 제공자에게 위임한다.
    /// </summary>
    public sealed class AppAttestHostIdentity : IHostIdentityProvider
    {
        /// <summary>
        /// Error keys reported by UnavailableErrorKey and SignInFailedErrorKey outside Fallback
        /// mode; SignInFailedKey also marks every failure produced by this class's own sign-in
        /// path.
        /// </summary>
        public const string UnavailableKey = "gameStart.appAttestUnavailable";
        public const string SignInFailedKey = "gameStart.appAttestLoginFailed";
        /// <summary>
        /// Matched case-sensitively by OwnsSession: "appattest:x1" is owned, while "AppAttest:x1"
        /// and "apple:x1" are not.
        /// </summary>
        public const string UidPrefix = "appattest:";

        /// <summary>네이티브 증명 브리지 호출 하나의 상한 시간.</summary>
        public static readonly TimeSpan BridgeTimeout = TimeSpan.FromSeconds(30);

        /// <summary>환경별 로그인 경로.</summary>
        public enum Mode
        {
            /// <summary>App Attest 지원 기기 — 기기 증명으로 토큰을 교환한다.</summary>
            Attest,

            /// <summary>로컬 Functions 에뮬레이터 — App Check 토큰 없이 debugToken으로 로그인한다.</summary>
            EmulatorDebug,

            /// <summary>구성에 등록된 App Check debug token으로 토큰을 교환한다.</summary>
            DebugToken,

            /// <summary>App Attest도 debug token도 없는 환경 — 대체 신원 제공자에게 위임한다.</summary>
            Fallback,
        }

        /// <summary>
        /// Native bridge; its IsSupported flag alone selects Attest mode, and it generates keys,
        /// attestations and assertions.
        /// </summary>
        readonly IAppAttestBridge bridge;
        readonly IAppCheckClient appCheck;
        readonly IAppAttestLoginClient login;
        readonly IAppAttestStateStore store;
        /// <summary>
        /// Factory rather than an instance, so the auth provider is fetched only after a custom
        /// token has been received.
        /// </summary>
        readonly Func<IFirebaseAuthProvider> auth;
        /// <summary>
        /// Receives every call that ResolveMode routes to Fallback, including SignInAsync and
        /// ClassifyStoredSession.
        /// </summary>
        readonly IHostIdentityProvider fallback;
        /// <summary>
        /// Supplies the emulator host and the App Check debug token that decide between
        /// EmulatorDebug and DebugToken.
        /// </summary>
        readonly FirebaseRestConfig config;

        /// <summary>
        /// Production wiring; the fallback here is the App Store identity.
        /// </summary>
        public AppAttestHostIdentity()
            : this(
                AppAttestBridge.Current,
                new FirebaseAppCheckClient(null),
                new AppAttestLoginClient(null),
                new PlayerPrefsAppAttestStateStore(),
                () => FirebaseRestAuth.Default,
                new AppStoreHostIdentity(),
                FirebaseRestConfig.CreateDefault())
        {
        }

        public AppAttestHostIdentity(
            IAppAttestBridge bridge,
            IAppCheckClient appCheck,
            IAppAttestLoginClient login,
            IAppAttestStateStore store,
            Func<IFirebaseAuthProvider> auth,
            IHostIdentityProvider fallback,
            FirebaseRestConfig config)
        {
            // Each dependency is checked once here, so no other member null-checks these fields.
            this.bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            this.appCheck = appCheck ?? throw new ArgumentNullException(nameof(appCheck));
            this.login = login ?? throw new ArgumentNullException(nameof(login));
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            this.auth = auth ?? throw new ArgumentNullException(nameof(auth));
            this.fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>객체 없이 저장된 UID의 소유 호스트를 식별한다.</summary>
        public static bool OwnsSession(string storedUserId)
        {
            // Null or empty UIDs are never owned.
            return !string.IsNullOrEmpty(storedUserId)
                && storedUserId.StartsWith(UidPrefix, StringComparison.Ordinal);
        }

        public HostIdentityKind Kind => HostIdentityKind.AppAttest;

        public string DisplayName => "App Attest";

        /// <summary>
        /// In Fallback the key comes from the fallback provider, so the reported key matches the
        /// provider that actually runs.
        /// </summary>
        public string UnavailableErrorKey => ResolveMode() == Mode.Fallback ? fallback.UnavailableErrorKey : UnavailableKey;

        public string SignInFailedErrorKey => ResolveMode() == Mode.Fallback ? fallback.SignInFailedErrorKey : SignInFailedKey;

        /// <summary>지원 기기 → 에뮬레이터 → debug token → 폴백 순으로 로그인 경로를 고른다.</summary>
        public Mode ResolveMode()
        {
            // Order decides ties: a supported device gets Attest even if an emulator host and a
            // debug token are both configured, and an emulator host beats a debug token.
            if (bridge.IsSupported) return Mode.Attest;
            if (!string.IsNullOrEmpty(config.FunctionsEmulatorHost)) return Mode.EmulatorDebug;
            if (!string.IsNullOrEmpty(config.AppCheckDebugToken)) return Mode.DebugToken;
            return Mode.Fallback;
        }

        /// <summary>
        /// 폴백이면 대체 신원의 가용성을 따르고, 그 외 경로는 항상 사용 가능으로 본다.
        /// </summary>
        public Task<bool> EnsureAvailableAsync()
        {
            // Non-fallback modes report true without probing anything; problems show up only later
            // as a failed SignInAsync.
            return ResolveMode() == Mode.Fallback ? fallback.EnsureAvailableAsync() : Task.FromResult(true);
        }

        public StoredSessionOwnership ClassifyStoredSession(string storedUserId)
        {
            // In Fallback, ownership is left entirely to the fallback provider, even for
            // appattest: UIDs.
            if (ResolveMode() == Mode.Fallback) return fallback.ClassifyStoredSession(storedUserId);
            // Empty UIDs and UIDs without the prefix count as another account.
            if (!OwnsSession(storedUserId)) return StoredSessionOwnership.OtherAccount;

            // appattest: UID는 재시작 후에도 그대로 재사용한다.
            return StoredSessionOwnership.Reusable;
        }

        /// <summary>
        /// 폴백이면 대체 신원으로 로그인한다. 그 외에는 모드별로 App Check 토큰이나 debug token을
        /// 마련해 로그인 서버에서 커스텀 토큰을 받고, 그 토큰으로 Firebase에 로그인한다.
        /// </summary>
        public async Task<HostSignInResult> SignInAsync()
        {
            // Resolved once, so the fallback check and the switch below act on the same mode
            // throughout this sign-in.
            var mode = ResolveMode();
            if (mode == Mode.Fallback)
            {
                Debug.Log($"[{nameof(AppAttestHostIdentity)}] App Attest unsupported here; signing in through {fallback.DisplayName}.");
                // Outside the try, so the fallback's result, or its exception, reaches the caller
                // unchanged.
                return await fallback.SignInAsync();
            }

            try
            {
                // A missing state starts empty. The install id is created once and saved at once,
                // so later sign-ins and the emulator debug token reuse the same id.
                var state = store.Load() ?? new AppAttestState();
                if (string.IsNullOrEmpty(state.InstallId))
                {
                    state.InstallId = NewInstallId();
                    store.Save(state);
                }

                // Attest and DebugToken fill appCheckToken, and EmulatorDebug fills only
                // debugToken; the other stays null in the request.
                string appCheckToken = null;
                string debugToken = null;
                switch (mode)
                {
                    case Mode.Attest:
                        appCheckToken = await AcquireAppCheckTokenAsync(state);
                        break;
                    case Mode.DebugToken:
                        // Any failure of this exchange reaches the catch blocks below and becomes
                        // a failed result.
                        var exchanged = await appCheck.ExchangeDebugTokenAsync(config.AppCheckDebugToken);
                        appCheckToken = exchanged.token;
                        Debug.Log($"[{nameof(AppAttestHostIdentity)}] App Check token via the registered debug token.");
                        break;
                    case Mode.EmulatorDebug:
                        // Built from the install id: install id "ab12" gives "emulator:ab12".
                        debugToken = "emulator:" + state.InstallId;
                        Debug.LogWarning($"[{nameof(AppAttestHostIdentity)}] Functions emulator: debug login without an App Check token.");
                        break;
                }

                // This path always sends an empty entitlement list, with the platform name taken
                // from the Unity runtime.
                var request = new AppAttestLoginRequest
                {
                    installId = state.InstallId,
                    platform = PlatformName(Application.platform),
                    entitlements = Array.Empty<string>(),
                    debugToken = debugToken,
                };

                // Only login-owned refusals are replayed here. App Attest/App Check setup is
                // platform-specific and local; the host wrapper owns those bounded retries.
                var response = await HostSignInRetry.RunAsync(
                    () => login.LoginAsync(request, appCheckToken),
                    retryDelayMs: 1000,
                    shouldRetry: error => !(error is AppAttestLoginException login && login.IsClientError));

                // The auth factory is called only here, after the login server has returned a
                // custom token.
                var session = auth();
                await session.SignInWithCustomTokenAsync(response.customToken);

                // The UID comes from the signed-in session, and the server's packs are applied
                // before Ok is returned.
                var uid = session.UserId;
                PackEntitlements.Apply(uid, response.packs);
                return HostSignInResult.Ok(uid, response.packs);
            }
            catch (AppAttestLoginException loginError)
            {
                // Login-server refusals keep their code and HTTP status in the failure detail.
                return HostSignInResult.Fail(
                    SignInFailedKey,
                    $"appAttestLogin {loginError.Code} ({loginError.StatusCode}): {loginError.Message}");
            }
            catch (AppCheckException checkError)
            {
                return HostSignInResult.Fail(
                    SignInFailedKey,
                    $"App Check ({checkError.StatusCode}): {checkError.Message}");
            }
            catch (Exception error)
            {
                // Catches everything else, including the InvalidOperationException raised when key
                // generation or attestation fails.
                return HostSignInResult.Fail(SignInFailedKey, $"{error.GetType().Name}: {error.Message}");
            }
        }

        /// <summary>
        /// 저장된 키 복원 → 챌린지·토큰 교환. 서버가 키를 모르거나 인증서를 받아들이지 않으면
        /// (재설치로 키 유실 포함) 키·아티팩트를 폐기하고 새 키로 한 번 더 증명한다.
        /// </summary>
        async Task<string> AcquireAppCheckTokenAsync(AppAttestState state)
        {
            // Assertion path: prove possession of the stored key instead of attesting again.
            if (state.HasAttestedKey)
            {
                try
                {
                    // Each assertion uses a freshly issued challenge.
                    var stored = await appCheck.GenerateChallengeAsync();
                    // The client data hash binds the stored artifact to this challenge, both
                    // decoded from Base64.
                    var clientData = AppCheckHashing.AssertionClientDataHash(
                        AppCheckHashing.FromBase64(state.Artifact),
                        AppCheckHashing.FromBase64(stored.challenge));
                    var assertion = await bridge.GenerateAssertionAsync(state.KeyId, clientData, BridgeTimeout);
                    // A null or not-ok assertion does not throw; it falls through to discarding
                    // the key and attesting a new one.
                    if (assertion != null && assertion.ok)
                    {
                        var token = await appCheck.ExchangeAssertionAsync(state.Artifact, assertion.data, stored.challenge);
                        Debug.Log($"[{nameof(AppAttestHostIdentity)}] App Check token via assertion with the stored key.");
                        return token.token;
                    }

                    Debug.LogWarning($"[{nameof(AppAttestHostIdentity)}] Assertion failed ({Describe(assertion)}); attesting a fresh key.");
                }
                catch (AppCheckException checkError) when (checkError.IsClientError)
                {
                    // Only client-error rejections lead to re-attestation; other App Check errors
                    // propagate to SignInAsync and fail the sign-in.
                    Debug.LogWarning($"[{nameof(AppAttestHostIdentity)}] App Check rejected the stored key ({checkError.Message}); attesting a fresh key.");
                }

                // The refused key is cleared and saved before the new attestation, so a failure
                // below does not leave it stored for the next run.
                state.KeyId = null;
                state.Artifact = null;
                store.Save(state);
            }

            var keyPayload = await bridge.GenerateKeyAsync(BridgeTimeout);
            // A null payload, a not-ok payload or an empty key id throws, and SignInAsync turns
            // that into a failed result.
            if (keyPayload == null || !keyPayload.ok || string.IsNullOrEmpty(keyPayload.keyId))
            {
                throw new InvalidOperationException("App Attest generateKey failed: " + Describe(keyPayload));
            }

            // Attestation uses its own new challenge, separate from any assertion challenge above.
            var fresh = await appCheck.GenerateChallengeAsync();
            var attestationHash = AppCheckHashing.AttestationClientDataHash(AppCheckHashing.FromBase64(fresh.challenge));
            var attestation = await bridge.AttestKeyAsync(keyPayload.keyId, attestationHash, BridgeTimeout);
            if (attestation == null || !attestation.ok || string.IsNullOrEmpty(attestation.data))
            {
                throw new InvalidOperationException("App Attest attestKey failed: " + Describe(attestation));
            }

            // The key id and artifact are saved only after the server accepts the attestation, so
            // the next run can take the assertion path.
            var exchange = await appCheck.ExchangeAttestationAsync(keyPayload.keyId, attestation.data, fresh.challenge);
            state.KeyId = keyPayload.keyId;
            state.Artifact = exchange.artifact;
            store.Save(state);
            Debug.Log($"[{nameof(AppAttestHostIdentity)}] Key attested; App Check token via attestation.");
            return exchange.appCheckToken.token;
        }

        public static string NewInstallId()
        {
            // "N" format gives 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>Unity 런타임 플랫폼을 로그인 요청의 플랫폼 이름으로 내린다.</summary>
        public static string PlatformName(RuntimePlatform platform)
        {
            // Unlisted platforms fall back to the lower-cased enum name, so WindowsPlayer becomes
            // "windowsplayer".
            switch (platform)
            {
                case RuntimePlatform.IPhonePlayer:
                    return "ios";
                case RuntimePlatform.tvOS:
                    return "tvos";
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    return "macos";
                default:
                    return platform.ToString().ToLowerInvariant();
            }
        }

        static string Describe(AppAttestKeyPayload payload)
        {
            // Produces "no-response", "ok", or "code: error [detail]", using "error" when no code
            // is set.
            return payload == null ? "no-response" : payload.ok ? "ok" : $"{payload.code ?? "error"}: {payload.error} [{payload.detail}]";
        }

        static string Describe(AppAttestBlobPayload payload)
        {
            return payload == null ? "no-response" : payload.ok ? "ok" : $"{payload.code ?? "error"}: {payload.error} [{payload.detail}]";
        }
    }
}
