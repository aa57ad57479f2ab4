using System.Threading.Tasks;
using Syretec;

namespace MelsaVik.Identity
{
    /// <summary>
    /// Adapts the platform-native app identity for host play. Implementations return Firebase
    /// custom tokens minted by the owning identity service rather than becoming the executable's
    /// account authority.
    /// </summary>
    public interface IHostIdentityProvider
    {
        /// <summary>
        /// Which platform this provider adapts. There are four kinds in HostIdentityKind.
        /// </summary>
        HostIdentityKind Kind { get; }
        string DisplayName { get; }
        /// <summary>
        /// Localization keys shown to the user, one for an unavailable platform and one for a
        /// failed sign-in.
        /// </summary>
        string UnavailableErrorKey { get; }
        string SignInFailedErrorKey { get; }

        /// <summary>
        /// Call before SignInAsync. A false result means the platform cannot be used.
        /// </summary>
        Task<bool> EnsureAvailableAsync();
        Task<HostSignInResult> SignInAsync();

        /// <summary>
        /// Compares stored Firebase identity state without mutating the session.
        /// </summary>
        StoredSessionOwnership ClassifyStoredSession(string storedUserId);
    }

    /// <summary>
    /// Reusable means the stored session belongs to the current platform account. Unknown means
    /// ownership cannot be decided.
    /// </summary>
    public enum StoredSessionOwnership
    {
        Reusable,
        OtherAccount,
        Unknown
    }
}
