using UnityEngine;

namespace Syretec.VoiceSelect
{
    /// <summary>
    /// The clock for the voice picker's motions: unscaled time, unless it is held at a fixed moment with <see cref="HoldAt"/>.
    /// </summary>
    public static class VoiceMotionClock
    {
        //  The accessors.
        public static float Now { get { return held.HasValue ? held.Value : Time.unscaledTime; } }

        /// <summary>
        /// While held, Now returns this fixed moment instead of unscaled time, so every motion
        /// poses at that instant.
        /// </summary>
        internal static void HoldAt(float seconds)
        {
            held = seconds;
        }

        /// <summary>
        /// Release returns Now to Time.unscaledTime.
        /// </summary>
        internal static void Release()
        {
            held = null;
        }

        //  The internals.
        private static float? held = null;
    }
}
