/*
 * Answers lookups over a list of family definitions: by name, by member id, by tier ladder and by
 * boss-to-minion mapping, all with ordinal string comparison. Null or empty arguments give null,
 * false or an empty ladder, and when several families match, the first in list order wins.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>Lookups over the enemy family definitions: membership, tier ladders and boss minions.</summary>
    public static class VoteCombatEnemyFamilies
    {
        /// <summary>
        /// Boss status depends only on this exact family name.
        /// </summary>
        public const string BossFamilyName = "bosses";
        /// <summary>
        /// The encounter planner also uses this id as its fallback archetype.
        /// </summary>
        public const string OtherCatalogId = "Other";

        public static EnemyFamilyDefinition FindByName(IReadOnlyList<EnemyFamilyDefinition> families, string name)
        {
            if (families == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            foreach (var family in families)
            {
                if (family != null && string.Equals(family.Name, name, StringComparison.Ordinal))
                {
                    return family;
                }
            }

            return null;
        }

        public static EnemyFamilyDefinition FamilyOf(IReadOnlyList<EnemyFamilyDefinition> families, string catalogId)
        {
            if (families == null || string.IsNullOrEmpty(catalogId))
            {
                return null;
            }

            foreach (var family in families)
            {
                if (family == null)
                {
                    continue;
                }

                // A member listed in several families resolves to the first of them.
                foreach (var member in family.Members)
                {
                    if (string.Equals(member, catalogId, StringComparison.Ordinal))
                    {
                        return family;
                    }
                }
            }

            return null;
        }

        public static bool IsBoss(EnemyFamilyDefinition family) =>
            family != null && string.Equals(family.Name, BossFamilyName, StringComparison.Ordinal);

        public static IReadOnlyList<string> LadderFor(EnemyFamilyDefinition family, EnemyTier tier)
        {
            if (family == null)
            {
                return Array.Empty<string>();
            }

            // Any tier other than T1 and T2, Boss included, reads the T3 ladder.
            switch (tier)
            {
                case EnemyTier.T1:
                    return family.LadderT1;
                case EnemyTier.T2:
                    return family.LadderT2;
                default:
                    return family.LadderT3;
            }
        }

        /// <summary>The minion family a boss family assigns to <paramref name="bossCatalogId"/>, if any.</summary>
        public static EnemyFamilyDefinition MinionFamilyOf(IReadOnlyList<EnemyFamilyDefinition> families, EnemyFamilyDefinition bossFamily, string bossCatalogId)
        {
            if (bossFamily == null || string.IsNullOrEmpty(bossCatalogId))
            {
                return null;
            }

            // The boss family maps each boss id to a minion family name, which is then looked up
            // by name; an unmapped boss or an unknown name gives null.
            if (!bossFamily.MinionFamily.TryGetValue(bossCatalogId, out var minionFamilyName))
            {
                return null;
            }

            return FindByName(families, minionFamilyName);
        }

        public static bool HasAnyLadder(EnemyFamilyDefinition family) =>
            family != null && (family.LadderT1.Count > 0 || family.LadderT2.Count > 0 || family.LadderT3.Count > 0);
    }
}
