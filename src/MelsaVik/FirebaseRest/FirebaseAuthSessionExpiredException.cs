using System;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// The Firebase session could not be (re)established — sign-in inputs are missing
    /// AND automatic recovery failed.
    /// </summary>
    public sealed class FirebaseAuthSessionExpiredException : Exception
    {
        public FirebaseAuthSessionExpiredException(string message)
            : base(message)
        {
        }

        public FirebaseAuthSessionExpiredException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
