using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// The turn's facts that card descriptions read beyond the card's own effects —
    /// the vote threshold, the spared combatant's name and the damage bonus.
    /// <see cref="None"/> formats the bare authored text.
    /// </summary>
    public sealed class DescriptionContext
    {
        public DescriptionContext(
            int? minVotes = null,
            string sparedName = null,
            int damageBonus = 0,
            Func<string, bool> isBoss = null)
        {
            MinVotes = minVotes;
            SparedName = sparedName;
            // A negative bonus is clamped to 0.
            DamageBonus = Math.Max(0, damageBonus);
            IsBoss = isBoss;
        }

        /// <summary>A predicate that is true for the ids of the boss combatants
        /// among <paramref name="combatants"/>.</summary>
        public static Func<string, bool> BossesAmong(
            IEnumerable<CombatantSnapshot> combatants)
        {
            var bosses = new HashSet<string>(StringComparer.Ordinal);
            // A null sequence gives a predicate that is always false; null entries and entries
            // with no id are skipped.
            foreach (CombatantSnapshot combatant in combatants ?? Array.Empty<CombatantSnapshot>())
            {
                if (combatant is { Tier: EnemyTier.Boss }
                    && !string.IsNullOrEmpty(combatant.Id))
                {
                    bosses.Add(combatant.Id);
                }
            }
            // Null ids are always false; the set is captured once, so later roster changes are not
            // seen.
            return id => id != null && bosses.Contains(id);
        }

        public int? MinVotes { get; }
        public string SparedName { get; }

        /// <summary>The damage bonus shown in the description, never negative.</summary>
        public int DamageBonus { get; }
        public Func<string, bool> IsBoss { get; }
        /// <summary>
        /// A null IsBoss is valid; consumers must check for it.
        /// </summary>
        public static readonly DescriptionContext None = new DescriptionContext(null, null);
    }
}
