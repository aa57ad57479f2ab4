using UnityEngine;

/// <summary>
/// Optional decorations attached to the room wall. The scene assembler builds only eligible placements.
/// </summary>
public static class WallDecorationCatalog
{
    private const float PillarFaceDepth = 0.0262f;
    public const float BannerCrossbarHeight = 3.15f;
    private const float BannerWallClearance = 0.14f;

    /// <summary>
    /// A null or empty cell set means no segment counts as freestanding, so every segment stays on
    /// the perimeter.
    /// </summary>
    public static bool IsFreestanding(GridWallAutotile.WallSegment segment,
        System.Collections.Generic.ICollection<(int x, int y)> cells)
    {
        if (cells == null || cells.Count == 0)
            return false;
        // Any single covered cell lying in the set is enough to mark the whole segment
        // freestanding.
        foreach (var cell in GridWallAutotile.ExpandSegmentCells(segment))
            if (cells.Contains(cell))
                return true;
        return false;
    }

    /// <summary>
    /// Only torches report a fixed per-room count; every other type returns zero here and is sized
    /// by its own planner.
    /// </summary>
    public static int PerRoomCount(WallDecorationType type) =>
        type == WallDecorationType.Torches ? 10 : 0;

    public static bool CastsHungShadow(WallDecorationType type) =>
        type == WallDecorationType.Vines || type == WallDecorationType.WantedPosters ||
        type == WallDecorationType.Banners;

    /// <summary>
    /// Eligibility is defined as having an address, so changing a rule in ResolveAddress also
    /// changes which walls are planned.
    /// </summary>
    public static bool IsEligible(WallDecorationType type, GridWallAutotile.WallSegment segment) =>
        ResolveAddress(type, segment) != null;

    public static Vector3 BaseEulerAngles(WallDecorationType type) =>
        type == WallDecorationType.Torches
            ? new Vector3(-90f, 0f, 0f)
            : Vector3.zero;

    /// <param name="alongCells">Offset from the segment start measured in grid cells, or center if omitted.</param>
    public static Vector3 LocalOffset(WallDecorationType type, GridWallAutotile.WallSegment segment,
        float? alongCells = null)
    {
        // Only single-cell pieces get the pillar face depth; longer walls sit at zero depth.
        float faceDepth = segment.Length == 1 ? PillarFaceDepth : 0f;
        float alongOffset = alongCells ?? segment.Length * 0.5f;
        // Establish the segment's authored positive axis, then measure the requested point from
        // its retained start endpoint rather than from the rotated mesh centre.
        bool northSouth = segment.RotationDeg == 0 || segment.RotationDeg == 90;
        // Rotations 0 and 90 measure back from the far end, so on a 4-cell wall the centre (2)
        // maps to -2; other rotations negate, giving -2 as well.
        float alongLocal = northSouth ? alongOffset - segment.Length : -alongOffset;
        return type switch
        {
            WallDecorationType.Torches => new Vector3(alongLocal, 0f, 0f),
            WallDecorationType.WantedPosters => new Vector3(alongLocal, 1.5f, 0.015f),
            WallDecorationType.Banners => new Vector3(alongLocal, BannerCrossbarHeight, BannerWallClearance),
            _ => new Vector3(alongLocal, 2f, faceDepth + 0.005f),
        };
    }

    /// <summary>
    /// Posters need a straight wall of at least two cells not at rotation 0; any nonzero variant
    /// selects the second mesh.
    /// </summary>
    public static string ResolveAddress(WallDecorationType type, GridWallAutotile.WallSegment segment, int variant = 0) =>
        type switch
        {
            WallDecorationType.Vines => ResolveVineAddress(segment),
            WallDecorationType.WantedPosters =>
                segment.Kind == GridWallAutotile.WallSegmentKind.Straight &&
                segment.Length >= 2 && segment.RotationDeg != 0
                    ? variant == 0
                        ? "Assets/MelsaVik/Addressable Groups/EnvironmentObjects/Shared/WantedPoster03.prefab"
                        : "Assets/MelsaVik/Addressable Groups/EnvironmentObjects/Shared/WantedPoster04.prefab"
                    : null,
            WallDecorationType.Torches =>
                segment.Kind != GridWallAutotile.WallSegmentKind.Corner
                    ? "Assets/MelsaVik/Addressable Groups/EnvironmentObjects/Shared/PaperWallTorch.prefab"
                    : null,
            WallDecorationType.Banners =>
                segment.Kind == GridWallAutotile.WallSegmentKind.Arch && segment.RotationDeg == 180
                    ? "Assets/MelsaVik/Addressable Groups/EnvironmentObjects/Shared/PaperBanner_LionPrint.prefab"
                    : null,
            _ => null,
        };

    /// <summary>Every source mesh any room could ask for, so the background pool covers them all.</summary>
    public static System.Collections.Generic.IEnumerable<string> AllAddresses(WallDecorationType type)
    {
        // The set removes duplicates, since several lengths can resolve to the same address.
        var yielded = new System.Collections.Generic.HashSet<string>();
        // Poster and banner addresses do not depend on segment size, so they are listed directly
        // rather than probed.
        if (type == WallDecorationType.WantedPosters)
            return new[]
            {
                "Assets/MelsaVik/Addressable Groups/EnvironmentObjects/Shared/WantedPoster03.prefab",
                "Assets/MelsaVik/Addressable Groups/EnvironmentObjects/Shared/WantedPoster04.prefab",
            };
        if (type == WallDecorationType.Banners)
            return new[] { "Assets/MelsaVik/Addressable Groups/EnvironmentObjects/Shared/PaperBanner_LionPrint.prefab" };
        // Probing every authored length and kind at rotation 0 collects each address that size
        // alone can produce.
        foreach (int l in GridWallAutotile.StraightPieceLengths)
            TryYield(type, new GridWallAutotile.WallSegment(GridWallAutotile.WallSegmentKind.Straight, 0, 0, l, 0), yielded);
        foreach (int l in GridWallAutotile.ArchPieceLengths)
            TryYield(type, new GridWallAutotile.WallSegment(GridWallAutotile.WallSegmentKind.Arch, 0, 0, l, 0), yielded);
        // Corner probe length 2 is only a representative; corner addresses do not depend on
        // length.
        TryYield(type, new GridWallAutotile.WallSegment(GridWallAutotile.WallSegmentKind.Corner, 0, 0, 2, 0), yielded);
        return yielded;
    }

    private static void TryYield(WallDecorationType type, GridWallAutotile.WallSegment segment,
        System.Collections.Generic.HashSet<string> seen)
    {
        string address = ResolveAddress(type, segment);
        if (address != null) seen.Add(address);
    }

    private static string ResolveVineAddress(GridWallAutotile.WallSegment segment)
    {
        if (!VineHasArtForSize(segment))
            return null;
        return "Assets/MelsaVik/Addressable Groups/EnvironmentObjects/Modular/WallVines/Vines/" +
            WallPieceFolderName(segment) + "/0.prefab";
    }

    /// <summary>Vine art exists for corners and the authored straight lengths. Other straight
    /// lengths and arches are skipped.</summary>
    private static bool VineHasArtForSize(GridWallAutotile.WallSegment segment) =>
        segment.Kind switch
        {
            GridWallAutotile.WallSegmentKind.Corner => true,
            GridWallAutotile.WallSegmentKind.Arch => false,
            _ => System.Array.IndexOf(GridWallAutotile.StraightPieceLengths, segment.Length) >= 0,
        };

    private static string WallPieceFolderName(GridWallAutotile.WallSegment segment) =>
        segment.Kind switch
        {
            GridWallAutotile.WallSegmentKind.Corner => "Corner_L",
            GridWallAutotile.WallSegmentKind.Arch => $"Arch_{segment.Length}x1",
            _ => $"{segment.Length}x1",
        };

    /// <summary>
    /// Order matters to callers that iterate it; torches come first so later planners can treat
    /// them as fixtures.
    /// </summary>
    public static readonly WallDecorationType[] EnabledTypes =
    {
        WallDecorationType.Torches,
        WallDecorationType.Banners,
        WallDecorationType.WantedPosters,
        WallDecorationType.Vines,
    };
}

public readonly struct WallDecorationPlacement
{
    public WallDecorationPlacement(GridWallAutotile.WallSegment segment, WallDecorationType type,
        float? alongCells = null, int variant = 0, int selectionIndex = 0)
    {
        Segment = segment;
        Type = type;
        AlongCells = alongCells;
        Variant = variant;
        SelectionIndex = selectionIndex;
    }

    public GridWallAutotile.WallSegment Segment { get; }
    public WallDecorationType Type { get; }
    /// <summary>Position along the wall in segment-local cell units, for dense decoration like posters.</summary>
    public float? AlongCells { get; }
    public int Variant { get; }
    public int SelectionIndex { get; }
}

/// <summary>
/// Plans torch brackets for a room wall graph. Deliberately a pure generator so placement can be
/// unit tested without any scene hierarchy.
///
/// The top wall gets a mirrored pair of torches and each side wall a single torch at its centred
/// position. A wall with arches instead gets one torch on either side of each arch.
/// </summary>
public static class WallTorchPlanner
{
    public const int TopWallTorchesWithoutDoorway = 2;
    public const int SideWallTorchesWithoutDoorway = 1;

    // Wall-graph rotations that carry torches.
    public const int TopWallRotation = 180;
    public const int WestWallRotation = 90;
    public const int EastWallRotation = 270;

    public static System.Collections.Generic.List<WallDecorationPlacement> Plan(
        System.Collections.Generic.IReadOnlyList<GridWallAutotile.WallSegment> segments,
        System.Collections.Generic.ICollection<(int x, int y)> freestandingCells = null)
    {
        var placements = new System.Collections.Generic.List<WallDecorationPlacement>();
        if (segments == null || segments.Count == 0)
            return placements;

        var perimeter = new System.Collections.Generic.List<GridWallAutotile.WallSegment>();
        foreach (var segment in segments)
            if (!WallDecorationCatalog.IsFreestanding(segment, freestandingCells))
                perimeter.Add(segment);

        // The top wall (180°) gets a mirrored pair centred on the wall; a side wall (90°/270°)
        // gets a single torch at its centred position.
        var placed = new System.Collections.Generic.HashSet<(GridWallAutotile.WallSegment, float)>();
        // The top wall is processed first; the placed set keeps any repeated segment and offset
        // from being added twice.
        foreach (int rotation in DecoratedWallRotations)
        {
            // Rotations 0 and 180 run along x; 90 and 270 run along y.
            bool horizontal = rotation % 180 == 0;
            var modules = new System.Collections.Generic.List<GridWallAutotile.WallSegment>();
            var archs = new System.Collections.Generic.List<GridWallAutotile.WallSegment>();
            foreach (var segment in perimeter)
            {
                if (segment.RotationDeg != rotation)
                    continue;
                if (segment.Kind == GridWallAutotile.WallSegmentKind.Straight)
                    modules.Add(segment);
                else if (segment.Kind == GridWallAutotile.WallSegmentKind.Arch)
                    archs.Add(segment);
            }
            // When a wall has arches, its straight modules get no torches at all.
            if (archs.Count > 0)
            {
                // One torch on either side of each arch's own niche, above the floors that meet
                // at it. Centring on the wall sits on the junction between them.
                foreach (var arch in archs)
                {
                    Add(placements, placed, arch, 0.5f);
                    // Each arch gets torches half a cell in from both ends; on a one-cell arch
                    // both land at 0.5 and the set keeps only one.
                    Add(placements, placed, arch, arch.Length - 0.5f);
                }
            }
            else if (modules.Count > 0)
            {
                var span = WallExtent(perimeter, modules, horizontal);
                int min = span.min;
                int max = span.max;
                var candidates = CoveredCellCentres(modules, horizontal);
                if (rotation == TopWallRotation)
                {
                    // The ideals sit at one and two thirds of the span, and mirrorSum is twice its
                    // centre; for cells 2..10 (9 cells) they are 5 and 8, summing to 13.
                    PlaceMirroredPair(placements, placed, candidates,
                        min + (max - min + 1) / 3f,
                        min + 2f * (max - min + 1) / 3f,
                        min + max + 1);
                }
                else
                {
                    // A side wall gets one torch, at the wall's own centre, rather than being
                    // folded into the mirrored pair the top wall uses.
                    PlaceNearest(placements, placed, candidates,
                        min + (max - min + 1) / 2f);
                }
            }
        }

        return placements;
    }

    /// <summary>
    /// Cell positions along a wall's wall-parallel axis, one per cell actually covered by modules
    /// on that wall, sorted by position.
    /// Candidates are half-integer cell centres (cell i spans [i, i + 1]).
    /// </summary>
    private static System.Collections.Generic.List<(float position, GridWallAutotile.WallSegment strip)> CoveredCellCentres(
        System.Collections.Generic.List<GridWallAutotile.WallSegment> modules, bool horizontal)
    {
        var candidates = new System.Collections.Generic.List<(float, GridWallAutotile.WallSegment)>();
        foreach (var strip in modules)
        {
            int first = Along(strip, horizontal);
            for (int i = 0; i < strip.Length; i++)
                candidates.Add((first + i + 0.5f, strip));
        }

        // Sorting by position makes nearest-cell tie breaks choose the lower cell, keeping
        // placement deterministic.
        candidates.Sort(static (a, b) => a.Item1.CompareTo(b.Item1));
        return candidates;
    }

    /// <summary>Picks a mirrored pair of covered cells, keeping both close to their ideal positions on the wall.</summary>
    private static void PlaceMirroredPair(
        System.Collections.Generic.List<WallDecorationPlacement> placements,
        System.Collections.Generic.HashSet<(GridWallAutotile.WallSegment, float)> placed,
        System.Collections.Generic.List<(float position, GridWallAutotile.WallSegment strip)> candidates,
        float ideal1,
        float ideal2,
        float mirrorSum)
    {
        // With a single covered cell the pair collapses to one torch near the first ideal; with
        // none nothing is placed.
        if (candidates.Count < 2)
        {
            if (candidates.Count == 1)
                PlaceNearest(placements, placed, candidates, ideal1);
            return;
        }

        int best1 = -1, best2 = -1;
        float bestDistance = float.MaxValue, bestMirrorError = float.MaxValue;
        for (int i = 0; i < candidates.Count; i++)
        for (int j = i + 1; j < candidates.Count; j++)
        {
            // The cost adds the mirror error to both ideal distances, so an asymmetric pair is
            // penalised twice; near-equal costs prefer the better mirror.
            float mirrorError = System.Math.Abs(candidates[i].Item1 + candidates[j].Item1 - mirrorSum);
            float distance = System.Math.Abs(candidates[i].Item1 - ideal1) +
                System.Math.Abs(candidates[j].Item1 - ideal2) + mirrorError;
            if (distance < bestDistance - Epsilon ||
                (System.Math.Abs(distance - bestDistance) <= Epsilon && mirrorError < bestMirrorError - Epsilon))
            {
                bestDistance = distance;
                bestMirrorError = mirrorError;
                best1 = i;
                best2 = j;
            }
        }

        AddAt(placements, placed, candidates[best1]);
        AddAt(placements, placed, candidates[best2]);
    }

    private static void PlaceNearest(
        System.Collections.Generic.List<WallDecorationPlacement> placements,
        System.Collections.Generic.HashSet<(GridWallAutotile.WallSegment, float)> placed,
        System.Collections.Generic.List<(float position, GridWallAutotile.WallSegment strip)> candidates,
        float position)
    {
        int best = -1;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < candidates.Count; i++)
        {
            float distance = System.Math.Abs(candidates[i].Item1 - position);
            // Strictly smaller beyond Epsilon, so an equidistant later cell never replaces an
            // earlier one.
            if (distance < bestDistance - Epsilon)
            {
                bestDistance = distance;
                best = i;
            }
        }
        if (best >= 0)
            AddAt(placements, placed, candidates[best]);
    }

    private static void AddAt(System.Collections.Generic.List<WallDecorationPlacement> placements,
        System.Collections.Generic.HashSet<(GridWallAutotile.WallSegment, float)> placed,
        (float position, GridWallAutotile.WallSegment strip) candidate)
    {
        bool horizontal = candidate.strip.RotationDeg % 180 == 0;
        // Converts the wall position back into an offset from the strip's own start, as
        // LocalOffset expects.
        Add(placements, placed, candidate.strip, candidate.position - Along(candidate.strip, horizontal));
    }

    /// <summary>
    /// The span of cells covered along the wall at the level holding the most module length,
    /// taken over every perimeter segment on that level.
    /// </summary>
    private static (int min, int max) WallExtent(
        System.Collections.Generic.List<GridWallAutotile.WallSegment> perimeter,
        System.Collections.Generic.List<GridWallAutotile.WallSegment> modules, bool horizontal)
    {
        var lengthPerLevel = new System.Collections.Generic.Dictionary<int, int>();
        foreach (var segment in modules)
        {
            // Level is the wall's perpendicular line; modules are summed per line to find the main
            // run of the wall.
            int level = Line(segment, horizontal);
            lengthPerLevel[level] = (lengthPerLevel.TryGetValue(level, out int l) ? l : 0) + segment.Length;
        }

        int longestLevel = default;
        int bestLength = -1;
        foreach (var kvp in lengthPerLevel)
            if (kvp.Value > bestLength || (kvp.Value == bestLength && kvp.Key < longestLevel))
            {
                bestLength = kvp.Value;
                longestLevel = kvp.Key;
            }

        int min = int.MaxValue, max = int.MinValue;
        // The span counts every perimeter segment on that line, arches and corners included, not
        // just the modules.
        foreach (var segment in perimeter)
            foreach (var cell in GridWallAutotile.ExpandSegmentCells(segment))
            {
                int level = horizontal ? cell.y : cell.x;
                if (level != longestLevel)
                    continue;
                int along = horizontal ? cell.x : cell.y;
                if (along < min) min = along;
                if (along > max) max = along;
            }

        return (min, max);
    }

    private static void Add(System.Collections.Generic.List<WallDecorationPlacement> placements,
        System.Collections.Generic.HashSet<(GridWallAutotile.WallSegment, float)> placed,
        GridWallAutotile.WallSegment segment, float along)
    {
        // A duplicate segment and offset is dropped silently.
        if (!placed.Add((segment, along))) return;
        placements.Add(new WallDecorationPlacement(segment, WallDecorationType.Torches, along));
    }

    /// <summary>Along coordinate of the segment's start, per horizontal vs vertical wall.</summary>
    private static int Along(GridWallAutotile.WallSegment segment, bool horizontal) =>
        horizontal ? segment.X : segment.Y;

    private static int Line(GridWallAutotile.WallSegment segment, bool horizontal) =>
        horizontal ? segment.Y : segment.X;

    /// <summary>Comparison epsilon for float placement costs.</summary>
    private const float Epsilon = 0.0001f;

    /// <summary>Wall-graph rotations carrying torches, top first.</summary>
    private static readonly int[] DecoratedWallRotations = { TopWallRotation, WestWallRotation, EastWallRotation };
}
