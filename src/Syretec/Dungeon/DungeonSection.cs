using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// A single node in the dungeon graph. Contains exits to adjacent sections,
    /// what's available (keys, pieces), and an optional room.
    /// </summary>
    public class DungeonSection
    {
        public string Id { get; }
        public SectionType Type { get; set; }

        // Graph connections — Dictionary internally, flat List on the wire
        // (direction is already on each exit, so nothing is lost)
        [JsonIgnore]
        public Dictionary<Direction, DungeonExit> Exits { get; }

        /// <summary>
        /// The setter replaces the whole dictionary. A later exit with the same Direction
        /// overwrites an earlier one, and a null list leaves no exits.
        /// </summary>
        [JsonProperty("exits")]
        public List<DungeonExit> ExitsList
        {
            get
            {
                // The getter builds a new list on every read, so adding to it does not change
                // Exits.
                List<DungeonExit> exitsList = new List<DungeonExit>();
                foreach (DungeonExit exit in Exits.Values)
                    exitsList.Add(exit);
                return exitsList;
            }
            set
            {
                Exits.Clear();
                if (value == null) return;
                foreach (DungeonExit exit in value)
                    Exits[exit.Direction] = exit;
            }
        }

        // Room reference — the RoomId string is the persisted form (skeletons and
        // layouts reference rooms by id; the DungeonRoomDef object is resolved on load)
        private string unresolvedRoomId;

        public string RoomId
        {
            // Reads the resolved def when present, otherwise the imported id — so a
            // layout's assigned rooms survive the round trip into reconstructed embeds
            get => RoomDef?.RoomId ?? unresolvedRoomId;
            // Setting RoomId does not clear RoomDef, and while a def is present the getter ignores
            // the stored id.
            set => unresolvedRoomId = value;
        }

        [JsonIgnore]
        public DungeonRoomDef RoomDef { get; set; }

        [JsonIgnore]
        public bool IsHallwayBasedRoom => RoomDef != null && RoomDef.HallwayBased;

        /// <summary>
        /// Requires both the Hallway type and no def; a demoted room qualifies only after
        /// DemoteExistingRoom nulls its def.
        /// </summary>
        [JsonIgnore]
        public bool IsPlainHallway => Type == SectionType.Hallway && RoomDef == null;

        // What's available in this section
        public List<DoorColor> KeysAvailable { get; }
        public List<string> MapPiecesAvailable { get; }

        // Stationed NPCs. The wire form is a list ("npcs"); the legacy single-id
        // form still reads in so evidence embeds imported from an older client and
        // stored embeds keep working, and the run prunes an entry to its live
        // cast — so a fixed-size (3-floor) template can hold more bindings than
        // one floor uses.
        public List<string> Npcs { get; }

        [JsonIgnore]
        public string Npc => Npcs.Count > 0 ? Npcs[0] : null;

        [JsonProperty("npc")]
        private string LegacyNpc
        {
            set
            {
                // The legacy "npc" field is write-only. It merges into Npcs and skips duplicates
                // or empties, and a save writes only "npcs".
                if (!string.IsNullOrEmpty(value) && !Npcs.Contains(value))
                    Npcs.Add(value);
            }
        }

        public bool HasTreasureChamber { get; set; }

        // Position on 2D grid (x increases East, y increases South)
        public Vector2Int GridPosition { get; }

        /// <summary>
        /// Json.NET passes constructor parameters by name, so id, type and gridPosition must match
        /// the JSON keys the resolver produces.
        /// </summary>
        [JsonConstructor]
        public DungeonSection(string id, SectionType type, Vector2Int gridPosition)
        {
            Id = id;
            Type = type;
            GridPosition = gridPosition;
            Exits = new Dictionary<Direction, DungeonExit>();
            KeysAvailable = new List<DoorColor>();
            MapPiecesAvailable = new List<string>();
            Npcs = new List<string>();
        }

        [JsonIgnore]
        public int ExitCount => Exits.Count;
    }
}
