// Stand-in for Feel's URP post-processing shakers (MoreMountains.FeedbacksForThirdParty): components that hold their settings; no rendering here.
using UnityEngine;

namespace MoreMountains.FeedbacksForThirdParty
{
    /// <summary>Shakes a volume's chromatic aberration intensity (nothing is drawn here).</summary>
    public class MMChromaticAberrationShaker_URP : MonoBehaviour
    {
        public float ShakeDuration = 0.2f;
        public float RemapIntensityZero = 0f;
        public float RemapIntensityOne = 1f;
    }

    /// <summary>Shakes a volume's vignette intensity (nothing is drawn here).</summary>
    public class MMVignetteShaker_URP : MonoBehaviour
    {
        public float ShakeDuration = 0.2f;
        public float RemapIntensityZero = 0f;
        public float RemapIntensityOne = 0.1f;
    }
}
