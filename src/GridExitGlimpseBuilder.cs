using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// A passage's continuation, delivered as decoration on the SOURCE board: each
/// walkable exit tile gets a short hallway of floor tiles continued outward past
/// it. Pure presentation, parented under the source board.
public static class GridExitGlimpseBuilder
{
    /// Cells of each hallway continued past its exit tile.
    public const int GlimpseDepth = 3;

    /// Fold-seam y clearance in cell units: push the whole glimpse root just
    /// under the source floor surface.
    const float PaperFoldClearance = 0.02f;

    /// <summary>
    /// This bounds the outward ray: a direction counts only if it leaves the grid within
    /// MaxRingThickness + 1 cells past the exit.
    /// </summary>
    const int MaxRingThickness = 3;

    static readonly (int dx, int dy)[] Directions =
        { (0, 1), (1, 0), (0, -1), (-1, 0) };

    /// Pure composition: the hallway cells of every walkable exit tile — up to
    /// GlimpseDepth non-walkable cells past the exit in its outward direction.
    /// No duplicates.
    public static List<(int x, int y)> CollectGlimpseCells(int width, int height,
        HashSet<(int, int)> blocked, HashSet<(int, int)> exits)
    {
        // The set merges cells shared by neighbouring exits' hallways, which keeps the result free
        // of duplicates.
        HashSet<(int, int)> cells = new HashSet<(int, int)>();
        if (exits == null)
        {
            return new List<(int, int)>(cells);
        }
        foreach ((int x, int y) in exits)
        {
            if (!GridWallAutotile.IsWalkableCell(x, y, width, height, blocked))
            {
                continue; // blocked/out-of-bounds exit tile: no passage
            }
            (int dx, int dy)? outward = FindOutwardDirection((x, y), width, height, blocked);
            if (!outward.HasValue)
            {
                continue; // no direction leaves the grid within the bound: nothing to glimpse
            }
            // The hallway starts one cell past the exit, so with GlimpseDepth 3 an exit at (0,5)
            // facing west yields (-1,5), (-2,5) and (-3,5).
            int gx = x + outward.Value.dx;
            int gy = y + outward.Value.dy;
            for (int i = 0; i < GlimpseDepth; i++)
            {
                // Cells outside the grid are not walkable, so the hallway continues past the
                // border and only stops early on a walkable cell.
                if (GridWallAutotile.IsWalkableCell(gx, gy, width, height, blocked))
                {
                    break; // continuation reaches a walkable tile: hallway cut off
                }
                cells.Add((gx, gy));
                gx += outward.Value.dx;
                gy += outward.Value.dy;
            }
        }
        return new List<(int, int)>(cells);
    }

    /// 4-neighbour direction whose ray from the exit leaves the grid in the
    /// fewest steps without crossing a walkable cell, tie-broken
    /// north, east, south, west.
    static (int, int)? FindOutwardDirection((int x, int y) exit, int width, int height,
        HashSet<(int, int)> blocked)
    {
        (int, int)? best = null;
        int bestSteps = int.MaxValue;
        foreach ((int dx, int dy) in Directions)
        {
            int steps = StepsToExitGrid(exit, dx, dy, width, height, blocked);
            // The strict < keeps the earliest direction on a tie, which gives the north, east,
            // south, west priority set by the order of Directions.
            if (steps >= 0 && steps < bestSteps)
            {
                bestSteps = steps;
                best = (dx, dy);
            }
        }
        return best;
    }

    static int StepsToExitGrid((int x, int y) start, int dx, int dy,
        int width, int height, HashSet<(int, int)> blocked)
    {
        int x = start.x + dx;
        int y = start.y + dy;
        for (int steps = 0; steps <= MaxRingThickness; steps++)
        {
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                // The count is the number of in-grid cells crossed; 0 means the exit sits on the
                // border in this direction.
                return steps; // left the room
            }
            if (GridWallAutotile.IsWalkableCell(x, y, width, height, blocked))
            {
                return -1; // walkable cell: the ray runs back into the room
            }
            x += dx;
            y += dy;
        }
        // The bound ran out before the ray left the grid, so this direction is treated like one
        // that runs back into the room.
        return -1;
    }

    /// Place the glimpse tiles under a source board's floor, per-cell
    /// deterministic variant choice. No-op when nothing would render (no walkable
    /// exits, no free cells, floor assets not yet loaded).
    public static void Build(Transform parent, Vector3 origin, string roomId,
        GridPrefabService prefabService, int width, int height, float cellSize,
        HashSet<(int, int)> blocked, HashSet<(int, int)> exits,
        Vector2Int cellOriginOffset = default)
    {
        if (parent == null || prefabService == null)
        {
            return;
        }
        Build(parent, origin, roomId, prefabService.GetFloorTileVariants(),
            (prefab, root) => Object.Instantiate(prefab, root), width, height, cellSize,
            blocked, exits, cellOriginOffset);
    }

    /// Variant-level core (tests inject prefab stand-ins and their own instantiate).
    public static GameObject Build(Transform parent, Vector3 origin, string roomId,
        IReadOnlyList<GameObject> variants, ModularGridPlacer.InstantiatePrefab instantiate,
        int width, int height, float cellSize, HashSet<(int, int)> blocked,
        HashSet<(int, int)> exits, Vector2Int cellOriginOffset = default)
    {
        if (parent == null || instantiate == null)
        {
            return null;
        }
        List<(int x, int y)> glimpseCells = CollectGlimpseCells(width, height, blocked, exits);
        if (glimpseCells.Count == 0)
        {
            return null;
        }
        if (variants == null || variants.Count == 0)
        {
            return null;
        }
        GameObject root = new GameObject("ExitGlimpses");
        // Every tile shares the surface offset of variants[0], dropped by PaperFoldClearance *
        // cellSize (0.02 at cellSize 1) so the glimpse sits just under the source floor.
        root.transform.position = origin
            + Vector3.up * (GridFloorTileBuilder.SurfaceYOffset(variants[0], cellSize)
                - PaperFoldClearance * cellSize);
        // The world position is kept on reparenting, so the origin is used as a world-space point.
        root.transform.SetParent(parent, true);
        Dictionary<(int, int), GameObject> glimpseTiles = new Dictionary<(int, int), GameObject>();
        foreach ((int gx, int gy) in glimpseCells)
        {
            // Salting by roomId and keying by cell gives the same variant for the same cell on
            // every rebuild.
            int index = GridDeterministicSelection.Index(variants.Count,
                GridDecorationSeed.Salt(roomId), gx, gy);
            GameObject prefab = variants[index];
            // A null variant or a failed instantiate skips just that cell, and the panels are
            // rebuilt from whatever tiles were placed.
            if (prefab == null)
            {
                continue;
            }
            GameObject instance = instantiate(prefab, root.transform);
            if (instance == null)
            {
                continue;
            }
            instance.name = $"Glimpse_{gx}_{gy}";
            // Cells are moved by cellOriginOffset into the board's local cell space, matching how
            // the floor tiles are placed.
            instance.transform.localPosition = ModularGridPlacer.CellAnchorPosition(
                gx - cellOriginOffset.x, gy - cellOriginOffset.y, cellSize);
            instance.transform.localRotation = Quaternion.identity;
            // Scale glimpse tiles to the scaled cells.
            if (cellSize != 1f)
            {
                instance.transform.localScale = Vector3.one * cellSize;
            }
            glimpseTiles[(gx, gy)] = instance;
        }
        PapercraftFloorPanels.Rebuild(root.transform, glimpseTiles, null, cellSize,
            cellOriginOffset);
        return root;
    }
}
