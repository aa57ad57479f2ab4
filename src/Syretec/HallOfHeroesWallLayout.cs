using System;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Geometry for the endless prestige wall, in 1080p reference UI units.
    /// Pure — the gallery passes measured extents in.
    /// </summary>
    public static class HallOfHeroesWallLayout
    {
        public const float ReferenceHeight = 1080f;

        public const float EloilX = -470f;
        public const float LivePolaroidX = 380f;
        public const float LivePolaroidCentreY = 490f;
        public const float LivePolaroidHeight = 560f;

        public const float FirstStoneX = 1500f;
        public const float StoneSpacing = 560f;
        public const float StonePolaroidCentreY = 375f;
        public const float StonePolaroidHeight = 420f;
        public const float PlaqueCentreY = 690f;
        public const float StoneViewOffset = -280f;

        public const int PlainPanStones = 6;

        /// <summary>Centre X of any stone, derived from its prestige number.</summary>
        public static double StoneX(long number)
        {
            // Example: stone 1 sits at 1500 and stone 3 at 1500 + 2 × 560 = 2620. Double math
            // keeps very large prestige numbers exact enough to place.
            return FirstStoneX + (number - 1) * (double)StoneSpacing;
        }

        public static double ViewXForStone(long number)
        {
            // The view rests 280 units left of the stone's centre, half a spacing.
            return StoneX(number) + StoneViewOffset;
        }

        /// <summary>
        /// Inclusive prestige range near cameraX, with one stone of margin
        /// beyond each viewport edge.
        /// </summary>
        public static (long First, long Last) VisibleStones(double cameraX, double halfWidth)
        {
            // One extra spacing beyond each half-width keeps stones bound just before they scroll
            // into view.
            var margin = halfWidth + StoneSpacing;
            // Example: cameraX 1500 and halfWidth 960 give a margin of 1520; first = ceil(-1520 /
            // 560) + 1 = -1, clamped to 1, and last = floor(1520 / 560) + 1 = 3.
            var first = (long)Math.Ceiling((cameraX - margin - FirstStoneX) / StoneSpacing) + 1;
            var last = (long)Math.Floor((cameraX + margin - FirstStoneX) / StoneSpacing) + 1;
            // Only First is clamped, so far left of the wall Last can fall below First and the
            // range is empty.
            return (Math.Max(1, first), last);
        }

        /// <summary>Travel time grows with the log of the stones crossed.</summary>
        public static float TravelSeconds(double fromX, double toX)
        {
            var stones = Math.Abs(toX - fromX) / StoneSpacing;
            // Examples: 9 stones give 1.6 + 0.8 = 2.4 s and 999 stones give 4.0 s. A zero-length
            // move gives 1.6 s, which the clamp raises to 1.8 s. The 4.5 s cap starts near 4200
            // stones.
            var seconds = 1.6f + 0.8f * (float)Math.Log10(1.0 + stones);
            return Mathf.Clamp(seconds, 1.8f, 4.5f);
        }

        /// <summary>View X at t of a travel from fromX to toX.</summary>
        public static double TravelPosition(double fromX, double toX, float t)
        {
            t = Mathf.Clamp01(t);
            var distance = Math.Abs(toX - fromX);
            var stones = distance / StoneSpacing;
            // Short pans use a plain smoothstep ease.
            if (stones <= 6.0)
            {
                return fromX + (toX - fromX) * EaseInOut(t);
            }

            // Longer journeys decay towards the destination with a falloff
            // that rises with the distance.
            var exponent = Math.Min(6.0, 2.0 + 1.3 * Math.Log10(stones));
            // At t = 1 SoftStart is exactly 1, so remaining is 0 and the pan ends exactly on toX.
            var remaining = Math.Pow(1.0 - SoftStart(t), exponent);
            return toX - (toX - fromX) * remaining;
        }

        /// <summary>
        /// Duration of the pan back over the stones before the given one.
        /// </summary>
        public static float PanBackSeconds(long fromStone)
        {
            // Stone 1 or anything lower has nothing behind it and gets no pan.
            var stonesBetween = Math.Max(0L, fromStone - 1);
            if (stonesBetween == 0)
            {
                return 0f;
            }

            // Example: stone 2 gives 3.4 s and stone 16 gives 23 s; from stone 17 the 24 s cap
            // applies.
            return Mathf.Min(24f, 2f + 1.4f * stonesBetween);
        }

        /// <summary>
        /// Smoothstep: 0 and 1 are fixed, and 0.5 maps to 0.5.
        /// </summary>
        public static float EaseInOut(float t) => t * t * (3f - 2f * t);

        // Quadratic start blending into linear, rescaled so t = 1 lands at 1.
        private static double SoftStart(float t)
        {
            // At t = 0.1 both branches give 0.05 with slope 1, so the velocity does not jump where
            // they join.
            var soft = t < 0.1 ? t * t / 0.2 : t - 0.05;
            return soft / 0.95;
        }
    }
}
