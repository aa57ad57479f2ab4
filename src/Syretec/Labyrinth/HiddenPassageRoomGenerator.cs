using System;
using System.Collections.Generic;
using Syretec.Dungeon;

namespace Syretec.Labyrinth
{
    /// <summary>
    /// Builds a hidden passage section's room: the same 16 x 9 masonry-ringed frame as a hallway
    /// (so exits line up with the hallways it joins), but a passage, not a hall: only a lane as wide
    /// as the doorways runs between its exits and the rest of the interior is rubble. The section in a passage's
    /// middle holds its treasure chamber: a chest at the lane's centre.
    /// </summary>
    public static class HiddenPassageRoomGenerator
    {
        public const string TreasureChestId = "passage_treasure_chest";
        public const string TreasureItemKey = "Gold";
        public const int TreasureGold = 10;

        public static HallwayRoomResult Generate(DungeonSection section)
        {
            if (section == null) throw new ArgumentNullException(nameof(section));

            var room = new RoomData
            {
                roomId = section.Id,
                sceneName = HallwayRoomGenerator.SceneName,
                grid = new GridDimensions { width = HallwayRoomGenerator.Width, height = HallwayRoomGenerator.Height, blocked = new List<int[]>() },
                objects = new List<RoomObject>(),
                spawnPoints = new List<SpawnPoint>(),
            };

            int cx = HallwayRoomGenerator.Width / 2;
            int cy = HallwayRoomGenerator.Height / 2;
            var lane = new HashSet<(int X, int Y)>();
            var doors = new List<DoorVisualDescriptor>();

            foreach (Direction side in DirectionHelper.All)
            {
                if (!section.Exits.TryGetValue(side, out DungeonExit exit) || exit == null) continue;
                var doorway = HallwayRoomGenerator.DoorwayCells(side);
                foreach (var cell in doorway) lane.Add(cell);

                // The lane runs from the doorway straight to the middle, the doorway's width.
                var (dx, dy) = Inward(side);
                foreach (var (x0, y0) in doorway)
                {
                    int x = x0, y = y0;
                    while (x != cx && dx != 0 || y != cy && dy != 0)
                    {
                        x += dx; y += dy;
                        lane.Add((x, y));
                        if (x <= 0 || y <= 0 || x >= HallwayRoomGenerator.Width - 1 || y >= HallwayRoomGenerator.Height - 1) break;
                    }
                }

                var first = doorway[0];
                room.objects.Add(new RoomObject
                {
                    id = HallwayRoomGenerator.ExitIdPrefix + side.ToString().ToLowerInvariant(),
                    type = "exit",
                    pos = new[] { first.X, first.Y },
                    size = side == Direction.North || side == Direction.South ? new[] { doorway.Count, 1 } : new[] { 1, doorway.Count },
                    facing = HallwayRoomGenerator.FacingOf(side),
                    leadsTo = exit.TargetSectionId,
                    hidden = exit.Hidden,
                    locked = exit.DoorType == DoorType.Locked,
                    sealLocked = exit.DoorType == DoorType.SealLocked,
                    doorColor = exit.Color?.ToString(),
                });
                doors.Add(new DoorVisualDescriptor(side, exit.DoorType, exit.Color, exit.TargetSectionId));

                foreach (var cell in HallwayRoomGenerator.ArrivalCells(side))
                {
                    lane.Add(cell);
                    room.spawnPoints.Add(new SpawnPoint
                    {
                        x = cell.X, y = cell.Y, group = side.ToString(),
                        facing = HallwayRoomGenerator.FacingOf(DirectionHelper.Opposite(side)),
                    });
                }
            }

            // The middle is always open: the passage's centre group stands there.
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    lane.Add((cx + dx, cy + dy));
                    if (dx != 0 || dy != 0) room.spawnPoints.Add(new SpawnPoint { x = cx + dx, y = cy + dy, facing = "N", group = "Center" });
                }
            }

            for (int x = 0; x < HallwayRoomGenerator.Width; x++)
            {
                for (int y = 0; y < HallwayRoomGenerator.Height; y++)
                {
                    if (!lane.Contains((x, y))) room.grid.blocked.Add(new[] { x, y });
                }
            }

            if (section.HasTreasureChamber)
            {
                room.objects.Add(new RoomObject
                {
                    id = TreasureChestId,
                    type = "container",
                    prefab = HallwayFurnisher.ChestPrefab,
                    pos = new[] { cx, cy },
                    size = new[] { 1, 1 },
                    facing = "S",
                    container = true,
                    hasInventory = true,
                    items = new List<ItemEntry> { new ItemEntry { itemKey = TreasureItemKey, qty = TreasureGold } },
                    actions = new List<RoomObjectAction> { new RoomObjectAction { id = "open", focus = true } },
                });
            }

            return new HallwayRoomResult(room, doors);
        }

        /// <summary>The step from a side's doorway toward the middle (grid y grows north).</summary>
        static (int dx, int dy) Inward(Direction side)
        {
            switch (side)
            {
                case Direction.North: return (0, -1);
                case Direction.South: return (0, 1);
                case Direction.East: return (-1, 0);
                default: return (1, 0);
            }
        }
    }
}
