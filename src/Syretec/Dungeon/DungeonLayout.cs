/*
 * Holds one generated dungeon: the seed, start and final section ids, the required seal count, and
 * a map of sections by id. Code queries Sections. SectionsList exposes the same sections to
 * Newtonsoft as a list and rebuilds the map when set.
 */
using System.Collections.Generic;
using System.Linq;
using Syretec;
using Syretec.Dungeon;
using Newtonsoft.Json;

namespace Syretec.Dungeon
{
    /// <summary>
    /// A specific generation of the dungeon layout.
    /// </summary>
    public class DungeonLayout
    {
        public int Seed { get; }
        public string StartSectionId { get; }
        public string FinalRoomSectionId { get; }
        public int RequiredSealCount { get; }

        [JsonIgnore]
        public Dictionary<string, DungeonSection> Sections { get; }

        // Backing list for Newtonsoft serialization of the sections
        [JsonProperty("sections")]
        public List<DungeonSection> SectionsList
        {
            // A new list is built on every get, so adding to it does not change Sections.
            get { return Sections.Values.ToList(); }
            set
            {
                // The setter clears the map first; when ids repeat, the last section wins.
                Sections.Clear();
                if (value == null) return;
                foreach (var s in value) Sections[s.Id] = s;
            }
        }

        [JsonConstructor]
        public DungeonLayout(int seed, string startSectionId, string finalRoomSectionId, int requiredSealCount, List<DungeonSection> sectionsList = null)
        {
            Seed = seed;
            StartSectionId = startSectionId;
            FinalRoomSectionId = finalRoomSectionId;
            RequiredSealCount = requiredSealCount;
            Sections = new Dictionary<string, DungeonSection>();
            if (sectionsList != null)
                foreach (var s in sectionsList) Sections[s.Id] = s;
        }

        /// <summary>
        /// Stores the given dictionary itself rather than a copy, so changes made through either
        /// reference are seen by both.
        /// </summary>
        public DungeonLayout(int seed, string startSectionId, string finalRoomSectionId, int requiredSealCount, Dictionary<string, DungeonSection> sections)
        {
            Seed = seed;
            StartSectionId = startSectionId;
            FinalRoomSectionId = finalRoomSectionId;
            RequiredSealCount = requiredSealCount;
            Sections = sections;
        }

        /// <summary>
        /// Throws KeyNotFoundException if the start id is missing, whereas FinalRoom returns null
        /// for an empty or unknown id.
        /// </summary>
        [JsonIgnore] public DungeonSection StartSection => Sections[StartSectionId];
        [JsonIgnore] public DungeonSection FinalRoom => string.IsNullOrEmpty(FinalRoomSectionId) || !Sections.ContainsKey(FinalRoomSectionId) ? null : Sections[FinalRoomSectionId];
        /// <summary>
        /// Rooms filters by section type and RoomDefSections by an attached RoomDef, so the two
        /// sets can differ.
        /// </summary>
        [JsonIgnore] public IEnumerable<DungeonSection> Rooms => Sections.Values.Where(s => s.Type == SectionType.Room);
        [JsonIgnore] public IEnumerable<DungeonSection> RoomDefSections => Sections.Values.Where(s => s.RoomDef != null);
        [JsonIgnore] public IEnumerable<DungeonSection> Hallways => Sections.Values.Where(s => s.Type == SectionType.Hallway);

        public DungeonSection GetSection(string id)
        {
            // Returns null for an unknown id; a null id makes TryGetValue throw
            // ArgumentNullException.
            Sections.TryGetValue(id, out var section);
            return section;
        }

        /// <summary>
        /// Returns null if the section is missing, if it has no exit in that direction, or if the
        /// exit's target id is unknown.
        /// </summary>
        public DungeonSection GetNeighbor(string sectionId, Direction direction)
        {
            if (!Sections.TryGetValue(sectionId, out var section)) return null;
            if (!section.Exits.TryGetValue(direction, out var exit)) return null;
            return GetSection(exit.TargetSectionId);
        }
    }
}
