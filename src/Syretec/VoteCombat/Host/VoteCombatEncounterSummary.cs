/*
 * Packages the results of a finished encounter: the outcome, loot pile gold and items, lost pile,
 * kill XP, revived ids, the human combatants and a report. A null outcome throws, and null
 * collections become empty. Result and Wiped are read from the outcome, with Wiped true exactly
 * when the result is a loss.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    public sealed class VoteCombatEncounterSummary
    {
        public VoteCombatEncounterSummary(
            EncounterOutcome outcome,
            IReadOnlyDictionary<string, int> pileGold,
            IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> pileItems,
            LootPileSnapshot pileLost,
            IReadOnlyDictionary<string, int> killXp,
            IReadOnlyList<string> revivedIds,
            IReadOnlyList<CombatantModel> humans,
            EncounterOutcomeReport report)
        {
            Outcome = outcome ?? throw new ArgumentNullException(nameof(outcome));
            PileGold = pileGold ?? new Dictionary<string, int>();
            PileItems = pileItems ?? new Dictionary<string, IReadOnlyDictionary<string, int>>();
            // A null lost pile is replaced by a snapshot constructed from 0 and null.
            PileLost = pileLost ?? new LootPileSnapshot(0, null);
            KillXp = killXp ?? new Dictionary<string, int>();
            RevivedIds = revivedIds ?? Array.Empty<string>();
            Humans = humans ?? Array.Empty<CombatantModel>();
            // Report is stored as given and may be null.
            Report = report;
        }

        public EncounterOutcome Outcome { get; }
        public CombatResult Result => Outcome.Result;
        public IReadOnlyDictionary<string, int> PileGold { get; }
        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> PileItems { get; }
        public LootPileSnapshot PileLost { get; }
        public IReadOnlyDictionary<string, int> KillXp { get; }
        public IReadOnlyList<string> RevivedIds { get; }
        public bool Wiped => Outcome.Result == CombatResult.Loss;
        public IReadOnlyList<CombatantModel> Humans { get; }
        public EncounterOutcomeReport Report { get; }
    }
}
