using UnityEngine;

namespace Syretec
{
    /// <summary>Holds whether the tvOS remote's exit-to-home press is currently allowed.</summary>
    public static class TvOSRemotePolicy
    {
        /// <summary>Sets the policy.</summary>
        public static void SetExitToHome(bool allowed)
        {
            ExitToHomeAllowed = allowed;
        }

        /// <summary>Whether exiting to home is allowed; true by default and reset to true on
        /// subsystem registration.</summary>
        public static bool ExitToHomeAllowed { get; private set; } = true;

        /// <summary>Resets the static state on the
        /// <see cref="RuntimeInitializeLoadType.SubsystemRegistration"/> hook so a play session
        /// without domain reload starts from the default.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs before scene load on each play start, so a state left from a previous session
            // under disabled domain reload is cleared.
            ExitToHomeAllowed = true;
        }
    }
}
