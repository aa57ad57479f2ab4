using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Syretec.Quality
{
    /// <summary>
    /// The game-wide quality authority. Resolves the tier once, then applies it as separate
    /// gears:
    ///
    /// <list type="bullet">
    ///   <item><description>Unity's Quality level — the engine's own presets, so every tier is one
    ///     named level in ProjectSettings → Quality.</description></item>
    ///   <item><description>Texture mipmap limit — the device recommendation's limit.</description></item>
    ///   <item><description>Frame pacing — vSync vs an explicit cap, because a TV that caps itself
    ///     must not be asked to cap on top.</description></item>
    ///   <item><description>Internal resolution — URP render scale taken as a *ceiling* so a 720p
    ///     panel with an authored 2× scale doesn't render far past its own resolution.</description></item>
    /// </list>
    /// </summary>
    public static class GameQualityService
    {
        /// <summary>Fires after any quality facet changes, so open panes re-read the snapshot.</summary>
        public static event Action Changed;

        public static bool IsInitialized { get; private set; }

        /// <summary>What the device can do; null until Initialize runs.</summary>
        public static DeviceQualityRecommendation Recommendation { get; private set; }

        /// <summary>The tier the player asked for, or <see cref="QualityTierSelection.Auto"/>.</summary>
        public static QualityTierSelection Requested { get; private set; } = QualityTierSelection.Auto;

        /// <summary>The tier actually applied — the request, capped by the device.</summary>
        public static QualityTier EffectiveTier { get; private set; } = QualityTier.High;

        public static QualityTierProfile Profile => QualityTierProfile.For(EffectiveTier);

        /// <summary>False when the device, not the request, decided the tier.</summary>
        public static bool AllowsPlayerChoice => Recommendation == null || Recommendation.AllowsPlayerChoice;

        /// <summary>
        /// Boots the tier system before any scene is loaded — so every scene goes through it
        /// automatically.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Resolve the device before anything else, so the runtime object created next finds
            // the tier already applied.
            Initialize(HardwareSnapshot.Capture());
            GameQualityRuntime.Ensure();
        }

        /// <summary>
        /// Resolves the device and applies the saved (or auto) selection. Safe to call again — a
        /// test re-initialises against a snapshot to check a device's behaviour.
        /// </summary>
        public static void Initialize(HardwareSnapshot hardware)
        {
            Recommendation = DeviceQualityPolicy.Resolve(hardware);
            IsInitialized = true;
            Debug.Log($"[Quality] device {hardware} → {Recommendation}");
            // Not persisted, because startup only re-applies what was already saved; writing it
            // back would gain nothing.
            Apply(GameSettings.QualityTierSelection, persist: false);
        }

        /// <summary>Applies a selection and saves it unless told not to.</summary>
        public static void Apply(QualityTierSelection selection, bool persist = true)
        {
            EnsureInitialized();
            Requested = selection;
            // A test pin replaces the resolved tier, but Requested still records the player's
            // selection so the settings pane stays truthful.
            var tier = testOverride
                       ?? ResolveEffectiveTier(selection, Recommendation);
            ApplyQualityLevel(tier);
            ApplyTextureMipmapLimit();
            // EffectiveTier is set after the level and mipmap changes but before the pacing and
            // resolution steps, which read Profile and so need the new tier.
            EffectiveTier = tier;

            ApplyFramePacing();
            ApplyRenderResolutionCap();
            // Only the selection is saved, never the effective tier, so "Auto" survives on a
            // device that overrides it.
            if (persist)
            {
                GameSettings.QualityTierSelection = selection;
                GameSettings.Save();
            }

            Debug.Log($"[Quality] {Describe()}");
            // Listeners run last, after every facet and the save are done, so they read a complete
            // snapshot.
            Changed?.Invoke();
        }

        /// <summary>
        /// What the request is worth on this device: a player's choice on a device that may choose,
        /// otherwise the device's own recommendation.
        /// </summary>
        public static QualityTier ResolveEffectiveTier(QualityTierSelection selection,
                                                       DeviceQualityRecommendation recommendation)
        {
            if (recommendation == null)
            {
                // With no recommendation there is no device cap, so Auto falls back to High and an
                // explicit tier is used as it stands.
                return selection.IsAuto ? QualityTier.High : selection.Tier;
            }
            // A device that forbids choice ignores even an explicit request, so a saved "High"
            // still yields the device's tier there.
            if (selection.IsAuto || !recommendation.AllowsPlayerChoice)
            {
                return recommendation.Tier;
            }
            return selection.Tier;
        }

        /// <summary>Vsync first, then the cap — <c>targetFrameRate</c> is ignored while vSync is on.</summary>
        public static void ApplyFramePacing()
        {
            EnsureInitialized();
            var television = PlatformCapabilities.Current.IsTelevision;
            // A player's explicit target may raise or lower the cap on a device that lets them choose;
            // a device that doesn't keeps its own. Either way vSync still wins below.
            var targetFrameRate = Recommendation.AllowsPlayerChoice
                ? GameSettings.FrameRateLimit
                : Recommendation.TargetFrameRate;
            // A television never gets vSync, because it paces frames itself; elsewhere vSync
            // follows the player setting.
            QualitySettings.vSyncCount = !television && GameSettings.VsyncEnabled ? 1 : 0;
            // Zero or a negative value means "no cap", which Unity expresses as -1.
            Application.targetFrameRate = targetFrameRate > 0 ? targetFrameRate : -1;
        }

        /// <summary>
        /// Caps internal resolution to <see cref="QualityTierProfile.MaxInternalHeight"/>.
        /// The authored scale is the ceiling, never exceeded. The authored scale of each asset is
        /// recorded the first time it is seen, and every change re-derives from that value — never
        /// from the current, possibly already-capped, value.
        /// </summary>
        public static void ApplyRenderResolutionCap()
        {
            var asset = UnityEngine.Rendering.Universal.UniversalRenderPipeline.asset;
            if (asset == null)
            {
                return;
            }
            // The first scale seen for an asset is taken as authored; recording it again later
            // would capture an already-capped value.
            if (!authoredRenderScales.TryGetValue(asset, out var authoredScale))
            {
                authoredScale = asset.renderScale;
                authoredRenderScales[asset] = authoredScale;
            }
            asset.renderScale = RenderScaleFor(Profile.MaxInternalHeight,
                UnityEngine.Screen.height, authoredScale);
        }

        public static float RenderScaleFor(int maxInternalHeight, int screenHeight, float authoredScale)
        {
            // A zero height means the tier is uncapped, and a zero screen height cannot be
            // divided, so the authored scale passes through unchanged.
            if (maxInternalHeight <= 0 || screenHeight <= 0)
            {
                return authoredScale;
            }
            // Example: a 1080 cap on a 2160-pixel screen gives 0.5; with an authored scale of 1.0
            // the result is 0.5, and with an authored 0.4 it stays 0.4.
            var resolvedScale = (float)maxInternalHeight / screenHeight;
            // The clamp keeps the result within 0.25 to 2 even when the cap is tiny or the
            // authored value is out of range.
            return Mathf.Clamp(Mathf.Min(authoredScale, resolvedScale), 0.25f, 2f);
        }

        public static string Describe()
        {
            var asset = UnityEngine.Rendering.Universal.UniversalRenderPipeline.asset;
            // Guards against a project with no quality levels; otherwise the index lookup would
            // throw.
            var levelName = QualitySettings.names.Length > 0
                ? QualitySettings.names[QualitySettings.GetQualityLevel()]
                : "?";
            return $"tier {EffectiveTier} (requested {Requested}, level '{levelName}'), "
                   + $"targetFrameRate {Application.targetFrameRate}, "
                   + $"vSync {QualitySettings.vSyncCount}, "
                   + $"renderScale {(asset != null ? asset.renderScale.ToString("F2") : "n/a")} "
                   + $"at {Screen.width}x{Screen.height}, "
                   + $"mipmapLimit {QualitySettings.globalTextureMipmapLimit}";
        }

        /// <summary>
        /// Tests, and only tests, pin the effective tier — so they exercise a known tier on
        /// whatever machine runs the suite.
        /// </summary>
        public static void SetForTests(QualityTier? tier)
        {
            testOverride = tier;
            // Before initialization the pin is only stored, and the first Initialize will pick it
            // up.
            if (IsInitialized)
            {
                Apply(GameSettings.QualityTierSelection, persist: false);
            }
        }

        private static void ApplyQualityLevel(QualityTier tier)
        {
            // Levels are found by name, not index, so reordering the levels in ProjectSettings
            // doesn't change which one a tier gets.
            var index = Array.IndexOf(QualitySettings.names, tier.QualityLevelName());
            if (index < 0)
            {
                Debug.LogError($"[Quality] no quality level named '{tier.QualityLevelName()}' — "
                               + "ProjectSettings → Quality must carry one level per QualityTier");
                return;
            }
            // Only the first level ever seen is recorded, so RestoreProjectState returns to the
            // state from before any change.
            if (qualityLevelAtEntry == null)
            {
                qualityLevelAtEntry = QualitySettings.GetQualityLevel();
            }
            // Setting the same level again would re-run its expensive changes for nothing.
            if (QualitySettings.GetQualityLevel() != index)
            {
                QualitySettings.SetQualityLevel(index, applyExpensiveChanges: true);
            }
        }

        private static void ApplyTextureMipmapLimit()
        {
            if (mipmapLimitAtEntry == null)
            {
                mipmapLimitAtEntry = QualitySettings.globalTextureMipmapLimit;
            }
            // With no recommendation the limit is 0, i.e. full-resolution textures.
            var authorized = Recommendation != null
                ? Recommendation.TextureMipmapLimit
                : 0;
            if (QualitySettings.globalTextureMipmapLimit != authorized)
            {
                QualitySettings.globalTextureMipmapLimit = authorized;
            }
        }

        /// <summary>Keeps Settings mutation usable in a standalone scene — the lifecycle manager
        /// normally resolves the device first. Idempotent, so it can't double-apply.</summary>
        private static void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                Initialize(HardwareSnapshot.Capture());
            }
        }

        /// <summary>
        /// Restores the Unity project state quality code changed — the authored render scales of every
        /// pipeline asset, and the mipmap limit and quality level recorded on first change.
        /// </summary>
        internal static void RestoreProjectState()
        {
            // A null check is used because a destroyed asset can still sit in the dictionary as a
            // key.
            foreach (var pair in authoredRenderScales)
            {
                if (pair.Key != null)
                {
                    pair.Key.renderScale = pair.Value;
                }
            }
            authoredRenderScales.Clear();
            if (mipmapLimitAtEntry != null)
            {
                if (QualitySettings.globalTextureMipmapLimit != mipmapLimitAtEntry.Value)
                {
                    QualitySettings.globalTextureMipmapLimit = mipmapLimitAtEntry.Value;
                }
                mipmapLimitAtEntry = null;
            }
            if (qualityLevelAtEntry != null)
            {
                if (QualitySettings.GetQualityLevel() != qualityLevelAtEntry.Value)
                {
                    // The expensive changes are skipped when restoring.
                    QualitySettings.SetQualityLevel(qualityLevelAtEntry.Value, applyExpensiveChanges: false);
                }
                qualityLevelAtEntry = null;
            }
        }

        /// <summary>Editor playmode boots in-process with static fields intact — without this a
        /// cached Requested would silently reapply the previous run's setting on the next recompile.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            IsInitialized = false;
            Recommendation = null;
            Requested = QualityTierSelection.Auto;
            EffectiveTier = QualityTier.High;
            testOverride = null;
            // Subscribers from the previous play session are dropped too, so they can't be called
            // into stale objects.
            Changed = null;
            authoredRenderScales.Clear();
            mipmapLimitAtEntry = null;
            qualityLevelAtEntry = null;
        }

        private static QualityTier? testOverride;
        private static int?  mipmapLimitAtEntry;
        private static int?  qualityLevelAtEntry;

        /// <summary>Per-asset render scale, recorded when first captured so the cap can be re-derived against
        /// the immutable authored baseline.</summary>
        private static readonly Dictionary<UniversalRenderPipelineAsset, float> authoredRenderScales = new Dictionary<UniversalRenderPipelineAsset, float>();
    }
}
