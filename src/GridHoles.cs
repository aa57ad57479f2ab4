using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// An open hole in the floor ("hole", "pitfall"). Grid math for holes lives here.
/// </summary>
public static class GridHoles
{
    public const string Type = "hole";
    public const string PitPrefab = "Shared/PaperHole";

    public static bool IsHole(string type)
        => type == Type;

    /// <summary>A pit (1x1 by default) to drop into a room's object list.</summary>
    public static RoomObject Pit(string id, int x, int y, int width = 1, int height = 1)
        => new RoomObject
        {
            id = id,
            type = Type,
            prefab = PitPrefab,
            pos = new[] { x, y },
            size = new[] { width, height },
            facing = "S"
        };

    /// <summary>
    /// A 1x1 pit camouflaged as floor: hidden until a Perception roll beats
    /// `revealDifficultyClass`, checked within `perceptionRadius`.
    /// </summary>
    public static RoomObject TrapHole(string id, int x, int y, int revealDifficultyClass, int perceptionRadius)
    {
        RoomObject hole = Pit(id, x, y, 1, 1);
        hole.hidden = true;
        hole.revealCheck = new RevealCheck { skill = "Perception", difficultyClass = revealDifficultyClass };
        hole.perceptionRadius = perceptionRadius;
        return hole;
    }

    /// <summary>
    /// Cells covered by visible holes.
    /// </summary>
    public static HashSet<(int x, int y)> OpenCells(GridLogic logic)
    {
        var open = new HashSet<(int x, int y)>();
        if (logic == null)
            return open;
        foreach (RoomObjectState obj in logic.AllObjects.Values)
        {
            // Hidden trap holes are left out until revealed, so they do not count as open cells.
            if (obj == null || obj.Hidden || !IsHole(obj.Type))
                continue;
            open.UnionWith(GridLogic.ExpandMultiCellPositions(obj.Pos, obj.Size));
        }
        return open;
    }

    /// <summary>
    /// Where a person who slides over the hole arrives: the landable cell of the
    /// hole's rim (the 8-neighbours ring) nearest to where they came from, ties
    /// broken in reading order. When no rim cell is landable, the nearest
    /// landable cell anywhere in the room.
    /// </summary>
    public static (int x, int y)? LandingCell(GridLogic logic, RoomObjectState hole, string entityId, (int x, int y) from)
    {
        if (logic == null || hole == null)
            return null;

        // The hole's own cells are excluded from the rim, so a multi-cell hole yields only the
        // ring around its whole footprint. A 1x1 hole gives 8 rim cells, and a 2x1 hole gives 10.
        var cells = new HashSet<(int x, int y)>(GridLogic.ExpandMultiCellPositions(hole.Pos, hole.Size));
        var rim = new List<(int x, int y)>();
        foreach ((int x, int y) in cells)
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                {
                    var cell = (x + dx, y + dy);
                    // A List.Contains check keeps rim cells unique. It is linear, but the ring
                    // stays small for small holes.
                    if (!cells.Contains(cell) && !rim.Contains(cell))
                        rim.Add(cell);
                }

        (int x, int y)? landing = Nearest(rim, logic, entityId, from);
        if (landing != null)
            return landing;

        // The fallback scans every cell in the room, in reading order. It returns null when
        // nothing is landable anywhere.
        var rest = new List<(int x, int y)>();
        for (int y = 0; y < logic.Height; y++)
            for (int x = 0; x < logic.Width; x++)
                rest.Add((x, y));
        return Nearest(rest, logic, entityId, from);
    }

    private static (int x, int y)? Nearest(List<(int x, int y)> candidates, GridLogic logic, string entityId, (int x, int y) from)
    {
        (int x, int y)? best = null;
        int bestDistance = int.MaxValue;
        foreach ((int x, int y) cell in candidates)
        {
            if (!IsLandable(logic, cell, entityId))
                continue;
            int dx = cell.x - from.x;
            int dy = cell.y - from.y;
            // This is squared Euclidean distance, so no square root is needed for comparison. For
            // example, from (2,2) to (3,4) gives 1 + 4 = 5.
            int distance = dx * dx + dy * dy;
            // On a tie, the cell with the smaller y wins, then the smaller x, so the result does
            // not depend on candidate order.
            if (distance < bestDistance
                || (distance == bestDistance && best != null
                    && (cell.y < best.Value.y || (cell.y == best.Value.y && cell.x < best.Value.x))))
            {
                best = cell;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Exit cells and cells held by another player are rejected. The entityId lets the sliding
    /// entity's own cell count as free.
    /// </summary>
    private static bool IsLandable(GridLogic logic, (int x, int y) cell, string entityId)
        => logic.IsWalkable(cell.x, cell.y)
           && logic.HoleAt(cell.x, cell.y) == null
           && !logic.IsExitCell(cell.x, cell.y)
           && !logic.IsOccupiedByPlayer(cell.x, cell.y, entityId, null);
}
