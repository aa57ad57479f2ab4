using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    // Single authoritative mapping from a player's chosen DiceSkinId (Red, Yellow,
    // Green, Blue, Purple, Orange, Black, Brown) to the three-part dart color
    // triplet (Fins / Body / FinBack).
    public static class PlayerDartColors
    {
        /// <summary>
        /// A value type, so each caller gets its own copy; changing one copy never changes the
        /// stored palettes.
        /// </summary>
        public struct Palette
        {
            public Color Fin;
            public Color Body;
            public Color FinBack;
            public Palette(Color fin, Color body, Color finBack)
            {
                Fin = fin;
                Body = body;
                FinBack = finBack;
            }
        }

        // Red is the fallback for any unmapped/missing skin id.
        public static readonly Palette Red = Make("#bf4912", "#a7400d", "#a3400c");

        // Fin / Body / FinBack hex triplets per skin.
        private static readonly Dictionary<DiceSkinId, Palette> Palettes = new Dictionary<DiceSkinId, Palette>
        {
            { DiceSkinId.Red,    Red },
            { DiceSkinId.Yellow, Make("#e6a82e", "#c0871a", "#a87213") },
            { DiceSkinId.Green,  Make("#3fa15a", "#2a7d44", "#236a3a") },
            { DiceSkinId.Blue,   Make("#3a78c2", "#285c99", "#214f85") },
            { DiceSkinId.Purple, Make("#8a4ec9", "#6837a1", "#592c8a") },
            { DiceSkinId.Orange, Make("#f08a2a", "#c66a17", "#ad5a13") },
            { DiceSkinId.Black,  Make("#4a4a4a", "#2a2a2a", "#1a1a1a") },
            { DiceSkinId.Brown,  Make("#8a5a2e", "#67421f", "#583618") },
        };

        public static Palette For(DiceSkinId skinId)
        {
            // Any unmapped or unknown skin id gives Red, so For never throws.
            if (!Palettes.TryGetValue(skinId, out Palette palette))
            {
                palette = Red;
            }
            return palette;
        }

        private static Palette Make(string finHex, string bodyHex, string finBackHex) =>
            new Palette(ParseHex(finHex), ParseHex(bodyHex), ParseHex(finBackHex));

        private static Color ParseHex(string hex)
        {
            if (ColorUtility.TryParseHtmlString(hex, out Color color))
                return color;
            // Magenta is used because no palette here uses it, so a bad hex string is easy to spot
            // in game rather than silently turning black.
            return Color.magenta; // obviously-wrong sentinel if a hex constant were ever mistyped
        }
    }
}
