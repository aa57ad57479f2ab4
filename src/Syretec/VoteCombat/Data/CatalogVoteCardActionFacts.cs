/*
 * Turns a catalog action id into a VoteCardActionFact by looking it up in ActionCatalog and
 * walking its steps once. Each non-null step yields a step fact with its target type, heal flag,
 * power, whether a scaling stat backs it, and its status effects other than None. The same walk
 * sets action-wide heal and damage flags and keeps the first status seen as the primary one. An
 * empty id, or one the catalog does not resolve, gives null rather than an empty fact.
 */
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// Resolves per-card action facts from the shared ActionCatalog. When the action id
    /// is empty or does not resolve, the fact is absent (null).
    /// </summary>
    public sealed class CatalogVoteCardActionFacts : IVoteCardActionFacts
    {
        /// <summary>Shared, stateless instance.</summary>
        public static readonly CatalogVoteCardActionFacts Instance = new CatalogVoteCardActionFacts();

        /// <inheritdoc />
        public VoteCardActionFact Of(string actionId)
        {
            if (string.IsNullOrEmpty(actionId))
            {
                return null;
            }

            ActionDefinition action = ActionCatalog.Get(actionId);
            if (action == null)
            {
                return null;
            }

            // Derive every fact in one pass over the authored ActionStep list.
            StatusAilmentType? primaryType = null;
            // Stays 0, with primaryType still null, when no step carries a status other than None.
            int primaryTurns = 0;
            bool hasDamage = false;
            bool hasHeal = false;
            var steps = new List<VoteCardActionStepFact>();

            if (action.steps != null)
            {
                foreach (ActionStep step in action.steps)
                {
                    if (step == null)
                    {
                        continue;
                    }

                    bool steppedStatBacked = step.GetScalingStat().HasValue;
                    // A heal step never sets hasDamage, even with positive power. A non-heal step
                    // counts as damage when its power is above zero or a stat backs it, so power 0
                    // scaled by a stat still counts.
                    if (step.isHeal)
                    {
                        hasHeal = true;
                    }
                    else if (step.power > 0 || steppedStatBacked)
                    {
                        hasDamage = true;
                    }

                    var ailments = new List<VoteCardActionStatusFact>();
                    if (step.statusEffects != null)
                    {
                        foreach (StatusEffectDef status in step.statusEffects)
                        {
                            if (status == null || status.type == StatusAilmentType.None)
                            {
                                continue;
                            }
                            ailments.Add(new VoteCardActionStatusFact(status.type, status.duration));

                            // Only the first valid status across all steps, in authored order,
                            // becomes primary. Later ones appear only in their own step's ailment
                            // list.
                            if (primaryType == null)
                            {
                                primaryType = status.type;
                                primaryTurns = status.duration;
                            }
                        }
                    }

                    steps.Add(new VoteCardActionStepFact(
                        step.targetType, step.isHeal, step.power, steppedStatBacked, ailments));
                }
            }

            return new VoteCardActionFact(
                primaryType, primaryTurns, hasHeal, hasDamage, steps);
        }
    }
}
