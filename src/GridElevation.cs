/*
 * Converts integer elevation levels into world heights and fall times, and decides whether a move
 * between two levels is a step, a ledge drop or a blocked diagonal. It also reads, writes and
 * fills the [x, y, level] cell lists that persist those levels. Level 0 is the implicit ground:
 * ParseCells drops it, LevelAt returns it for absent cells and ToCells omits it, so a map holds
 * only non-zero cells.
 */
using System;
using System.Collections.Generic;

public static class GridElevation
{
    public const float LevelHeight = 0.5f;
    public const int MaxStepLevels = 1;
    public const int SafeFallLevels = 1;
    public const int SafeJumpDropLevels = 2;
    public const int FallDamagePerLevel = 1;
    public const int MeleeReachLevels = 2;
    public const int HighGroundLevels = 3;
    public const float FallGravity = 20f;

    public static float WorldHeight(int level) => level * LevelHeight;

    /// <summary>
    /// Free fall from rest under FallGravity, t = sqrt(2h / g); one level (0.5) takes sqrt(0.05),
    /// about 0.22 s. Zero or negative heights return 0, so Sqrt never sees a negative argument.
    /// </summary>
    public static float FallSeconds(float worldHeight) =>
        worldHeight <= 0f ? 0f : (float)Math.Sqrt(2f * worldHeight / FallGravity);

    public static bool IsWalkableStep(int fromLevel, int toLevel) => Math.Abs(toLevel - fromLevel) <= MaxStepLevels;

    /// <summary>
    /// Only downward moves count: 3 to 1 is a ledge (2 &gt; 1), 2 to 1 is an ordinary step, and an
    /// upward move never is.
    /// </summary>
    public static bool IsLedge(int fromLevel, int toLevel) => fromLevel - toLevel > MaxStepLevels;

    public static int LedgeDropLevels(GridLogic logic, string entityId, (int x, int y) from, (int x, int y) to)
    {
        if (logic == null || logic.IsFlying(entityId))
            return 0;
        int fromLevel = logic.ElevationAt(from.x, from.y);
        int toLevel = logic.ElevationAt(to.x, to.y);
        // Returns the full drop only for a ledge; 3 to 1 gives 2, while a one-level step down
        // gives 0, so callers can read 0 as no fall.
        return IsLedge(fromLevel, toLevel) ? fromLevel - toLevel : 0;
    }

    /// <summary>
    /// A side cell blocks when it rises more than one step above the higher end: side 4 between
    /// levels 1 and 2 blocks (4 - 2 = 2), and side 3 does not.
    /// </summary>
    public static bool CornerBlocksDiagonal(int sideLevel, int fromLevel, int toLevel) =>
        sideLevel - Math.Max(fromLevel, toLevel) > MaxStepLevels;

    public static bool IsWithinMeleeReach(int attackerLevel, int targetLevel) =>
        Math.Abs(targetLevel - attackerLevel) <= MeleeReachLevels;

    /// <summary>
    /// Drop 3 with 1 safe level gives 2; the result is never negative.
    /// </summary>
    public static int FallDamage(int dropLevels, int safeLevels) => Math.Max(0, dropLevels - safeLevels);

    /// <summary>Reads the persisted <c>[x, y, level]</c> cells into a dictionary. Malformed cells are skipped.</summary>
    public static Dictionary<(int x, int y), int> ParseCells(IEnumerable<int[]> cells)
    {
        var levels = new Dictionary<(int, int), int>();
        if (cells == null)
            return levels;
        foreach (var cell in cells)
        {
            if (cell == null || cell.Length < 3)
                continue;
            // Cells replay in order, so a later entry for the same cell overwrites an earlier one,
            // and a 0 erases it.
            if (cell[2] == 0)
                levels.Remove((cell[0], cell[1]));
            else
                levels[(cell[0], cell[1])] = cell[2];
        }
        return levels;
    }

    public static int LevelAt(IReadOnlyDictionary<(int x, int y), int> levels, (int x, int y) cell) =>
        levels != null && levels.TryGetValue(cell, out int level) ? level : 0;

    /// <summary>Serializes level cells as <c>[x, y, level]</c>, sorted so the output is deterministic.</summary>
    public static List<int[]> ToCells(IReadOnlyDictionary<(int x, int y), int> levels)
    {
        var cells = new List<int[]>();
        if (levels == null)
            return cells;
        foreach (var entry in levels)
        {
            if (entry.Value != 0)
                cells.Add(new[] { entry.Key.x, entry.Key.y, entry.Value });
        }
        // Sorts by row (y) and then by column (x), because dictionary enumeration order is not
        // guaranteed.
        cells.Sort((a, b) => a[1] != b[1] ? a[1].CompareTo(b[1]) : a[0].CompareTo(b[0]));
        return cells;
    }

    /// <summary>Appends every cell of a rectangle at <paramref name="level"/> (0 erases it).</summary>
    public static void Fill(List<int[]> cells, int x, int y, int width, int height, int level)
    {
        // Cells are only appended; when ParseCells replays them after earlier entries, the
        // rectangle overrides those entries. A width or height of 0 or less adds nothing.
        if (cells == null)
            return;
        for (int yy = 0; yy < height; yy++)
        {
            for (int xx = 0; xx < width; xx++)
                cells.Add(new[] { x + xx, y + yy, level });
        }
    }
}
