using System.Collections.Generic;

namespace Syretec.Dungeon
{
    /// <summary>
    /// A room that can be placed on a dungeon section. Each room corresponds to a Unity scene.
    /// </summary>
    public class DungeonRoomDef
    {
        public string RoomId { get; }
        public string DisplayName { get; }
        public string SceneName { get; }
        public bool HallwayBased { get; }
        public bool Required { get; }
        public int MinPlayers { get; }

        /// <summary>
        /// The optional flags default to a plain, optional, single-player room.
        /// </summary>
        public DungeonRoomDef(string roomId, string displayName, string sceneName, bool hallwayBased = false, bool required = false, int minPlayers = 1)
        {
            RoomId = roomId;
            DisplayName = displayName;
            SceneName = sceneName;
            HallwayBased = hallwayBased;
            Required = required;
            MinPlayers = minPlayers;
        }
    }

    /// <summary>
    /// Catalog of all rooms available in the Lion's Labyrinth dungeon.
    /// </summary>
    public static class DungeonRoomCatalog
    {
        // Required rooms are assigned to a guaranteed section by the layout generator,
        // so they must carry a real section scene to stand on.
        // Intro/mechanics chambers — core rooms, always part of the pool.
        public static readonly List<DungeonRoomDef> LionsLabyrinth = new List<DungeonRoomDef>
        {
            new DungeonRoomDef("labyrinth_library", "rooms.labyrinth.library", "LionsLabyrinthHallway", true),
            new DungeonRoomDef("labyrinth_art_gallery", "rooms.labyrinth.artGallery", "LionsLabyrinthHallway", true),
            new DungeonRoomDef("labyrinth_monty_hall", "rooms.labyrinth.montyHall", "LionsLabyrinthHallway", true),
            new DungeonRoomDef("labyrinth_gnomish_bridge", "rooms.labyrinth.gnomishBridge", "LionsLabyrinthHallway", true),
            new DungeonRoomDef("labyrinth_custom_trap", "rooms.labyrinth.customTrap", "LionsLabyrinthHallway", true),
            new DungeonRoomDef("labyrinth_custom_item", "rooms.labyrinth.customItem", "LionsLabyrinthHallway", true),
            new DungeonRoomDef("labyrinth_custom_enemy", "rooms.labyrinth.customEnemy", "LionsLabyrinthHallway", true),
            new DungeonRoomDef("labyrinth_riddle_room", "rooms.labyrinth.riddleRoom", "LionsLabyrinthHallway", true),
            new DungeonRoomDef("labyrinth_merchant_bram", "rooms.labyrinth.bramRoom", "LionsLabyrinthHallway", true, true),
            new DungeonRoomDef("labyrinth_tribute_room", "rooms.labyrinth.tributeRoom", "LionsLabyrinthHallway", true),
            // Mini-games
            new DungeonRoomDef("labyrinth_trolls", "rooms.labyrinth.trolls", "LionsLabyrinthHallway", true),
            new DungeonRoomDef("labyrinth_mimic_room", "rooms.labyrinth.mimicRoom", "LionsLabyrinthHallway", true, false, 2),
            // Gauntlet
            new DungeonRoomDef("labyrinth_ramparts", "rooms.labyrinth.ramparts", "LionsLabyrinthHallway", true),
        };

        /// <summary>
        /// Retired rooms: no longer in the standard rotation pool, but kept playable
        /// under the explicit override list (entries may stack — roomIds:a,a,b gives
        /// `a` a double share of the pool).
        /// </summary>
        public static readonly List<DungeonRoomDef> LionsLabyrinthRetired = new List<DungeonRoomDef>
        {
            new DungeonRoomDef("labyrinth_prison", "rooms.labyrinth.prison", "LionsLabyrinthHallway", true),
            new DungeonRoomDef("labyrinth_lottery", "rooms.labyrinth.lottery", "LionsLabyrinthHallway", true),
            new DungeonRoomDef("labyrinth_two_guards", "rooms.labyrinth.twoGuards", "LionsLabyrinthHallway", true),
        };

        // Steam demo exit chamber — a single optional extra room (demo-exit parameter),
        // never dealt into the standard section pool.
        public static readonly DungeonRoomDef SteamDemoExit =
            new DungeonRoomDef("labyrinth_demo_exit", "rooms.labyrinth.demoExit", "LionsLabyrinthHallway", true);
    }
}
