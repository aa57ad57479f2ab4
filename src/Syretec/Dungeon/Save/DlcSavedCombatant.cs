using System;
using System.Collections.Generic;

namespace Syretec.Dungeon.Save
{
    /// <summary>
    /// Abstract base for per-combatant save records. Holds the grid+stats
    /// payload that both DlcSavedCharacter (player) and DlcSavedCompanion
    /// (companion) share. Identity and per-kind extras live on the concrete
    /// subclasses.
    /// </summary>
    [Serializable]
    public abstract class DlcSavedCombatant
    {
        // characterId = Character.ToString(), the per-character class type.
        public string characterId;

        // Grid position at save time.
        public int gridX;
        /// <summary>
        /// Both coordinates are 0 when no grid position was available at capture.
        /// </summary>
        public int gridY;

        // "N"/"S"/"E"/"W" — the combatant's facing direction, stored as a string.
        public string facing;

        // === Live combat state ===
        public int hp;
        public int maxHp;

        // === Persisted base stats ===
        public int strength;
        public int speed;
        public int wisdom;
        public int charisma;

        // === Combat state needed to rebuild mid-run ===
        public int injuries;

        // Active combat statuses at save time.
        public List<StatusEffectSnapshot> statuses = new List<StatusEffectSnapshot>();

        // === Combat action charges ===
        // Charges left this combat, per action.
        public Dictionary<string, int> actionCharges;

        // === Character level ===
        public int level;

        /// <summary>
        /// True iff this record carries persisted base stats (a positive maxHp).
        /// </summary>
        public bool HasSavedStats => maxHp > 0;

        /// <summary>
        /// Construct a CharacterStats value object from the persisted stats.
        /// </summary>
        public CharacterStats ToCharacterStats()
        {
            return new CharacterStats(
                maxHp,
                strength,
                speed,
                wisdom,
                charisma);
        }
    }
}
