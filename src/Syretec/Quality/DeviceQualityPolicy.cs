/*
 * Picks a launch-time quality recommendation from a hardware snapshot and keeps one persistent
 * object that reacts to screen and quit events. Resolve tries the PlayStation 5, television, Xbox
 * Series and Steam Deck checks first, and only after them uses desktop heuristics. The desktop
 * check goes through IsLowEndDesktop, which uses IsIntegratedGpu to decide whether a small
 * graphics-memory figure counts. Each answer is an immutable DeviceQualityRecommendation holding
 * tier, frame rate, memory numbers, mip limit and a readable reason. GameQualityRuntime is
 * separate from that choice: it calls GameQualityService when screen height changes and when the
 * application quits.
 */
using System;
using MelsaVik.FirebaseRest;
using UnityEngine;

namespace Syretec.Quality
{
    /// <summary>
    /// Immutable result of Resolve; each property is set once in the constructor, and a null reason
    /// is stored as an empty string so readers of Reason need no null check.
    /// </summary>
    public sealed class DeviceQualityRecommendation
    {
        public QualityTier Tier { get; }
        /// <summary>
        /// Resolve sets this to false for PlayStation 5, Xbox Series and Apple TV, and to true for
        /// Steam Deck and desktop results.
        /// </summary>
        public bool AllowsPlayerChoice { get; }
        /// The build's memory kill line, or 0 where the platform gives none.
        public int MemoryKillLineMB { get; }
        /// The build's memory budget; 0 (with the 0 kill line) means no ceiling signal
        /// on this platform.
        public int MemoryBudgetMB { get; }
        public int TargetFrameRate { get; }
        /// <summary>
        /// Only the two Apple TV branches pass a value here (1); every other Resolve branch leaves
        /// the default 0.
        /// </summary>
        public int TextureMipmapLimit { get; }
        public string Reason { get; }

        public DeviceQualityRecommendation(QualityTier tier, bool allowsPlayerChoice,
            int memoryKillLineMB, int memoryBudgetMB, int targetFrameRate, string reason,
            int textureMipmapLimit = 0)
        {
            Tier = tier;
            AllowsPlayerChoice = allowsPlayerChoice;
            MemoryKillLineMB = memoryKillLineMB;
            MemoryBudgetMB = memoryBudgetMB;
            TargetFrameRate = targetFrameRate;
            TextureMipmapLimit = textureMipmapLimit;
            Reason = reason ?? string.Empty;
        }

        public override string ToString()
        {
            // Example for the desktop default: "High (player choice, 60 fps, budget 0 MB / kill 0
            // MB, mip limit 0): desktop default: the authored look".
            return $"{Tier} ({(AllowsPlayerChoice ? "player choice" : "fixed")}, {TargetFrameRate} fps, " +
                $"budget {MemoryBudgetMB} MB / kill {MemoryKillLineMB} MB, mip limit {TextureMipmapLimit}): {Reason}";
        }
    }

    /// Maps device identity to the launch-time tier. No per-frame probing.
    public static class DeviceQualityPolicy
    {
        public const int DesktopFrameRate = 60;
        /// <summary>
        /// Xbox Series is the only profile here above 60 fps.
        /// </summary>
        public const int XboxSeriesFrameRate = 120;
        public const int AppleTvFrameRate = 60;
        public const int PlayStation5FrameRate = 60;
        /// Apple TV 4K memory kill line and budget.
        public const int AppleTv4KKillLineMB = 2048;
        public const int AppleTv4KBudgetMB = 1450;
        /// Apple TV HD, unmeasured: Very Low with a smaller budget.
        public const int AppleTvHDKillLineMB = 1024;
        public const int AppleTvHDBudgetMB = 700;
        public const string AppleTvHDModel = "AppleTV5,3";
        /// tvOS mip floor: half-resolution base textures, applied once at the tier choice.
        public const int AppleTvTextureMipmapLimit = 1;
        /// <summary>
        /// Both thresholds are strict: exactly 8192 MB of RAM or exactly 2048 MB of graphics memory
        /// does not count as low end.
        /// </summary>
        public const int LowEndSystemMemoryMB = 8192;
        public const int LowEndGraphicsMemoryMB = 2048;

        public static DeviceQualityRecommendation Resolve(HardwareSnapshot hardware)
        {
            // A null snapshot throws instead of falling through to the desktop default.
            if (hardware == null)
            {
                throw new ArgumentNullException(nameof(hardware));
            }
            // Tested by runtime platform before the television flag, so this branch wins even if
            // the PlayStation 5 snapshot also reports IsTelevision.
            if (hardware.RuntimePlatform == RuntimePlatform.PS5)
            {
                return new DeviceQualityRecommendation(QualityTier.High, false, 0, 0,
                    PlayStation5FrameRate, "PlayStation 5: fixed High until a dev kit run calibrates it");
            }
            if (hardware.Platform.IsTelevision)
            {
                return ResolveAppleTv(hardware);
            }
            if (hardware.RuntimePlatform == RuntimePlatform.GameCoreXboxSeries)
            {
                return new DeviceQualityRecommendation(QualityTier.High, false, 0, 0,
                    XboxSeriesFrameRate, "Xbox Series: fixed profile");
            }
            if (hardware.IsSteamDeck)
            {
                // Deck-specific budget numbers need a Deck run, so Low carries no kill lines.
                return new DeviceQualityRecommendation(QualityTier.Low, true, 0, 0,
                    DesktopFrameRate, "Steam Deck: Low until a Deck run calibrates it (docs/performance-budgets.md)");
            }
            // A low-end desktop drops one step to Medium, not to Low, and keeps player choice. The
            // reason names whichever check fired first.
            if (IsLowEndDesktop(hardware, out string lowEndSignal))
            {
                return new DeviceQualityRecommendation(QualityTier.Medium, true, 0, 0, DesktopFrameRate,
                    "low-end desktop signal: " + lowEndSignal);
            }
            return new DeviceQualityRecommendation(QualityTier.High, true, 0, 0, DesktopFrameRate,
                "desktop default: the authored look");
        }

        /// Apple TV HD resolves to Very Low; every other Apple TV to fixed Low.
        private static DeviceQualityRecommendation ResolveAppleTv(HardwareSnapshot hardware)
        {
            // The comparison ignores case. Any other model string, including null or empty, takes
            // the 4K branch.
            if (string.Equals(hardware.DeviceModel, AppleTvHDModel, StringComparison.OrdinalIgnoreCase))
            {
                return new DeviceQualityRecommendation(QualityTier.VeryLow, false,
                    AppleTvHDKillLineMB, AppleTvHDBudgetMB, AppleTvFrameRate,
                    $"Apple TV HD: a 2 GB device, unmeasured — Very Low with the half-size budget",
                    AppleTvTextureMipmapLimit);
            }
            return new DeviceQualityRecommendation(QualityTier.Low, false, AppleTv4KKillLineMB,
                AppleTv4KBudgetMB, AppleTvFrameRate,
                $"Apple TV 4K ('{hardware.DeviceModel}'): fixed Low until a device run calibrates it",
                AppleTvTextureMipmapLimit);
        }

        /// An unknown system-RAM field (0) is not a vote; the graphics-memory vote only counts
        /// for integrated GPUs, so consumer cards on budget systems are not misclassified.
        public static bool IsLowEndDesktop(HardwareSnapshot hardware, out string signal)
        {
            // RAM is checked first, so a machine that fails both checks reports only the RAM
            // reason. Example: 4096 MB gives "4096 MB of RAM"; 16384 MB of RAM with an "Intel(R)
            // UHD Graphics" at 1024 MB gives the integrated-GPU signal instead.
            if (hardware.SystemMemoryMB > 0 && hardware.SystemMemoryMB < LowEndSystemMemoryMB)
            {
                signal = $"{hardware.SystemMemoryMB} MB of RAM";
                return true;
            }
            if (hardware.GraphicsMemoryMB > 0 && hardware.GraphicsMemoryMB < LowEndGraphicsMemoryMB &&
                IsIntegratedGpu(hardware.GraphicsDeviceName))
            {
                signal = $"integrated GPU '{hardware.GraphicsDeviceName}' with {hardware.GraphicsMemoryMB} MB";
                return true;
            }
            // signal is null whenever the result is false.
            signal = null;
            return false;
        }

        public static bool IsIntegratedGpu(string graphicsDeviceName)
        {
            // A null or empty name counts as not integrated, so the graphics-memory vote cannot
            // fire.
            if (string.IsNullOrEmpty(graphicsDeviceName))
            {
                return false;
            }
            // Case-insensitive substring tests. Intel needs the vendor word plus UHD, HD Graphics
            // or Iris; the AMD test needs a generic Radeon Graphics name or Vega. Example:
            // "Intel(R) Iris(R) Xe Graphics" is true; "AMD Radeon RX 580" is false.
            bool intelIntegrated = graphicsDeviceName.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 &&
                (graphicsDeviceName.IndexOf("UHD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 graphicsDeviceName.IndexOf("HD Graphics", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 graphicsDeviceName.IndexOf("Iris", StringComparison.OrdinalIgnoreCase) >= 0);
            bool amdIntegrated =
                graphicsDeviceName.IndexOf("Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase) >= 0 ||
                graphicsDeviceName.IndexOf("Radeon Graphics", StringComparison.OrdinalIgnoreCase) >= 0 ||
                graphicsDeviceName.IndexOf("Vega", StringComparison.OrdinalIgnoreCase) >= 0;
            return intelIntegrated || amdIntegrated;
        }
    }

    /// Persistent helper: re-applies the render resolution cap when the screen height changes
    /// and restores the project's quality state when the application quits.
    [DisallowMultipleComponent]
    internal sealed class GameQualityRuntime : MonoBehaviour
    {
        /// <summary>
        /// The one tracked instance. OnDestroy clears it, so Ensure builds a new host if the old
        /// one is destroyed.
        /// </summary>
        private static GameQualityRuntime instance;
        private int lastScreenHeight;

        /// <summary>
        /// Safe to call repeatedly: it returns early while an instance exists, and otherwise builds
        /// a host that survives scene loads.
        /// </summary>
        internal static void Ensure()
        {
            if (instance != null)
            {
                return;
            }
            var host = new GameObject("~GameQuality");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<GameQualityRuntime>();
        }

        private void Awake()
        {
            // Seeds the baseline so the first Update does not reapply the cap for a height that
            // has not changed.
            lastScreenHeight = Screen.height;
        }

        private void Update()
        {
            // Checked every frame, but only height is compared, so a change of width alone does
            // not reapply the cap.
            if (Screen.height == lastScreenHeight)
            {
                return;
            }
            lastScreenHeight = Screen.height;
            GameQualityService.ApplyRenderResolutionCap();
        }

        private void OnApplicationQuit()
        {
            GameQualityService.RestoreProjectState();
        }

        private void OnDestroy()
        {
            // Clears the static only when it points at this component, so destroying any other
            // instance leaves the tracked one in place.
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
