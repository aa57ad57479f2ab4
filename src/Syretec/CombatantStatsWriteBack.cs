using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// Writes a <see cref="CombatantModel"/>'s state back into its
    /// authoritative <see cref="StatsService"/> entry.
    /// </summary>
    public static class CombatantStatsWriteBack
    {
        /// <summary>
        /// Applies a CombatantModel's current state to the
        /// authoritative <see cref="StatsService"/> entry: removes
        /// CombatTransient modifiers, sets current HP, and replaces the
        /// entity's statuses with clones of those
        /// <see cref="PostCombatStatusWhitelist"/> keeps.
        /// </summary>
        public static void WritePlayerCombatantToStatsService(StatsService stats, CombatantModel combatant)
        {
            if (stats == null || combatant == null || string.IsNullOrEmpty(combatant.Id))
            {
                return;
            }

            if (!stats.HasEntity(combatant.Id))
            {
                return;
            }

            // Transient modifiers are removed before HP is set, so the HP change is applied on top
            // of the persistent stats.
            stats.RemoveModifiers(combatant.Id, ModifierScope.CombatTransient);
            stats.SetHp(combatant.Id, combatant.hp);

            var statuses = new List<StatusEffect>();
            if (combatant.StatusEffects != null)
            {
                foreach (var kvp in combatant.StatusEffects)
                {
                    var effect = kvp.Value;
                    if (effect != null && PostCombatStatusWhitelist.ShouldPersist(effect))
                    {
                        // Clones are stored so later changes to the combatant's effects do not
                        // reach the service entry.
                        statuses.Add(effect.Clone());
                    }
                }
            }

            // The statuses are always replaced, so an empty list clears every status the service
            // held for this entity.
            stats.ReplaceStatuses(combatant.Id, statuses);
        }
    }
}
