using System.Collections.Generic;

// Decides where banners go in a room: beside the ends of arch segments turned
// broadside (rotated 180°) that are not freestanding — one cell past the
// segment on its left, at (x−1,y), and one past it on its right, at
// (x+length,y).
public static class WallBannerPlanner
{
    public static List<WallDecorationPlacement> Plan(IReadOnlyList<GridWallAutotile.WallSegment> segments, ICollection<(int x, int y)> freestandingCells = null)
    {
        var placements = new List<WallDecorationPlacement>();
        if (segments == null)
        {
            return placements;
        }

        // Every wall cell, and separately the cells of any segment that is not
        // plain masonry (corners and arches).
        var wallCells = new HashSet<(int x, int y)>();
        var cornerOrArchCells = new HashSet<(int x, int y)>();
        foreach (GridWallAutotile.WallSegment segment in segments)
        {
            foreach ((int x, int y) in GridWallAutotile.ExpandSegmentCells(segment))
            {
                wallCells.Add((x, y));
                if (segment.Kind != GridWallAutotile.WallSegmentKind.Straight)
                {
                    cornerOrArchCells.Add((x, y));
                }
            }
        }

        // Only arches rotated exactly 180 degrees qualify. Other rotations and kinds are skipped
        // even when their ends have room.
        foreach (GridWallAutotile.WallSegment segment in segments)
        {
            if (segment.Kind != GridWallAutotile.WallSegmentKind.Arch
                || segment.RotationDeg != 180
                || WallDecorationCatalog.IsFreestanding(segment, freestandingCells))
            {
                continue;
            }

            if (HasFaceToHangOn(segment.X - 1, segment.Y, wallCells, cornerOrArchCells))
            {
                placements.Add(new WallDecorationPlacement(
                    segment,
                    WallDecorationType.Banners,
                    alongCells: -0.5f));
            }
            if (HasFaceToHangOn(segment.X + segment.Length, segment.Y, wallCells, cornerOrArchCells))
            {
                placements.Add(new WallDecorationPlacement(
                    segment,
                    WallDecorationType.Banners,
                    alongCells: segment.Length + 0.5f));
            }
        }

        return placements;
    }

    // A banner goes at (x, y) only when that cell is not a corner/arch cell
    // and no wall cell sits directly at (x, y − 1).
    static bool HasFaceToHangOn(
        int x,
        int y,
        HashSet<(int x, int y)> wallCells,
        HashSet<(int x, int y)> cornerOrArchCells)
    {
        // A plain masonry cell at (x, y) is allowed. That cell becomes the face the banner hangs
        // on.
        return !cornerOrArchCells.Contains((x, y))
            && !wallCells.Contains((x, y - 1));
    }
}
