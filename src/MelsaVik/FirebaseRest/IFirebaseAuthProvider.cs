using System.Threading.Tasks;

namespace MelsaVik.FirebaseRest
{
    /// <summary>Bridge from external sign-in providers into the app's Firebase identity.</summary>
    public interface IFirebaseAuthProvider
    {
        /// <summary>
        /// Read together with UserId. UserId has meaning only when IsSignedIn is true.
        /// </summary>
        bool IsSignedIn { get; }
        string UserId { get; }
        Task SignInWithCustomTokenAsync(string customToken);
        /// <summary>
        /// Pass forceRefresh to get a new token instead of one that may be cached.
        /// </summary>
        Task<string> GetIdTokenAsync(bool forceRefresh = false);
        /// <summary>
        /// Validates the restored local identity. A false result must leave the provider signed
        /// out rather than reviving a stale session.
        /// </summary>
        Task<bool> TryValidateRestoredSessionAsync();
        /// <summary>
        /// Ends the local session. Refresh-token storage is held in IRefreshTokenStore.
        /// </summary>
        void SignOut();
    }
}
