using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    /// <summary>Where the usable picture sits on a screen. A television gets a wider inset;
    /// anywhere else keeps a small margin.</summary>
    public static class TvSafeArea
    {
        public const float TelevisionInset = 0.05f;
        public const float DefaultInset = 0.02f;

        public static float InsetFraction(bool isTelevision)
            => isTelevision ? TelevisionInset : DefaultInset;

        /// <summary>
        /// The inset applies to each side, so SafeSize removes it twice: a 1920×1080 television
        /// canvas has a 96×54 inset and a 1728×972 safe size.
        /// </summary>
        public static Vector2 Inset(Vector2 canvasSize, bool isTelevision)
            => canvasSize * InsetFraction(isTelevision);

        public static Vector2 SafeSize(Vector2 canvasSize, bool isTelevision)
            => canvasSize - 2f * Inset(canvasSize, isTelevision);
    }
}
