using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Syretec.RewardReveal
{
    /// <summary>
    /// Reads a colour written the CSS way, as item data declares it: <c>#rgb</c>, <c>#rgba</c>,
    /// <c>#rrggbb</c>, <c>#rrggbbaa</c> (the <c>#</c> may be left off), <c>rgb(r, g, b)</c>,
    /// <c>rgba(r, g, b, a)</c> (channels 0-255 or percentages, alpha 0-1 or a percentage) or one of
    /// the common CSS colour names. Case and surrounding spaces do not matter.
    /// </summary>
    public static class CssColor
    {
        /// <summary>
        /// Values are hex without the '#' and go through TryParseHex. Lookup ignores case.
        /// "transparent" has eight digits, so its alpha is 0.
        /// </summary>
        private static readonly Dictionary<string, string> Named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "black", "000000" }, { "silver", "c0c0c0" }, { "gray", "808080" }, { "grey", "808080" },
            { "white", "ffffff" }, { "maroon", "800000" }, { "red", "ff0000" }, { "purple", "800080" },
            { "fuchsia", "ff00ff" }, { "magenta", "ff00ff" }, { "green", "008000" }, { "lime", "00ff00" },
            { "olive", "808000" }, { "yellow", "ffff00" }, { "navy", "000080" }, { "blue", "0000ff" },
            { "teal", "008080" }, { "aqua", "00ffff" }, { "cyan", "00ffff" }, { "orange", "ffa500" },
            { "gold", "ffd700" }, { "pink", "ffc0cb" }, { "brown", "a52a2a" }, { "violet", "ee82ee" },
            { "indigo", "4b0082" }, { "crimson", "dc143c" }, { "coral", "ff7f50" }, { "salmon", "fa8072" },
            { "tan", "d2b48c" }, { "beige", "f5f5dc" }, { "ivory", "fffff0" }, { "khaki", "f0e68c" },
            { "lavender", "e6e6fa" }, { "turquoise", "40e0d0" }, { "chocolate", "d2691e" },
            { "darkred", "8b0000" }, { "darkgreen", "006400" }, { "darkblue", "00008b" },
            { "lightblue", "add8e6" }, { "lightgreen", "90ee90" }, { "lightgray", "d3d3d3" },
            { "lightgrey", "d3d3d3" }, { "darkgray", "a9a9a9" }, { "darkgrey", "a9a9a9" },
            { "skyblue", "87ceeb" }, { "forestgreen", "228b22" }, { "firebrick", "b22222" },
            { "goldenrod", "daa520" }, { "sienna", "a0522d" }, { "orchid", "da70d6" },
            { "plum", "dda0dd" }, { "hotpink", "ff69b4" }, { "slategray", "708090" },
            { "slategrey", "708090" }, { "steelblue", "4682b4" }, { "royalblue", "4169e1" },
            { "seagreen", "2e8b57" }, { "tomato", "ff6347" }, { "wheat", "f5deb3" },
            { "transparent", "00000000" },
        };

        public static bool TryParse(string text, out Color color)
        {
            // Every failed parse leaves white in color.
            color = Color.white;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string s = text.Trim();

            // Names are tried before anything else. Text that starts with "rgb" never falls back
            // to hex, even when the function form fails.
            if (Named.TryGetValue(s, out string namedHex)) return TryParseHex(namedHex, out color);
            if (s.StartsWith("rgb", StringComparison.OrdinalIgnoreCase)) return TryParseFunction(s, out color);
            return TryParseHex(s.StartsWith("#") ? s.Substring(1) : s, out color);
        }

        private static bool TryParseHex(string hex, out Color color)
        {
            color = Color.white;
            foreach (char c in hex)
            {
                // Only hex digits get past this check, so Convert in Digit and Byte cannot throw.
                // An empty string passes here and then fails on its length.
                if (!Uri.IsHexDigit(c)) return false;
            }

            int r, g, b, a = 255;
            switch (hex.Length)
            {
                case 3:
                case 4:
                    // Each short digit stands for two: "f80" is "ff8800".
                    r = Digit(hex[0]) * 17;
                    // For example, 8 * 17 = 136, which is 0x88.
                    g = Digit(hex[1]) * 17;
                    b = Digit(hex[2]) * 17;
                    if (hex.Length == 4) a = Digit(hex[3]) * 17;
                    break;
                case 6:
                case 8:
                    r = Byte(hex, 0);
                    g = Byte(hex, 2);
                    b = Byte(hex, 4);
                    if (hex.Length == 8) a = Byte(hex, 6);
                    break;
                default:
                    return false;
            }
            // Channels are 0..255 here; 0x80 = 128 gives about 0.502.
            color = new Color(r / 255f, g / 255f, b / 255f, a / 255f);
            return true;
        }

        private static bool TryParseFunction(string s, out Color color)
        {
            color = Color.white;
            int open = s.IndexOf('(');
            int close = s.LastIndexOf(')');
            // The last ')' closes the call, and any text after it is ignored.
            if (open < 0 || close <= open) return false;
            string name = s.Substring(0, open).Trim().ToLowerInvariant();
            // "rgb" and "rgba" are interchangeable: each accepts three or four parts.
            if (name != "rgb" && name != "rgba") return false;

            // Commas, spaces and '/' all separate, so "rgb(1, 2, 3)", "rgb(1 2 3)" and "rgb(1 2 3
            // / 50%)" read alike.
            string[] parts = s.Substring(open + 1, close - open - 1)
                .Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 && parts.Length != 4) return false;

            var channels = new float[3];
            for (int i = 0; i < 3; i++)
            {
                if (!TryChannel(parts[i], 255f, out channels[i])) return false;
            }
            float alpha = 1f;
            // Alpha's full value is 1, so "0.5" and "50%" both give 0.5.
            if (parts.Length == 4 && !TryChannel(parts[3], 1f, out alpha)) return false;

            color = new Color(channels[0], channels[1], channels[2], alpha);
            return true;
        }

        // A number out of full (255 for colour, 1 for alpha) or a percentage, as a 0..1 share.
        private static bool TryChannel(string part, float full, out float value)
        {
            value = 0f;
            bool percent = part.EndsWith("%");
            string number = percent ? part.Substring(0, part.Length - 1) : part;
            // Invariant culture keeps '.' as the decimal point whatever the device locale.
            if (!float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)) return false;
            // Out-of-range values are clamped: "300" gives 1, "-5" gives 0, "128" gives about
            // 0.502 and "50%" gives 0.5.
            value = Mathf.Clamp01(percent ? parsed / 100f : parsed / full);
            return true;
        }

        private static int Digit(char c) => Convert.ToInt32(c.ToString(), 16);

        private static int Byte(string hex, int start) => Convert.ToInt32(hex.Substring(start, 2), 16);
    }
}
