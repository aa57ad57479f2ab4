using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// Everything the dealer needs for one combat round — all of it as data, so
    /// the same request replays to the same cards.
    /// </summary>
    public sealed class DealRequest
    {
        /// <summary>
        /// Every collection defaults to empty and the roster to an empty snapshot, so the dealer
        /// never null-checks them. Picker and rng may stay null.
        /// </summary>
        public DealRequest(int turn,
            IReadOnlyList<CombatantSnapshot> combatants,
            VoterRosterSnapshot roster,
            int playerHandSize, int enemyHandSize,
            LootPileSnapshot lootPile = null,
            IReadOnlyDictionary<string, string> familyByCatalogId = null,
            IReadOnlyList<MatchupDefinition> matchups = null,
            int matchupChancePercent = 100,
            IReadOnlyCollection<string> usedMatchupIds = null,
            IReadOnlyCollection<string> usedQuestCardIds = null,
            Func<CombatantSnapshot, CompanionPick> companionPicker = null,
            IRandomSource rng = null)
        {
            Turn = turn;
            Combatants = combatants ?? Array.Empty<CombatantSnapshot>();
            Roster = roster ?? new VoterRosterSnapshot(null, 0, 0);
            PlayerHandSize = playerHandSize;
            EnemyHandSize = enemyHandSize;
            LootPile = lootPile ?? new LootPileSnapshot(0, null);
            // The fallback is a new empty dictionary, not a shared one.
            FamilyByCatalogId = familyByCatalogId ?? new Dictionary<string, string>();
            Matchups = matchups ?? Array.Empty<MatchupDefinition>();
            // Stored as given, with no clamp to 0 to 100.
            MatchupChancePercent = matchupChancePercent;
            UsedMatchupIds = usedMatchupIds ?? Array.Empty<string>();
            UsedQuestCardIds = usedQuestCardIds ?? Array.Empty<string>();
            CompanionPicker = companionPicker;
            // Null stays null. Replaying to the same cards relies on the source passed here.
            Rng = rng;
        }

        public int Turn { get; }
        public IReadOnlyList<CombatantSnapshot> Combatants { get; }

        /// <summary>The deal-time roster.</summary>
        public VoterRosterSnapshot Roster { get; }
        public int PlayerHandSize { get; }
        public int EnemyHandSize { get; }
        public LootPileSnapshot LootPile { get; }
        public IReadOnlyDictionary<string, string> FamilyByCatalogId { get; }
        public IReadOnlyList<MatchupDefinition> Matchups { get; }
        /// <summary>
        /// The default of 100 applies only when the argument is omitted.
        /// </summary>
        public int MatchupChancePercent { get; }
        public IReadOnlyCollection<string> UsedMatchupIds { get; }
        public IReadOnlyCollection<string> UsedQuestCardIds { get; }

        /// <summary>
        /// The companion move-proposal consultant. The dealer hands it a
        /// companion and receives their proposal — the move they propose plus
        /// the card target rule it is dealt under.
        /// </summary>
        public Func<CombatantSnapshot, CompanionPick> CompanionPicker { get; }
        public IRandomSource Rng { get; }
    }
}
