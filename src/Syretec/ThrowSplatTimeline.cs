using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// The timing of an item's splat after it lands, in drawings: the squashed item and its juice step through their
    /// drawings together, the squash art holds for the first two and then slides down the glass, and the whole splat holds
    /// at full brightness and then fades.
    /// </summary>
    public static class ThrowSplatTimeline
    {
        /// <summary>One drawing of the splat, in seconds: fifteen drawings a second.</summary>
        public const float DrawingSeconds = 0.066666667f;

        /// <summary>How many drawings the landing picture has.</summary>
        public const int DrawingCount = 3;

        /// <summary>When the squash art starts falling, in seconds after impact: the start of the last drawing.</summary>
        public const float FallStartSeconds = (DrawingCount - 1) * DrawingSeconds;

        /// <summary>How fast the squash art falls, in canvas heights a second.</summary>
        public const float FallScreenHeightsPerSecond = 0.018055556f;

        /// <summary>The height of the canvas the pixel art is drawn against.</summary>
        public const float ArtCanvasHeight = 2160f;

        /// <summary>The screen rendering's scale: the splat shows at sixty percent of its size.</summary>
        public const float ScreenScale = 0.6f;

        /// <summary>How long the screen rendering holds at full brightness before it fades.</summary>
        public const float ScreenHoldSeconds = 1.7f;

        /// <summary>How long the world rendering holds.</summary>
        public const float WorldHoldSeconds = 3.5f;
        public const float FadeSeconds = 0.5f;

        /// <summary>The drawing showing <paramref name="secondsSinceImpact"/>: the first on impact, the last once two
        /// drawings have passed, and that one again from then on.</summary>
        public static int DrawingAt(float secondsSinceImpact)
        {
            if (secondsSinceImpact <= 0f)
            {
                return 0;
            }
            // At 1/15 second a drawing: 0.05 s shows drawing 0, 0.1 s drawing 1, and anything from
            // about 0.133 s on drawing 2.
            return Mathf.Min(DrawingCount - 1, Mathf.FloorToInt(secondsSinceImpact / DrawingSeconds));
        }

        /// <summary>How far the squash art has fallen <paramref name="secondsSinceImpact"/> on: nothing in the first two
        /// drawings, then down at a steady speed.</summary>
        public static float FallAt(float secondsSinceImpact)
        {
            // Nothing before FallStartSeconds, about 0.133 s; the fall then grows in a straight
            // line with time.
            return Mathf.Max(0f, secondsSinceImpact - FallStartSeconds) * FallScreenHeightsPerSecond;
        }

        /// <summary>The frame of a list to show for a drawing, clamped to the list's ends; null when the list is empty.</summary>
        public static T FrameAt<T>(IReadOnlyList<T> frames, int drawing) where T : class
        {
            // A drawing past the list's end shows its last frame, so a list shorter than
            // DrawingCount still works.
            return frames is { Count: > 0 } ? frames[Mathf.Clamp(drawing, 0, frames.Count - 1)] : null;
        }

        /// <summary>How opaque the item and its splat are <paramref name="secondsSinceImpact"/> on: all of it until
        /// <paramref name="holdSeconds"/> is up, then a straight fade to nothing over the half second after.</summary>
        public static float AlphaAt(float secondsSinceImpact, float holdSeconds)
        {
            // With a 1.7 s hold, 1.95 s gives 0.5 opacity and 2.2 s or later gives 0.
            return secondsSinceImpact <= holdSeconds ? 1f : Mathf.Clamp01(1f - (secondsSinceImpact - holdSeconds) / FadeSeconds);
        }

        /// <summary>True once nothing of the splat remains to show.</summary>
        public static bool IsOver(float secondsSinceImpact, float holdSeconds)
        {
            // Ends the moment the fade reaches zero, so AlphaAt never needs to be asked past it.
            return secondsSinceImpact >= holdSeconds + FadeSeconds;
        }
    }
}
