/*
 * Serializable save model for a dungeon run, with its slot metadata. The constructor gives every
 * collection field except customItems and customEnemies an empty default, and campsConsumed uses
 * -1 to mean it is derived from campsRemaining.
 */
using System;
using System.Collections.Generic;

namespace Syretec.Dungeon.Save
{
    [Serializable]
    public class DlcSaveData
    {
        /// <summary>
        /// Not created by the constructor; CaptureFromState fills it.
        /// </summary>
        public DlcSaveMetadata metadata;

        public string currentSectionId;
        public string dungeonLayoutJson;

        public Dictionary<string, Dictionary<string, RoomObjectState>> savedRoomObjectStates;
        public List<string> resolvedSkillCheckKeys;

        public List<DlcSavedCharacter> characters;
        public List<DlcSavedCompanion> companions;
        /// <summary>
        /// These defaults of 2 naps and 3 camps stand when a save is built without setting them.
        /// </summary>
        public int napsRemaining = 2;
        public int campsRemaining = 3;
        public int campsConsumed = -1;

        public long partyXp;
        public List<string> xpGrantedSources;
        public int partyKarma;
        public Dictionary<string, int> partyInventory;
        public Dictionary<string, Dictionary<string, int>> playerInventories;  // per-character bags.
        public List<CustomItemDefinition> customItems;
        public List<CustomEnemyDefinition> customEnemies;

        // -1 sentinel means "derive on read".
        public int EffectiveCampsConsumed
        {
            get
            {
                // Derived as 3 minus campsRemaining, floored at 0. With 1 remaining it gives 2
                // consumed; with 5 remaining it gives 0.
                if (campsConsumed < 0)
                {
                    return Math.Max(0, 3 - campsRemaining);
                }
                return campsConsumed;
            }
        }

        public DlcSaveData()
        {
            savedRoomObjectStates = new Dictionary<string, Dictionary<string, RoomObjectState>>();
            resolvedSkillCheckKeys = new List<string>();
            xpGrantedSources = new List<string>();
            characters = new List<DlcSavedCharacter>();
            companions = new List<DlcSavedCompanion>();
            partyInventory = new Dictionary<string, int>();
            playerInventories = new Dictionary<string, Dictionary<string, int>>();
        }
    }

    [Serializable]
    public class DlcSaveMetadata
    {
        public string slotId;
        public string gamePackId;
        public string gameVersion;
        public DateTime savedAtUtc;
        public string displayName;
        /// <summary>
        /// Set by CaptureFromState to the number of rooms in savedRoomObjectStates.
        /// </summary>
        public int sectionsVisited;
        public int characterCount;
        public List<string> characterNames;
    }
}
