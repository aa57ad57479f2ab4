// Stand-in for the Unity engine: Screen, Cursor, SystemInfo, QualitySettings (plain state; no display or device).
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Unknown = 0, Landscape = 3 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }
    public enum DeviceType { Unknown, Handheld, Console, Desktop }
    public enum OperatingSystemFamily { Other, MacOSX, Windows, Linux }
    public enum BatteryStatus { Unknown, Charging, Discharging, NotCharging, Full }

    public partial struct RefreshRate : IEquatable<RefreshRate>, IComparable<RefreshRate>
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
        public bool Equals(RefreshRate other) => value == other.value;
        public int CompareTo(RefreshRate other) => value.CompareTo(other.value);
        public override string ToString() => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        [Obsolete("Resolution.refreshRate is obsolete. Use refreshRateRatio instead.")]
        public int refreshRate { get => (int)Math.Round(refreshRateRatio.value); set => refreshRateRatio = new RefreshRate { numerator = (uint)value, denominator = 1 }; }
        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio + "Hz";
    }

    public partial class Screen
    {
        private static int s_Width, s_Height;
        private static FullScreenMode s_Mode;

        static Screen() { ResetAll(); }

        internal static void ResetAll()
        {
            s_Width = EnvInt("UNITY_SCREEN_WIDTH", 1920);
            s_Height = EnvInt("UNITY_SCREEN_HEIGHT", 1080);
            s_Mode = FullScreenMode.Windowed;
            sleepTimeout = -2;
        }

        private static int EnvInt(string name, int fallback)
            => int.TryParse(Environment.GetEnvironmentVariable(name), out int v) && v > 0 ? v : fallback;

        public static int width => s_Width;
        public static int height => s_Height;
        /// <summary>
        /// Always 96 in this stub; Unity reports the display's DPI, or 0 when it cannot tell.
        /// </summary>
        public static float dpi => 96f;
        public static Rect safeArea => new Rect(0f, 0f, s_Width, s_Height);
        public static Rect[] cutouts => Array.Empty<Rect>();
        public static FullScreenMode fullScreenMode { get => s_Mode; set => s_Mode = value; }
        public static bool fullScreen
        {
            get => s_Mode != FullScreenMode.Windowed;
            set => s_Mode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }
        public static Resolution currentResolution => new Resolution { width = s_Width, height = s_Height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        /// <summary>
        /// A fixed three-entry list in this stub; Unity lists the modes the monitor supports.
        /// </summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
            new Resolution { width = 1600, height = 900, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
            new Resolution { width = 1920, height = 1080, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } },
        };
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
        public static int sleepTimeout { get; set; }
        public static float brightness { get; set; } = 1f;

        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width > 0) s_Width = width;
            if (height > 0) s_Height = height;
            s_Mode = fullscreenMode;
        }
        /// <summary>
        /// This and the next two overloads drop the preferred refresh rate in this stub; Unity
        /// passes it on to the display mode.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate) => SetResolution(width, height, fullscreenMode);
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate) => SetResolution(width, height, fullscreenMode);
        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate) => SetResolution(width, height, fullscreen);
    }

    public partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        /// <summary>
        /// Empty in this stub; Unity replaces the cursor image with the texture.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public sealed partial class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static OperatingSystemFamily operatingSystemFamily
            => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? OperatingSystemFamily.Windows
             : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? OperatingSystemFamily.MacOSX
             : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? OperatingSystemFamily.Linux : OperatingSystemFamily.Other;
        public static string deviceModel => "PC";
        public static string deviceName => Environment.MachineName;
        public static string deviceUniqueIdentifier => unsupportedIdentifier;
        public static DeviceType deviceType => DeviceType.Desktop;
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorFrequency => 0;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static int graphicsMemorySize => 0;
        public static string graphicsDeviceName => "Null Device";
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static string graphicsDeviceVendor => "";
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static int graphicsDeviceID => 0;
        public static int graphicsDeviceVendorID => 0;
        public static int graphicsShaderLevel => 50;
        public static bool graphicsMultiThreaded => false;
        public static int maxTextureSize => 16384;
        public static bool supportsComputeShaders => false;
        public static bool supportsInstancing => false;
        public static bool supportsAudio => true;
        public static bool supportsGyroscope => false;
        public static bool supportsVibration => false;
        public static bool supportsAccelerometer => false;
        public static bool supportsLocationService => false;
        public static float batteryLevel => -1f;
        public static BatteryStatus batteryStatus => BatteryStatus.Unknown;
        /// <summary>
        /// Both format checks always return true in this stub; Unity answers for the current
        /// graphics device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }

    public sealed partial class QualitySettings
    {
        private static int s_Level = 0;
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High" };
        public static int GetQualityLevel() => s_Level;
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        public static void SetQualityLevel(int index, bool applyExpensiveChanges)
        {
            if (index >= 0 && index < names.Length) s_Level = index;
        }
        public static void IncreaseLevel(bool applyExpensiveChanges = false) => SetQualityLevel(Math.Min(names.Length - 1, s_Level + 1));
        public static void DecreaseLevel(bool applyExpensiveChanges = false) => SetQualityLevel(Math.Max(0, s_Level - 1));
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
        public static ColorSpace desiredColorSpace => ColorSpace.Linear;
        public static int vSyncCount { get; set; } = 1;
        public static int globalTextureMipmapLimit { get; set; }
        public static int masterTextureLimit { get => globalTextureMipmapLimit; set => globalTextureMipmapLimit = value; }
        public static int antiAliasing { get; set; }
        public static int pixelLightCount { get; set; } = 4;
        public static float shadowDistance { get; set; } = 50f;
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static bool softParticles { get; set; }
        public static int maxQueuedFrames { get; set; } = 2;
        public static bool streamingMipmapsActive { get; set; }
    }
}
