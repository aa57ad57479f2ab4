using System.Collections.Generic;

/// <summary>
/// Moves a wanted cell onto open floor inside a room: not on the grid's outer ring (the walls'
/// row), not blocked, and not taken by an object that stands in the way (see
/// <see cref="GridLogic.IsWalkableType"/>). Used to set an NPC or prop down near where a layout
/// asked for it.
/// </summary>
public static class GridInteriorCellClamp
{
    /// <summary>
    /// The open interior cell nearest (<paramref name="x"/>, <paramref name="y"/>): the cell itself
    /// when open, else the closest by steps (Chebyshev rings, then straight-line distance, then
    /// lowest y, then lowest x). With no open cell, the wanted cell clamped into the interior.
    /// </summary>
    public static (int x, int y) NearestOpenCell(RoomData roomData, int x, int y)
    {
        int width = roomData?.grid?.width ?? 0;
        int height = roomData?.grid?.height ?? 0;
        int minX = width > 2 ? 1 : 0, maxX = width > 2 ? width - 2 : width - 1;
        int minY = height > 2 ? 1 : 0, maxY = height > 2 ? height - 2 : height - 1;
        if (maxX < minX || maxY < minY) return (x, y);

        var closed = ClosedCells(roomData);
        bool Open(int cx, int cy) => cx >= minX && cx <= maxX && cy >= minY && cy <= maxY && !closed.Contains((cx, cy));

        if (Open(x, y)) return (x, y);

        int maxRing = System.Math.Max(width, height);
        for (int ring = 1; ring <= maxRing; ring++)
        {
            bool found = false;
            (int x, int y) best = default;
            int bestDistance = int.MaxValue;
            for (int cy = y - ring; cy <= y + ring; cy++)
            {
                for (int cx = x - ring; cx <= x + ring; cx++)
                {
                    // Only the ring's edge: the inner rings were searched already.
                    if (System.Math.Max(System.Math.Abs(cx - x), System.Math.Abs(cy - y)) != ring) continue;
                    if (!Open(cx, cy)) continue;
                    int distance = (cx - x) * (cx - x) + (cy - y) * (cy - y);
                    if (!found || distance < bestDistance)
                    {
                        found = true;
                        best = (cx, cy);
                        bestDistance = distance;
                    }
                }
            }
            if (found) return best;
        }

        return (System.Math.Min(System.Math.Max(x, minX), maxX), System.Math.Min(System.Math.Max(y, minY), maxY));
    }

    private static HashSet<(int, int)> ClosedCells(RoomData roomData)
    {
        var closed = new HashSet<(int, int)>();
        if (roomData?.grid?.blocked != null)
        {
            foreach (int[] cell in roomData.grid.blocked)
            {
                if (cell != null && cell.Length >= 2) closed.Add((cell[0], cell[1]));
            }
        }
        if (roomData?.objects != null)
        {
            foreach (RoomObject obj in roomData.objects)
            {
                if (obj?.pos == null || obj.pos.Length < 2 || GridLogic.IsWalkableType(obj.type)) continue;
                foreach (var cell in GridLogic.ExpandMultiCellPositions(obj.pos, obj.size)) closed.Add(cell);
            }
        }
        return closed;
    }
}
