using System;
using System.Threading.Tasks;
using MelsaVik.AppStore;
using MelsaVik.FirebaseRest;
using Syretec;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace MelsaVik.Identity
{
    /// <summary>
    /// App Store 배포본의 신원. Apple의 AppTransaction을 증거로 로그인 서버에서
    /// 커스텀 토큰을 받아 Firebase에 로그인한다.
    /// </summary>
    public sealed class AppStoreHostIdentity : IHostIdentityProvider
    {
        public const string UnavailableKey = "gameStart.appStoreUnavailable";
        public const string SignInFailedKey = "gameStart.appStoreLoginFailed";

        /// <summary>강제 재조회를 하지 않는 취소 오류 코드.</summary>
        public const string CancelledCode = "cancelled";

        /// <summary>캐시된 AppTransaction·자격 조회의 상한 시간.</summary>
        public static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(45);

        /// <summary>App Store에 새 AppTransaction을 요청하는 강제 조회의 상한 시간.</summary>
        public static readonly TimeSpan RefreshTimeout = TimeSpan.FromSeconds(120);
        readonly IAppStoreBridge bridge;
        readonly IAppStoreLoginClient client;
        readonly Func<IFirebaseAuthProvider> auth;
        /// <summary>
        /// Sessions whose UID starts with this prefix are treated as this provider's own.
        /// </summary>
        public const string UidPrefix = "apple:";

        public AppStoreHostIdentity()
            : this(AppStoreBridge.Current, new AppStoreLoginClient(null), () => FirebaseRestAuth.Default)
        {
        }

        public AppStoreHostIdentity(IAppStoreBridge bridge, IAppStoreLoginClient client, Func<IFirebaseAuthProvider> auth)
        {
            this.bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.auth = auth ?? throw new ArgumentNullException(nameof(auth));
        }

        /// <summary>객체 없이 저장된 UID의 소유 호스트를 식별한다.</summary>
        public static bool OwnsSession(string storedUserId)
        {
            return !string.IsNullOrEmpty(storedUserId)
                   && storedUserId.StartsWith(UidPrefix, StringComparison.Ordinal);
        }

        public HostIdentityKind Kind => HostIdentityKind.AppStore;

        public string DisplayName => "App Store";

        public string UnavailableErrorKey => UnavailableKey;

        public string SignInFailedErrorKey => SignInFailedKey;

        /// <summary>App Store 브리지를 쓸 수 있을 때만 사용 가능하다.</summary>
        public Task<bool> EnsureAvailableAsync()
        {
            return Task.FromResult(bridge.IsAvailable);
        }

        public StoredSessionOwnership ClassifyStoredSession(string storedUserId)
        {
            if (!OwnsSession(storedUserId)) return StoredSessionOwnership.OtherAccount;

            // apple: UID는 재시작 후에도 그대로 재사용한다.
            return StoredSessionOwnership.Reusable;
        }

        /// <summary>AppTransaction과 자격을 모아 로그인 서버에서 커스텀 토큰을 받고, 그 토큰으로 로그인한다.</summary>
        public async Task<HostSignInResult> SignInAsync()
        {
            try
            {
                // 먼저 캐시된 AppTransaction을 받고, 쓸 수 없으면 App Store에 새로 요청한다.
                var proof = await bridge.FetchAppTransactionAsync(false, FetchTimeout);
                // A user cancellation is not refreshed, because forcing another App Store prompt
                // would ignore the user's choice.
                if (ShouldRefresh(proof))
                {
                    Debug.LogWarning($"[{nameof(AppStoreHostIdentity)}] Cached AppTransaction unusable ({Describe(proof)}); asking the App Store for a fresh one.");
                    // The forced refresh gets the longer 120-second limit, compared with 45
                    // seconds for the cached fetch.
                    proof = await bridge.FetchAppTransactionAsync(true, RefreshTimeout);
                }

                // 브릿지의 {ok:false} 페이로드는 예외가 아니라 값이므로 여기서 직접 걸러낸다.
                if (proof == null || !proof.ok)
                {
                    return HostSignInResult.Fail(SignInFailedKey, "AppTransaction unavailable: " + Describe(proof));
                }

                // A refreshed proof can still lack an id. This is checked separately so the hint
                // tells the two cases apart.
                if (string.IsNullOrEmpty(proof.appTransactionId))
                {
                    return HostSignInResult.Fail(SignInFailedKey, "no-app-transaction-id: " + Describe(proof));
                }

                Debug.Log($"[{nameof(AppStoreHostIdentity)}] AppTransaction ready ({Describe(proof)}).");

                // 자격은 보조 증거다 — 실패해도 로그인은 이어가되, 그 이유를 기록한다.
                var entitlements = Array.Empty<string>();
                try
                {
                    var payload = await bridge.FetchEntitlementsAsync(FetchTimeout);
                    // A null jws array is ignored, so the request always carries a non-null array.
                    if (payload != null && payload.ok && payload.jws != null)
                    {
                        entitlements = payload.jws;
                    }
                }
                catch (Exception entitlementError)
                {
                    Debug.LogWarning($"[{nameof(AppStoreHostIdentity)}] Entitlements unavailable, signing in with none: {entitlementError.Message}");
                }

                var request = new AppStoreLoginRequest
                {
                    appTransaction = proof.jws,
                    entitlements = entitlements,
                };

                // 클라이언트 오류가 아닌 실패만 재시도한다.
                var response = await HostSignInRetry.RunAsync(
                    () => client.LoginAsync(request),
                    retryDelayMs: 1000,
                    shouldRetry: error => !(error is AppStoreLoginException login && login.IsClientError));

                var session = auth();
                await session.SignInWithCustomTokenAsync(response.customToken);

                var uid = session.UserId;

                // 서버가 검증한 팩을 로컬 자격에 반영한다.
                PackEntitlements.Apply(uid, response.packs);
                return HostSignInResult.Ok(uid, response.packs);
            }
            catch (AppStoreLoginException loginError)
            {
                return HostSignInResult.Fail(
                    SignInFailedKey,
                    $"appStoreLogin {loginError.Code} ({loginError.StatusCode}): {loginError.Message}");
            }
            catch (Exception error)
            {
                return HostSignInResult.Fail(SignInFailedKey, $"{error.GetType().Name}: {error.Message}");
            }
        }

        /// <summary>응답이 없거나, 취소가 아닌 실패이거나, 성공했어도 식별자가 없으면 새로 조회해야 한다.</summary>
        public static bool ShouldRefresh(AppStoreAppTransactionPayload proof)
        {
            if (proof == null) return true;
            // Example: code "cancelled" gives false, and any other failure code, null included,
            // gives true.
            if (!proof.ok) return !string.Equals(proof.code, CancelledCode, StringComparison.Ordinal);
            return string.IsNullOrEmpty(proof.appTransactionId);
        }

        /// <summary>로그·실패 힌트에 싣는 진단 문자열 — 서명 JWS 자체는 절대 싣지 않는다.</summary>
        public static string Describe(AppStoreAppTransactionPayload proof)
        {
            if (proof == null)
            {
                return "no-response";
            }

            if (!proof.ok)
            {
                var detail = string.IsNullOrEmpty(proof.detail) ? string.Empty : " [" + proof.detail + "]";
                return (proof.code ?? "error") + ": " + proof.error + detail
                    + (proof.refreshed ? " (after refresh)" : string.Empty);
            }

            // Only the transaction id and flags are logged. The signed payload never appears.
            var identity = string.IsNullOrEmpty(proof.appTransactionId) ? "no-id" : "id:" + proof.appTransactionId;
            return $"{identity} env:{proof.environment} deviceVerified:{proof.deviceVerified}"
                + (proof.refreshed ? " refreshed" : string.Empty);
        }
    }
}
