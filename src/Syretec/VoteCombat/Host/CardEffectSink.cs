using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// The combat sink one card effect writes through: the plain <see cref="CombatEffectSink"/>
    /// changes (damage, kill, heal, status, stat) under the card's actor, plus what a card effect
    /// also needs to know: the live sides around the actor, every combatant model, the effect's
    /// potency and the card context its payouts are collected in.
    /// </summary>
    internal sealed class CardEffectSink : CombatEffectSink
    {
        private readonly Func<string, CombatantModel> lookup;
        private readonly Func<bool, IReadOnlyList<string>> liveSide;
        private readonly Func<IReadOnlyList<CombatantModel>> models;

        /// <param name="liveSide">true: the actor's living opponents; false: its living allies.</param>
        /// <param name="potency">The amount the effect applies when it rolls no dice.</param>
        public CardEffectSink(
            ICombatantMutator mutator,
            Func<string, CombatantModel> lookup,
            CardContext context,
            Func<bool, IReadOnlyList<string>> liveSide,
            Func<IReadOnlyList<CombatantModel>> models,
            int potency)
            : base(mutator, lookup, sourceId: context?.ActorId)
        {
            this.lookup = lookup;
            this.liveSide = liveSide;
            this.models = models;
            Context = context;
            Potency = potency;
        }

        /// <summary>The card the effect belongs to; null for a bare kill.</summary>
        public CardContext Context { get; }

        public int Potency { get; }

        public CombatantModel ModelOf(string id) => string.IsNullOrEmpty(id) ? null : lookup(id);

        /// <summary>Living combatants on the actor's side (false) or the opposing side (true).</summary>
        public IReadOnlyList<string> LiveSide(bool opponents) =>
            liveSide?.Invoke(opponents) ?? Array.Empty<string>();

        /// <summary>Fallen combatants on the same team as the given actor.</summary>
        public IReadOnlyList<string> DeadAlliesOf(string actorId)
        {
            var dead = new List<string>();
            CombatantModel actor = ModelOf(actorId);
            IReadOnlyList<CombatantModel> all = models?.Invoke();
            if (actor == null || all == null) return dead;
            foreach (CombatantModel m in all)
            {
                if (m != null && !m.IsAlive && m.team == actor.team && m.Id != actorId) dead.Add(m.Id);
            }
            return dead;
        }
    }
}
