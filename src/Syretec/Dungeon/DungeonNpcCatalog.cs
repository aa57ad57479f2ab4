using System.Collections.Generic;

namespace Syretec.Dungeon
{
    /// <summary>
    /// A dungeon-stationed NPC: a fixed face, a fixed set of words, anchored in a
    /// specific section. Where card/spring NPCs wander, these are placed at
    /// assembly time and never imported — so the anchor a section was validated
    /// without is the anchor that's standing there at run time.
    /// </summary>
    public class DungeonNpcDef
    {
        public string NpcId { get; }
        public CharacterId CharacterId { get; }
        public string DialogueId { get; }

        /// <summary>Render recipe for authored characters; null for predefined ones.</summary>
        public AuthoredCharacterLook AuthoredLook { get; }

        /// <summary>
        /// AuthoredLook stays null for predefined characters, so its default is the normal case.
        /// </summary>
        public DungeonNpcDef(string npcId, CharacterId characterId, string dialogueId,
            AuthoredCharacterLook authoredLook = null)
        {
            NpcId = npcId;
            CharacterId = characterId;
            DialogueId = dialogueId;
            AuthoredLook = authoredLook;
        }
    }

    /// <summary>
    /// The assembled templates' anchors — one per floor; the run places one.
    /// </summary>
    public static class DungeonNpcCatalog
    {
        // The labyrinth's whole cast, in dossier order — the order pinned bindings
        // hand them out in.
        public static readonly List<DungeonNpcDef> LionsLabyrinth = new List<DungeonNpcDef>
        {
            new DungeonNpcDef("npc_professor_nuke", CharacterId.Wizard2, "labyrinth_professor_nuke_dialogue"),
            new DungeonNpcDef("npc_lost_scholar", CharacterId.Wizard, "labyrinth_scholar_dialogue"),
            new DungeonNpcDef("npc_witch_brewer", CharacterId.Witch, "labyrinth_witch_dialogue"),
            new DungeonNpcDef("npc_sir_robin", CharacterId.Paladin, "labyrinth_sir_robin_dialogue"),
        };
    }
}
