/*
 * Computes how far and how high an entity can jump from its stats, and which grid cells it may
 * land on. ReachFor turns strength and speed into a GridJumpReach. LandingCells scans square rings
 * around the entity's position and asks CanLand about each cell. CanLand checks the footprint,
 * distance, height gain, standing room, exit and invisible cells, then calls IsFlightPathClear,
 * which walks the line between the cells testing walls, hard blocks and an apex height. DropLevels
 * gives the levels descended by a landing.
 */
using System;
using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;

public readonly struct GridJumpReach : IEquatable<GridJumpReach>
{
    /// <summary>
    /// Negative inputs clamp to 0, so a reach never has a negative distance or height.
    /// </summary>
    public GridJumpReach(int distance, int height)
    {
        Distance = Math.Max(0, distance);
        Height = Math.Max(0, height);
    }

    public int Distance { get; }
    public int Height { get; }

    /// <summary>
    /// Caps only the distance and keeps the height: a reach of 4 cells / 3 levels capped at 2
    /// becomes 2 / 3.
    /// </summary>
    public GridJumpReach WithDistanceCap(int cells) => new GridJumpReach(Math.Min(Distance, cells), Height);

    public bool Equals(GridJumpReach other) => Distance == other.Distance && Height == other.Height;

    public override bool Equals(object obj) => obj is GridJumpReach other && Equals(other);

    /// <summary>
    /// Mixes both fields, so reaches that are equal by Equals hash equally.
    /// </summary>
    public override int GetHashCode() => Distance * 397 ^ Height;

    public override string ToString() => $"jump {Distance} cells / {Height} levels";
}

public static class GridJumpRules
{
    public const int BaseDistanceCells = 2;
    public const int BaseHeightLevels = 2;

    /// <summary>
    /// Speed drives distance and strength drives height. Negative stats clamp to 0, and a
    /// multiplier below 1 acts as 1. With both bonuses at 0 the reach is 2 cells / 2 levels; a
    /// multiplier of 2 makes it 2 cells / 4 levels.
    /// </summary>
    public static GridJumpReach ReachFor(int strength, int speed, int heightMultiplier = 1) => new GridJumpReach(
        BaseDistanceCells + StatBonusCalculator.StatToBonus(Math.Max(0, speed)),
        (BaseHeightLevels + StatBonusCalculator.StatToBonus(Math.Max(0, strength))) * Math.Max(1, heightMultiplier));

    // Any free, reachable surface the entity can stand on is a valid landing.
    public static bool CanLand(GridLogic logic, string entityId, int toX, int toY, GridJumpReach reach,
        Func<string, bool> playerBlocksOccupancy = null)
    {
        if (logic == null || string.IsNullOrEmpty(entityId))
            return false;
        var from = logic.GetPlayerPosition(entityId);
        if (!from.HasValue)
            return false;

        var footprint = logic.GetEntityFootprint(entityId);
        int w = footprint.Item1;
        int h = footprint.Item2;
        // Multi-cell bodies cannot jump.
        if (w > 1 || h > 1)
            return false;

        int fromX = from.Value.Item1, fromY = from.Value.Item2;
        // Chebyshev distance, so a diagonal costs the same as a straight move: (2,2) to (5,3) is
        // 3. Distance 0, the entity's own cell, is rejected.
        int distance = Math.Max(Math.Abs(toX - fromX), Math.Abs(toY - fromY));
        if (distance < 1 || distance > reach.Distance)
            return false;
        if (!logic.IsInBounds(toX, toY))
            return false;
        // Only the height gain is limited, and flyers are exempt; a drop of any size passes this
        // check.
        if (logic.ElevationAt(toX, toY) - logic.ElevationAt(fromX, fromY) > reach.Height && !logic.IsFlying(entityId))
            return false;
        // A soft wall along the jump path blocks the leap; a solid object blocks landing on that cell.
        if (!logic.CanStandAt(entityId, toX, toY, false, playerBlocksOccupancy))
            return false;
        // Exit cells and invisible cells are never valid landings, even when they can be stood on.
        if (logic.IsExitCell(toX, toY))
            return false;
        if (logic.IsInvisible(toX, toY))
            return false;
        // The path test runs last, after the cheaper per-cell checks have passed.
        return IsFlightPathClear(logic, fromX, fromY, toX, toY);
    }

    // Valid landing cells for a jump, ring by ring out to the reach distance.
    public static List<(int x, int y)> LandingCells(GridLogic logic, string entityId, GridJumpReach reach,
        Func<string, bool> playerBlocksOccupancy = null)
    {
        var cells = new List<(int, int)>();
        // A null logic yields a null position through the null-conditional, so the method returns
        // an empty list.
        var from = logic?.GetPlayerPosition(entityId);
        if (!from.HasValue)
            return cells;
        // Results come nearest ring first and row by row within a ring. Each cell is tested
        // exactly once, because it lies on only one ring.
        for (int ring = 1; ring <= reach.Distance; ring++)
        {
            for (int yy = from.Value.Item2 - ring; yy <= from.Value.Item2 + ring; yy++)
            {
                for (int xx = from.Value.Item1 - ring; xx <= from.Value.Item1 + ring; xx++)
                {
                    // The Chebyshev ring adds only the border of the square, so every cell is within range.
                    if (Math.Max(Math.Abs(xx - from.Value.Item1), Math.Abs(yy - from.Value.Item2)) != ring)
                        continue;
                    if (CanLand(logic, entityId, xx, yy, reach, playerBlocksOccupancy))
                        cells.Add((xx, yy));
                }
            }
        }
        return cells;
    }

    public static bool IsFlightPathClear(GridLogic logic, int fromX, int fromY, int toX, int toY)
    {
        if (logic == null)
            return false;
        // The apex is one level above the higher endpoint: from level 1 to level 2 it is 3, so any
        // intermediate cell at level 4 blocks the jump.
        int apex = Math.Max(logic.ElevationAt(fromX, fromY), logic.ElevationAt(toX, toY)) + 1;
        (int x, int y) prev = (fromX, fromY);
        foreach ((int x, int y) cell in GridVisionMath.LineCells(fromX, fromY, toX, toY))
        {
            // A cell equal to the previous one, such as the start cell if the line yields it, is
            // skipped so that no edge is tested from a cell to itself.
            if (cell != prev)
            {
                // A diagonal step must clear both corner cells and every edge of both L-shaped
                // routes around the corner.
                if (cell.x != prev.x && cell.y != prev.y)
                {
                    // Diagonal corner cutting applies to flight too.
                    if (IsCornerBlocked(logic, prev.x, cell.y, apex) || IsCornerBlocked(logic, cell.x, prev.y, apex))
                        return false;
                    // Soft walls block flight too: both orthogonal stretches of the L path.
                    if (!logic.IsEdgePassable(prev.x, prev.y, prev.x, cell.y) ||
                        !logic.IsEdgePassable(prev.x, cell.y, cell.x, cell.y) ||
                        !logic.IsEdgePassable(prev.x, prev.y, cell.x, prev.y) ||
                        !logic.IsEdgePassable(cell.x, prev.y, cell.x, cell.y))
                        return false;
                }
                else if (!logic.IsEdgePassable(prev.x, prev.y, cell.x, cell.y))
                {
                    return false;
                }
                // Intermediate cells must not be hard-blocked or rise above the arc's apex.
                if (!(cell.x == toX && cell.y == toY) && IsCornerBlocked(logic, cell.x, cell.y, apex))
                    return false;
                // prev moves only after every check has passed, so the next edge is tested from
                // the cell just reached.
                prev = cell;
            }
        }
        return true;
    }

    // A single leap can drop the distance of several ordinary steps.
    public static int DropLevels(GridLogic logic, int fromX, int fromY, int toX, int toY) =>
        Math.Max(0, logic.ElevationAt(fromX, fromY) - logic.ElevationAt(toX, toY));

    /// <summary>
    /// A cell blocks the arc when it is hard-blocked or stands higher than the apex.
    /// </summary>
    private static bool IsCornerBlocked(GridLogic logic, int x, int y, int apex) =>
        logic.IsHardBlocked(x, y) || logic.ElevationAt(x, y) > apex;
}
