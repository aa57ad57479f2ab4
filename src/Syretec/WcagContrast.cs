using System;
using UnityEngine;

namespace Syretec
{
    /// <summary>The WCAG 2.x contrast math — relative luminance over sRGB-linearized channels
    /// and the (L_max + 0.05) / (L_min + 0.05) ratio the 4.5:1 (normal text) and 3:1 (large
    /// text) thresholds are phrased on.</summary>
    public static class WcagContrast
    {
        /// <summary>Inverse sRGB companding of one 0-1 channel.</summary>
        public static double Linear(double channel)
        {
            // 0.04045 is the sRGB break point: values at or below it are linear; above it follow
            // the 2.4 power curve.
            return channel <= 0.04045
                ? channel / 12.92
                : Math.Pow((channel + 0.055) / 1.055, 2.4);
        }

        /// <summary>Inverse sRGB companding of one 8-bit channel.</summary>
        public static double Linear(byte channel)
        {
            // Example: 128 gives 0.502, which linearizes to about 0.216.
            return Linear(channel / 255.0);
        }

        /// <summary>WCAG relative luminance of a color's rgb channels (alpha ignored).</summary>
        public static float Luminance(Color32 c)
        {
            return (float)LuminanceOf(c);
        }

        /// <summary>WCAG relative luminance of a color's rgb channels (alpha ignored).</summary>
        public static float Luminance(Color c)
        {
            return (float)LuminanceOf(c);
        }

        /// <summary>WCAG contrast ratio between two opaque colors, in [1, 21].</summary>
        public static float Ratio(Color32 a, Color32 b)
        {
            return Ratio(LuminanceOf(a), LuminanceOf(b));
        }

        /// <summary>WCAG contrast ratio between two opaque colors, in [1, 21].</summary>
        public static float Ratio(Color a, Color b)
        {
            return Ratio(LuminanceOf(a), LuminanceOf(b));
        }

        private static float Ratio(double la, double lb)
        {
            // Ordering by max and min makes the ratio symmetric. Example: white on black is 1.05 /
            // 0.05 = 21.
            return (float)((Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05));
        }

        private static double LuminanceOf(Color32 c)
        {
            // Green weighs most; the weights sum to 1, so white has luminance 1.
            return 0.2126 * Linear(c.r) + 0.7152 * Linear(c.g) + 0.0722 * Linear(c.b);
        }

        private static double LuminanceOf(Color c)
        {
            return 0.2126 * Linear(c.r) + 0.7152 * Linear(c.g) + 0.0722 * Linear(c.b);
        }
    }
}
