using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>Per-tier enemy stats: the tier's row, its HP scaled by the party's multiplier, and its coin purse.</summary>
    public static class VoteCombatTierTable
    {
        public static TierDefinition For(IReadOnlyList<TierDefinition> tiers, EnemyTier tier)
        {
            foreach (var definition in tiers ?? Array.Empty<TierDefinition>())
            {
                if (definition != null && definition.Tier == tier)
                {
                    return definition;
                }
            }

            throw new ArgumentException($"Tier table has no entry for {tier}.", nameof(tiers));
        }

        /// <summary>The tier's HP times <paramref name="hpMult"/>, rounded half away from zero and floored at 1.</summary>
        public static int ScaledHp(TierDefinition tier, float hpMult)
        {
            if (tier == null)
            {
                throw new ArgumentNullException(nameof(tier));
            }

            // For example, 15 HP times 1.5 gives 22.5, which rounds to 23. A multiplier of 0 or
            // less still leaves 1 HP.
            var hp = (int)Math.Round((double)tier.Hp * hpMult, MidpointRounding.AwayFromZero);
            return Math.Max(1, hp);
        }

        /// <summary>A coin purse in the tier's inclusive range; the minimum is floored at 0.</summary>
        public static int RollPurse(TierDefinition tier, IRandomSource rng)
        {
            if (tier == null)
            {
                throw new ArgumentNullException(nameof(tier));
            }

            if (rng == null)
            {
                throw new ArgumentNullException(nameof(rng));
            }

            var min = Math.Max(0, tier.PurseMin);
            // A max below the min collapses to min, so the purse is fixed at that value.
            var max = Math.Max(min, tier.PurseMax);
            // The added 1 makes max inclusive. For example, a range of 3 to 5 draws Next(3),
            // giving 3, 4 or 5.
            return min + rng.Next(max - min + 1);
        }
    }
}
