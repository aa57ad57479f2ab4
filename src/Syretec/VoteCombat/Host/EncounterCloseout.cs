/*
 * Reconciles human combatants after an encounter closes. For each human with an id, Run writes the
 * combat model back to the stats service. If the stats service holds that entity, Run then applies
 * the revival rule and strips every status that did not come from equipment. Only after all humans
 * are handled does it clear item round state, process pending level-ups and republish stats for
 * the reconciled ids, so republishing follows the level-ups. The stats service is required, while
 * the items manager, progression and republish callback are skipped when null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// Ordered encounter-close reconciliation for host-authority vote combat: writes human
    /// combatants back to the stats service, applies the revival rule, keeps only equipment
    /// statuses, clears round state, processes level-ups and republishes stats.
    /// </summary>
    public sealed class EncounterCloseout
    {
        private readonly StatsService stats;
        private readonly ItemsManager items;
        private readonly PartyProgression progression;
        private readonly Func<string, bool> republishStats;

        public EncounterCloseout(StatsService stats, ItemsManager items, PartyProgression progression, Func<string, bool> republishStats)
        {
            this.stats = stats ?? throw new ArgumentNullException(nameof(stats));
            this.items = items;
            this.progression = progression;
            this.republishStats = republishStats;
        }

        /// <summary>Reconcile every human model and publish stats.</summary>
        public void Run(EncounterOutcomeReport outcome, IReadOnlyList<CombatantModel> humans)
        {
            // A null outcome throws because the revival rule reads outcome.Result; a null humans
            // list is tolerated and simply reconciles nobody.
            if (outcome == null) throw new ArgumentNullException(nameof(outcome));
            var republished = new List<string>();
            if (humans != null)
            {
                foreach (CombatantModel human in humans)
                {
                    if (human == null || string.IsNullOrEmpty(human.Id)) continue;
                    // Write-back runs first so the revival and status rules act on the stats copy;
                    // a human the stats service still does not hold afterwards is skipped and
                    // never republished.
                    CombatantStatsWriteBack.WritePlayerCombatantToStatsService(stats, human);
                    if (!stats.HasEntity(human.Id)) continue;
                    ApplyRevivalRule(outcome.Result, human.Id);
                    KeepEquipmentStatusesOnly(human.Id);
                    republished.Add(human.Id);
                }
            }

            items?.ClearRoundState();
            progression?.ProcessPendingLevelUps();
            foreach (string playerId in republished) republishStats?.Invoke(playerId);
            Debug.Log($"[EncounterCloseout] {outcome.Result}: reconciled {republished.Count} humans");
        }

        /// <summary>Loss clears injuries and restores full HP; otherwise a dead human is revived at 1 HP.</summary>
        private void ApplyRevivalRule(CombatResult result, string playerId)
        {
            CombatantModel model = stats.Get(playerId);
            if (model == null) return;
            // On a loss every human, alive or dead, has injuries cleared and HP set to the model's
            // maxHp. On any other result only dead humans change, revived at 1 HP, and living
            // humans keep their HP and injuries.
            if (result == CombatResult.Loss)
            {
                stats.ClearInjuries(playerId);
                stats.SetHp(playerId, model.maxHp);
            }
            else if (!model.IsAlive)
            {
                stats.ClearInjuries(playerId);
                stats.SetHp(playerId, 1);
            }
        }

        private void KeepEquipmentStatusesOnly(string playerId)
        {
            IReadOnlyDictionary<StatusAilmentType, StatusEffect> live = stats.GetStatuses(playerId);
            if (live == null || live.Count == 0) return;
            List<StatusEffect> keep = PlayerEquipmentService.EquipmentStatuses(live.Values);
            // Statuses are replaced only when the filter dropped something: 3 live statuses of
            // which 1 comes from equipment gives 1 < 3 and a replace, while 3 equipment statuses
            // write nothing.
            if (keep.Count < live.Count) stats.ReplaceStatuses(playerId, keep);
        }
    }
}
