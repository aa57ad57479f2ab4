using System;

namespace MelsaVik.FirebaseRest
{
    /// <summary>HTTP failure with status code preserved.</summary>
    public sealed class FirebaseAuthRestException : Exception
    {
        public long StatusCode { get; }

        public FirebaseAuthRestException(string message, long statusCode)
            : base(message)
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// True for a refresh/sign-in failure the server will answer the same way forever
        /// (invalid/revoked/expired refresh token, disabled account) — as opposed to a
        /// network drop, timeout, or 5xx, which a retry can ride out.
        /// </summary>
        public static bool IsPermanentAuthFailure(Exception ex)
        {
            // Only this exception type is inspected; any other exception counts as transient.
            if (!(ex is FirebaseAuthRestException authEx))
                return false;
            string message = authEx.Message ?? string.Empty;
            // Matching is a case-insensitive substring search on the message, which includes the
            // response body text.
            return ContainsCode(message, "INVALID_REFRESH_TOKEN")
                || ContainsCode(message, "TOKEN_EXPIRED")
                || ContainsCode(message, "USER_DISABLED")
                || ContainsCode(message, "USER_NOT_FOUND")
                || ContainsCode(message, "INVALID_GRANT")
                || ContainsCode(message, "CREDENTIAL_TOO_OLD_LOGIN_AGAIN");
        }

        private static bool ContainsCode(string message, string code)
        {
            return message.IndexOf(code, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
