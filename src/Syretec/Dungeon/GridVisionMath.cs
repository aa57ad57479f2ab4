using System;
using System.Collections.Generic;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Pure grid vision math for enemy sightlines: Bresenham line-of-sight between two
    /// cells, triangular vision-cone membership, the forward offset of a facing, and
    /// the union-of-cones visible-cell flood.
    ///
    /// Rendering-free and transform-free — callers supply the blocker predicate.
    ///
    /// TRIANGLE GEOMETRY (deterministic, half-width equals remaining depth): a watcher with
    /// range R sees every cell with forward distance 1..R whose perpendicular
    /// offset |d| <= R - distance. The definition is purely integer.
    /// </summary>
    public static class GridVisionMath
    {
        /// <summary>Forward delta for a facing token; unknown facings map to (0,0).</summary>
        public static (int dx, int dy) FacingOffset(string facing)
        {
            switch (facing)
            {
                case "N": return (0, 1);
                case "S": return (0, -1);
                case "E": return (1, 0);
                case "W": return (-1, 0);
                default: return (0, 0);
            }
        }

        /// <summary>True when a target cell lies inside the vision triangle of an origin cell.</summary>
        public static bool IsInCone(int originX, int originY, int forwardDx, int forwardDy, int range,
            int targetX, int targetY)
        {
            // A zero or negative range, or a zero facing such as an unknown token, sees nothing.
            if (range <= 0) return false;
            if (forwardDx == 0 && forwardDy == 0) return false;
            int fdx = targetX - originX;
            int fdy = targetY - originY;
            // Dot product with the facing gives forward distance; the origin cell itself (0) and
            // cells behind it are excluded.
            int forward = fdx * forwardDx + fdy * forwardDy;
            if (forward < 1 || forward > range) return false;
            // The absolute cross product gives sideways offset. For range 3, forward 1 allows
            // |perp| up to 2, and forward 3 allows only 0.
            int perp = System.Math.Abs(fdx * forwardDy - fdy * forwardDx);
            return perp <= range - forward;
        }

        /// <summary>
        /// True when every cell strictly between the two endpoints is not blocked
        /// (endpoints themselves are ignored — a blocked target cell must not block its own
        /// sight).
        /// </summary>
        public static bool HasLineOfSight(int fromX, int fromY, int toX, int toY, Func<int, int, bool> isBlocked)
        {
            foreach ((int x, int y) in LineCells(fromX, fromY, toX, toY))
            {
                if ((x == fromX && y == fromY) || (x == toX && y == toY))
                {
                    continue;
                }
                if (isBlocked(x, y))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Every cell on a Bresenham line from start to end INCLUDING both endpoints,
        /// in drawing order. Deterministic: identical endpoints always produce an identical sequence.
        /// </summary>
        public static IEnumerable<(int x, int y)> LineCells(int fromX, int fromY, int toX, int toY)
        {
            int dx = Math.Abs(toX - fromX);
            // dy is kept negative, as the combined error term of this integer Bresenham form
            // requires.
            int dy = -Math.Abs(toY - fromY);
            int stepX = fromX < toX ? 1 : -1;
            int stepY = fromY < toY ? 1 : -1;
            int err = dx + dy;
            int x = fromX;
            int y = fromY;
            while (true)
            {
                yield return (x, y);
                if (x == toX && y == toY) yield break;
                int e2 = 2 * err;
                // Both steps can fire in one pass, producing a diagonal move.
                if (e2 >= dy) { err += dy; x += stepX; }
                if (e2 <= dx) { err += dx; y += stepY; }
            }
        }

        /// <summary>
        /// Union of positive-distance triangle cells over every footprint cell, requiring
        /// clear line of sight, with hard-blocked cells excluded (a watcher cannot see INTO
        /// walls). An empty/zero-range/zero-facing input deterministically yields an empty set.
        /// </summary>
        public static HashSet<(int x, int y)> ComputeVisibleCells(IReadOnlyList<(int x, int y)> footprint,
            string facing, int range, Func<int, int, bool> isHardBlocked)
        {
            var visible = new HashSet<(int x, int y)>();
            if (footprint == null || footprint.Count == 0 || range <= 0)
            {
                return visible;
            }
            var fwd = FacingOffset(facing);
            if (fwd.dx == 0 && fwd.dy == 0)
            {
                return visible;
            }

            foreach ((int sx, int sy) in footprint)
            {
                for (int dist = 1; dist <= range; dist++)
                {
                    // Same triangle as IsInCone. For range 2: dist 1 gives three cells and dist 2
                    // gives one cell, so four cells per footprint cell.
                    int halfWidth = range - dist;
                    for (int perp = -halfWidth; perp <= halfWidth; perp++)
                    {
                        // The perpendicular axis is the facing rotated a quarter turn, so perp
                        // maps onto x for N and S and onto y for E and W.
                        int x = sx + dist * fwd.dx + perp * fwd.dy;
                        int y = sy + dist * fwd.dy - perp * fwd.dx;
                        // Cells already added by another footprint cell skip the line-of-sight
                        // walk.
                        if (visible.Contains((x, y)))
                        {
                            continue;
                        }
                        // Walls are excluded from the result even though HasLineOfSight ignores
                        // its own endpoints.
                        if (isHardBlocked(x, y))
                        {
                            continue;
                        }
                        if (HasLineOfSight(sx, sy, x, y, isHardBlocked))
                        {
                            visible.Add((x, y));
                        }
                    }
                }
            }
            return visible;
        }
    }
}
