/*
 * Holds the visual settings for each tier as four fixed, read-only profiles built once when the
 * type is first used. For maps a tier to its shared profile, and GameQualityService.Profile reads
 * it for the effective tier. ApplyRenderResolutionCap passes MaxInternalHeight into
 * RenderScaleFor. Going up the tiers, the resolution ceiling lifts, anti-aliasing and soft-shadow
 * quality step up, and the chicken and flame budgets grow.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Syretec.Quality
{
    /// <summary>
    /// What a tier costs in *visual* terms — the authored choices URP asset tiers can't express,
    /// because they're global rather than per-effect.
    /// </summary>
    public sealed class QualityTierProfile
    {
        public QualityTier Tier { get; }

        /// <summary>
        /// Internal-resolution ceiling as a height in pixels; 0 means native, uncapped.
        /// </summary>
        public int MaxInternalHeight { get; }
        /// <summary>
        /// VeryLow alone uses FXAA; every other tier uses SMAA and differs only in
        /// AntialiasingQuality.
        /// </summary>
        public AntialiasingMode Antialiasing { get; }
        public AntialiasingQuality AntialiasingQuality { get; }
        public bool TiltShift { get; }
        public bool Bloom { get; }

        /// <summary>
        /// Only VeryLow asks for hard shadows, yet its soft-shadow quality is still set, at Low.
        /// </summary>
        public LightShadows KeyLightShadows { get; }
        public SoftShadowQuality KeyLightSoftShadows { get; }

        /// <summary>
        /// Concurrent chicken ceiling.
        /// </summary>
        public int ChickenBudget { get; }

        /// <summary>
        /// Intensity scale for the flame overlay fields.
        /// </summary>
        public int FlameOverlayDensity { get; }

        /// <summary>
        /// Private, so the four static fields below are the only instances, and For hands out those
        /// same objects on every call.
        /// </summary>
        private QualityTierProfile(QualityTier tier, int maxInternalHeight,
                                   AntialiasingMode antialiasing, AntialiasingQuality antialiasingQuality,
                                   bool tiltShift, bool bloom,
                                   LightShadows keyLightShadows, SoftShadowQuality keyLightSoftShadows,
                                   int chickenBudget, int flameOverlayDensity)
        {
            Tier = tier;
            MaxInternalHeight = maxInternalHeight;
            Antialiasing = antialiasing;
            AntialiasingQuality = antialiasingQuality;
            TiltShift = tiltShift;
            Bloom = bloom;
            KeyLightShadows = keyLightShadows;
            KeyLightSoftShadows = keyLightSoftShadows;
            ChickenBudget = chickenBudget;
            FlameOverlayDensity = flameOverlayDensity;
        }

        /// <summary>
        /// Any value not matched above falls to High, so an out-of-range cast such as
        /// (QualityTier)7 gets the High profile rather than throwing as the QualityTiers helpers
        /// do.
        /// </summary>
        public static QualityTierProfile For(QualityTier tier) => tier switch
        {
            QualityTier.VeryLow => VeryLow,
            QualityTier.Low => Low,
            QualityTier.Medium => Medium,
            _ => High,
        };

        /// <summary>
        /// With a 1080 ceiling, RenderScaleFor on a 2160-line screen yields 1080/2160 = 0.5 unless
        /// the authored scale is already lower; on a 1080-line screen it yields 1.0, so the
        /// authored scale is kept unless it is above 1.
        /// </summary>
        private static readonly QualityTierProfile VeryLow = new QualityTierProfile(
            QualityTier.VeryLow, maxInternalHeight: 1080,
            antialiasing: AntialiasingMode.FastApproximateAntialiasing,
            antialiasingQuality: AntialiasingQuality.Low,
            tiltShift: false, bloom: false,
            keyLightShadows: LightShadows.Hard,
            keyLightSoftShadows: SoftShadowQuality.Low,
            chickenBudget: 30, flameOverlayDensity: 6);

        private static readonly QualityTierProfile Low = new QualityTierProfile(
            QualityTier.Low, maxInternalHeight: 1440,
            antialiasing: AntialiasingMode.SubpixelMorphologicalAntiAliasing,
            antialiasingQuality: AntialiasingQuality.Low,
            tiltShift: false, bloom: true,
            keyLightShadows: LightShadows.Soft,
            keyLightSoftShadows: SoftShadowQuality.Low,
            chickenBudget: 50, flameOverlayDensity: 8);

        /// <summary>
        /// A zero height makes RenderScaleFor return the authored scale untouched, so Medium and
        /// High render at native resolution. They differ in AA and soft-shadow quality and in
        /// budgets: 75 vs 100 chickens, flame density 10 vs 12.
        /// </summary>
        private static readonly QualityTierProfile Medium = new QualityTierProfile(
            QualityTier.Medium, maxInternalHeight: 0,
            antialiasing: AntialiasingMode.SubpixelMorphologicalAntiAliasing,
            antialiasingQuality: AntialiasingQuality.Medium,
            tiltShift: true, bloom: true,
            keyLightShadows: LightShadows.Soft,
            keyLightSoftShadows: SoftShadowQuality.Medium,
            chickenBudget: 75, flameOverlayDensity: 10);

        private static readonly QualityTierProfile High = new QualityTierProfile(
            QualityTier.High, maxInternalHeight: 0,
            antialiasing: AntialiasingMode.SubpixelMorphologicalAntiAliasing,
            antialiasingQuality: AntialiasingQuality.High,
            tiltShift: true, bloom: true,
            keyLightShadows: LightShadows.Soft,
            keyLightSoftShadows: SoftShadowQuality.High,
            chickenBudget: 100, flameOverlayDensity: 12);
    }
}
