using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Resolves a room object's authored <see cref="RoomObject.onStep"/> effects when an actor
    /// enters its cell. Hauling objects is handled separately (see <see cref="GridObjectHaulable"/>).
    /// </summary>
    public class EventEffectResolver
    {
        private readonly IEffectSink sink;
        private readonly Func<string, RoomObject> findRoomObject;
        private readonly Action<string> despawnObject;
        private readonly Func<IEnumerable<string>> allPlayerIds;
        private readonly IGridWorldEffectHandler worldEffects;

        // Run-local latch for once-only effects, keyed by trigger object and effect index: once
        // fired, such an effect does not fire again for anyone this run. Cleared at run start.
        private readonly HashSet<string> firedOnceKeys = new HashSet<string>();

        public EventEffectResolver(
            StatsService stats,
            Func<string, RoomObject> findRoomObject,
            Action<string> despawnObject,
            Func<IEnumerable<string>> allPlayerIds,
            IGridWorldEffectHandler worldEffects = null)
        {
            if (stats == null)
            {
                throw new ArgumentNullException(nameof(stats));
            }
            sink = new StatsServiceEffectSink(stats);
            this.findRoomObject = findRoomObject ?? throw new ArgumentNullException(nameof(findRoomObject));
            this.despawnObject = despawnObject ?? throw new ArgumentNullException(nameof(despawnObject));
            this.allPlayerIds = allPlayerIds ?? throw new ArgumentNullException(nameof(allPlayerIds));
            // worldEffects is the only optional dependency. The others are required, and a null
            // one throws.
            this.worldEffects = worldEffects; // null = world-scoped kinds are skipped with a warning
        }

        /// <summary>
        /// Applies the named trigger object's effects to all of its fire targets. No-op if the
        /// object has no effects.
        /// </summary>
        public void ResolveOnStep(string stepperPlayerId, string triggerObjectId)
        {
            RoomObject triggerObject = findRoomObject?.Invoke(triggerObjectId);
            if (triggerObject?.onStep == null || triggerObject.onStep.Count == 0)
            {
                return;
            }

            for (int i = 0; i < triggerObject.onStep.Count; i++)
            {
                EventEffect effect = triggerObject.onStep[i];
                if (effect == null)
                {
                    continue;
                }
                // The latch is taken before the effect is applied, so a once-only effect that
                // fails or is skipped still counts as fired.
                string onceKey = $"{triggerObjectId}:{i}";
                if (effect.once && !firedOnceKeys.Add(onceKey))
                {
                    continue;
                }
                ApplyEffect(effect, triggerObjectId, stepperPlayerId);
            }
        }

        /// <summary>
        /// Applies an explicit effect bundle on behalf of a source object. The fire-once latch is
        /// not consulted.
        /// </summary>
        public void ApplyEffects(
            IEnumerable<EventEffect> effects,
            string sourceObjectId,
            string stepperPlayerId)
        {
            if (effects == null)
            {
                return;
            }
            foreach (EventEffect effect in effects)
            {
                if (effect != null)
                {
                    ApplyEffect(effect, sourceObjectId, stepperPlayerId);
                }
            }
        }

        /// <summary>
        /// Called when a new game/run starts — resets the fire-once latch.
        /// </summary>
        public void ClearFiredOnceTracking()
        {
            firedOnceKeys.Clear();
        }

        /// <summary>
        /// True when the named object's <see cref="RoomObject.onStep"/> still has a harmful damage
        /// effect that has not fired yet this run. This is a run-local mistake-cost guard for
        /// model-only normal movement — it deliberately does not consume the fire-once latch.
        /// </summary>
        public bool HasArmedDamageEffect(string triggerObjectId)
        {
            RoomObject triggerObject = findRoomObject?.Invoke(triggerObjectId);
            if (triggerObject?.onStep == null || triggerObject.onStep.Count == 0)
            {
                return false;
            }
            for (int i = 0; i < triggerObject.onStep.Count; i++)
            {
                EventEffect effect = triggerObject.onStep[i];
                if (effect == null || effect.effect != EventEffectKind.Damage)
                {
                    continue;
                }
                // Any repeatable damage effect, or a once-only damage effect not yet fired, counts
                // as armed. Only reading the latch here keeps this check from disarming the trap.
                if (!effect.once || !firedOnceKeys.Contains($"{triggerObjectId}:{i}"))
                {
                    return true;
                }
            }
            return false;
        }

        private void ApplyEffect(EventEffect effect, string triggerObjectId, string stepperPlayerId)
        {
            // Despawn removes the trigger object itself, which is neither a player nor an NPC,
            // so it's handled here directly rather than through the target set.
            if (effect.effect == EventEffectKind.Despawn)
            {
                despawnObject?.Invoke(triggerObjectId);
                Debug.Log($"[EventEffect] Despawn {triggerObjectId}");
                return;
            }

            // World-scoped kinds route to the world-effect handler and never through the sink.
            if (TryApplyWorldEffect(effect, triggerObjectId, stepperPlayerId))
            {
                return;
            }

            List<string> targets = ResolveTargets(effect, triggerObjectId, stepperPlayerId);
            // Only damage, heal and kill-style kinds reach this point. A false return means
            // EffectApplier has no rule for the kind.
            if (EffectApplier.ApplyToTargets(effect, targets, sink, triggerObjectId))
            {
                Debug.Log($"[EventEffect] {effect.effect} (amount={effect.amount}) via {triggerObjectId} -> [{string.Join(",", targets)}]");
            }
            else
            {
                Debug.LogWarning($"[EventEffect] Unsupported trap effect {effect.effect} on {triggerObjectId}");
            }
        }

        /// <summary>
        /// Routes a world-scoped effect to the <see cref="IGridWorldEffectHandler"/>; returns true
        /// if the kind was world-scoped (handled or not). No handler wired (standalone/preview
        /// use) → warn + skip.
        /// </summary>
        private bool TryApplyWorldEffect(EventEffect effect, string triggerObjectId, string stepperPlayerId)
        {
            switch (effect.effect)
            {
                case EventEffectKind.SpawnItem:
                case EventEffectKind.SpawnNpc:
                case EventEffectKind.GiveGold:
                case EventEffectKind.GiveItem:
                case EventEffectKind.ForceSay:
                case EventEffectKind.TeleportParty:
                case EventEffectKind.OpenPortal:
                    break;
                default:
                    return false;
            }
            if (worldEffects == null)
            {
                Debug.LogWarning($"[EventEffect] No world-effect handler wired; skipping {effect.effect} on {triggerObjectId}");
                // Returning true even without a handler stops a world-scoped kind from falling
                // through to the stat sink.
                return true;
            }
            switch (effect.effect)
            {
                case EventEffectKind.SpawnItem:
                    // Math.Max(1, ...) makes authored effects with no amount spawn or give one.
                    // GiveGold passes its amount through unchanged.
                    worldEffects.SpawnItem(effect.itemId, Math.Max(1, effect.amount), triggerObjectId);
                    break;
                case EventEffectKind.GiveItem:
                    worldEffects.GiveItem(ResolveTargets(effect, triggerObjectId, stepperPlayerId), effect.itemId, Math.Max(1, effect.amount));
                    break;
                case EventEffectKind.SpawnNpc:
                    worldEffects.SpawnNpcs(effect.characterId, Math.Max(1, effect.amount), effect.dialogueId, triggerObjectId);
                    break;
                case EventEffectKind.GiveGold:
                    worldEffects.GiveGold(ResolveTargets(effect, triggerObjectId, stepperPlayerId), effect.amount);
                    break;
                case EventEffectKind.ForceSay:
                    worldEffects.ForceSay(ResolveTargets(effect, triggerObjectId, stepperPlayerId), effect.text);
                    break;
                case EventEffectKind.TeleportParty:
                    worldEffects.TeleportParty(effect.targetSectionId);
                    break;
                case EventEffectKind.OpenPortal:
                    (int, int)? cell = effect.portalArrivalCell != null && effect.portalArrivalCell.Length >= 2
                        ? (effect.portalArrivalCell[0], effect.portalArrivalCell[1])
                        : ((int, int)?)null;
                    worldEffects.OpenPortal(triggerObjectId, effect.targetSectionId, cell);
                    break;
            }
            Debug.Log($"[EventEffect] {effect.effect} (world-scoped) via {triggerObjectId}");
            return true;
        }

        private List<string> ResolveTargets(EventEffect effect, string triggerObjectId, string stepperPlayerId)
        {
            List<string> targets = new List<string>();
            switch (effect.target)
            {
                case EventEffectTarget.Stepper:
                    if (!string.IsNullOrEmpty(stepperPlayerId))
                    {
                        targets.Add(stepperPlayerId);
                    }
                    break;
                case EventEffectTarget.Self:
                    if (!string.IsNullOrEmpty(triggerObjectId))
                    {
                        targets.Add(triggerObjectId);
                    }
                    break;
                // Targets that are not handled, such as NPC targets, return an empty list, and the
                // sink then acts on nobody.
                case EventEffectTarget.AllPlayers:
                    IEnumerable<string> players = allPlayerIds?.Invoke();
                    if (players != null)
                    {
                        targets.AddRange(players);
                    }
                    break;
            }
            return targets;
        }
    }
}
