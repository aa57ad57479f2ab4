using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace MelsaVik.FirebaseRest
{
    public sealed class RestFirebaseAuthProvider : IFirebaseAuthProvider
    {
        private const int DefaultTtlSeconds = 3600;

        private readonly IFirebaseAuthRestClient client;
        private readonly ISystemClock clock;
        private readonly int refreshSkewSeconds;
        private readonly IRefreshTokenStore store;
        /// <summary>
        /// Serialises every read and update of the token state, so only one refresh can be in
        /// flight at a time.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

        private string idToken;
        private string refreshToken;
        private DateTimeOffset expiresAtUtc;
        private Func<Task> sessionRecoverer;
        /// <summary>
        /// The recovery in flight, which every caller needing recovery meanwhile waits for.
        /// </summary>
        private Task recovery;
        /// <summary>
        /// Set within the recoverer's own flow, so a token it requests does not recurse into (and wait
        /// for) the recovery it is part of.
        /// </summary>
        private readonly AsyncLocal<bool> inRecoverer = new AsyncLocal<bool>();

        public RestFirebaseAuthProvider(
            IFirebaseAuthRestClient client,
            ISystemClock clock,
            int refreshSkewSeconds = 60,
            IRefreshTokenStore store = null)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            this.refreshSkewSeconds = refreshSkewSeconds;
            this.store = store;
        }

        /// <summary>
        /// Last-resort session recovery, typically re-running the game's own sign-in.
        /// Invoked when there is no session or the refresh token is rejected.
        /// </summary>
        public void SetSessionRecoverer(Func<Task> recoverer)
        {
            sessionRecoverer = recoverer;
        }

        /// <summary>
        /// Restores a persisted session if one exists. Called by FirebaseRestAuth.CreateDefault;
        /// call again to retry after the store has been populated.
        /// </summary>
        public void TryRestoreSession()
        {
            // A live session is never replaced by the stored one.
            if (IsSignedIn)
                return;
            StoredSession session = store?.Load();
            if (session == null || string.IsNullOrEmpty(session.RefreshToken))
                return;
            refreshToken = session.RefreshToken;
            UserId = session.UserId;
            // Expired on purpose: the first request refreshes the id token.
            expiresAtUtc = default(DateTimeOffset);
        }

        /// <summary>
        /// Startup probe for a restored session: forces the REST exchange of the stored
        /// refresh token NOW, so a revoked/changed/expired credential is discovered before
        /// anything reports Firebase as connected. A permanently rejected credential is
        /// cleared and false is returned; transient failures (network/5xx) throw and leave
        /// the session in place. No session → false, no side effects.
        /// </summary>
        public async Task<bool> TryValidateRestoredSessionAsync()
        {
            if (!IsSignedIn)
                return false;
            (bool refreshed, _) = await TryGetOrRefreshAsync(forceRefresh: true);
            return refreshed;
        }

        /// <summary>
        /// Signed-in means a refresh token is held; the id token may still be missing or expired.
        /// </summary>
        public bool IsSignedIn => !string.IsNullOrEmpty(refreshToken);

        public string UserId { get; private set; }

        public async Task SignInWithCustomTokenAsync(string customToken)
        {
            if (string.IsNullOrEmpty(customToken))
                throw new ArgumentException("customToken is null or empty", nameof(customToken));

            // The network call happens outside the gate so it does not block token reads. Only
            // applying the response is serialised.
            FirebaseTokenResponse response = await client.SignInWithCustomTokenAsync(customToken);
            await gate.WaitAsync();
            try
            {
                ApplyResponse(response);
            }
            finally
            {
                gate.Release();
            }
        }

        public async Task<string> GetIdTokenAsync(bool forceRefresh = false)
        {
            if (!IsSignedIn)
            {
                if (sessionRecoverer == null)
                    throw new InvalidOperationException("Not signed in to Firebase Auth");
                // No session at all: re-run the game's own sign-in to obtain one.
                if (!await TryRecoverSessionAsync())
                    throw new FirebaseAuthSessionExpiredException(
                        "Not signed in to Firebase Auth and session recovery failed.");
                // A freshly recovered session already has a current id token, so a forced refresh
                // is skipped.
                forceRefresh = false;
            }

            (bool refreshed, string token) = await TryGetOrRefreshAsync(forceRefresh);
            if (refreshed)
                return token;

            // The refresh token was rejected (revoked / changed / no longer exchangeable):
            // sign in again instead of failing on every later call.
            if (!await TryRecoverSessionAsync())
                throw new FirebaseAuthSessionExpiredException(
                    "Firebase refresh token is invalid and the session could not be recovered.");

            (bool recovered, string freshToken) = await TryGetOrRefreshAsync(forceRefresh: false);
            if (recovered)
                return freshToken;
            throw new FirebaseAuthSessionExpiredException(
                "Firebase session could not be established after recovery.");
        }

        /// <summary>
        /// (true, idToken) when a valid or successfully refreshed token is available;
        /// (false, null) when the refresh token was rejected (session cleared).
        /// </summary>
        private async Task<(bool ok, string token)> TryGetOrRefreshAsync(bool forceRefresh)
        {
            await gate.WaitAsync();
            try
            {
                // A session cleared by a rejected refresh while this call waited at the gate is
                // recovered like that one, not exchanged with no token.
                if (!IsSignedIn)
                    return (false, null);
                // expiresAtUtc is set refreshSkewSeconds early. With 3600 s and a 60 s skew, a
                // refresh happens after 3540 s.
                if (forceRefresh || clock.UtcNow >= expiresAtUtc)
                {
                    try
                    {
                        FirebaseTokenResponse response =
                            await client.RefreshIdTokenAsync(refreshToken);
                        ApplyResponse(response);
                    }
                    catch (Exception ex) when (FirebaseAuthRestException.IsPermanentAuthFailure(ex))
                    {
                        ClearState();
                        return (false, null);
                    }
                }

                return (true, idToken);
            }
            finally
            {
                gate.Release();
            }
        }

        private async Task<bool> TryRecoverSessionAsync()
        {
            Func<Task> recover = sessionRecoverer;
            // Returns false rather than re-entering from within the recoverer itself.
            if (recover == null || inRecoverer.Value)
                return false;
            // A caller arriving while recovery is running waits for that same recovery.
            Task running = recovery;
            try
            {
                if (running == null)
                {
                    inRecoverer.Value = true;
                    recovery = running = recover();
                    inRecoverer.Value = false;
                }
                await running;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (recovery == running)
                    recovery = null;
            }
            // Succeeds only if the recoverer actually left a refresh token behind; completing
            // without error is not enough.
            return IsSignedIn;
        }

        public void SignOut()
        {
            ClearState();
        }

        private void ClearState()
        {
            idToken = null;
            refreshToken = null;
            UserId = null;
            expiresAtUtc = default(DateTimeOffset);
            store?.Clear();
        }

        private void ApplyResponse(FirebaseTokenResponse response)
        {
            if (response == null || string.IsNullOrEmpty(response.IdToken))
                throw new InvalidOperationException("Firebase auth response did not contain an id token");

            idToken = response.IdToken;
            // The old refresh token is kept when a response does not return a new one.
            if (!string.IsNullOrEmpty(response.RefreshToken))
                refreshToken = response.RefreshToken;

            // A missing or zero lifetime falls back to 3600 s.
            int ttl = response.ExpiresInSeconds > 0
                ? response.ExpiresInSeconds
                : DefaultTtlSeconds;
            expiresAtUtc = clock.UtcNow.AddSeconds(ttl - refreshSkewSeconds);

            string jwtUserId = !string.IsNullOrEmpty(response.UserId)
                ? response.UserId
                : JwtPayloadReader.GetUserId(response.IdToken);
            // The previous uid is kept when neither the response nor the JWT provides one.
            if (!string.IsNullOrEmpty(jwtUserId))
                UserId = jwtUserId;

            // Persists after every successful exchange, so a restart resumes with the latest
            // refresh token.
            store?.Save(refreshToken, UserId);
        }
    }
}
