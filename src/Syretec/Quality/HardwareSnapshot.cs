using UnityEngine;

namespace Syretec.Quality
{
    /// <summary>
    /// An immutable reading of the machine, taken once at startup.
    ///
    /// A value object rather than static Unity calls so the policy that judges a device can be
    /// exercised against any machine — a 720-line display, laptop graphics, a phone's RAM — without
    /// that machine existing. It reads exactly one adapter and one display, so a dock, eGPU or second
    /// monitor isn't seen at all.
    /// </summary>
    public sealed class HardwareSnapshot
    {
        public PlatformProfile Platform { get; }
        public RuntimePlatform RuntimePlatform { get; }
        public string DeviceModel { get; }
        public int SystemMemoryMB { get; }
        /// <summary>
        /// 0 when the graphics API can't report video memory.
        /// </summary>
        public int GraphicsMemoryMB { get; }
        public string GraphicsDeviceName { get; }
        public int ProcessorCount { get; }
        /// <summary>
        /// Height of the one display read when the snapshot was taken, in pixels.
        /// </summary>
        public int ScreenHeight { get; }

        /// <summary>A Steam Deck is Linux on an APU with fixed thermals.</summary>
        public bool IsSteamDeck { get; }

        public HardwareSnapshot(PlatformProfile platform, RuntimePlatform runtimePlatform,
                                string deviceModel, int systemMemoryMB, int graphicsMemoryMB,
                                string graphicsDeviceName, int processorCount,
                                int screenHeight, bool isSteamDeck)
        {
            // A missing platform falls back to Desktop and missing strings become empty, so the
            // policy and ToString never see null.
            Platform = platform ?? PlatformProfile.Desktop;
            RuntimePlatform = runtimePlatform;
            DeviceModel = deviceModel ?? string.Empty;
            SystemMemoryMB = systemMemoryMB;
            GraphicsMemoryMB = graphicsMemoryMB;
            GraphicsDeviceName = graphicsDeviceName ?? string.Empty;
            ProcessorCount = processorCount;
            ScreenHeight = screenHeight;
            IsSteamDeck = isSteamDeck;
        }

        /// <summary>Live readings. <see cref="SystemInfo.graphicsMemorySize"/> is 0 where the API can't report it.</summary>
        public static HardwareSnapshot Capture()
        {
            var platform = PlatformCapabilities.Current;
            return new HardwareSnapshot(
                platform,
                Application.platform,
                SystemInfo.deviceModel,
                SystemInfo.systemMemorySize,
                SystemInfo.graphicsMemorySize,
                SystemInfo.graphicsDeviceName,
                SystemInfo.processorCount,
                Screen.height,
                isSteamDeck: string.Equals(System.Environment.GetEnvironmentVariable("SteamDeck"), "1",
                    System.StringComparison.Ordinal));
        }

        public override string ToString() =>
            $"{Platform} {RuntimePlatform} model='{DeviceModel}' ram={SystemMemoryMB}MB vram={GraphicsMemoryMB}MB "
            + $"gpu='{GraphicsDeviceName}' cores={ProcessorCount} screen={ScreenHeight}p"
            + (IsSteamDeck ? " steamdeck" : string.Empty);
    }
}
