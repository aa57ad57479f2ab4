/*
 * Derives the encounter result from combatant snapshots and two flee flags. Along the way it
 * collects the ids of dead and surviving enemies and of dead humans for the outcome. Null
 * combatants are skipped. A combatant that is not an enemy counts only when IsHuman, so other
 * allies affect neither the loss check nor the dead list.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// Encounter outcome truth table: a wiped party is a loss before anything else, an executed player
    /// flee comes next, then a win when the enemies fled or all died. Null while the fight goes on.
    /// </summary>
    public static class OutcomeEvaluator
    {
        public static EncounterOutcome Evaluate(
            IReadOnlyList<CombatantSnapshot> combatants,
            bool playerFleeExecuted,
            bool enemiesFled)
        {
            // A null list is treated as empty. An empty list has no living human and so yields a
            // Loss.
            combatants = combatants ?? Array.Empty<CombatantSnapshot>();
            bool anyHumanAlive = false;
            bool anyEnemyAlive = false;
            var deadEnemyIds = new List<string>();
            var survivingEnemyIds = new List<string>();
            var deadHumanIds = new List<string>();

            foreach (var combatant in combatants)
            {
                if (combatant == null)
                {
                    continue;
                }

                if (combatant.Side == CombatSide.Enemy)
                {
                    if (combatant.IsAlive)
                    {
                        anyEnemyAlive = true;
                        survivingEnemyIds.Add(combatant.Id);
                    }
                    else
                    {
                        deadEnemyIds.Add(combatant.Id);
                    }
                }
                else if (combatant.IsHuman)
                {
                    if (combatant.IsAlive)
                    {
                        anyHumanAlive = true;
                    }
                    else
                    {
                        deadHumanIds.Add(combatant.Id);
                    }
                }
            }

            // The loss check comes first, so a wiped party loses even if it also fled or every
            // enemy is dead.
            if (!anyHumanAlive)
            {
                return new EncounterOutcome(CombatResult.Loss, false, deadEnemyIds, survivingEnemyIds, deadHumanIds);
            }

            if (playerFleeExecuted)
            {
                return new EncounterOutcome(CombatResult.Flee, false, deadEnemyIds, survivingEnemyIds, deadHumanIds);
            }

            if (enemiesFled || !anyEnemyAlive)
            {
                // The second argument records whether the win came from the enemies fleeing. A win
                // by killing every enemy passes false unless enemiesFled is also set.
                return new EncounterOutcome(CombatResult.Win, enemiesFled, deadEnemyIds, survivingEnemyIds, deadHumanIds);
            }

            // Null means the fight continues: a human is alive, no player flee was executed, and
            // at least one enemy is alive and has not fled.
            return null;
        }
    }
}
