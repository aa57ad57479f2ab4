using System.Collections.Generic;

/// <summary>
/// Plans the wall shells for a hidden authored exit: the pad's own row and the same
/// row shifted one cell outward, sliced into straight pieces that are either drawn
/// normally or camera-suppressed.
///
/// It's a planner, not a renderer: it returns segments.
/// </summary>
public static class GridHiddenExitCoverPlanner
{
    /// <summary>Segments for one hidden pad: exposed vs. camera-suppressed.</summary>
    public class CoverPlan
    {
        /// <summary>Straight segments drawn normally.</summary>
        public List<GridWallAutotile.WallSegment> VisibleSegments = new List<GridWallAutotile.WallSegment>();

        /// <summary>Straight segments drawn camera-suppressed.</summary>
        public List<GridWallAutotile.WallSegment> CameraSuppressedSegments = new List<GridWallAutotile.WallSegment>();
    }

    /// <summary>
    /// Plans the cover for a pad: the pad row, then the same row one cell outward,
    /// each sliced into straight pieces — exposed where game walls are placed at the
    /// cell, camera-suppressed where they are not. Returns an empty plan when the pad
    /// has no facing.
    /// </summary>
    /// <param name="blocked">Keyed obstacle set</param>
    public static CoverPlan Plan(
        int width, int height, HashSet<(int, int)> blocked, HashSet<(int, int)> exits,
        IReadOnlyList<(int gx, int gy)> padCells)
    {
        var plan = new CoverPlan();
        if (padCells == null || padCells.Count == 0) return plan;

        int rot;
        (int dx, int dy) outward;
        // Without a facing there is no outward step to offset by, so nothing is planned at all.
        if (!TryComputeFacing(width, height, blocked, padCells, out rot, out outward))
        {
            return plan;
        }

        // the pad row itself
        AddRowSegments(plan, padCells, rot, width, height, blocked, exits);

        // the same band shifted one cell outward
        var offset = new List<(int gx, int gy)>(padCells.Count);
        foreach (var (gx, gy) in padCells)
        {
            offset.Add((gx + outward.dx, gy + outward.dy));
        }

        AddRowSegments(plan, offset, rot, width, height, blocked, exits);
        return plan;
    }

    /// <summary>
    /// Derives the band's rotation and outward step from the floor neighbours of the
    /// pad cells along the pad's axis. Returns false when no matching side has floor.
    /// </summary>
    static bool TryComputeFacing(
        int width, int height, HashSet<(int, int)> blocked,
        IReadOnlyList<(int gx, int gy)> padCells, out int rotationDeg, out (int dx, int dy) outward)
    {
        int mask = 0;
        foreach (var (gx, gy) in padCells)
        {
            mask |= GridWallAutotile.FloorNeighborMask(gx, gy, width, height, blocked);
        }

        // With fewer than two cells there is no axis to read, so a single-cell pad is treated as
        // horizontal.
        bool horizontal = padCells.Count < 2 || padCells[0].gy == padCells[1].gy;
        // Bits 1 and 4 are the two neighbours across a horizontal band and bits 2 and 8 across a
        // vertical one; the first side found with floor wins, so a band with floor on both sides
        // faces the lower-bit side.
        if (horizontal && (mask & 1) != 0)
        { rotationDeg = 0; outward = (0, -1); return true; }
        if (horizontal && (mask & 4) != 0)
        { rotationDeg = 180; outward = (0, 1); return true; }
        if (!horizontal && (mask & 2) != 0)
        { rotationDeg = 90; outward = (-1, 0); return true; }
        if (!horizontal && (mask & 8) != 0)
        { rotationDeg = 270; outward = (1, 0); return true; }

        // No floor on either side means there is no inward face, and the caller returns an empty
        // plan.
        rotationDeg = 0;
        outward = (0, 0);
        return false;
    }

    /// <summary>
    /// Sorts the cells along the band's axis and slices them into maximal runs —
    /// broken where the cells stop being contiguous on the run axis or change camera
    /// state — and emits each run separately.
    /// </summary>
    static void AddRowSegments(
        CoverPlan plan, IReadOnlyList<(int gx, int gy)> cells,
        int rotationDeg, int width, int height,
        HashSet<(int, int)> blocked, HashSet<(int, int)> exits)
    {
        bool horizontal = rotationDeg == 0 || rotationDeg == 180;
        var sorted = new List<(int gx, int gy)>(cells);
        // Runs are built from neighbours in sorted order, so unsorted input would break one run
        // into many.
        sorted.Sort((a, b) => horizontal ? a.gx.CompareTo(b.gx) : a.gy.CompareTo(b.gy));
        int runStart = 0;
        // The loop runs one past the end so that the final run is always flushed when i equals
        // Count.
        for (int i = 1; i <= sorted.Count; i++)
        {
            bool alongAxis = horizontal
                ? i < sorted.Count && sorted[i].gx == sorted[i - 1].gx + 1 && sorted[i].gy == sorted[i - 1].gy
                : i < sorted.Count && sorted[i].gy == sorted[i - 1].gy + 1 && sorted[i].gx == sorted[i - 1].gx;
            // Each cell is compared with the run's first cell, so a run never mixes visible and
            // suppressed cells.
            bool sameState = i < sorted.Count
                && IsSuppressed(sorted[i], width, height, blocked, exits)
                    == IsSuppressed(sorted[runStart], width, height, blocked, exits);
            // A gap on the run axis, a step off the band line, or a change of camera state closes
            // the current run.
            if (alongAxis && sameState) continue;

            EmitRun(plan, sorted, runStart, i - 1, horizontal, rotationDeg, width, height, blocked, exits);
            runStart = i;
        }
    }

    /// <summary>Camera-suppressed where no game walls are placed at the cell.</summary>
    static bool IsSuppressed(
        (int gx, int gy) cell, int width, int height,
        HashSet<(int, int)> blocked, HashSet<(int, int)> exits)
        => !GridWallAutotile.ShouldPlaceGameWallsAtVoidCell(cell.gx, cell.gy, width, height, blocked, exits);

    /// <summary>
    /// Emits one same-state run, cut into the first fitting straight piece lengths.
    /// Suppressed runs go to CameraSuppressedSegments, the rest to VisibleSegments.
    /// </summary>
    static void EmitRun(
        CoverPlan plan, List<(int gx, int gy)> sorted, int start, int end,
        bool horizontal, int rotationDeg, int width, int height,
        HashSet<(int, int)> blocked, HashSet<(int, int)> exits)
    {
        // The whole run shares one state, so its first cell decides where every piece goes.
        var dest = IsSuppressed(sorted[start], width, height, blocked, exits)
            ? plan.CameraSuppressedSegments
            : plan.VisibleSegments;

        int x = start;
        int remaining = end - start + 1;
        while (remaining > 0)
        {
            // Falls back to a single cell when no listed length fits, so the loop always ends.
            int length = 1;
            // The first length that fits is taken, so StraightPieceLengths has to be ordered
            // longest first to get greedy cutting. Example: with lengths 3, 2, 1 a run of 5
            // becomes 3 then 2.
            foreach (var candidate in GridWallAutotile.StraightPieceLengths)
            {
                if (candidate <= remaining) { length = candidate; break; }
            }

            // Each piece is anchored at its first sorted cell and extends length cells along the
            // axis.
            dest.Add(new GridWallAutotile.WallSegment(
                GridWallAutotile.WallSegmentKind.Straight,
                sorted[x].gx, sorted[x].gy, length, rotationDeg));
            x += length;
            remaining -= length;
        }
    }
}
