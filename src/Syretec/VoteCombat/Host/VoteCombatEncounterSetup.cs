/*
 * Holds the fixed inputs for one encounter: its id, combatants, plan, random seed, vote timing and
 * optional tutorial and stage-cover coroutines. Null collections become empty, and the enemy
 * family map is built from the plan's enemies when none is given. Hand sizes come from the plan
 * when positive, else 3, and whenever a tutorial is present the per-turn size is delegated to
 * VoteCombatTutorial.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    public sealed class VoteCombatEncounterSetup
    {
        public const int DefaultPlayerHand = 3;
        public const int DefaultEnemyHand = 3;

        public VoteCombatEncounterSetup(
            string encounterId,
            IReadOnlyList<VoteCombatCombatant> combatants,
            EncounterPlan plan,
            int seed,
            IReadOnlyCollection<string> usedMatchupIds = null,
            IReadOnlyCollection<string> usedQuestCardIds = null,
            IReadOnlyDictionary<string, string> familyByCatalogId = null,
            IReadOnlyList<string> combatEnvironments = null,
            string environmentId = null,
            bool forceCardsOnly = false,
            Func<System.Collections.IEnumerator> whileStageCovered = null,
            Func<System.Collections.IEnumerator> tutorial = null,
            float voteWindowSeconds = 60f,
            float allVotedSeconds = 3f)
        {
            // A null id becomes empty, so EncounterId is never null.
            EncounterId = encounterId ?? string.Empty;
            Combatants = combatants ?? Array.Empty<VoteCombatCombatant>();
            Plan = plan;
            Seed = seed;
            UsedMatchupIds = usedMatchupIds ?? Array.Empty<string>();
            UsedQuestCardIds = usedQuestCardIds ?? Array.Empty<string>();
            // An explicit map wins entirely; the plan-derived map is only a fallback.
            FamilyByCatalogId = familyByCatalogId ?? FamiliesOf(plan);
            CombatEnvironments = combatEnvironments ?? Array.Empty<string>();
            EnvironmentId = environmentId;
            ForceCardsOnly = forceCardsOnly;
            WhileStageCovered = whileStageCovered;
            Tutorial = tutorial;
            // Zero or negative timings count as unset. For example, a vote window of 0 becomes 60
            // seconds, and an all-voted wait of -1 becomes 3 seconds.
            VoteWindowSeconds = voteWindowSeconds > 0f ? voteWindowSeconds : 60f;
            AllVotedSeconds = allVotedSeconds > 0f ? allVotedSeconds : 3f;
        }

        public string EncounterId { get; }
        public IReadOnlyList<VoteCombatCombatant> Combatants { get; }
        public EncounterPlan Plan { get; }
        public int Seed { get; }
        public IReadOnlyCollection<string> UsedMatchupIds { get; }
        public IReadOnlyCollection<string> UsedQuestCardIds { get; }
        public IReadOnlyDictionary<string, string> FamilyByCatalogId { get; }
        public IReadOnlyList<string> CombatEnvironments { get; }
        public string EnvironmentId { get; }
        public bool ForceCardsOnly { get; }
        public Func<System.Collections.IEnumerator> WhileStageCovered { get; }
        public Func<System.Collections.IEnumerator> Tutorial { get; }
        public float VoteWindowSeconds { get; }
        public float AllVotedSeconds { get; }
        /// <summary>
        /// A plan hand value of zero or less is treated as unset, as is a missing plan.
        /// </summary>
        public int PlayerHandSize => Plan != null && Plan.PlayerHand > 0 ? Plan.PlayerHand : DefaultPlayerHand;
        public int EnemyHandSize => Plan != null && Plan.EnemyHand > 0 ? Plan.EnemyHand : DefaultEnemyHand;
        /// <summary>
        /// A missing plan gives no damage bonus.
        /// </summary>
        public int DamageBonus => Plan?.DamageBonus ?? 0;

        public int PlayerHandSizeOn(int turn)
        {
            // The mere presence of a tutorial switches the hand size to the turn-dependent rule.
            return Tutorial == null ? PlayerHandSize : VoteCombatTutorial.HandSize(turn, PlayerHandSize);
        }

        public int EnemyHandSizeOn(int turn)
        {
            return Tutorial == null ? EnemyHandSize : VoteCombatTutorial.HandSize(turn, EnemyHandSize);
        }

        /// <summary>
        /// Room "ABCD" with index 2 gives "ABCD:2", and a null room gives ":2". The invariant
        /// culture keeps the number's format independent of the machine's locale.
        /// </summary>
        public static string EncounterIdFor(string roomCode, int index)
        {
            return (roomCode ?? string.Empty) + ":" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static IReadOnlyDictionary<string, string> FamiliesOf(EncounterPlan plan)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (plan?.Enemies == null)
                return result;
            foreach (PlannedEnemy enemy in plan.Enemies)
            {
                // Enemies lacking a catalog id or family are skipped. A later enemy with the same
                // catalog id overwrites the earlier family.
                if (enemy != null && !string.IsNullOrEmpty(enemy.CatalogId) && !string.IsNullOrEmpty(enemy.Family))
                    result[enemy.CatalogId] = enemy.Family;
            }
            return result;
        }
    }
}
