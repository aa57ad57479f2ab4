namespace Syretec
{
    /// <summary>
    /// Resolves an action's scaling bonus against the actor's current stat block.
    /// </summary>
    public static class StatBonusCalculator
    {
        /// <summary>
        /// Returns the integer bonus contributed by the supplied actor + scaling stat. A null scaling stat or a
        /// null actor returns 0. The mapping is the step curve of <see cref="StatToBonus"/>:
        ///   0 → 0, 3 → 1, 6 → 2, 9 → 3.
        /// Unknown stats fall through to 0.
        /// </summary>
        public static int ComputeStatBonus(CombatantModel actor, CharacterStat? scalingStat)
        {
            // A null actor or stat gives 0 before the switch, so no stat field is read.
            if (actor == null || scalingStat == null)
                return 0;

            int stat;
            switch (scalingStat.Value)
            {
                case CharacterStat.Strength:
                    stat = actor.strength;
                    break;
                case CharacterStat.Wisdom:
                    stat = actor.wisdom;
                    break;
                case CharacterStat.Charisma:
                    stat = actor.charisma;
                    break;
                case CharacterStat.Speed:
                    // Speed scales from baseSpeed, not from any modified speed value.
                    stat = actor.baseSpeed;
                    break;
                default:
                    stat = 0;
                    break;
            }

            // Example: strength 7 gives a bonus of 2.
            return StatToBonus(stat);
        }

        /// <summary>
        /// Extra duration turns keyed off Charisma alone: 0-3 → 0, 4-7 → +1, 8+ → +2. A null actor returns 0.
        /// </summary>
        public static int ComputeCharismaDurationBonus(CombatantModel actor)
        {
            if (actor == null)
                return 0;

            int charisma = actor.charisma;
            // Checks run from the highest threshold down. Example: charisma 5 gives +1.
            if (charisma >= 8) return 2;
            if (charisma >= 4) return 1;
            return 0;
        }

        /// <summary>Step curve: 0-2 → 0, 3-5 → 1, 6-8 → 2, 9+ → 3.</summary>
        public static int StatToBonus(int stat)
        {
            // Negative stats fall through to 0.
            if (stat >= 9) return 3;
            if (stat >= 6) return 2;
            if (stat >= 3) return 1;
            return 0;
        }
    }
}
