using System.Collections.Generic;

/// <summary>
/// The shared prison-cage prop: a cage door object two cells wide over the prisoner's cell,
/// plus eight furniture "bar" blockers around it.
///
/// All coordinates are absolute grid cells. Bar layout around the anchor (the cage's own cell):
/// the two cells directly above the cage, the cells to its left and right on its own row and on
/// the row above, and the two cells two rows up.
/// </summary>
public static class PrisonCageProp
{
    public const string PrefabPath = "Shared/PrisonCage";
    /// <summary>
    /// Must equal the number of cells BlockerCells returns, or BlockerIds would list ids that were
    /// never authored.
    /// </summary>
    public const int BlockerCount = 8;

    /// <summary>
    /// Authors one complete cage: <see cref="BlockerCount"/> bar blockers at the cells of
    /// <see cref="BlockerCells"/>, then the cage door itself (occupying the anchor and
    /// anchor + (1, 0), facing south). Returns the cage door.
    /// </summary>
    public static RoomObject Author(
        List<RoomObject> objects,
        string cageId,
        string barIdPrefix,
        int anchorX,
        int anchorY)
    {
        // Bar ids are numbered in the order of BlockerCells, starting at 0, which is what
        // BlockerIds relies on.
        int barIndex = 0;
        foreach ((int barX, int barY) in BlockerCells(anchorX, anchorY))
        {
            objects.Add(new RoomObject
            {
                id = barIdPrefix + (barIndex++),
                type = "furniture",
                pos = new[] { barX, barY },
            });
        }

        // Being two cells wide, the cage covers the anchor and the cell to its right. BlockerCells
        // surrounds exactly those two columns.
        RoomObject cage = new RoomObject
        {
            id = cageId,
            type = "door",
            prefab = PrefabPath,
            pos = new[] { anchorX, anchorY },
            size = new[] { 2, 1 },
            facing = "S",
        };
        objects.Add(cage);
        return cage;
    }

    /// <summary>
    /// The absolute blocker cells around an anchor, in the order matching <see cref="BlockerIds"/>.
    /// </summary>
    public static IReadOnlyList<(int x, int y)> BlockerCells(int anchorX, int anchorY)
    {
        // Nothing is placed below the cage row, so the cells in front of the cage stay open for
        // the walk out.
        return new[]
        {
            (anchorX, anchorY + 1),
            (anchorX + 1, anchorY + 1),
            (anchorX - 1, anchorY),
            (anchorX + 2, anchorY),
            (anchorX - 1, anchorY + 1),
            (anchorX + 2, anchorY + 1),
            (anchorX, anchorY + 2),
            (anchorX + 1, anchorY + 2),
        };
    }

    /// <summary>
    /// The <see cref="BlockerCount"/> blocker object ids for a cage whose bars were authored with
    /// <c>barIdPrefix</c>, numbered as <see cref="Author"/> numbers them.
    /// </summary>
    public static IEnumerable<string> BlockerIds(string barIdPrefix)
    {
        // The prefix must be the one passed to Author, or these ids match no bars.
        for (int index = 0; index < BlockerCount; index++)
            yield return barIdPrefix + index;
    }
}
