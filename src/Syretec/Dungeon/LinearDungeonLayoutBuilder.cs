using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Prebuilt floor topologies used when authored or tutorial content needs a deterministic route
    /// shape: a single straight line of sections.
    /// The builder owns only topology: sections, their room definitions, exits, and doors.
    /// It does not decide room contents, enemy pools, keys, or boss placement.
    /// </summary>
    public static class LinearDungeonLayoutBuilder
    {
        /// <summary>
        /// Builds a deterministic one-axis line. The start section comes first, and each room in
        /// <paramref name="rooms"/> gets its own section one step further along
        /// <paramref name="travel"/>, linked to its neighbours by open doors.
        /// </summary>
        public static DungeonLayout Build(int seed, IReadOnlyList<DungeonRoomDef> rooms, Direction travel = Direction.North, int requiredSealCount = 0)
        {
            // Null, empty, null-id and duplicate-id rooms are rejected before any section is
            // built.
            ValidateRooms(rooms);
            (int dx, int dy) = DirectionHelper.ToOffset(travel);
            int roomCount = rooms.Count;
            // A negative travel direction would give negative coordinates. Example: South with 3
            // rooms gives minY -3, which shifts the line to y 0..3.
            int minX = Math.Min(0, dx * roomCount);
            int minY = Math.Min(0, dy * roomCount);
            int offsetX = -minX;
            int offsetY = -minY;
            List<DungeonSection> ordered = new List<DungeonSection>(roomCount + 1);
            Dictionary<string, DungeonSection> byId = new Dictionary<string, DungeonSection>(roomCount + 1);

            for (int i = 0; i <= roomCount; i++)
            {
                Vector2Int gridPosition = new Vector2Int(dx * i + offsetX, dy * i + offsetY);
                string id = MazeBuilder.SectionId(gridPosition.x, gridPosition.y);
                // Index 0 is the start section and takes no room; the sections at index 1 and
                // beyond take rooms[i-1], so the line has roomCount+1 sections.
                DungeonSection section = new DungeonSection(id, i == 0 ? SectionType.Hallway : SectionType.Room, gridPosition);
                if (i > 0)
                    section.RoomDef = rooms[i - 1];
                ordered.Add(section);
                byId[id] = section;
            }

            Direction reverse = DirectionHelper.Opposite(travel);
            for (int i = 0; i < roomCount; i++)
            {
                DungeonSection from = ordered[i];
                DungeonSection to = ordered[i + 1];
                from.Exits[travel] = new DungeonExit(travel, to.Id, DoorType.Open);
                to.Exits[reverse] = new DungeonExit(reverse, from.Id, DoorType.Open);
            }

            // The third argument is passed as null here.
            return new DungeonLayout(seed, ordered[0].Id, null, requiredSealCount, byId);
        }

        private static void ValidateRooms(IReadOnlyList<DungeonRoomDef> rooms)
        {
            if (rooms == null || rooms.Count == 0)
                throw new ArgumentException("[LinearDungeonLayoutBuilder] A linear layout needs at least one room after the start.", nameof(rooms));

            HashSet<string> ids = new HashSet<string>();
            for (int i = 0; i < rooms.Count; i++)
            {
                DungeonRoomDef room = rooms[i];
                if (room == null || string.IsNullOrEmpty(room.RoomId))
                    throw new ArgumentException($"[LinearDungeonLayoutBuilder] rooms[{i}] is null or has no RoomId.", nameof(rooms));
                // RoomIds must be unique within a single layout.
                if (!ids.Add(room.RoomId))
                    throw new ArgumentException($"[LinearDungeonLayoutBuilder] Room '{room.RoomId}' appears more than once; each room can hold one section.", nameof(rooms));
            }
        }
    }
}
