using System.Collections.Generic;
using Syretec.Dungeon;

/// <summary>
/// Decorator pass - one call from <see cref="GridWallBuilder"/> after the autotile walls
/// are placed. Decorations are entirely additive.
/// </summary>
public static class GridWallDecorator
{
    /// <summary>Master switch for the wall decoration pass.</summary>
    public const bool Enabled = true;

    /// <summary>
    /// The per-room decoration plan, deterministic per room id. Wanted posters, torches and
    /// banners come from their own planners; every other enabled type samples eligible segments
    /// that are not yet occupied.
    /// </summary>
    public static List<WallDecorationPlacement> BuildDecorations(
        string roomId, IReadOnlyList<GridWallAutotile.WallSegment> segments,
        System.Collections.Generic.ICollection<(int x, int y)> freestandingCells = null,
        bool includeWantedPosters = true)
    {
        var result = new List<WallDecorationPlacement>();
        if (segments == null || segments.Count == 0) return result;

        var occupied = new HashSet<int>();
        foreach (var type in WallDecorationCatalog.EnabledTypes)
        {
            if (type == WallDecorationType.WantedPosters)
            {
                if (!includeWantedPosters) continue;
                // Receives the placements made so far, so the result depends on the order of
                // EnabledTypes.
                foreach (var placement in WantedPosterPlanner.Plan(
                             roomId, segments, result, freestandingCells))
                {
                    // Posters and torches mark their segments as occupied, so the sampled types
                    // that follow skip those segments. A segment not found in the list marks index
                    // -1, which never blocks anything.
                    occupied.Add(IndexOf(segments, placement.Segment));
                    result.Add(placement);
                }
                continue;
            }

            if (type == WallDecorationType.Torches)
            {
                foreach (var placement in WallTorchPlanner.Plan(segments, freestandingCells))
                {
                    occupied.Add(IndexOf(segments, placement.Segment));
                    result.Add(placement);
                }
                continue;
            }

            if (type == WallDecorationType.Banners)
            {
                // Banners do not occupy their segments.
                result.AddRange(WallBannerPlanner.Plan(segments, freestandingCells));
                continue;
            }

            var eligible = new List<int>();
            for (int index = 0; index < segments.Count; index++)
            {
                if (occupied.Contains(index)) continue;
                if (WallDecorationCatalog.IsEligible(type, segments[index])) eligible.Add(index);
            }
            if (eligible.Count == 0) continue;

            int count = WallDecorationCatalog.PerRoomCount(type);
            // Sampling is seeded by room id and type, so each room receives the same decorations
            // on every build.
            foreach (var index in GridDeterministicSelection.Sample(
                eligible, count, roomId, type))
            {
                occupied.Add(index);
                result.Add(new WallDecorationPlacement(
                    segments[index], type, default, 0, 0));
            }
        }

        return result;
    }

    /// <summary>
    /// Index of a decoration's parent segment in the planner's output. Matching is by
    /// kind, origin, length and rotation.
    /// </summary>
    static int IndexOf(IReadOnlyList<GridWallAutotile.WallSegment> segments, GridWallAutotile.WallSegment segment)
    {
        for (int index = 0; index < segments.Count; index++)
        {
            var s = segments[index];
            if (s.Kind == segment.Kind && s.X == segment.X && s.Y == segment.Y
                && s.Length == segment.Length && s.RotationDeg == segment.RotationDeg)
            {
                return index;
            }
        }
        return -1;
    }
}
