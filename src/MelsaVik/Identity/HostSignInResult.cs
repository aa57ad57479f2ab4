using System.Collections.Generic;

namespace MelsaVik.Identity
{
    /// <summary>
    /// The provider-neutral outcome of a host sign-in, so the start scene reads one shape
    /// on every platform. On failure <see cref="ErrorKey"/> is an i18n key and
    /// <see cref="Detail"/> the diagnostic payload.
    /// </summary>
    public sealed class HostSignInResult
    {
        public bool Success { get; private set; }
        public string UserId { get; private set; }
        public string ErrorKey { get; private set; }
        public string Detail { get; private set; }
        public IReadOnlyList<string> Packs { get; private set; }

        /// <summary>
        /// True when the stored session was reused instead of running the provider's sign-in.
        /// </summary>
        public bool RestoredSession { get; private set; }

        /// <summary>
        /// A restored session reports no packs, since no login response was received.
        /// </summary>
        public static HostSignInResult Restored(string userId)
        {
            return new HostSignInResult
            {
                Success = true,
                UserId = userId,
                RestoredSession = true,
                Packs = System.Array.Empty<string>()
            };
        }

        /// <summary>
        /// Null packs become an empty list, so Packs is never null on any result.
        /// </summary>
        public static HostSignInResult Ok(string userId, IReadOnlyList<string> packs = null)
        {
            return new HostSignInResult
            {
                Success = true,
                UserId = userId,
                Packs = packs ?? System.Array.Empty<string>()
            };
        }

        /// <summary>
        /// UserId stays null on failure; ErrorKey and Detail are set only here.
        /// </summary>
        public static HostSignInResult Fail(string errorKey, string detail)
        {
            return new HostSignInResult
            {
                Success = false,
                ErrorKey = errorKey,
                Detail = detail,
                Packs = System.Array.Empty<string>()
            };
        }
    }
}
