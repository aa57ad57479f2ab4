using System;
using System.Collections.Generic;
using System.Linq;
using Syretec.Dungeon;

namespace Syretec.Labyrinth
{
    /// <summary>
    /// Builds a labyrinth section's hallway room from the section alone, so every client and every
    /// revisit builds the same room: a 16 x 9 grid whose outer ring is masonry, with a 14 x 7 interior
    /// (1,1)-(14,7). Each of the section's exits opens the ring at that side's middle with an "exit"
    /// pad leading to the next section (hidden when the exit is); a locked or seal-locked exit also
    /// gets a door one step inside, facing the doorway, that closes that edge until opened. Arrivals
    /// from a side stand past its door (a spawn group named for the side); the "Center" group stands
    /// in the middle. The section's stationed NPCs, its keys and map pieces take free interior cells;
    /// on a plain hallway the furnisher (traps, chests, loot) and the prop placer (corner barrels and
    /// crates, rocks) fill the rest, all picked from the section id. The start section becomes the
    /// tutorial hallway (its behavior furnishes it). Grid y grows north.
    /// </summary>
    public static class HallwayRoomGenerator
    {
        public const int Width = 16;
        public const int Height = 9;
        public const int InteriorOriginX = 1;
        public const int InteriorOriginY = 1;
        public const int InteriorWidth = Width - 2;
        public const int InteriorHeight = Height - 2;

        public const string SceneName = "LionsLabyrinthHallway";
        public const string ExitIdPrefix = "exit_";
        public const string NpcIdPrefix = "";
        public const string KeyIdPrefix = "key_";
        public const string MapPieceIdPrefix = "mapPiece_";
        public const string DoorIdPrefix = "door_";
        public const string SealItemKey = "RoaringSeal";
        public const string KeyItemSuffix = "Key";
        public const int LockpickDc = 10;

        /// <summary>How many cells wide every doorway is: its exit pad holds a strict majority of the largest party.</summary>
        public static readonly int DoorwayWidth = GridExitResolver.MajorityThreshold(GameSettings.MaxPartySize);

        /// <summary>The cells of a side's doorway on the masonry ring (DoorwayWidth wide on every side).</summary>
        public static IReadOnlyList<(int X, int Y)> DoorwayCells(Direction side)
        {
            var cells = new List<(int X, int Y)>();
            for (int i = 0; i < DoorwayWidth; i++)
            {
                int x = Width / 2 - DoorwayWidth / 2 + i;
                int y = Height / 2 - DoorwayWidth / 2 + i;
                switch (side)
                {
                    case Direction.North: cells.Add((x, Height - 1)); break;
                    case Direction.South: cells.Add((x, 0)); break;
                    case Direction.East: cells.Add((Width - 1, y)); break;
                    default: cells.Add((0, y)); break;
                }
            }
            return cells;
        }

        /// <summary>The interior cells one step inside a side's doorway, where its door stands.</summary>
        public static IReadOnlyList<(int X, int Y)> DoorCells(Direction side)
        {
            var cells = new List<(int X, int Y)>();
            var (dx, dy) = Inward(side);
            foreach (var (x, y) in DoorwayCells(side)) cells.Add((x + dx, y + dy));
            return cells;
        }

        /// <summary>The interior cells past a side's door, where arrivals from that side stand (across the
        /// doorway's middle two cells, so the rooms' props keep clear of them).</summary>
        public static IReadOnlyList<(int X, int Y)> ArrivalCells(Direction side)
        {
            var cells = new List<(int X, int Y)>();
            var (dx, dy) = Inward(side);
            foreach (var (x, y) in DoorwayCells(side).Skip(DoorwayWidth / 2 - 1).Take(2))
            {
                cells.Add((x + 2 * dx, y + 2 * dy));
                // Beside the doorway's line, one cell each way across it.
                cells.Add((x + 2 * dx + dy, y + 2 * dy + dx));
                cells.Add((x + 2 * dx - dy, y + 2 * dy - dx));
            }
            var distinct = new List<(int X, int Y)>();
            foreach (var cell in cells)
            {
                if (!distinct.Contains(cell)) distinct.Add(cell);
            }
            return distinct;
        }

        /// <summary>The step from a side's doorway toward the middle (grid y grows north).</summary>
        public static (int dx, int dy) Inward(Direction side)
        {
            switch (side)
            {
                case Direction.North: return (0, -1);
                case Direction.South: return (0, 1);
                case Direction.East: return (-1, 0);
                default: return (1, 0);
            }
        }

        public static HallwayRoomResult Generate(DungeonSection section, IReadOnlyList<DungeonNpcDef> npcPool,
            bool isStartingRoom, DungeonLayout layout)
        {
            if (section == null) throw new ArgumentNullException(nameof(section));
            string roomId = section.Id;

            var room = new RoomData
            {
                roomId = roomId,
                sceneName = SceneName,
                grid = new GridDimensions { width = Width, height = Height, blocked = new List<int[]>() },
                objects = new List<RoomObject>(),
                spawnPoints = new List<SpawnPoint>(),
            };

            // Doorways first: the ring stays masonry except where an exit opens it.
            var open = new HashSet<(int X, int Y)>();
            var reserved = new HashSet<(int X, int Y)>();
            var doors = new List<DoorVisualDescriptor>();
            foreach (Direction side in DirectionHelper.All)
            {
                if (!section.Exits.TryGetValue(side, out DungeonExit exit) || exit == null) continue;

                var doorway = DoorwayCells(side);
                foreach (var cell in doorway) open.Add(cell);
                var first = doorway[0];
                bool horizontal = side == Direction.North || side == Direction.South;
                // The exit pad lies in the doorway; leaving needs the party to stand on it.
                room.objects.Add(new RoomObject
                {
                    id = ExitIdPrefix + side.ToString().ToLowerInvariant(),
                    type = "exit",
                    pos = new[] { first.X, first.Y },
                    size = horizontal ? new[] { doorway.Count, 1 } : new[] { 1, doorway.Count },
                    facing = FacingOf(side),
                    leadsTo = exit.TargetSectionId,
                    hidden = exit.Hidden,
                });
                // A door that is not simply open stands one step inside, facing the doorway, and
                // closes that edge until it is opened.
                if (exit.DoorType != DoorType.Open)
                {
                    var doorCells = DoorCells(side);
                    foreach (var cell in doorCells) reserved.Add(cell);
                    room.objects.Add(Door(side, exit, doorCells[0], horizontal));
                }
                doors.Add(new DoorVisualDescriptor(side, exit.DoorType, exit.Color, exit.TargetSectionId));

                foreach (var cell in ArrivalCells(side))
                {
                    reserved.Add(cell);
                    room.spawnPoints.Add(new SpawnPoint { x = cell.X, y = cell.Y, facing = FacingOf(DirectionHelper.Opposite(side)), group = side.ToString() });
                }
            }

            var masonry = new HashSet<(int X, int Y)>();
            for (int x = 0; x < Width; x++)
            {
                for (int y = 0; y < Height; y++)
                {
                    bool ring = x == 0 || y == 0 || x == Width - 1 || y == Height - 1;
                    if (!ring || open.Contains((x, y))) continue;
                    masonry.Add((x, y));
                    room.grid.blocked.Add(new[] { x, y });
                }
            }

            // The centre group: a 3 x 3 block around the middle, facing north.
            var taken = new HashSet<(int X, int Y)>(reserved);
            int cx = Width / 2, cy = Height / 2;
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    var cell = (cx + dx, cy + dy);
                    room.spawnPoints.Add(new SpawnPoint { x = cell.Item1, y = cell.Item2, facing = "N", group = "Center" });
                    reserved.Add(cell);
                    taken.Add(cell);
                }
            }

            // Stationed NPCs, keys and map pieces take free interior cells picked from the room id.
            var free = InteriorCells().Where(c => !taken.Contains(c)).ToList();
            foreach (string npcId in section.Npcs)
            {
                DungeonNpcDef def = npcPool?.FirstOrDefault(n => n != null && n.NpcId == npcId);
                if (def == null || !TryTake(free, roomId, "npc:" + npcId, out var cell)) continue;
                room.objects.Add(new RoomObject
                {
                    id = NpcIdPrefix + def.NpcId,
                    type = "npc",
                    characterId = def.CharacterId.ToString(),
                    dialogueId = def.DialogueId,
                    authoredLook = def.AuthoredLook,
                    pos = new[] { cell.X, cell.Y },
                    size = new[] { 1, 1 },
                    facing = "S",
                });
                reserved.Add(cell);
            }

            foreach (DoorColor color in section.KeysAvailable)
            {
                if (!TryTake(free, roomId, "key:" + color, out var cell)) continue;
                room.objects.Add(Pickup(KeyIdPrefix + color.ToString().ToLowerInvariant(), color + KeyItemSuffix, cell));
                reserved.Add(cell);
            }

            foreach (string piece in section.MapPiecesAvailable)
            {
                if (string.IsNullOrEmpty(piece) || !TryTake(free, roomId, "map:" + piece, out var cell)) continue;
                room.objects.Add(Pickup(MapPieceIdPrefix + piece, piece, cell));
                reserved.Add(cell);
            }

            // The start is the tutorial hallway: its behavior places the hidden key, the chest and
            // the guide, so nothing else is furnished there.
            if (isStartingRoom) room.behaviorId = LabyrinthRoomId.StartingHallway;

            foreach (var o in room.objects)
            {
                if (o?.pos != null) reserved.Add((o.pos[0], o.pos[1]));
            }

            // The furnisher and the prop placer work only on plain hallways; a hallway-based room
            // furnishes itself through its behavior.
            if (section.IsPlainHallway && !isStartingRoom)
            {
                var teleportTargets = layout?.Hallways.Where(h => h != null && h.Id != roomId).Select(h => h.Id).OrderBy(id => id, StringComparer.Ordinal).ToList()
                    ?? new List<string>();
                HallwayFurnishings furnishings = HallwayFurnisher.BuildFurnishings(
                    roomId, roomId, teleportTargets, TierOf(section, layout),
                    InteriorOriginX, InteriorOriginY, InteriorWidth, InteriorHeight, reserved,
                    (key, id, pos) => ObjectTemplateCatalog.Instance.Instantiate(key, id, pos));
                foreach (var o in furnishings.WalkableObjects) AddObject(room, o, reserved);
                foreach (var blocker in furnishings.BlockingObjects) AddObject(room, blocker.Blocker, reserved);
                foreach (var o in furnishings.HazardObjects) AddObject(room, o, reserved);
            }

            if (section.IsPlainHallway && !isStartingRoom)
            {
                foreach (var prop in HallwayPropPlacer.BuildProps(roomId, InteriorOriginX, InteriorOriginY,
                             InteriorWidth, InteriorHeight, masonry, reserved))
                {
                    AddObject(room, prop, reserved);
                }
            }

            return new HallwayRoomResult(room, doors);
        }

        /// <summary>How deep the section lies: one tier per two sections' straight distance from the start.</summary>
        public static int TierOf(DungeonSection section, DungeonLayout layout)
        {
            DungeonSection start = layout != null && !string.IsNullOrEmpty(layout.StartSectionId)
                ? layout.GetSection(layout.StartSectionId)
                : null;
            if (start == null) return 1;
            int distance = Math.Abs(section.GridPosition.x - start.GridPosition.x)
                           + Math.Abs(section.GridPosition.y - start.GridPosition.y);
            return 1 + distance / 2;
        }

        /// <summary>
        /// The door of a locked or seal-locked exit: a coloured lock opens with that colour's key
        /// in the party's packs, an uncoloured one is picked (a manual lockpicking check), and a
        /// seal lock opens with the run's required seals.
        /// </summary>
        internal static RoomObject Door(Direction side, DungeonExit exit, (int X, int Y) cell, bool horizontal)
        {
            var actions = new List<RoomObjectAction>();
            if (exit.DoorType == DoorType.SealLocked)
            {
                actions.Add(new RoomObjectAction
                {
                    id = "open", focus = true,
                    requires = new ActionRequirement { partyItem = SealItemKey, countRef = ActionRequirement.RequiredSealsCountRef },
                });
            }
            else if (exit.Color.HasValue)
            {
                actions.Add(new RoomObjectAction
                {
                    id = "open", focus = true,
                    requires = new ActionRequirement { partyItem = exit.Color.Value + KeyItemSuffix },
                });
            }
            else
            {
                actions.Add(new RoomObjectAction
                {
                    id = "lockpick", focus = true,
                    skillCheck = new SkillCheckData { skill = Skill.Lockpicking.ToString(), difficultyClass = LockpickDc, manual = true },
                });
                actions.Add(new RoomObjectAction { id = "open", focus = false });
            }

            return new RoomObject
            {
                id = DoorIdPrefix + side.ToString().ToLowerInvariant(),
                type = "door",
                pos = new[] { cell.X, cell.Y },
                size = horizontal ? new[] { DoorwayWidth, 1 } : new[] { 1, DoorwayWidth },
                facing = FacingOf(side),
                locked = true,
                sealLocked = exit.DoorType == DoorType.SealLocked,
                doorColor = exit.Color?.ToString(),
                hidden = exit.Hidden,
                leadsTo = exit.TargetSectionId,
                actions = actions,
            };
        }

        internal static string FacingOf(Direction side)
        {
            switch (side)
            {
                case Direction.North: return "N";
                case Direction.South: return "S";
                case Direction.East: return "E";
                default: return "W";
            }
        }

        internal static IEnumerable<(int X, int Y)> InteriorCells()
        {
            for (int x = InteriorOriginX; x < InteriorOriginX + InteriorWidth; x++)
                for (int y = InteriorOriginY; y < InteriorOriginY + InteriorHeight; y++)
                    yield return (x, y);
        }

        internal static RoomObject Pickup(string id, string itemKey, (int X, int Y) cell)
        {
            return new RoomObject
            {
                id = id,
                type = "pickup",
                prefab = "Shared/ItemPile",
                pos = new[] { cell.X, cell.Y },
                size = new[] { 1, 1 },
                items = new List<ItemEntry> { new ItemEntry { itemKey = itemKey } },
                actions = new List<RoomObjectAction> { new RoomObjectAction { id = "pickup", focus = false } },
            };
        }

        static bool TryTake(List<(int X, int Y)> free, string roomId, string salt, out (int X, int Y) cell)
        {
            cell = default;
            if (free.Count == 0) return false;
            int index = GridDeterministicSelection.Index(free.Count, roomId, salt);
            cell = free[index];
            free.RemoveAt(index);
            return true;
        }

        static void AddObject(RoomData room, RoomObject obj, HashSet<(int X, int Y)> reserved)
        {
            if (obj == null) return;
            room.objects.Add(obj);
            if (obj.pos != null && obj.pos.Length >= 2) reserved.Add((obj.pos[0], obj.pos[1]));
        }
    }
}
