using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// Plays one action's steps in order through <see cref="CombatResolver"/>, waiting each step's
    /// authored delay, with every change going through the combatant mutator.
    /// </summary>
    internal sealed class ActionTimelineEvaluator
    {
        private readonly ICombatantMutator mutator;
        private readonly Func<string, CombatantModel> lookup;
        private readonly Func<string, ActionDefinition> actionLookup;
        private readonly Func<ActionDefinition, string, List<List<string>>> stepTargets;
        private readonly Action<CombatEvent> onEvent;

        /// <param name="stepTargets">
        /// One target list per step for an action cast by the given actor; without it every step
        /// lands on the actor alone.
        /// </param>
        public ActionTimelineEvaluator(
            ICombatantMutator mutator,
            Func<string, CombatantModel> lookup,
            Func<string, ActionDefinition> actionLookup,
            Func<ActionDefinition, string, List<List<string>>> stepTargets = null,
            Action<CombatEvent> onEvent = null)
        {
            this.mutator = mutator ?? throw new ArgumentNullException(nameof(mutator));
            this.lookup = lookup ?? throw new ArgumentNullException(nameof(lookup));
            this.actionLookup = actionLookup;
            this.stepTargets = stepTargets;
            this.onEvent = onEvent;
        }

        /// <summary>
        /// Applies the action as cast by <paramref name="actorId"/>. The actor's stun is not checked
        /// here: the executor already skipped stunned casters.
        /// </summary>
        public IEnumerator ApplyAction(ActionDefinition action, string actorId, string primaryVoterId)
        {
            if (action == null || string.IsNullOrEmpty(actorId) || lookup(actorId) == null) yield break;

            List<List<string>> perStep = stepTargets?.Invoke(action, actorId);
            if (perStep == null)
            {
                perStep = new List<List<string>>();
                if (action.steps != null)
                    foreach (ActionStep _ in action.steps) perStep.Add(new List<string> { actorId });
            }

            // The resolver reads the actor and every named target from one table.
            var combatants = new Dictionary<string, CombatantModel>(StringComparer.Ordinal);
            void Add(string id)
            {
                if (string.IsNullOrEmpty(id) || combatants.ContainsKey(id)) return;
                CombatantModel model = lookup(id);
                if (model != null) combatants[id] = model;
            }
            Add(actorId);
            foreach (List<string> step in perStep)
                if (step != null) foreach (string id in step) Add(id);

            string key = action.id ?? string.Empty;
            var queued = new QueuedAction { actorId = actorId, actionId = key, resolvedTargetIdsByStep = perStep };
            foreach (List<string> step in perStep)
                if (step != null) queued.targetIds.AddRange(step);
            var catalog = new Dictionary<string, ActionDefinition> { [key] = action };

            foreach (float delay in CombatResolver.ApplyTurnStepped(
                         new List<QueuedAction> { queued }, combatants, catalog, onEvent, mutator,
                         skipStunnedActor: false))
            {
                if (delay > 0f) yield return new WaitForSeconds(delay);
            }
        }
    }
}
