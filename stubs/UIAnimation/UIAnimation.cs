// Stand-in for the UIAnimation plug-in: a button animator that records which animation was asked for and plays nothing.
using UnityEngine;

namespace UIAnimation
{
    /// <summary>The animation kinds a UIAButton can play.</summary>
    public enum InteractiveData
    {
        None = 0,
        Bounce = 1,
        Pulse = 2,
        Shake = 3,
        Scale = 4
    }

    public partial class UIAButton : MonoBehaviour
    {
        public InteractiveData LastAnimation { get; private set; }
        public string LastAnimationName { get; private set; }
        public int PlayCount { get; private set; }

        public bool Initialized { get; private set; }

        /// <summary>Readies the animator (caches its rest pose in the plug-in).</summary>
        public void Initialize() { Initialized = true; }

        public void PlayAnimation(InteractiveData data, string animationName)
        {
            LastAnimation = data;
            LastAnimationName = animationName;
            PlayCount++;
        }
    }
}
