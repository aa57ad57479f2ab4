/*
 * Sets up the arena camera's look in one call. Apply attaches a radial-vignette quad to the
 * camera, sets the shader parameters below on it, then grades the camera's post-processing volume.
 * The quad's child name marks a camera as done, so a second Apply returns before changing
 * anything. This matters because Grade adds its color boosts to the current values instead of
 * setting them. If no quad comes back, a warning is logged and grading still runs.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Arena camera look helper.
    /// Attaches a Syretec/RadialVignette frustum quad and grades the camera's volume.
    /// </summary>
    public static class VoteCombatArenaCameraLook
    {
        public const string VignetteName       = "VoteCombatArenaVignette";
        public const float  VignetteIntensity  = 0.14f;
        public const float  VignetteInner      = 0.62f;
        public const float  VignetteOuter      = 1.5f;
        public const float  ContrastBoost      = 17f;
        public const float  SaturationBoost    = 6f;
        public static readonly Color VignetteColor = new Color(0.17f, 0.115f, 0.06f, 1f);
        public const float  PostExposure       = 0.28f;
        public const float  StageVignetteIntensity = 0f;
        public const float  StageBloomThreshold    = 1.2f;
        public const float  StageBloomIntensity    = 0.1f;

        public static void Apply(Camera camera)
        {
            if (camera == null)
            {
                return;
            }

            // Without this early return, each call would stack the boosts: a saturation of 0 would
            // become 6, then 12.
            if (camera.transform.Find(VignetteName) != null)
            {
                return;
            }

            var shader = Shader.Find("Syretec/RadialVignette");
            var quad   = CameraFrustumQuad.Attach(camera, shader, VignetteName);
            if (quad != null)
            {
                quad.Material.SetColor("_Color",      VignetteColor);
                quad.Material.SetFloat("_Intensity",  VignetteIntensity);
                quad.Material.SetFloat("_InnerRadius", VignetteInner);
                quad.Material.SetFloat("_OuterRadius", VignetteOuter);
            }
            else
            {
                Debug.LogWarning("[VoteCombatStage] Syretec/RadialVignette not found; the stage keeps an unvignetted frame");
            }

            Grade(camera);
        }

        public static readonly Vector4 BlackLift = new Vector4(1f, 1f, 1.015f, 0.009f);
        public static readonly Color SplitShadows = new Color(0.50f, 0.49f, 0.49f, 1f);
        public static readonly Color SplitHighlights = new Color(0.57f, 0.52f, 0.44f, 1f);
        public const float WhiteBalanceTemperature = 3f;

        /// <summary>
        /// Grades this camera's volume: volume vignette off, softer bloom, boosted color
        /// adjustments, lifted black point, warmer white balance and split toning.
        /// </summary>
        private static void Grade(Camera camera)
        {
            // Searches the camera and its children, inactive ones included, and takes the first
            // Volume found. With no volume or no shared profile there is nothing to grade.
            var volume = camera.GetComponentInChildren<Volume>(true);
            if (volume == null || volume.sharedProfile == null)
            {
                return;
            }

            // In URP, reading profile rather than sharedProfile gives this volume its own profile
            // instance, so the edits below stay off the shared asset.
            var profile = volume.profile;

            if (profile.TryGet<Vignette>(out var vignette))
            {
                // The volume vignette is set to zero, so only the quad darkens the edges.
                vignette.intensity.Override(StageVignetteIntensity);
            }

            if (profile.TryGet<Bloom>(out var bloom))
            {
                bloom.threshold.Override(StageBloomThreshold);
                bloom.intensity.Override(StageBloomIntensity);
            }

            if (profile.TryGet<ColorAdjustments>(out var color))
            {
                // These are offsets on the profile's current values: a saturation of 10 becomes
                // 16, a contrast of 0 becomes 17, and a post exposure of 0 becomes 0.28.
                color.saturation.Override(color.saturation.value + SaturationBoost);
                color.contrast.Override(color.contrast.value + ContrastBoost);
                color.postExposure.Override(color.postExposure.value + PostExposure);
            }

            // Black-point lift: lifts near-black tones; leaves highlight curve ~1.
            if (!profile.TryGet<LiftGammaGain>(out var lgg))
            {
                // A component missing from the profile is added with its overrides off, so only
                // the parameters overridden below take effect. The same pattern applies to white
                // balance and split toning.
                lgg = profile.Add<LiftGammaGain>(false);
            }
            lgg.lift.Override(BlackLift);

            if (!profile.TryGet<WhiteBalance>(out var wb))
            {
                wb = profile.Add<WhiteBalance>(false);
            }
            wb.temperature.Override(WhiteBalanceTemperature);

            if (!profile.TryGet<SplitToning>(out var split))
            {
                split = profile.Add<SplitToning>(false);
            }
            split.shadows.Override(SplitShadows);
            split.highlights.Override(SplitHighlights);
            // A balance of 0 keeps the split between the shadow and highlight tints centered.
            split.balance.Override(0f);
        }
    }
}
