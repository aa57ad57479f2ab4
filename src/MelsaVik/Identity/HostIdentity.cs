using MelsaVik.FirebaseRest;
using Syretec;
using UnityEngine;

namespace MelsaVik.Identity
{
    /// <summary>
    /// The single place a host is chosen, resolved once from the platform capabilities.
    /// </summary>
    public static class HostIdentity
    {
        private static IHostIdentityProvider current;

        /// <summary>
        /// The host is created lazily on first access and then cached until ResetStatics or
        /// SetForTests replaces it.
        /// </summary>
        public static IHostIdentityProvider Current =>
            current ?? (current = Create(PlatformCapabilities.Current.HostIdentity));

        /// <summary>Test seam — production resolves from the capability set.</summary>
        public static void SetForTests(IHostIdentityProvider provider) => current = provider;

        public static IHostIdentityProvider Create(HostIdentityKind kind)
        {
            switch (kind)
            {
                case HostIdentityKind.AppAttest:
                    return new AppAttestHostIdentity();
                case HostIdentityKind.AppStore:
                    return new AppStoreHostIdentity();
                case HostIdentityKind.PlayStation:
                    return new PlayStationHostIdentity();
                case HostIdentityKind.Steam:
                // Any kind without a case of its own, including Steam, gets the Steam host.
                default:
                    return new SteamHostIdentity();
            }
        }

        // Statics survive when domain reload is disabled; start each play session fresh.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => current = null;
    }
}
