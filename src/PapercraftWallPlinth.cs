using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Syretec.Dungeon;

/// <summary>
/// Lifts wall pieces that lie in a room's raised side bands and fills the gap underneath
/// with a stretched copy of the same piece.
/// </summary>
public static class PapercraftWallPlinth
{
    /// <summary>Height per side in world units, from GridDoorwayLevels' per-side rule.</summary>
    public static Dictionary<Direction, float> SideLifts(
        IReadOnlyDictionary<(int X, int Y), int> elevations,
        IEnumerable<(int X, int Y)> exits, int width, int height, float cellSize)
        => GridDoorwayLevels.SideLiftLevels(elevations, exits, width, height)
            .ToDictionary(pair => pair.Key, pair => GridElevation.WorldHeight(pair.Value) * cellSize);

    /// <summary>Lift of the one side band the solid cells of this segment lie in; 0 if none.</summary>
    public static float LiftOf(GridWallAutotile.WallSegment segment,
        IReadOnlyDictionary<Direction, float> sideLifts, int width, int height)
    {
        // Null or empty lifts mean a flat room, so nothing is raised.
        if (sideLifts == null || sideLifts.Count == 0) return 0f;
        var cells = PapercraftWallLayout.SupportCells(new[] { segment });
        // A segment wholly inside one side band takes that side's lift, or 0 if that side has
        // none; a segment wholly inside two bands is handled below.
        foreach (var side in DirectionHelper.All)
            if (cells.All(cell => InBands(cell, side, width, height))
                && DirectionHelper.All.Count(other => cells.All(cell => InBands(cell, other, width, height))) == 1)
                return sideLifts.TryGetValue(side, out var lift) ? lift : 0f;
        // a segment bridging two side bands is lifted by its highest one
        var best = 0f;
        // Corner pieces in two bands reach here; taking the highest stops them sinking into the
        // taller side.
        foreach (var cell in cells)
            foreach (var side in DirectionHelper.All)
                if (InBands(cell, side, width, height) && sideLifts.TryGetValue(side, out var lift))
                    best = Mathf.Max(best, lift);
        return best;
    }

    private static bool InBands((int X, int Y) cell, Direction side, int width, int height) => side switch
    {
        Direction.North => cell.Y >= height - 1,
        Direction.South => cell.Y <= 0,
        Direction.West => cell.X <= 0,
        Direction.East => cell.X >= width - 1,
        _ => false,
    };

    /// <summary>
    /// Raises an instance by the lift and, when its renderers reach above its parent's floor,
    /// returns a copy of the same prefab at the original position, stretched to fill the gap
    /// underneath.
    /// </summary>
    public static GameObject RaiseOnPlinth(GameObject instance, GridWallAutotile.WallSegment segment, float lift,
        int width, int height, Func<GameObject> instantiateCopy)
    {
        // Zero or negative lift leaves the instance where it is.
        if (instance == null || lift <= 0f) return null;
        var baseTop = TopHeight(instance);
        var transform = instance.transform;
        var original = transform.localPosition;
        // The instance is raised before the check below, so it is lifted even when no filler is
        // made.
        transform.localPosition = original + Vector3.up * lift;
        // Arches just outside the room get no filler underneath.
        if (baseTop <= 0f || IsDropShaft(segment, width, height)) return null;
        var cube = instantiateCopy();
        if (cube == null) return null;
        cube.name = instance.name + "_Plinth";
        cube.transform.localPosition = original;
        cube.transform.localRotation = transform.localRotation;
        var scale = transform.localScale;
        // Stretching by lift / baseTop makes the copy's top meet the raised piece; e.g. lift 1.5
        // with top 3 gives half height.
        cube.transform.localScale = new Vector3(scale.x, scale.y * lift / baseTop, scale.z);
        return cube;
    }

    /// <summary>Whether the segment is an arch in a slot just outside the room's cells.</summary>
    public static bool IsDropShaft(GridWallAutotile.WallSegment segment, int width, int height)
        => segment.Kind == GridWallAutotile.WallSegmentKind.Arch
            && (segment.Y == height || segment.Y == -1 || segment.X == -1 || segment.X == width);

    /// <summary>Tallest renderer top above the parent's height.</summary>
    private static float TopHeight(GameObject instance)
    {
        // Heights are measured from the parent's world y, or from world 0 when there is no parent.
        var floor = instance.transform.parent != null ? instance.transform.parent.position.y : 0f;
        var top = float.MinValue;
        foreach (var renderer in instance.GetComponentsInChildren<Renderer>())
            top = Mathf.Max(top, renderer.bounds.max.y - floor);
        // No renderers means height 0, which makes RaiseOnPlinth skip the filler.
        return top == float.MinValue ? 0f : top;
    }
}
