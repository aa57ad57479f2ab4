using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Syretec.Labyrinth
{
    /// <summary>
    /// Shapes a hallway-based labyrinth room to its room type's authored floor plan, kept as a room
    /// file in StreamingAssets/grid/layouts/&lt;behaviorId&gt;.json. The plan's masonry (blocked cells),
    /// its hidden and raised cells and its wall look replace the hallway's; the hallway's exits, the
    /// cells just inside them and every object and spawn point the behavior placed stay open, so
    /// the room still joins its neighbours. A plan drawn for another grid size, or no plan at all,
    /// leaves the room as generated.
    /// </summary>
    public static class LabyrinthRoomLayout
    {
        public static string PathFor(string behaviorId) =>
            Path.Combine(Application.streamingAssetsPath, "grid", "layouts", behaviorId + ".json");

        public static void Apply(RoomData room)
        {
            if (room?.grid == null || string.IsNullOrEmpty(room.behaviorId)) return;
            RoomData plan = RoomDataLoader.LoadDocument(PathFor(room.behaviorId));
            if (plan?.grid == null) return;
            if (plan.grid.width != room.grid.width || plan.grid.height != room.grid.height)
            {
                Debug.LogWarning($"[LabyrinthRoomLayout] Plan for '{room.behaviorId}' is {plan.grid.width}x{plan.grid.height}, room is {room.grid.width}x{room.grid.height}; keeping the hallway");
                return;
            }

            var keepOpen = new HashSet<(int, int)>();
            if (room.objects != null)
            {
                foreach (var o in room.objects)
                {
                    if (o?.pos == null || o.pos.Length < 2) continue;
                    keepOpen.UnionWith(GridLogic.ExpandMultiCellPositions(o.pos, o.size));
                    if (o.type == "exit" && !string.IsNullOrEmpty(o.leadsTo)) keepOpen.UnionWith(InsideOf(o, room.grid));
                }
            }
            if (room.spawnPoints != null)
            {
                foreach (var sp in room.spawnPoints) if (sp != null) keepOpen.Add((sp.x, sp.y));
            }

            var blocked = new List<int[]>();
            if (plan.grid.blocked != null)
            {
                foreach (var cell in plan.grid.blocked)
                {
                    if (cell == null || cell.Length < 2 || keepOpen.Contains((cell[0], cell[1]))) continue;
                    blocked.Add(new[] { cell[0], cell[1] });
                }
            }
            room.grid.blocked = blocked;
            room.grid.invisible = plan.grid.invisible != null ? new List<int[]>(plan.grid.invisible) : room.grid.invisible;
            room.grid.elevation = plan.grid.elevation != null ? new List<int[]>(plan.grid.elevation) : room.grid.elevation;
            room.opaqueWalls = plan.opaqueWalls;
        }

        /// <summary>The cells one step inside an exit on the grid's edge.</summary>
        static IEnumerable<(int, int)> InsideOf(RoomObject exit, GridDimensions grid)
        {
            foreach (var (x, y) in GridLogic.ExpandMultiCellPositions(exit.pos, exit.size))
            {
                if (y == grid.height - 1) yield return (x, y - 1);
                else if (y == 0) yield return (x, y + 1);
                else if (x == grid.width - 1) yield return (x - 1, y);
                else if (x == 0) yield return (x + 1, y);
            }
        }
    }
}
