using System;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// A Realtime Database REST request that did not succeed, with its HTTP status preserved.
    /// Status 0 means no HTTP answer at all (connection failure, DNS, timeout).
    /// </summary>
    public sealed class FirebaseDatabaseRestException : Exception
    {
        public long StatusCode { get; }

        /// <summary>True when the server never answered, so the outcome of the request is unknown.</summary>
        public bool IsConnectionFailure => StatusCode <= 0;

        public FirebaseDatabaseRestException(string message, long statusCode)
            : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
