using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// The capabilities each supported target has, so callers ask the profile instead of
    /// checking the platform themselves.
    /// </summary>
    public sealed class PlatformProfile
    {
        public static readonly PlatformProfile Desktop = new PlatformProfile(
            name: nameof(Desktop),
            hostIdentity: HostIdentityKind.Steam,
            desktopFeatures: true,
            isTelevision: false,
            supportsSystemVoices: true,
            backButtonPauses: false);

        public static readonly PlatformProfile AppleTv = new PlatformProfile(
            name: nameof(AppleTv),
            hostIdentity: HostIdentityKind.AppAttest,
            desktopFeatures: false,
            isTelevision: true,
            supportsSystemVoices: true,
            backButtonPauses: true);

        public static readonly PlatformProfile PlayStation5 = new PlatformProfile(
            name: nameof(PlayStation5),
            hostIdentity: HostIdentityKind.PlayStation,
            desktopFeatures: false,
            isTelevision: true,
            supportsSystemVoices: false,
            backButtonPauses: false);

        PlatformProfile(string name, HostIdentityKind hostIdentity,
            bool desktopFeatures, bool isTelevision, bool supportsSystemVoices, bool backButtonPauses)
        {
            Name = name;
            HostIdentity = hostIdentity;
            // All desktop-only features share one flag.
            SupportsLocalDm = desktopFeatures;
            SupportsLocalTtsEngine = desktopFeatures;
            SupportsMicrophone = desktopFeatures;
            SupportsExternalBrowser = desktopFeatures;
            HasSystemVoiceSettings = desktopFeatures;
            CanQuit = desktopFeatures;
            HasWindowedDisplay = desktopFeatures;
            SupportsTwitch = desktopFeatures;
            SupportsWorkshop = desktopFeatures;
            IsTelevision = isTelevision;
            SupportsSystemVoices = supportsSystemVoices;
            BackButtonPauses = backButtonPauses;
        }

        /// <summary>Which identity service signs this platform's requests.</summary>
        public HostIdentityKind HostIdentity { get; }
        public string Name { get; }
        public bool SupportsLocalDm { get; }
        public bool SupportsLocalTtsEngine { get; }
        public bool SupportsMicrophone { get; }
        public bool SupportsExternalBrowser { get; }
        public bool HasSystemVoiceSettings { get; }
        /// <summary>Whether this platform can tear itself down. False means the button is not shown - it has nowhere to go.</summary>
        public bool CanQuit { get; }
        /// <summary>False on a display with no windowing mode at all, where writing Screen.fullScreenMode is wrong rather than pointless.</summary>
        public bool HasWindowedDisplay { get; }
        /// <summary>Twitch Music and Chat are streamer features, offered only on desktop.</summary>
        public bool SupportsTwitch { get; }
        /// <summary>Workshop bundles are offered only on desktop.</summary>
        public bool SupportsWorkshop { get; }
        public bool IsTelevision { get; }
        public bool SupportsSystemVoices { get; }
        public bool BackButtonPauses { get; }

        /// <summary>True when either a local TTS engine or system voices are available.</summary>
        public bool HasLocalVoices => SupportsLocalTtsEngine || SupportsSystemVoices;

        public override string ToString() => Name;
    }

    public static class PlatformCapabilities
    {
        static PlatformProfile current;

        /// <summary>
        /// Resolved lazily from Application.platform; any unlisted platform counts as Desktop.
        /// </summary>
        public static PlatformProfile Current => current ?? (current = Detect());

        /// <summary>For tests: overrides the detected profile until the next
        /// <see cref="RuntimeInitializeLoadType.SubsystemRegistration"/> reset.</summary>
        public static void SetForTests(PlatformProfile profile) => current = profile;

        public static PlatformProfile Resolve(RuntimePlatform platform)
        {
            switch (platform)
            {
                case RuntimePlatform.tvOS: return PlatformProfile.AppleTv;
                case RuntimePlatform.PS5: return PlatformProfile.PlayStation5;
                default: return PlatformProfile.Desktop;
            }
        }

        static PlatformProfile Detect()
        {
            return Resolve(Application.platform);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            current = null;
        }
    }
}
