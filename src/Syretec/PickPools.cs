/*
 * Works out what a character can spend picks on at a level, and caps a level's pick budget at what
 * those options can absorb. For fetches the ability, proficiency and tongue pools from the
 * catalogs, and the constructor totals their capacity; EffectiveBudget passes the configured
 * budget for the level through RequiredSpend.
 */
using System;
using System.Collections.Generic;

namespace Syretec {
    // What a character's picks may be spent on at a given level, and how many picks
    // those options can absorb at most.
    public sealed class PickPools {
        private PickPools(List<string> abilities, List<string> proficiencies, List<string> tongues) {
            Abilities = abilities;
            Proficiencies = proficiencies;
            Tongues = tongues;
            // Abilities count at their catalog pick cost, while each proficiency and each tongue
            // counts as one pick.
            Capacity = SumAbilityPickCosts(abilities) + proficiencies.Count + tongues.Count;
        }

        public IReadOnlyList<string> Abilities {
            get;
        }

        public IReadOnlyList<string> Proficiencies {
            get;
        }

        public IReadOnlyList<string> Tongues {
            get;
        }

        public int Capacity {
            get;
        }

        public static PickPools For(CharacterId character, int level, bool gridEconomy) {
            // Without the grid economy only proficiencies are offered. Level 0 is raised to 1
            // before actions are fetched.
            return new PickPools(
                gridEconomy ? CombatantCatalog.GetActionsUpToLevel(character, Math.Max(1, level)) : new List<string>(),
                CombatantCatalog.GetProficiencyPool(character),
                gridEconomy ? TongueCatalog.GetPoolForCharacter(character) : new List<string>());
        }

        public int RequiredSpend(int budget) {
            // For example, a budget of 5 with a capacity of 3 gives 3, so the required spend never
            // exceeds what the pools can absorb.
            return Math.Min(budget, Capacity);
        }

        public static int EffectiveBudget(CharacterId character, int level, bool gridEconomy) {
            return For(character, level, gridEconomy).RequiredSpend(ProgressionConfig.PickBudgetForLevel(level));
        }

        public static int SumAbilityPickCosts(IEnumerable<string> abilityIds) {
            int total = 0;
            // A null list costs nothing.
            if (abilityIds == null) {
                return total;
            }

            foreach (string abilityId in abilityIds) {
                total += ActionCatalog.GetPickCost(abilityId);
            }
            return total;
        }
    }
}
