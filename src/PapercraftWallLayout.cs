/*
 * Reworks a room's main and outer wall bands into papercraft pieces, keeping which cells are
 * solid, then places and tilts them. PlanBands breaks straight segments into cells and pulls some
 * facing pairs of single-thickness cells out of both bands as two-cell spacers. Pack then regroups
 * the remaining cells into runs, which Split cuts into 3, 1 and 2-cell pieces. PlaceModules splits
 * segments, places them through ModularGridPlacer and gives each straight piece a small yaw from
 * ApplyPose. Varying choices come from GridDeterministicSelection keyed by the room id and cell
 * position.
 */
using System.Collections.Generic;
using System.Linq;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// Deterministically repackages a room's wall bands into papercraft pieces and poses them.
/// The solid cells of the bands stay the same.
/// </summary>
public static class PapercraftWallLayout
{
    /// <summary>
    /// Main is the packed main band plus spacers, Outer the packed outer band, and Decorations the
    /// packed main band without spacers.
    /// </summary>
    public readonly struct BandPlan
    {
        public readonly List<GridWallAutotile.WallSegment> Main;
        public readonly List<GridWallAutotile.WallSegment> Outer;
        public readonly List<GridWallAutotile.WallSegment> Decorations;
        public BandPlan(List<GridWallAutotile.WallSegment> main, List<GridWallAutotile.WallSegment> outer, List<GridWallAutotile.WallSegment> decorations)
        { Main = main; Outer = outer; Decorations = decorations; }
    }

    /// <summary>
    /// Every fourth cell of a main straight run (counted from a per-room chosen end) that faces
    /// a straight outer cell, both only one cell thick, is taken out of both bands and becomes
    /// a two-cell spacer across them.
    /// </summary>
    public static BandPlan PlanBands(IReadOnlyList<GridWallAutotile.WallSegment> main,
        IReadOnlyList<GridWallAutotile.WallSegment> outer, string roomId)
    {
        // Cells carry their rotation, so straight cells facing different ways at one position stay
        // distinct.
        var mainTies = StraightCells(main);
        var outerTies = StraightCells(outer);
        // Counts how many segments of either band cover each cell; each segment is measured alone,
        // so a cell shared by two segments counts twice, and only count-1 cells may become
        // spacers.
        var thickness = main.Concat(outer).SelectMany(s => SupportCells(new[] { s })).GroupBy(c => c).ToDictionary(g => g.Key,
            g => g.Count());
        var spacers = new List<GridWallAutotile.WallSegment>();
        // Runs returns finished lists, so removing cells from mainTies inside the loop does not
        // disturb the iteration.
        foreach (var run in Runs(mainTies))
        {
            if (run.Count < 2) continue;
            // A stagger of 1 counts from the run's far end: a run of 6 then tests indices 5 and 1
            // instead of 0 and 4.
            var staggered = GridDeterministicSelection.Index(2, roomId, run[0], "paperTies") == 1;
            for (var i = 0; i < run.Count; i += 4)
            {
                var tie = run[staggered ? run.Count - 1 - i : i];
                // The opposite cell is one step across the wall (rotation 0 looks at Y-1, 180 at
                // Y+1, 90 at X-1, 270 at X+1) and must have the same rotation in the outer band.
                var dx = tie.Rotation == 90 ? -1 : tie.Rotation == 270 ? 1 : 0;
                var dy = tie.Rotation == 0 ? -1 : tie.Rotation == 180 ? 1 : 0;
                var opposite = (tie.X + dx, tie.Y + dy, tie.Rotation);
                if (!outerTies.Contains(opposite)) continue;
                // Both keys exist because every straight cell is also a support cell of its own
                // segment.
                if (thickness[(tie.X, tie.Y)] != 1 || thickness[(opposite.Item1, opposite.Item2)] != 1) continue;
                mainTies.Remove(tie);
                outerTies.Remove(opposite);
                // The spacer starts at the lower of the two cells and runs across the bands: tie
                // (5,3) at rotation 0 and opposite (5,2) give a 2-cell rotation-90 piece at (5,2)
                // covering both.
                spacers.Add(new GridWallAutotile.WallSegment(
                    GridWallAutotile.WallSegmentKind.Straight, Mathf.Min(tie.X, opposite.Item1),
                    Mathf.Min(tie.Y, opposite.Item2), 2, tie.Rotation % 180 == 0 ? 90 : 0));
            }
        }
        // Spacers go into a copy, so planned stays the main band alone for Decorations.
        var planned = Pack(main, mainTies);
        var packedMain = new List<GridWallAutotile.WallSegment>(planned);
        packedMain.AddRange(spacers);
        return new BandPlan(packedMain, Pack(outer, outerTies), planned);
    }

    /// <summary>
    /// Expands straight segments into cells along X for rotations 0 and 180 and along Y for 90 and
    /// 270; other kinds are left out.
    /// </summary>
    private static HashSet<(int X, int Y, int Rotation)> StraightCells(IEnumerable<GridWallAutotile.WallSegment> segments)
    {
        var cells = new HashSet<(int X, int Y, int Rotation)>();
        foreach (var segment in segments.Where(s => s.Kind == GridWallAutotile.WallSegmentKind.Straight))
            for (var i = 0; i < segment.Length; i++)
                cells.Add((
                    segment.X + (segment.RotationDeg % 180 == 0 ? i : 0),
                    segment.Y + (segment.RotationDeg % 180 == 0 ? 0 : i),
                    segment.RotationDeg));
        return cells;
    }

    /// <summary>
    /// Groups cells by rotation and line (Y for horizontal, X for vertical), sorts along the line
    /// and starts a new run at each gap, so (1,0), (2,0), (4,0) at rotation 0 give runs of 2 and 1.
    /// Sorting the groups makes the output order independent of the hash set's order.
    /// </summary>
    private static List<List<(int X, int Y, int Rotation)>> Runs(HashSet<(int X, int Y, int Rotation)> cells)
    {
        var runs = new List<List<(int X, int Y, int Rotation)>>();
        foreach (var lineGroup in cells.GroupBy(c => (c.Rotation, c.Rotation % 180 == 0 ? c.Y : c.X))
            .OrderBy(g => g.Key.Rotation).ThenBy(g => g.Key.Item2))
        {
            var horizontal = lineGroup.Key.Rotation % 180 == 0;
            List<(int X, int Y, int Rotation)> run = null;
            var last = int.MinValue;
            foreach (var cell in lineGroup.OrderBy(c => horizontal ? c.X : c.Y))
            {
                var position = horizontal ? cell.X : cell.Y;
                if (run == null || position != last + 1) { run = new List<(int X, int Y, int Rotation)>(); runs.Add(run); }
                run.Add(cell);
                last = position;
            }
        }
        return runs;
    }

    private static List<GridWallAutotile.WallSegment> Pack(IEnumerable<GridWallAutotile.WallSegment> original,
        HashSet<(int X, int Y, int Rotation)> cells)
    {
        // Non-straight segments are kept as given, while straight ones are rebuilt from the
        // remaining cells, so neighbouring straights on one line with equal rotation merge into
        // one run before splitting.
        var packed = original.Where(s => s.Kind != GridWallAutotile.WallSegmentKind.Straight).ToList();
        foreach (var run in Runs(cells))
            packed.AddRange(Split(new[] { new GridWallAutotile.WallSegment(GridWallAutotile.WallSegmentKind.Straight,
                run[0].X, run[0].Y, run.Count, run[0].Rotation) }));
        return packed;
    }

    /// <summary>
    /// Splits straight segments into pieces of 3, 1 and 2 cells in turn; once three or fewer
    /// cells remain they form the last piece. Other kinds pass through unchanged.
    /// </summary>
    public static List<GridWallAutotile.WallSegment> Split(IReadOnlyList<GridWallAutotile.WallSegment> source)
    {
        var result = new List<GridWallAutotile.WallSegment>();
        foreach (var segment in source)
        {
            if (segment.Kind != GridWallAutotile.WallSegmentKind.Straight) { result.Add(segment); continue; }
            var done = 0;
            var pieces = 0;
            while (done < segment.Length)
            {
                var remaining = segment.Length - done;
                // Example: length 9 gives 3, 1, 2, 3 and length 7 gives 3, 1, 3; a length of 0 or
                // less adds no piece, so the segment drops out.
                var length = remaining <= 3 ? remaining : new[] { 3, 1, 2 }[pieces % 3];
                var along = segment.RotationDeg % 180 == 0;
                result.Add(new GridWallAutotile.WallSegment(segment.Kind,
                    segment.X + (along ? done : 0), segment.Y + (along ? 0 : done), length, segment.RotationDeg));
                done += length;
                pieces++;
            }
        }
        return result;
    }

    /// <summary>
    /// Deterministic dressing: turns a straight piece a few degrees about its midpoint,
    /// alternating the direction along its line.
    /// </summary>
    public static void ApplyPose(Transform instance, GridWallAutotile.WallSegment segment,
        string roomId, float cellSize, Vector2Int cellOriginOffset, IReadOnlyList<GridWallAutotile.WallSegment> neighbors = null)
    {
        // Corners, arches and other kinds keep their placed pose.
        if (segment.Kind != GridWallAutotile.WallSegmentKind.Straight) return;

        const int poses = 5;
        // The turn size is 2.2 + 0.25 * pose degrees, so pose 2 gives 2.7 degrees.
        var pose = GridDeterministicSelection.Index(poses, roomId, $"paperWall:{segment.X}:{segment.Y}:{segment.RotationDeg}");
        // Without neighbours the sign flips every two cells: along positions 0 and 1 turn
        // positive, 2 and 3 negative, and -1 negative because FloorToInt rounds down.
        var alongAxis = segment.RotationDeg % 180 == 0 ? segment.X : segment.Y;
        // The sign alternates with the count of straight pieces before this one on its line,
        // or with the cell-pair parity when no neighbours are given.
        var offset = neighbors == null
            ? (Mathf.FloorToInt(alongAxis / 2f) % 2 == 0 ? 1 : -1) * (2.2f + pose * 0.25f)
            : (neighbors.Count(s => s.Kind == GridWallAutotile.WallSegmentKind.Straight
                && s.RotationDeg == segment.RotationDeg
                && (segment.RotationDeg % 180 == 0
                    ? s.Y == segment.Y && s.X < segment.X
                    : s.X == segment.X && s.Y < segment.Y)) % 2 == 0 ? 1 : -1) * (2.2f + pose * 0.25f);
        var yaw = Quaternion.Euler(0f, segment.RotationDeg, 0f);
        // The pivot is the anchor moved back half the segment length along it and half a cell
        // across, turned by the segment's rotation.
        var mainMid = ModularGridPlacer.WallSegmentAnchorPosition(segment, cellSize, cellOriginOffset)
            + yaw * (new Vector3(-segment.Length * 0.5f, 0f, -0.5f) * cellSize);
        var jitter = Quaternion.Euler(0f, offset, 0f);
        // The current local position is rotated about the pivot, so the instance must already be
        // placed, and each further call adds another turn.
        instance.localPosition = mainMid + jitter * (instance.localPosition - mainMid);
        instance.localRotation = jitter * instance.localRotation;
    }

    public static List<GridWallAutotile.WallSegment> PlaceModules(Transform parent, float cellSize,
        string roomId, ModularGridPlacer.ResolveWallPrefab resolveWallPrefab,
        IReadOnlyList<GridWallAutotile.WallSegment> segments, ModularGridPlacer.InstantiatePrefab instantiate,
        Vector2Int cellOriginOffset, System.Action<GridWallAutotile.WallSegment, GameObject> onPlaced = null)
    {
        // The split modules are passed as neighbours, so each piece's turn alternates with the
        // count of straight pieces before it on its line.
        var modules = Split(segments);
        ModularGridPlacer.PlaceWallSegments(parent, cellSize, resolveWallPrefab, modules, instantiate, cellOriginOffset,
            (segment, instance) =>
            {
                ApplyPose(instance.transform, segment, roomId, cellSize, cellOriginOffset, modules);
                onPlaced?.Invoke(segment, instance);
            });
        return modules;
    }

    /// <summary>Whether any solid cell of a module lies on the room's outer ring for this side.</summary>
    public static bool OnEdge(GridWallAutotile.WallSegment segment, Direction side, int width, int height)
        => SupportCells(new[] { segment }).Any(cell => side switch
        {
            Direction.North => cell.Y >= height - 1,
            Direction.South => cell.Y <= 0,
            Direction.East => cell.X >= width - 1,
            Direction.West => cell.X <= 0,
            _ => throw new System.ArgumentOutOfRangeException(nameof(side), side, null),
        });

    /// <summary>
    /// Footprint of segments: a corner covers its cell plus one neighbour in X and one in Y
    /// (rotation 0 adds (X-1,Y) and (X,Y+1), 180 adds (X+1,Y) and (X,Y-1)); any other kind covers
    /// Length cells along its axis, and a length of 1 or less covers only its origin.
    /// </summary>
    public static HashSet<(int X, int Y)> SupportCells(IEnumerable<GridWallAutotile.WallSegment> segments)
    {
        var cells = new HashSet<(int X, int Y)>();
        foreach (var segment in segments)
        {
            cells.Add((segment.X, segment.Y));
            if (segment.Kind == GridWallAutotile.WallSegmentKind.Corner)
            {
                var inward = segment.RotationDeg is 90 or 180 ? 1 : -1;
                var across = segment.RotationDeg is 0 or 90 ? 1 : -1;
                cells.Add((segment.X + inward, segment.Y));
                cells.Add((segment.X, segment.Y + across));
            }
            else
            {
                for (var i = 1; i < segment.Length; i++)
                    cells.Add(segment.RotationDeg % 180 == 0 ? (segment.X + i, segment.Y) : (segment.X, segment.Y + i));
            }
        }
        return cells;
    }
}
