using AOT;
using UnityEngine;

namespace MelsaVik.AppAttest
{
    /// <summary>
    /// Process default for the App Attest client. <see cref="Current"/> falls back to the native
    /// bridge so no call site has to wire it; tests swap it in through <see cref="SetForTests"/>.
    /// </summary>
    public static class AppAttestBridge
    {
        private static IAppAttestBridge current;

        /// <summary>
        /// Created on first read. A bridge set through SetForTests is used until ResetStatics
        /// clears it.
        /// </summary>
        public static IAppAttestBridge Current => current ??= new NativeAppAttestBridge();

        public static void SetForTests(IAppAttestBridge bridge)
        {
            // Passing null brings back the native default on the next read of Current.
            current = bridge;
        }

        /// <summary>
        /// Clears the cached bridge so a domain reload starts from the default again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            current = null;
        }
    }
}
