/*
 * Builds a seeded dungeon layout. Every Generate overload ends by making one System.Random from
 * the seed and passing it, with the rooms and NPCs, to BuildLayout. BuildLayout runs the maze
 * builder, then the hidden passage, key and map piece placers on one shared layout, and finally
 * gives NPCs to hallways and to empty branches off the start corridor. All steps draw from that
 * single generator in a fixed order, so reordering steps or adding draws changes the layout a
 * given seed produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Syretec;
using Syretec.Dungeon;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Orchestrates dungeon layout generation: MazeBuilder -> HiddenPassagePlacer -> KeyPlacer -> MapPiecePlacer -> NPC distribution.
    /// </summary>
    public class DungeonGenerator
    {
        public const int DefaultGridWidth = 5;
        public const int DefaultGridHeight = 4;
        public const int DefaultRoomCount = 8;
        public const int DefaultKeyCount = 0;
        /// <summary>
        /// Seals the player must collect before the maze's final door will open.
        /// </summary>
        public const int DefaultRequiredSealCount = 5;
        public const int DefaultNpcCount = 20;
        /// <summary>
        /// At 1, rng.Next(1) in DistributeNpcs always returns 0, so each hallway gets exactly one
        /// NPC.
        /// </summary>
        public const int MaxNpcsPerHallway = 1;

        public DungeonLayout Generate(
            int seed,
            List<DungeonRoomDef> rooms,
            List<DungeonNpcDef> npcs,
            int gridWidth = DefaultGridWidth,
            int gridHeight = DefaultGridHeight)
        {
            // Six positional arguments bind to the keyCount overload, not the roomCount/npcCount
            // one, because C# prefers the candidate that needs no default values filled in; all
            // rooms are used and keyCount equals rooms.Count.
            return Generate(seed, rooms, npcs, rooms.Count, gridWidth, gridHeight);
        }

        public DungeonLayout Generate(
            int seed,
            List<DungeonRoomDef> roomPool,
            List<DungeonNpcDef> npcPool,
            int roomCount,
            int npcCount,
            int keyCount = -1,
            int gridWidth = DefaultGridWidth,
            int gridHeight = DefaultGridHeight,
            IReadOnlyList<string> mapPieceItemIds = null,
            int? requiredSealCountOverride = null)
        {
            var rng = new System.Random(seed);

            var rooms = SelectRooms(roomPool, roomCount, rng);
            // The pool is copied because SelectRandom shuffles its source in place; npcCount must
            // not be negative, as it reaches GetRange as the count.
            var npcs = SelectRandom(new List<DungeonNpcDef>(npcPool), npcCount, rng);
            // The default -1, or any negative value, means one key per selected room, e.g. 8 rooms
            // give 8 keys.
            int resolvedKeyCount = keyCount < 0 ? rooms.Count : keyCount;
            return BuildLayout(seed, rng, rooms, npcs, resolvedKeyCount, gridWidth, gridHeight, mapPieceItemIds, requiredSealCountOverride);
        }

        static List<DungeonRoomDef> SelectRooms(List<DungeonRoomDef> roomPool, int roomCount, System.Random rng)
        {
            // Null entries are dropped. Example: 3 required and 10 optional rooms with roomCount 8
            // give the 3 required plus 5 random optional ones; with roomCount 2 all 3 required are
            // still returned and no optional ones.
            var required = roomPool.Where(r => r != null && r.Required).ToList();
            var optional = roomPool.Where(r => r != null && !r.Required).ToList();
            var selected = new List<DungeonRoomDef>(required);
            selected.AddRange(SelectRandom(optional, Mathf.Max(0, roomCount - required.Count), rng));
            return selected;
        }

        /// <summary>
        /// Backwards-compatible overload: generate with all NPCs, keysCount determines key count.
        /// The entire rooms list is used for room placement.
        /// </summary>
        public DungeonLayout Generate(
            int seed,
            List<DungeonRoomDef> rooms,
            List<DungeonNpcDef> npcs,
            int keyCount,
            int gridWidth = DefaultGridWidth,
            int gridHeight = DefaultGridHeight)
        {
            // Nothing is sampled on this path, so every room and NPC goes into the layout and the
            // first rng draws go to the maze builder.
            var rng = new System.Random(seed);
            var roomsCopy = new List<DungeonRoomDef>(rooms);
            var npcsCopy = new List<DungeonNpcDef>(npcs);
            return BuildLayout(seed, rng, roomsCopy, npcsCopy, keyCount, gridWidth, gridHeight);
        }

        DungeonLayout BuildLayout(
            int seed,
            System.Random rng,
            List<DungeonRoomDef> rooms,
            List<DungeonNpcDef> npcs,
            int keyCount,
            int gridWidth,
            int gridHeight,
            IReadOnlyList<string> mapPieceItemIds = null,
            int? requiredSealCountOverride = null)
        {
            MazeBuilder mazeBuilder = new MazeBuilder(gridWidth, gridHeight, rng);

            // Start at center of bottom row
            var start = new Vector2Int(gridWidth / 2, 0);
            // Start is column gridWidth / 2 of row 0 by integer division, e.g. column 2 for width
            // 5. The returned start branch ids are what EnsureStartBranchContent inspects later.
            var (sections, startId, finalRoomId, startBranchIds) = mazeBuilder.Build(rooms, start);

            // Required seals: the override if given, otherwise the room count capped at 5.
            var layout = new DungeonLayout(seed, startId, finalRoomId, requiredSealCountOverride ?? Mathf.Min(rooms.Count, DefaultRequiredSealCount), sections);

            // Hidden passages first, then keys, then map pieces.
            var passagePlacer = new HiddenPassagePlacer(rng);
            // Each placer draws from the same rng, so this order decides which random numbers each
            // one receives.
            passagePlacer.PlacePassages(layout);

            var keyPlacer = new KeyPlacer(rng);
            keyPlacer.PlaceKeys(layout, keyCount);

            var mapPiecePlacer = new MapPiecePlacer(rng);
            mapPiecePlacer.PlacePieces(layout, mapPieceItemIds);

            // Distribute NPCs to hallways (not the start hallway)
            DistributeNpcs(layout, npcs, rng);

            // Ensure every branch off the start corridor has at least one targetable
            // object or entrance.
            EnsureStartBranchContent(layout, startBranchIds, npcs, rng);

            return layout;
        }

        /// <summary>
        /// Must run after DistributeNpcs so it sees which NPCs already sit in a section. A branch
        /// with no content gets the first NPC, in allNpcs order, that is not yet placed anywhere.
        /// If every NPC is already placed, the branch stays empty.
        /// </summary>
        void EnsureStartBranchContent(DungeonLayout layout, List<string> startBranchIds, List<DungeonNpcDef> allNpcs, System.Random rng)
        {
            // Taken from all sections, not only hallways, so no NPC is added twice.
            var placedNpcIds = new HashSet<string>();
            foreach (var section in layout.Sections.Values)
                foreach (var id in section.Npcs)
                    placedNpcIds.Add(id);

            foreach (var branchId in startBranchIds)
            {
                var branchSection = layout.GetSection(branchId);
                if (branchSection == null) continue;

                bool hasQuestionable = branchSection.KeysAvailable.Count > 0
                    || branchSection.Npcs.Count > 0
                    || branchSection.Type == SectionType.Entrance
                    || branchSection.Type == SectionType.FinalRoom;

                if (!hasQuestionable)
                {
                    foreach (var exit in branchSection.Exits.Values)
                    {
                        if (exit.DoorType == DoorType.Locked || exit.DoorType == DoorType.SealLocked)
                        {
                            hasQuestionable = true;
                            break;
                        }
                    }
                }

                if (!hasQuestionable)
                {
                    // Use the first NPC not yet placed in any section.
                    foreach (var npc in allNpcs)
                    {
                        if (!placedNpcIds.Contains(npc.NpcId))
                        {
                            branchSection.Npcs.Add(npc.NpcId);
                            placedNpcIds.Add(npc.NpcId);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: 20 NPCs and 6 eligible hallways place 6 NPCs, one per hallway, and leave 14 for
        /// EnsureStartBranchContent. With 3 NPCs, only 3 of the shuffled hallways get one.
        /// </summary>
        void DistributeNpcs(DungeonLayout layout, List<DungeonNpcDef> npcs, System.Random rng)
        {
            // Available hallways (not the start hallway)
            var hallways = layout.Hallways.Where(h => h.Id != layout.StartSectionId).ToList();

            // Shuffle hallways
            for (int i = hallways.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                var temp = hallways[i];
                hallways[i] = hallways[j];
                hallways[j] = temp;
            }

            // Shuffle NPCs
            var shuffledNpcs = new List<DungeonNpcDef>(npcs);
            // Shuffling a copy keeps the order of npcs, which EnsureStartBranchContent walks
            // later.
            for (int i = shuffledNpcs.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                var temp = shuffledNpcs[i];
                shuffledNpcs[i] = shuffledNpcs[j];
                shuffledNpcs[j] = temp;
            }

            // Distribute NPCs to hallways
            int npcIndex = 0;
            foreach (var hallway in hallways)
            {
                if (npcIndex >= shuffledNpcs.Count) break;

                int npcCount = 1 + rng.Next(MaxNpcsPerHallway);
                for (int j = 0; j < npcCount && npcIndex < shuffledNpcs.Count; j++, npcIndex++)
                {
                    hallway.Npcs.Add(shuffledNpcs[npcIndex].NpcId);
                }
            }
        }

        /// <summary>
        /// Shuffles all of source in place, then returns a new list of its first min(count,
        /// source.Count) items. A count above the list size returns the whole shuffled list.
        /// </summary>
        static List<T> SelectRandom<T>(List<T> source, int count, System.Random rng)
        {
            int n = Mathf.Min(count, source.Count);
            // Fisher-Yates shuffle to get random selection
            for (int i = source.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                var temp = source[i];
                source[i] = source[j];
                source[j] = temp;
            }
            return source.GetRange(0, n);
        }
    }
}
