/*
 * EncounterRequest carries the generator input, and EncounterPlan carries its output. The plan
 * holds the ordered enemy list plus the damage bonus, hand sizes and matchup chance, whose names
 * match BalanceRow fields. Both types are immutable, and null lists are stored as empty arrays.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>Encounter generator input: party size, story flavor enemies, seed and options.</summary>
    public sealed class EncounterRequest
    {
        public EncounterRequest(
            int partySize,
            IReadOnlyList<FlavorEnemy> flavor,
            int seed,
            bool allowMatchup = true,
            bool exactRoster = false)
        {
            PartySize = partySize;
            // A null flavor list means no story enemies and is stored as an empty array.
            Flavor = flavor ?? Array.Empty<FlavorEnemy>();
            Seed = seed;
            // By default matchups are allowed and the roster is not marked exact.
            AllowMatchup = allowMatchup;
            ExactRoster = exactRoster;
        }

        public int PartySize { get; }
        public IReadOnlyList<FlavorEnemy> Flavor { get; }
        public int Seed { get; }
        public bool AllowMatchup { get; }
        public bool ExactRoster { get; }
    }

    /// <summary>
    /// The executable encounter: pure data with an ordered list of planned enemies.
    /// </summary>
    public sealed class EncounterPlan
    {
        public EncounterPlan(
            int partySize,
            IReadOnlyList<PlannedEnemy> enemies,
            int damageBonus,
            int playerHand,
            int enemyHand,
            int matchupChance,
            bool allowMatchup)
        {
            PartySize = partySize;
            // The enemy order is kept exactly as given, and a plan with no enemies holds an empty
            // list rather than null.
            Enemies = enemies ?? Array.Empty<PlannedEnemy>();
            DamageBonus = damageBonus;
            PlayerHand = playerHand;
            EnemyHand = enemyHand;
            MatchupChance = matchupChance;
            AllowMatchup = allowMatchup;
        }

        public int PartySize { get; }
        public IReadOnlyList<PlannedEnemy> Enemies { get; }
        public int DamageBonus { get; }
        public int PlayerHand { get; }
        public int EnemyHand { get; }
        public int MatchupChance { get; }
        public bool AllowMatchup { get; }
    }
}
