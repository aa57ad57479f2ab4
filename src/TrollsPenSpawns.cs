using System;
using UnityEngine;
using Syretec.Dungeon;
using Syretec.Labyrinth;
using System.Collections.Generic;

internal static class TrollsPenSpawns
{
    // Four-neighbourhood.
    private static readonly (int dx, int dy)[] Directions = { (0, -1), (-1, 0), (1, 0), (0, 1) };

    /// <summary>
    /// Moves any spawn the trolls can see out of their view.
    ///
    /// "The trolls' view" is what GridStealthController computes for the room, with cells outside the grid
    /// and blocked cells stopping sight. Each watched spawn is moved to the nearest cell reachable over free
    /// cells (not blocked, not covered by a room object or the labyrinth room dressing) that is unwatched,
    /// outside the pen, off the map border and not one of the cells of the spawn's own group.
    /// </summary>
    internal static void MoveOutOfSight(RoomData roomData, int penMinX, int penMaxX, int penMinY, int penMaxY)
    {
        // With no spawns there is nothing to move, so the grid and sight are not computed.
        if (roomData?.spawnPoints == null || roomData.spawnPoints.Count == 0)
        {
            return;
        }

        int width = roomData.grid.width;
        int height = roomData.grid.height;
        HashSet<(int, int)> blocked = ModularGridPlacer.BuildBlockedSet(roomData.grid);
        // Anything off the grid counts as blocked, which keeps the search inside the grid.
        bool IsBlocked(int x, int y) =>
            x < 0 || y < 0 || x >= width || y >= height || blocked.Contains((x, y));

        // The pen rectangle itself is off limits for landing spots.
        bool InPen(int x, int y) => x > penMinX && x < penMaxX && y > penMinY && y < penMaxY;

        // A spawn on the outer ring has nothing behind it to stand in.
        bool IsBorder(int x, int y) => x == 0 || y == 0 || x == width - 1 || y == height - 1;

        // Sight is computed once, before any spawn moves, and is not updated as spawns are moved.
        HashSet<(int, int)> watched = GridStealthController.ComputeWatchedCells(roomData, IsBlocked, null);

        // Room objects and the labyrinth room dressing occupy grid cells, so they are never proposed as a hideout.
        HashSet<(int, int)> solid = new HashSet<(int, int)>();
        foreach (var o in roomData.objects)
        {
            if (o?.pos != null && o.pos.Length >= 2)
            {
                solid.UnionWith(GridLogic.ExpandMultiCellPositions(o.pos, o.size));
            }
        }
        foreach (var o in LabyrinthRoomDressing.Load("labyrinth_trolls") ?? new List<RoomObject>())
        {
            if (o?.pos != null && o.pos.Length >= 2)
            {
                solid.UnionWith(GridLogic.ExpandMultiCellPositions(o.pos, o.size));
            }
        }

        bool FreeCell((int, int) cell) =>
            !IsBlocked(cell.Item1, cell.Item2) && !solid.Contains(cell);

        foreach (var spawn in roomData.spawnPoints)
        {
            if (spawn == null || !watched.Contains((spawn.x, spawn.y)))
            {
                continue;
            }

            // The cells of the spawn's own group are not valid landing spots.
            var groupCells = new HashSet<(int, int)>();
            // This set includes the spawn itself. Spawns are moved one at a time, so a later spawn
            // sees the new positions of group mates already moved.
            foreach (var other in roomData.spawnPoints)
            {
                if (other != null && other.group == spawn.group)
                {
                    groupCells.Add((other.x, other.y));
                }
            }

            (int, int)? chosen = NearestCell((spawn.x, spawn.y), FreeCell,
                cell => !watched.Contains(cell) &&
                        !InPen(cell.Item1, cell.Item2) &&
                        !IsBorder(cell.Item1, cell.Item2) &&
                        !groupCells.Contains(cell));

            // An unreachable hideout leaves the spawn watched, but other spawns are still
            // processed.
            if (chosen is null)
            {
                Debug.LogWarning($"[TrollsPenSpawns] No unwatched cell for the {spawn.group} spawn at ({spawn.x},{spawn.y}); left in place");
                continue;
            }

            Debug.Log($"[TrollsPenSpawns] Moved the {spawn.group} spawn at ({spawn.x},{spawn.y}) out of the trolls' sight to ({chosen.Value.Item1},{chosen.Value.Item2})");
            spawn.x = chosen.Value.Item1;
            spawn.y = chosen.Value.Item2;
        }
    }

    /// <summary>
    /// Breadth-first search from <paramref name="start"/> over cells that <paramref name="canPass"/> admits;
    /// returns the first such cell that satisfies <paramref name="isGoal"/>, or null if none is reachable.
    /// </summary>
    private static (int, int)? NearestCell((int, int) start, Func<(int, int), bool> canPass, Func<(int, int), bool> isGoal)
    {
        // The start cell is closed up front and never tested as a goal, so a spawn is never
        // "moved" onto its own cell.
        HashSet<(int, int)> closed = new HashSet<(int, int)> { start };
        Queue<(int, int)> queue = new Queue<(int, int)>();
        queue.Enqueue(start);

        while (queue.Count > 0)
        {
            var (x, y) = queue.Dequeue();
            foreach (var (dx, dy) in Directions)
            {
                var next = (x + dx, y + dy);
                // Adding to closed before testing canPass means a rejected cell is never looked at
                // again; this holds because canPass and isGoal depend only on the position.
                if (closed.Add(next) && canPass(next))
                {
                    // The goal is tested when a cell is first reached, so the result is at the
                    // fewest steps from start. Ties go to the order of Directions.
                    if (isGoal(next))
                    {
                        return next;
                    }
                    queue.Enqueue(next);
                }
            }
        }
        return null;
    }
}
