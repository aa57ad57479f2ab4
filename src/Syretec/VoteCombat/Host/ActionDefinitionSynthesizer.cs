/*
 * Builds the vote variant of a declared action. WithMagnitude deep-copies the source through Clone
 * and CloneStep, gives the copy the vote suffix, then writes the picked magnitude into the step or
 * steps that carry one and clears their scaling stat. The copy gets its own step list, step
 * objects and status-effect entries, so writing into the variant does not touch the declared
 * action's steps. CarriesMagnitude decides which steps count.
 */
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// Builds the synthetic variant a vote casts: the declared action with its
    /// magnitude replaced, published under "&lt;sourceId&gt;#vote".
    /// </summary>
    public static class ActionDefinitionSynthesizer
    {
        public const string VoteIdSuffix = "#vote";

        /// <summary>Clone with the magnitude baked, or null for a null source.</summary>
        public static ActionDefinition WithMagnitude(
            ActionDefinition source,
            int magnitude,
            MagnitudeScope scope = MagnitudeScope.FirstStep)
        {
            if (source == null)
            {
                return null;
            }
            ActionDefinition clone = Clone(source);
            // The suffix is always appended, so a source id of "slash" becomes "slash#vote".
            clone.id = source.id + VoteIdSuffix;
            // A definition without a step list comes back renamed, with no magnitude written
            // anywhere.
            if (clone.steps == null)
            {
                return clone;
            }
            foreach (ActionStep step in clone.steps)
            {
                // Null steps are skipped. A step that carries no magnitude, such as a pure status
                // step, keeps its values and does not count as the first step.
                if (step != null && CarriesMagnitude(step))
                {
                    step.power = magnitude;
                    // The picked number is the whole amount; no stat scaling on top.
                    step.scalingStat = null;
                    // Under FirstStep only the first carrying step is overwritten; any other scope
                    // overwrites every carrying step. For example, steps with power 0 (no scaling
                    // stat), 5 and 3 become 0, magnitude, 3 under FirstStep.
                    if (scope == MagnitudeScope.FirstStep)
                    {
                        break;
                    }
                }
            }
            return clone;
        }

        public static bool CarriesMagnitude(ActionStep step)
        {
            // A step counts when its power is positive or GetScalingStat returns a value. A step
            // with zero or negative power and no scaling stat carries nothing.
            return step != null && (step.power > 0 || step.GetScalingStat() != null);
        }

        /// <summary>Deep clone of the definition, its steps and their status effects.</summary>
        public static ActionDefinition Clone(ActionDefinition source)
        {
            if (source == null)
            {
                return null;
            }
            // Scalar and reference fields are copied by assignment. Steps start as null and are
            // rebuilt below, so the copy gets a list of its own.
            ActionDefinition copy = new ActionDefinition
            {
                id = source.id,
                label = source.label,
                description = source.description,
                baseSpeed = source.baseSpeed,
                iconType = source.iconType,
                pickCost = source.pickCost,
                gridRange = source.gridRange,
                gridRangeShape = source.gridRangeShape,
                gridAoeRadius = source.gridAoeRadius,
                gridAoeShape = source.gridAoeShape,
                gridPushCells = source.gridPushCells,
                gridDestroysObjects = source.gridDestroysObjects,
                restTier = source.restTier,
                uses = source.uses,
                placesObject = source.placesObject,
                gridEffect = source.gridEffect,
                universal = source.universal,
                questUses = source.questUses,
                questColor = source.questColor,
                questEffect = source.questEffect,
                steps = null,
            };
            if (source.steps != null)
            {
                copy.steps = new List<ActionStep>(source.steps.Count);
                foreach (ActionStep step in source.steps)
                {
                    // Null entries stay null, so the copy keeps the source's step count and
                    // positions.
                    copy.steps.Add(CloneStep(step));
                }
            }
            return copy;
        }

        private static ActionStep CloneStep(ActionStep step)
        {
            if (step == null)
            {
                return null;
            }
            ActionStep copy = new ActionStep
            {
                power = step.power,
                isHeal = step.isHeal,
                scalingStat = step.scalingStat,
                targetType = step.targetType,
                alwaysHits = step.alwaysHits,
                lethal = step.lethal,
                delayAfterSeconds = step.delayAfterSeconds,
                statusEffects = null,
            };
            if (step.statusEffects != null)
            {
                copy.statusEffects = new List<StatusEffectDef>(step.statusEffects.Count);
                foreach (StatusEffectDef status in step.statusEffects)
                {
                    // A null status entry is kept as null, which preserves the list's length and
                    // order.
                    copy.statusEffects.Add(status == null
                        ? null
                        : new StatusEffectDef
                        {
                            type = status.type,
                            duration = status.duration,
                            targetId = status.targetId,
                        });
                }
            }
            return copy;
        }
    }
}
