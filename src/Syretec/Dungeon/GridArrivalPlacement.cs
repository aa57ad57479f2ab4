/*
 * Assigns each entity id its own grid cell near an anchor, for example to spread arriving
 * characters around an entry point. PlaceAround walks the ids in order and asks FindNextFreeCell
 * for the closest unused walkable cell, searching square rings of growing radius around the
 * anchor. Each chosen cell goes into a shared taken set, so later ids skip it. If no cell is free,
 * the id falls back to the anchor itself.
 */
using System;
using System.Collections.Generic;

namespace Syretec.Dungeon
{
    public static class GridArrivalPlacement
    {
        public static Dictionary<string, (int x, int y)> PlaceAround(
            (int x, int y) anchor,
            IReadOnlyList<string> entityIds,
            int width,
            int height,
            Func<int, int, bool> isWalkable)
        {
            var result = new Dictionary<string, (int, int)>();

            if (entityIds == null || entityIds.Count == 0 || isWalkable == null)
                return result;

            var taken = new HashSet<(int, int)>();
            // From an in-bounds anchor, every in-bounds cell lies within this ring radius, so the
            // search covers the whole grid.
            int maxRadius = Math.Max(width, height);

            foreach (var id in entityIds)
            {
                // Empty ids are skipped. A repeated id keeps its first placement.
                if (string.IsNullOrEmpty(id) || result.ContainsKey(id))
                    continue;

                // With no free cell left, ids can share the anchor cell.
                var next = FindNextFreeCell(anchor, width, height, isWalkable, taken, maxRadius)
                    ?? anchor;
                taken.Add(next);
                result[id] = next;
            }

            return result;
        }

        private static (int, int)? FindNextFreeCell(
            (int x, int y) anchor,
            int width,
            int height,
            Func<int, int, bool> isWalkable,
            HashSet<(int, int)> taken,
            int maxRadius)
        {
            for (int r = 0; r <= maxRadius; r++)
            {
                for (int dy = -r; dy <= r; dy++)
                {
                    for (int dx = -r; dx <= r; dx++)
                    {
                        // Only cells on the ring's border are tested. Radius 0 yields the anchor
                        // alone. For anchor (2,2), ring 1 is scanned row by row from (1,1), so
                        // (1,1) wins when it is free.
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != r)
                            continue;

                        int x = anchor.x + dx;
                        int y = anchor.y + dy;
                        if (x < 0 || x >= width || y < 0 || y >= height)
                            continue;
                        if (taken.Contains((x, y)))
                            continue;
                        if (!isWalkable(x, y))
                            continue;

                        return (x, y);
                    }
                }
            }

            return null;
        }
    }
}
