using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>The speakers' colours. Each rig declares a pair of colours,
    /// principal first, and a field of speakers is given colours whose hues
    /// stay apart.</summary>
    public static class SpeakerPalette
    {
        /// <summary>The settled-word bookmark colour.</summary>
        public static readonly Color32 BookmarkBlue = new Color32(0x54, 0x64, 0x9C, 0xFF);

        /// <summary>The page colour.</summary>
        public static readonly Color32 PagePaper = new Color32(0xE8, 0xD8, 0xBC, 0xFF);

        /// <summary>Closest hue allowed between two speakers' colours, in degrees
        /// of CIE L*a*b* hue angle.</summary>
        public const float MinHueSeparation = 40f;

        /// <summary>The fill of each colour, in <see cref="SpeakerColour"/> order.</summary>
        static readonly Color32[] Fills =
        {
            new Color32(0xA5, 0x31, 0x2A, 0xFF), // vermilion
            new Color32(0xB2, 0x6A, 0x3C, 0xFF), // burnt orange
            new Color32(0x7A, 0x7C, 0x1E, 0xFF), // yellow-olive
            new Color32(0x56, 0x80, 0x34, 0xFF), // sage
            new Color32(0x34, 0x76, 0x6E, 0xFF), // deep teal-green
            new Color32(0x9A, 0x3F, 0x7A, 0xFF), // plum-rose
        };

        /// <summary>
        /// Fill, Deep and Hue index the arrays by the enum's integer value, so the enum values must
        /// run 0 to 5 in the same order as Fills and Deeps.
        /// </summary>
        static readonly SpeakerColour[] All = (SpeakerColour[])Enum.GetValues(typeof(SpeakerColour));

        /// <summary>The darker counterpart of each fill, in the same order.</summary>
        static readonly Color32[] Deeps =
        {
            new Color32(0xA5, 0x31, 0x2A, 0xFF),
            new Color32(0x87, 0x51, 0x2E, 0xFF),
            new Color32(0x60, 0x61, 0x18, 0xFF),
            new Color32(0x45, 0x67, 0x2A, 0xFF),
            new Color32(0x2D, 0x65, 0x5E, 0xFF),
            new Color32(0x95, 0x3D, 0x76, 0xFF),
        };

        /// <summary>The declared pair for each rig, principal first. A rig not
        /// listed here gets <see cref="DefaultPair"/>.</summary>
        static readonly Dictionary<CharacterId, (SpeakerColour First, SpeakerColour Second)> ByRig =
            new Dictionary<CharacterId, (SpeakerColour First, SpeakerColour Second)>
        {
            { CharacterId.MerchantBram, (SpeakerColour.Rust, SpeakerColour.Teal) },
            { CharacterId.Troll, (SpeakerColour.Olive, SpeakerColour.Teal) },
            { CharacterId.Paladin, (SpeakerColour.Teal, SpeakerColour.Red) },
            { CharacterId.RogueBandit, (SpeakerColour.Red, SpeakerColour.Berry) },
            { CharacterId.Witch, (SpeakerColour.Berry, SpeakerColour.Leaf) },
            { CharacterId.Wizard2, (SpeakerColour.Berry, SpeakerColour.Teal) },
            { CharacterId.Ranger, (SpeakerColour.Leaf, SpeakerColour.Rust) },
            { CharacterId.Imp, (SpeakerColour.Red, SpeakerColour.Olive) },
        };

        /// <summary>
        /// Any rig missing from ByRig gets this pair, so an unknown rig still gets colours.
        /// </summary>
        static readonly (SpeakerColour First, SpeakerColour Second) DefaultPair =
            (SpeakerColour.Teal, SpeakerColour.Berry);

        /// <summary>The hue of each fill, computed once.</summary>
        static readonly float[] Hues = ComputeHues();

        /// <summary>
        /// An enum value outside the arrays' range throws IndexOutOfRangeException.
        /// </summary>
        public static Color32 Fill(SpeakerColour colour) => Fills[(int)colour];
        public static Color32 Deep(SpeakerColour colour) => Deeps[(int)colour];
        public static float Hue(SpeakerColour colour) => Hues[(int)colour];

        /// <summary>The declared pair for a rig, the principal first.</summary>
        public static (SpeakerColour First, SpeakerColour Second) PairFor(CharacterId rig) =>
            ByRig.TryGetValue(rig, out var pair) ? pair : DefaultPair;

        /// <summary>Walks a field in order, giving each speaker a colour from its
        /// rig's pair: the principal if it clears <see cref="MinHueSeparation"/>
        /// from every colour already given, otherwise the partner, otherwise the
        /// colour farthest in hue from those already given.</summary>
        public static Dictionary<string, SpeakerColour> Assign(IEnumerable<(string Id, CharacterId Rig)> cast)
        {
            // A null id is skipped, and so is every later repeat of an id, and neither takes a
            // colour.
            var assigned = new Dictionary<string, SpeakerColour>(StringComparer.Ordinal);
            var taken = new List<SpeakerColour>();
            foreach (var (id, rig) in cast)
            {
                if (id == null || assigned.ContainsKey(id))
                {
                    continue;
                }
                // Order matters: each earlier choice narrows the later ones, so the same cast in a
                // different order can come out with different colours.
                var (principal, partner) = PairFor(rig);
                SpeakerColour chosen;
                if (Fits(principal, taken))
                {
                    chosen = principal;
                }
                else if (Fits(partner, taken))
                {
                    chosen = partner;
                }
                else
                {
                    // Once nothing fits, the result may sit closer than MinHueSeparation to a
                    // colour already given, or repeat one. With six colours, a seventh speaker
                    // always repeats.
                    chosen = Farthest(taken);
                }
                assigned[id] = chosen;
                // taken keeps the order of assignment and can hold repeats once the colours run
                // out.
                taken.Add(chosen);
            }
            return assigned;
        }

        /// <summary>Circular distance between two colours' hues, in degrees.</summary>
        public static float HueDistance(Color32 a, Color32 b) =>
            HueDistance(HueOf(a), HueOf(b));

        static float HueDistance(float a, float b)
        {
            // Example: hues 350 and 10 give raw 340, and min(340, 20) = 20. The result always lies
            // between 0 and 180.
            var raw = Math.Abs(a - b) % 360f;
            return Math.Min(raw, 360f - raw);
        }

        static float[] ComputeHues()
        {
            // Static initialisers run in textual order, so Fills must stay declared above Hues or
            // this would read a null array.
            var hues = new float[Fills.Length];
            for (var i = 0; i < Fills.Length; i++)
            {
                hues[i] = HueOf(Fills[i]);
            }
            return hues;
        }

        /// <summary>CIE L*a*b* hue angle of a colour, in degrees 0–360:
        /// atan2(b*, a*) mod 360.</summary>
        public static float HueOf(Color32 c)
        {
            Lab(c, out _, out var a, out var b);
            // Atan2 gives -180 to 180 degrees. Adding 360 and taking the remainder again maps, for
            // example, -30 to 330.
            var degrees = Math.Atan2(b, a) * (180.0 / Math.PI) % 360;
            return (float)((degrees + 360) % 360);
        }

        /// <summary>WCAG contrast ratio between two colours.</summary>
        public static float Contrast(Color32 a, Color32 b) =>
            WcagContrast.Ratio(a, b);

        /// <summary><c>#RRGGBB</c> for a colour.</summary>
        public static string Hex(Color32 c) => $"#{c.r:X2}{c.g:X2}{c.b:X2}";

        /// <summary>CIE L*a*b* (D65) from one encoded colour, the opponent axes a* and
        /// b* being what <see cref="HueOf"/>'s atan2 reads.</summary>
        static void Lab(Color32 c, out double l, out double a, out double b)
        {
            var r = WcagContrast.Linear(c.r);
            var g = WcagContrast.Linear(c.g);
            var bl = WcagContrast.Linear(c.b);
            // This is the sRGB-to-XYZ matrix. X and Z are divided by the D65 white, and Y needs no
            // division because white's Y is 1.
            var x = (0.4124 * r + 0.3576 * g + 0.1805 * bl) / WhiteX;
            var y = 0.2126 * r + 0.7152 * g + 0.0722 * bl;
            var z = (0.0193 * r + 0.1192 * g + 0.9505 * bl) / WhiteZ;
            var fx = F(x);
            var fy = F(y);
            var fz = F(z);
            // L* is worked out here but HueOf throws it away; only a* and b* set the hue.
            l = 116 * fy - 16;
            a = 500 * (fx - fy);
            b = 200 * (fy - fz);
        }

        /// <summary>The L*a*b* cube-root companding function.</summary>
        static double F(double t) => t > Delta3 ? Math.Pow(t, 1.0 / 3.0) : 7.787 * t + 16.0 / 116.0;

        /// <summary>Whether this colour still clears the separation from every one
        /// already chosen — and is not one of them.</summary>
        static bool Fits(SpeakerColour candidate, List<SpeakerColour> taken)
        {
            if (taken.Contains(candidate))
            {
                return false;
            }
            foreach (var other in taken)
            {
                if (HueDistance(Hue(candidate), Hue(other)) < MinHueSeparation)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The colour at the greatest hue distance from everything
        /// already chosen — preferring unchosen colours while any remain — ties
        /// going to the earlier declared colour.</summary>
        static SpeakerColour Farthest(List<SpeakerColour> taken)
        {
            // While any colour is still unused, only unused colours compete.
            var anyFree = false;
            foreach (var colour in All)
            {
                anyFree |= !taken.Contains(colour);
            }

            var best = All[0];
            // MinValue makes sure the first candidate is always accepted.
            var bestDistance = float.MinValue;
            foreach (var colour in All)
            {
                if (anyFree && taken.Contains(colour))
                {
                    continue;
                }
                // 999 is more than the largest hue distance, 180. So when nothing is taken, every
                // candidate scores 999 and All[0] wins.
                var nearest = 999f;
                foreach (var other in taken)
                {
                    nearest = Math.Min(nearest, HueDistance(Hue(colour), Hue(other)));
                }
                // The strict comparison keeps the earlier declared colour when two tie.
                if (nearest > bestDistance)
                {
                    bestDistance = nearest;
                    best = colour;
                }
            }
            return best;
        }

        /// <summary>D65 reference white for CIE L*a*b*.</summary>
        const double WhiteX = 0.95047, WhiteZ = 1.08883;

        /// <summary>CIE L*a*b* linear-segment threshold.</summary>
        const double Delta3 = 0.008856;
    }
}
