using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// A rounded rectangle on the ground around a lineup's feet, with margin,
    /// band and rim reserved past the outermost feet.
    /// </summary>
    public static class VoteCombatLineupFootprint
    {
        public const float FootMargin = 0.34f;

        public const float FootMarginDeep = 0.26f;

        public const float Band = 0.36f;

        public const float Rim = 0.09f;

        public const float CornerShare = 0.6f;

        public const float Spread = 0.022f;

        public const float FitSlack = 0.04f;

        public const float WideReach = 0.6f;

        public const float OverviewBottomClear = 0.045f;

        /// <summary>
        /// The smallest shape that holds every foot, grown by a binary search
        /// when the initial bounds do not suffice. Returns null for an empty
        /// lineup.
        /// </summary>
        public static Shape? FitAround(IReadOnlyList<(float x, float z)> feet)
        {
            if (feet == null || feet.Count == 0)
            {
                return null;
            }
            // Initial half-sizes are the feet's half span plus margin, band and rim on each side.
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            foreach ((float x, float z) in feet)
            {
                minX = Math.Min(minX, x);
                maxX = Math.Max(maxX, x);
                minZ = Math.Min(minZ, z);
                maxZ = Math.Max(maxZ, z);
            }
            float cx = (minX + maxX) * 0.5f;
            float cz = (minZ + maxZ) * 0.5f;
            float halfX = (maxX - minX) * 0.5f + FootMargin + Band + Rim;
            float halfZ = (maxZ - minZ) * 0.5f + FootMarginDeep + Band + Rim;

            // Growth is added equally to both axes, keeping the centre fixed.
            Shape Grown(float by) => new Shape(cx, cz, halfX + by, halfZ + by);

            // The usual case: the unrounded bounds already fit, so only the slack is added.
            if (HoldsAll(Grown(0f), feet))
            {
                return Grown(FitSlack);
            }

            // Growth is searched in 0..4; if 4 is not enough, that largest size is returned even
            // though some foot is not fully held.
            float low = 0f, high = 4f;
            if (!HoldsAll(Grown(high), feet))
            {
                return Grown(high);
            }
            // 22 halvings narrow 4 units down to about 1e-6; high always stays a size that holds
            // every foot.
            for (int step = 0; step < 22; step++)
            {
                float mid = (low + high) * 0.5f;
                if (HoldsAll(Grown(mid), feet))
                {
                    high = mid;
                }
                else
                {
                    low = mid;
                }
            }
            return Grown(high + FitSlack);
        }

        /// <summary>
        /// The feet to test, with an extra point at each side of every foot
        /// flagged for wide reach.
        /// </summary>
        public static List<(float x, float z)> WithReach(IReadOnlyList<(float x, float z, bool wideReach)> feet, float reach = WideReach)
        {
            // Null input yields an empty list, which FitAround then turns into null.
            var meeting = new List<(float x, float z)>();
            if (feet == null)
            {
                return meeting;
            }
            foreach ((float x, float z, bool wideReach) in feet)
            {
                meeting.Add((x, z));
                if (wideReach)
                {
                    meeting.Add((x - reach, z));
                    meeting.Add((x + reach, z));
                }
            }
            return meeting;
        }

        private static bool HoldsAll(Shape shape, IReadOnlyList<(float x, float z)> feet)
        {
            foreach ((float x, float z) in feet)
            {
                if (!shape.HoldsFoot(x, z, FootMargin, FootMarginDeep))
                {
                    return false;
                }
            }
            return true;
        }

        public readonly struct Shape
        {
            public Shape(float x, float z, float halfAcross, float halfDeep)
            {
                X = x;
                Z = z;
                HalfAcross = halfAcross;
                HalfDeep = halfDeep;
            }

            public float X { get; }
            public float Z { get; }
            public float HalfAcross { get; }
            public float HalfDeep { get; }

            /// <summary>
            /// The corner radius is CornerShare of the shorter half-size, so the straight edges
            /// never vanish.
            /// </summary>
            public float Radius => CornerShare * System.Math.Min(HalfAcross, HalfDeep);

            public float FrontZ => Z - HalfDeep;

            /// <summary>
            /// Signed distance from a point on the shape's plane to its edge:
            /// negative inside, zero on the rim, positive outside. Corners are
            /// rounded, and the lateral axis widens with depth by
            /// <see cref="Spread"/>.
            /// </summary>
            public float Distance(float x, float z)
            {
                // Negative depth lies toward FrontZ.
                float depth = z - Z;
                // The lateral scale grows by Spread per unit of depth and is floored at 0.5 so
                // far-front points cannot blow up the x distance. Example: depth -2 gives 0.956.
                float across = System.Math.Max(0.5f, 1f + Spread * depth);
                float fx = System.Math.Abs(x - X) / across, fz = System.Math.Abs(depth);
                float radius = Radius;
                float qx = fx - (HalfAcross - radius), qz = fz - (HalfDeep - radius);
                float ox = System.Math.Max(qx, 0f), oz = System.Math.Max(qz, 0f);
                // The standard rounded-box signed distance: the outside length plus the inside
                // term, shifted by the radius.
                return (float)System.Math.Sqrt(ox * ox + oz * oz)
                    + System.Math.Min(System.Math.Max(qx, qz), 0f) - radius;
            }

            /// <summary>
            /// Whether a foot, taken as an ellipse with the given semi-axes,
            /// lies inside the shape with room to spare, sampled at sixteen
            /// headings.
            /// </summary>
            public bool HoldsFoot(float x, float z, float across = FootMargin, float deep = FootMarginDeep)
            {
                // Every sampled point must sit at least band plus rim inside the edge, not merely
                // inside it.
                const float slack = Band + Rim;
                for (var sample = 0; sample < 16; sample++)
                {
                    // Steps of 22.5° around the full circle; points between samples are not
                    // checked.
                    double heading = sample * System.Math.PI / 8d;
                    if (Distance(x + (float)(across * System.Math.Cos(heading)),
                            z + (float)(deep * System.Math.Sin(heading))) > -slack)
                    {
                        return false;
                    }
                }
                return true;
            }

            public override string ToString()
            {
                return $"footprint(({X:0.##}, {Z:0.##}) {2f * HalfAcross:0.##}x{2f * HalfDeep:0.##} r{Radius:0.##})";
            }
        }
    }
}
