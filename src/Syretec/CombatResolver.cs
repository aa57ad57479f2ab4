/*
 * Resolves a turn of queued combat actions against one shared combatant dictionary. Each outcome
 * goes through an ICombatantMutator and is reported as a CombatEvent. ApplyTurnStepped walks the
 * actions in the given order and yields a delay in seconds between steps of the same action, so a
 * caller can pace presentation. ApplyTurn drains that same iterator with no pauses. Event amounts
 * are read back from the models' hp right after mutator calls, so they reflect only what the
 * mutator changed on those same objects. ApplyPostTurn handles end-of-turn poison, taunt ticking
 * and status expiry for one actor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    public static class CombatResolver
    {
        /// <summary>
        /// Runs the whole turn at once by enumerating the stepped iterator and discarding its
        /// delays. Because ApplyTurnStepped is an iterator, none of its work happens until
        /// something enumerates it.
        /// </summary>
        public static void ApplyTurn(
            IList<QueuedAction> orderedActions,
            Dictionary<string, CombatantModel> combatants,
            Dictionary<string, ActionDefinition> actionCatalog,
            Action<CombatEvent> onEvent,
            ICombatantMutator mutator,
            bool skipStunnedActor = true,
            bool applyCharismaDurationBonus = true)
        {
            // The empty body is intended: enumerating the iterator is what performs every action.
            foreach (float _ in ApplyTurnStepped(orderedActions, combatants, actionCatalog, onEvent, mutator, skipStunnedActor, applyCharismaDurationBonus))
            {
            }
        }

        /// <summary>
        /// This is a lazy iterator, so even the mutator null check runs only when enumeration
        /// starts, not when the method is called. A delay is yielded only between steps of one
        /// action, never after its last step or between actions, so a one-step action yields
        /// nothing.
        /// </summary>
        public static IEnumerable<float> ApplyTurnStepped(
            IList<QueuedAction> orderedActions,
            Dictionary<string, CombatantModel> combatants,
            Dictionary<string, ActionDefinition> actionCatalog,
            Action<CombatEvent> onEvent,
            ICombatantMutator mutator,
            bool skipStunnedActor = true,
            bool applyCharismaDurationBonus = true)
        {
            if (mutator == null)
            {
                throw new ArgumentNullException(nameof(mutator));
            }
            // Unlike a null mutator, null inputs end the turn silently with nothing yielded.
            if (orderedActions == null || combatants == null || actionCatalog == null)
            {
                yield break;
            }

            foreach (var queued in orderedActions)
            {
                // Actors missing from the dictionary lose their action, and so do dead ones,
                // including any killed earlier in this same turn's order.
                if (!combatants.TryGetValue(queued.actorId, out var actor) || !actor.IsAlive)
                {
                    continue;
                }
                if (!actionCatalog.TryGetValue(queued.actionId, out var action))
                {
                    continue;
                }
                // A stun consumes this action and is removed at once. If a stunned actor has two
                // queued actions, the first is skipped and the second runs normally.
                if (skipStunnedActor && actor.HasStatus(StatusAilmentType.Stunned))
                {
                    onEvent?.Invoke(CombatEvent.Skipped(actor.Id, "stunned", action.id, action.label));
                    mutator.RemoveStatus(actor.Id, StatusAilmentType.Stunned);
                    continue;
                }

                // A null step list and an empty one are both treated as an action with no steps.
                var resolvedSteps = action.steps != null && action.steps.Count > 0
                    ? action.steps
                    : null;
                if (resolvedSteps == null)
                {
                    onEvent?.Invoke(CombatEvent.Skipped(actor.Id, "no-steps", action.id, action.label));
                    continue;
                }

                for (int stepIdx = 0; stepIdx < resolvedSteps.Count; stepIdx++)
                {
                    var step = resolvedSteps[stepIdx];
                    var targets = new List<CombatantModel>();
                    bool stepSeeksDead = step.CanTargetDead();

                    // Targets come from target ids stored per step on the queued action. A missing
                    // step index or unknown ids leave the list empty, and dead targets are kept
                    // only if the step can target the dead.
                    if (queued.resolvedTargetIdsByStep != null && stepIdx < queued.resolvedTargetIdsByStep.Count)
                    {
                        foreach (var id in queued.resolvedTargetIdsByStep[stepIdx])
                        {
                            if (!combatants.TryGetValue(id, out var target))
                            {
                                continue;
                            }
                            if (target.IsAlive || stepSeeksDead)
                            {
                                targets.Add(target);
                            }
                        }
                    }

                    // Only this step is skipped; later steps still run. The continue also bypasses
                    // this step's delay yield.
                    if (targets.Count == 0)
                    {
                        onEvent?.Invoke(CombatEvent.Skipped(actor.Id, "no-target", action.id, action.label));
                        continue;
                    }

                    // The stat bonus can be negative, and the result is clamped at zero. For
                    // example, power 5 with bonus -8 gives 0, which makes canBeRedirected false. A
                    // non-heal step then deals no damage and emits no damage event, but its status
                    // effects below are still applied.
                    int bonus = StatBonusCalculator.ComputeStatBonus(actor, step.GetScalingStat());
                    int value = Mathf.Max(0, step.power + bonus);
                    bool canBeRedirected = !step.isHeal && value > 0;

                    // Redirection applies only to a single surviving target on single-enemy or
                    // random-enemy steps that do positive damage.
                    if (targets.Count == 1 && canBeRedirected)
                    {
                        if (step.targetType == TargetType.SingleEnemy || step.targetType == TargetType.RandomEnemy)
                        {
                            var originalTarget = targets[0];
                            var protector = FindProtector(originalTarget, combatants);
                            if (protector != null)
                            {
                                targets[0] = protector;
                                // A combatant protecting itself can be returned as its own
                                // protector; the target is unchanged and no protection event is
                                // emitted.
                                if (protector != originalTarget)
                                {
                                    onEvent?.Invoke(CombatEvent.ProtectedFromAttack(actor.Id, originalTarget.Id, action.id, action.label));
                                }
                            }
                        }
                    }

                    foreach (var t in targets)
                    {
                        // Re-checked per target because a duplicate id can appear in the list. A
                        // target killed by the first entry is then skipped on the second.
                        if (!t.IsAlive && !stepSeeksDead)
                        {
                            continue;
                        }

                        if (step.isHeal)
                        {
                            int beforeHp = t.hp;
                            // Injuries are cleared before healing only when a revive-capable step
                            // hits a downed target.
                            if (beforeHp <= 0 && stepSeeksDead)
                            {
                                mutator.ClearInjuries(t.Id);
                            }
                            mutator.Heal(t.Id, value);
                            // Revived fires only when hp crosses from zero or below to above zero.
                            // The heal event reports the actual hp change, not value.
                            if (beforeHp <= 0 && t.hp > 0)
                            {
                                onEvent?.Invoke(CombatEvent.Revived(t.Id));
                            }
                            onEvent?.Invoke(CombatEvent.Heal(actor.Id, t.Id, t.hp - beforeHp, action.id, action.label));
                        }
                        else if (canBeRedirected)
                        {
                            // Invincible targets make no mutator call and get a zero-damage event,
                            // but the status effects below still apply.
                            if (t.HasStatus(StatusAilmentType.Invincible))
                            {
                                onEvent?.Invoke(CombatEvent.Damage(actor.Id, t.Id, 0, action.id, action.label));
                            }
                            else
                            {
                                int before = t.hp;
                                int raw = value;
                                // The event reports hp actually lost (before minus after), not
                                // finalDmg, so it matches whatever the mutator removed.
                                int finalDmg = DamageModifierCalculator.ComputeModifiedDamage(actor, t, raw);
                                mutator.Damage(t.Id, finalDmg);
                                onEvent?.Invoke(CombatEvent.Damage(actor.Id, t.Id, before - t.hp, action.id, action.label));
                                if (t.hp <= 0)
                                {
                                    onEvent?.Invoke(CombatEvent.Died(t.Id));
                                }
                            }
                        }

                        // Computed per target, and added only to effects that already have a
                        // positive duration. For example, duration 2 with bonus 1 becomes 3.
                        int charismaBonus = applyCharismaDurationBonus ? StatBonusCalculator.ComputeCharismaDurationBonus(actor) : 0;
                        // Recipients can differ from t. A recipient that is dead, such as a target
                        // this step just killed, gets no status.
                        foreach (var (statusTarget, effect) in step.CreateStatusEffectsWithRecipients(actor, t, actor.Id))
                        {
                            if (!statusTarget.IsAlive)
                            {
                                continue;
                            }
                            if (charismaBonus > 0 && effect.GetDuration() > 0)
                            {
                                effect.ExtendDuration(charismaBonus);
                            }
                            mutator.AddStatus(statusTarget.Id, effect);
                            onEvent?.Invoke(CombatEvent.StatusApplied(actor.Id, statusTarget.Id, effect.Type, action.id, action.label));
                        }
                    }

                    if (stepIdx < resolvedSteps.Count - 1)
                    {
                        // Negative authored delays are clamped to zero.
                        float delay = Mathf.Max(0f, step.delayAfterSeconds);
                        yield return delay;
                    }
                }
            }
        }

        /// <summary>
        /// The order is fixed: poison damage, then the taunt duration tick, then removal of expired
        /// statuses. Poison can kill the actor, and the later two phases still run on it afterward.
        /// Of this method's duration handling, only Taunted is ticked here.
        /// </summary>
        public static void ApplyPostTurn(
            CombatantModel actor,
            Action<CombatEvent> onEvent,
            ICombatantMutator mutator,
            Action<StatusAilmentType, string> presentStatusText = null)
        {
            if (mutator == null)
            {
                throw new ArgumentNullException(nameof(mutator));
            }
            if (actor == null || !actor.IsAlive)
            {
                return;
            }

            if (actor.HasStatus(StatusAilmentType.Poisoned))
            {
                if (actor.HasStatus(StatusAilmentType.Invincible))
                {
                    if (presentStatusText != null)
                    {
                        presentStatusText(StatusAilmentType.Invincible, Localization.T("combat.invincible"));
                    }
                    // Poison events use the source id "poison" with no action id. Invincibility
                    // turns the tick into a zero-damage event.
                    onEvent?.Invoke(CombatEvent.Damage("poison", actor.Id, 0, null, "Poison"));
                }
                else
                {
                    if (presentStatusText != null)
                    {
                        presentStatusText(StatusAilmentType.Poisoned, Localization.T("combat.poisoned"));
                    }

                    int before = actor.hp;
                    // Tick damage is derived from max hp, not current hp.
                    int tick = DamageModifierCalculator.ComputePoisonTickDamage(actor.maxHp);
                    mutator.Damage(actor.Id, tick);
                    onEvent?.Invoke(CombatEvent.Damage("poison", actor.Id, before - actor.hp, null, "Poison"));
                    if (actor.hp <= 0)
                    {
                        onEvent?.Invoke(CombatEvent.Died(actor.Id));
                    }
                }
            }

            if (actor.HasStatus(StatusAilmentType.Taunted))
            {
                var taunt = actor.GetStatus(StatusAilmentType.Taunted);
                taunt?.TickDuration();
            }

            foreach (var expired in actor.ExpiredStatuses())
            {
                mutator.RemoveStatus(actor.Id, expired);
            }
        }

        /// <summary>
        /// Collects every living combatant whose Protecting status names this target, from either
        /// team, and picks one uniformly at random. It returns null when there is none.
        /// </summary>
        private static CombatantModel FindProtector(CombatantModel target, Dictionary<string, CombatantModel> combatants)
        {
            var candidates = new List<CombatantModel>();
            foreach (var kvp in combatants)
            {
                var potentialProtector = kvp.Value;
                if (potentialProtector.IsAlive && potentialProtector.HasStatus(StatusAilmentType.Protecting))
                {
                    var protectingStatus = potentialProtector.GetStatus(StatusAilmentType.Protecting);
                    if (protectingStatus != null && protectingStatus.TargetId == target.Id)
                    {
                        candidates.Add(potentialProtector);
                    }
                }
            }
            if (candidates.Count > 0)
            {
                // The int overload of Random.Range excludes its upper bound, so the index falls
                // within 0..Count-1.
                return candidates[UnityEngine.Random.Range(0, candidates.Count)];
            }
            return null;
        }
    }
}
