/*
 * Holds an immutable record of how an encounter closed: the result, whether the enemies fled, the
 * names of killed and surviving enemies, and the ids of killed quest characters. Null lists become
 * empty arrays, so readers can iterate without null checks.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Host
{
    /// <summary>Host-captured encounter close evidence, independent of UI caption wording.</summary>
    public sealed class EncounterOutcomeReport
    {
        public EncounterOutcomeReport(
            CombatResult result,
            bool enemiesFled,
            IReadOnlyList<string> killedEnemyNames,
            IReadOnlyList<string> survivingEnemyNames,
            IReadOnlyList<string> killedQuestCharacterIds)
        {
            Result = result;
            EnemiesFled = enemiesFled;
            KilledEnemyNames = killedEnemyNames ?? Array.Empty<string>();
            SurvivingEnemyNames = survivingEnemyNames ?? Array.Empty<string>();
            KilledQuestCharacterIds = killedQuestCharacterIds ?? Array.Empty<string>();
        }

        public CombatResult Result { get; }
        public bool EnemiesFled { get; }
        public IReadOnlyList<string> KilledEnemyNames { get; }
        public IReadOnlyList<string> SurvivingEnemyNames { get; }
        public IReadOnlyList<string> KilledQuestCharacterIds { get; }

        /// <summary>
        /// Killed names come first, then survivors, and duplicates are kept: killed [A] with
        /// surviving [A, B] gives [A, A, B].
        /// </summary>
        public string[] AllEnemyNames()
        {
            var names = new List<string>(KilledEnemyNames.Count + SurvivingEnemyNames.Count);
            names.AddRange(KilledEnemyNames);
            names.AddRange(SurvivingEnemyNames);
            return names.ToArray();
        }
    }
}
