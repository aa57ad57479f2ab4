/*
 * Chooses anchor cells for bodies of a given footprint on a width by height grid. SelectSpawnCells
 * first looks for footprints at least PreferredPlayerDistance from every player and picks among
 * them at random. It lowers that distance one step at a time, down to 0, until it has count
 * anchors or no distance is left. Each pass rebuilds the candidates: footprints fully on free
 * in-bounds cells that do not overlap earlier picks.
 */
using System;
using System.Collections.Generic;

public static class RandomEncounterPlacement
{
    public const int PreferredPlayerDistance = 4;

    /// <summary>
    /// The anchor is the footprint cell K (top-left under the south-facing convention); the body
    /// spans anchor..anchor+w-1 across and anchor..anchor+h-1 deep.
    /// </summary>
    public static List<(int x, int y)> SelectSpawnCells(int width, int height,
        Func<int, int, bool> isCellFree, IReadOnlyCollection<(int x, int y)> playerCells, int count,
        Random rng, int footprintWidth = 1, int footprintHeight = 1)
    {
        var result = new List<(int x, int y)>();
        // A non-positive count, or a missing rng or predicate, yields an empty list.
        if (count <= 0 || rng == null || isCellFree == null)
            return result;

        int w = Math.Max(1, footprintWidth);
        int h = Math.Max(1, footprintHeight);
        int minDistance = PreferredPlayerDistance;
        // Example: with count 3 and only 2 candidates at distance 4, both are taken and the pass
        // at distance 3 supplies the third. The result can still be shorter than count if even
        // distance 0 runs out.
        while (minDistance >= 0)
        {
            var candidates = CollectCandidates(width, height, isCellFree, playerCells, minDistance, result, w, h);
            while (candidates.Count > 0 && result.Count < count)
            {
                // Picks stay reproducible for a given rng seed, because candidates are always
                // collected in the same row-major order.
                int idx = rng.Next(candidates.Count);
                var pick = candidates[idx];
                result.Add(pick);
                candidates.RemoveAt(idx);
                // Drop every candidate the new body would overlap.
                if (w > 1 || h > 1)
                    candidates.RemoveAll(c => FootprintsOverlap(c, pick, w, h));
            }
            if (result.Count >= count)
                break;
            minDistance--;
        }
        return result;
    }

    private static List<(int x, int y)> CollectCandidates(int width, int height,
        Func<int, int, bool> isCellFree, IReadOnlyCollection<(int x, int y)> playerCells,
        int minDistance, List<(int x, int y)> alreadyPicked, int footprintW, int footprintH)
    {
        var list = new List<(int x, int y)>();
        // Anchors stop where the footprint would leave the grid: width 10 with footprint width 2
        // allows x from 0 to 8.
        for (int yy = 0; yy + footprintH <= height; yy++)
        {
            for (int xx = 0; xx + footprintW <= width; xx++)
            {
                if (!FootprintIsFree(xx, yy, footprintW, footprintH, isCellFree))
                    continue;
                if (OverlapsAny(xx, yy, alreadyPicked, footprintW, footprintH))
                    continue;
                if (!IsFarEnough(xx, yy, footprintW, footprintH, playerCells, minDistance))
                    continue;
                list.Add((xx, yy));
            }
        }
        return list;
    }

    private static bool FootprintIsFree(int x, int y, int w, int h, Func<int, int, bool> isCellFree)
    {
        for (int yy = 0; yy < h; yy++)
        {
            for (int xx = 0; xx < w; xx++)
            {
                if (!isCellFree(x + xx, y + yy))
                    return false;
            }
        }
        return true;
    }

    private static bool OverlapsAny(int x, int y, List<(int x, int y)> anchors, int w, int h)
    {
        foreach (var a in anchors)
        {
            if (FootprintsOverlap((x, y), a, w, h))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Two same-size bodies overlap when their anchors are closer than the footprint on both axes:
    /// with 2×2 bodies, (0,0) and (1,1) overlap, and (2,0) and (0,0) do not.
    /// </summary>
    private static bool FootprintsOverlap((int x, int y) a, (int x, int y) b, int w, int h) =>
        Math.Abs(a.x - b.x) < w && Math.Abs(a.y - b.y) < h;

    // A candidate body must keep minDistance from every player, measured from its whole footprint.
    private static bool IsFarEnough(int x, int y, int w, int h,
        IReadOnlyCollection<(int x, int y)> playerCells, int minDistance)
    {
        // The final pass at distance 0 accepts every position, so the players stop constraining
        // placement.
        if (playerCells == null || minDistance <= 0)
            return true;
        foreach (var (px, py) in playerCells)
        {
            // RectChebyshev measures from the whole footprint rectangle to the player cell; any
            // player closer than minDistance rejects the anchor.
            if (GridActionResolver.RectChebyshev(x, y, w, h, px, py) < minDistance)
                return false;
        }
        return true;
    }
}
