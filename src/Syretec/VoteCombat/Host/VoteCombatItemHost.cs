/*
 * Bridges item use to the current combat session, which is fetched through a delegate on every
 * call. With no session, each query answers false. It gates item use by a revive rule and the
 * phase/role intent policy, applies item effects to a living combatant and revives dead human
 * fighters. After any change it syncs, renders and reevaluates the session, in that order.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    public sealed class VoteCombatItemHost : ICombatItemHost
    {
        private readonly Func<VoteCombatSession> session;

        internal VoteCombatItemHost(Func<VoteCombatSession> session)
        {
            this.session = session ?? throw new ArgumentNullException(nameof(session));
        }

        public bool IsGhost(string pid)
        {
            VoteCombatSession s = session();
            return s != null && !string.IsNullOrEmpty(pid) && s.IsGhost(pid);
        }

        public bool AcceptsItemUse(string pid, string itemId)
        {
            VoteCombatSession s = session();
            if (s == null || string.IsNullOrEmpty(pid))
                return false;
            // When the deps supply no facts lookup, facts come from ItemFactsBuilder instead.
            ItemFacts facts = s.Deps.ItemFactsOf != null ? s.Deps.ItemFactsOf(itemId) : ItemFactsBuilder.ForItemId(itemId);
            // A revive item is accepted only from a player who is a dead human fighter; every
            // other case goes to the intent policy.
            if (facts != null && facts.IsRevive && !s.IsDeadHumanFighter(pid))
                return false;
            IntentDecision decision = VoteCombatIntentPolicy.Decide(s.Engine.Phase, s.BodyRoleOf(pid), "itemUse", facts);
            return decision != null && decision.Allowed;
        }

        public bool TryApplyItemEffects(string entityId, IReadOnlyList<EventEffect> effects, string sourceId, int times)
        {
            VoteCombatSession s = session();
            if (s == null || effects == null || times <= 0)
                return false;
            // Unknown or dead targets are rejected before any effect is applied.
            if (s.Roster.Find(entityId) == null || !s.IsAlive(entityId))
                return false;
            var sink = new CombatEffectSink(s.Mutator, s.Roster.ModelOf, null, null, sourceId);
            var targets = new[] { entityId };
            // The whole effect list runs once per pass: times 2 with effects A and B applies A, B,
            // A, B.
            for (int i = 0; i < times; i++)
            {
                foreach (EventEffect effect in effects)
                    EffectApplier.ApplyToTargets(effect, targets, sink, sourceId);
            }
            AfterHostChange(s);
            return true;
        }

        public bool TryRevive(string userId, string targetId, int hp)
        {
            VoteCombatSession s = session();
            if (s == null || string.IsNullOrEmpty(targetId))
                return false;
            // Only self-revive is allowed here, with user and target compared ordinally.
            if (!StringComparer.Ordinal.Equals(userId, targetId))
                return false;
            if (!s.IsDeadHumanFighter(targetId))
                return false;
            return Revive(targetId, hp);
        }

        internal bool Revive(string targetId, int hp)
        {
            VoteCombatSession s = session();
            if (s == null)
                return false;
            CombatantModel model = s.Roster.ModelOf(targetId);
            if (model == null || s.IsAlive(targetId))
                return false;
            s.Mutator.ClearInjuries(targetId);
            // At least 1 HP is healed, so a zero or negative request still attempts a revive. If
            // hp is still not positive afterwards, the engine is never told the target is alive.
            s.Mutator.Heal(targetId, Math.Max(1, hp));
            if (model.hp <= 0)
                return false;
            if (!s.Engine.MarkAlive(targetId, model.hp))
                return false;
            // The revive is queued only after the engine accepted the target as alive.
            s.QueueRevive(targetId);
            AfterHostChange(s);
            return true;
        }

        private static void AfterHostChange(VoteCombatSession s)
        {
            s.Sync(false);
            s.Render();
            s.Reevaluate();
        }
    }
}
