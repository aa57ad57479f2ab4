/*
 * Holds a whole character's saved state on top of the fields it inherits from DlcSavedCombatant,
 * and CopyFrom overwrites this object with another's values.
 */
using System;
using System.Collections.Generic;

namespace Syretec.Dungeon.Save
{
    /// <summary>
    /// Whole-character snapshot.
    /// </summary>
    [Serializable]
    public class DlcSavedCharacter : DlcSavedCombatant
    {
        /// <summary>Player id of the most recent controller.</summary>
        public string mostRecentPlayerId;

        public string playerName;
        /// <summary>
        /// DlcSaveRestore.ApplyCharacterStats writes this back to Player.Score.
        /// </summary>
        public int   score;

        // ---- Progression -------------------------------------------------
        public long personalXp;

        // ---- Persisted inventory / equipment -----------------------------
        public Dictionary<string, string> equippedEquipment;
        public Dictionary<string, int>    inventory;
        public List<string>               knownActions;
        /// <summary>
        /// A null source leaves this object unchanged. The dictionaries and lists, including
        /// statuses, are assigned by reference, so after the copy both objects share the same
        /// collections and see each other's changes to them.
        /// </summary>
        public void CopyFrom(DlcSavedCharacter other)
        {
            if (other == null) return;
            characterId        = other.characterId;
            mostRecentPlayerId = other.mostRecentPlayerId;
            playerName         = other.playerName;
            score              = other.score;
            gridX              = other.gridX;
            gridY              = other.gridY;
            facing             = other.facing;
            hp                 = other.hp;
            maxHp              = other.maxHp;
            strength           = other.strength;
            speed              = other.speed;
            wisdom             = other.wisdom;
            charisma           = other.charisma;
            injuries           = other.injuries;
            statuses           = other.statuses;
            actionCharges      = other.actionCharges;
            level              = other.level;
            personalXp         = other.personalXp;
            equippedEquipment  = other.equippedEquipment;
            inventory          = other.inventory;
            knownActions       = other.knownActions;
        }
    }
}
