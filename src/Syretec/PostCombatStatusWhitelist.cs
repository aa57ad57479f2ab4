namespace Syretec
{
    /// <summary>
    /// Explicit whitelist of the statuses that survive a battle.
    /// </summary>
    public static class PostCombatStatusWhitelist
    {
        /// <summary>
        /// Whitelisted in-combat statuses: poisoned and invisible.
        /// </summary>
        public static bool ShouldPersist(StatusAilmentType type)
        {
            switch (type)
            {
                case StatusAilmentType.Poisoned:
                case StatusAilmentType.Invisible:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Whole-record policy: whitelisted combat ailments plus effects sourced from
        /// equipment.
        /// </summary>
        public static bool ShouldPersist(StatusEffect effect)
        {
            if (effect == null) return false;
            if (ShouldPersist(effect.Type)) return true;
            // Any effect whose source is equipment persists no matter its type.
            return PlayerEquipmentService.IsEquipmentStatusSource(effect.SourceId);
        }
    }
}
