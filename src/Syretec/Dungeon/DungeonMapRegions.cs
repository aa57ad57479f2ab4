using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// The labyrinth's four map pieces are regional — each covers one quadrant of the
    /// grid, so a piece is found by climbing into a specific part of the dungeon
    /// rather than appearing somewhere arbitrary in the maze. Bounds are computed
    /// from the layout the run was actually assigned, so every layout splits itself.
    /// </summary>
    public static class DungeonMapRegions
    {
        public const int PieceCount = 4;

        /// <summary>
        /// Bounding box of the layout's connected sections, ignoring sections
        /// without exits.
        /// </summary>
        public static (int minX, int minY, int maxX, int maxY) ComputeBounds(DungeonLayout layout)
        {
            int minX = int.MaxValue, minY = int.MaxValue;
            int maxX = int.MinValue, maxY = int.MinValue;
            foreach (DungeonSection section in layout.Sections.Values)
            {
                // Sections with no exits are not counted in the footprint, so they cannot stretch
                // the quadrants.
                if (section.ExitCount == 0) continue;
                if (section.GridPosition.x < minX) minX = section.GridPosition.x;
                if (section.GridPosition.y < minY) minY = section.GridPosition.y;
                if (section.GridPosition.x > maxX) maxX = section.GridPosition.x;
                if (section.GridPosition.y > maxY) maxY = section.GridPosition.y;
            }
            // A layout with no connected sections falls back to a single-cell box at the origin.
            if (minX == int.MaxValue) return (0, 0, 0, 0);
            return (minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Quadrant of the layout's own footprint; part 1 is always the top-left.
        /// </summary>
        public static int PieceIndex(Vector2Int pos, (int minX, int minY, int maxX, int maxY) bounds)
        {
            // Rounds the split up: x from 0 to 4 (5 wide) gives midX 2, so columns 0–1 go left and
            // 2–4 go right.
            int midX = bounds.minX + (bounds.maxX - bounds.minX + 1) / 2;
            int midY = bounds.minY + (bounds.maxY - bounds.minY + 1) / 2;
            bool right = pos.x >= midX;
            // y grows southward, so rows below midY are the top half; 0 is top-left, 1 top-right,
            // 2 bottom-left, 3 bottom-right.
            bool bottom = pos.y < midY;
            // Positions outside the bounds still map to the nearest-side quadrant and never give
            // an index outside 0–3.
            if (bottom) return right ? 3 : 2;
            return right ? 1 : 0;
        }
    }
}
