/*
 * Rewrites the result of an inner deal function so that listed player and enemy cards appear in
 * the hands of early turns. Deal runs the inner function first. It then builds a player hand from
 * forced cards, leftover dealt cards and auto cards. The enemy hand gets forced cards owned
 * round-robin by living enemies, then leftover dealt enemy cards. Both hands are slotted together,
 * the enemy hand passes through the ghost cap with forced cards marked, and the once-per-quest and
 * once-per-combat lists gain the new ids.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    /// <summary>Wraps a deal function to force pre-packed cards into the hands of the first N turns.</summary>
    public sealed class MockVoteCombatForcedDeal
    {
        private readonly Func<DealRequest, DealResult> inner;
        /// <summary>
        /// Both forced lists keep only non-null cards of their own side, deduplicated by id (see
        /// Side).
        /// </summary>
        private readonly IReadOnlyList<VoteCardDefinition> forcedPlayer;
        private readonly IReadOnlyList<VoteCardDefinition> forcedEnemy;
        private readonly string matchupId;

        public MockVoteCombatForcedDeal(
            Func<DealRequest, DealResult> inner,
            IReadOnlyList<VoteCardDefinition> forcedPlayer,
            IReadOnlyList<VoteCardDefinition> forcedEnemy,
            int forcedTurns = 1,
            string matchupId = null)
        {
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
            this.forcedPlayer = Side(forcedPlayer, CombatSide.Player);
            this.forcedEnemy = Side(forcedEnemy, CombatSide.Enemy);
            // Negative counts become zero, and zero means every turn is forced.
            ForcedTurns = Math.Max(0, forcedTurns);
            this.matchupId = matchupId;
        }

        public int ForcedTurns { get; }
        /// <summary>
        /// Counts only the calls to Deal that returned a rewritten hand; pass-throughs are not
        /// counted.
        /// </summary>
        public int ForcedHands { get; private set; }
        /// <summary>
        /// With ForcedTurns 2, turns 1 and 2 are forced and turn 3 is not; with 0, every turn is
        /// forced.
        /// </summary>
        public bool Forces(int turn) => ForcedTurns == 0 || turn <= ForcedTurns;

        public DealResult Deal(DealRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // The inner deal runs even on unforced turns, so its result can be returned unchanged.
            DealResult baseDeal = inner(request) ?? new DealResult(null, null, null, null);
            if (!Forces(request.Turn) || (forcedPlayer.Count == 0 && forcedEnemy.Count == 0)) return baseDeal;

            // Without a request source the seed comes from the turn, so turn 2 always seeds 79.
            IRandomSource rng = request.Rng ?? new SeededRandomSource(request.Turn * 31 + 17);
            // Ids from both forced lists are pooled, so a dealt copy of any forced card is dropped
            // from either hand.
            var forcedIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (VoteCardDefinition d in forcedPlayer) forcedIds.Add(d.Id);
            foreach (VoteCardDefinition d in forcedEnemy) forcedIds.Add(d.Id);

            var filteredPlayer = new List<DealtCard>(baseDeal.PlayerCards);
            var liveAuto = new List<DealtCard>();
            var extraPlayer = new List<DealtCard>();
            // Auto cards are set aside whatever their id; non-auto cards matching a forced id are
            // dropped.
            foreach (DealtCard c in filteredPlayer)
            {
                if (c.IsAuto) liveAuto.Add(c);
                else if (!forcedIds.Contains(c.Def.Id)) extraPlayer.Add(c);
            }

            // The hand never exceeds 3 and never shrinks below the inner deal. Example: 3 dealt
            // cards (1 auto, 2 others) and 2 forced cards give target 3, filled with 2 forced
            // cards, 0 extras and 1 auto card.
            int target = Math.Min(3, Math.Max(filteredPlayer.Count,
                forcedPlayer.Count + liveAuto.Count));
            var combinedPlayer = new List<DealtCard>();
            foreach (VoteCardDefinition def in forcedPlayer)
            {
                if (combinedPlayer.Count >= target) break;
                TargetPick targets = PickTargets(def, CombatSide.Player, null, request.Combatants, rng);
                // Auto-activated cards need no votes; the others take their requirement from the
                // roster's activation base.
                int myReq = def.Activation.Kind == ActivationRuleKind.Auto
                    ? 0
                    : ActivationEvaluator.RequiredVotes(def.Activation, request.Roster.ActivationBase);
                // The "p" id and zero slot fields are placeholders until WithSlot renumbers the
                // hand.
                combinedPlayer.Add(new DealtCard("p", def, null, 0, 0, targets.TargetIds, targets.SparedId, myReq));
            }
            int fillPlayer = Math.Max(0, target - combinedPlayer.Count - liveAuto.Count);
            for (int i = 0; i < extraPlayer.Count && i < fillPlayer; i++) combinedPlayer.Add(extraPlayer[i]);
            // Auto cards come last and are bound only by the cap of 3, not by target.
            foreach (DealtCard a in liveAuto)
            {
                if (combinedPlayer.Count >= 3) break;
                combinedPlayer.Add(a);
            }

            var enemies = new List<CombatantSnapshot>();
            foreach (CombatantSnapshot c in request.Combatants)
                if (c != null && c.Side == CombatSide.Enemy && c.IsAlive) enemies.Add(c);

            var filteredEnemy = new List<DealtCard>(baseDeal.EnemyCards);
            // With no living enemy nothing can own a forced card, so only dealt enemy cards
            // remain.
            int enemyTarget = enemies.Count > 0 ? forcedEnemy.Count : 0;
            int enemyHandTarget = Math.Min(3, Math.Max(filteredEnemy.Count, enemyTarget));
            var combinedEnemy = new List<DealtCard>();
            var enemyPinned = new HashSet<int>();
            if (enemies.Count > 0)
            {
                // Owners rotate from the turn's offset: with 2 living enemies on turn 3, the first
                // forced card goes to enemies[1] and the next to enemies[0].
                int round = request.Turn % enemies.Count;
                foreach (VoteCardDefinition def in forcedEnemy)
                {
                    if (combinedEnemy.Count >= enemyHandTarget) break;
                    string owner = enemies[round].Id;
                    round = (round + 1) % enemies.Count;
                    TargetPick targets = PickTargets(def, CombatSide.Enemy, owner, request.Combatants, rng);
                    // Records each forced card's hand index so its slot id can be pinned after
                    // slotting.
                    enemyPinned.Add(combinedEnemy.Count);
                    // Enemy cards take their vote requirement from the block base, not the
                    // activation base.
                    combinedEnemy.Add(new DealtCard("e", def, owner, 0, 0, targets.TargetIds, targets.SparedId,
                        ActivationEvaluator.RequiredVotes(def.Activation, request.Roster.BlockBase)));
                }
            }
            foreach (DealtCard c in filteredEnemy)
            {
                if (combinedEnemy.Count >= enemyHandTarget) break;
                if (!forcedIds.Contains(c.Def.Id)) combinedEnemy.Add(c);
            }

            // Slotting waits until both hands are final, because each slot number depends on both
            // hand sizes.
            var slottedPlayer = new List<DealtCard>(combinedPlayer.Count);
            for (int i = 0; i < combinedPlayer.Count; i++)
                slottedPlayer.Add(combinedPlayer[i].WithSlot("p" + i, i,
                    ExecutionOrderBuilder.SlotNumber(CombatSide.Player, i, combinedPlayer.Count, combinedEnemy.Count)));

            var slotted = new List<DealtCard>(combinedEnemy.Count);
            var pinnedIds = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < combinedEnemy.Count; i++)
            {
                string slot = "e" + i;
                if (enemyPinned.Contains(i)) pinnedIds.Add(slot);
                slotted.Add(combinedEnemy[i].WithSlot(slot, i,
                    ExecutionOrderBuilder.SlotNumber(CombatSide.Enemy, i, combinedPlayer.Count, combinedEnemy.Count)));
            }

            // The predicate marks forced enemy cards by slot id, so the cap can tell them apart
            // from dealt ones.
            EnemyHandGhostCap.Apply(slotted, request.Roster.BlockBase, c => pinnedIds.Contains(c.CardId));
            var handCards = new List<DealtCard>(slottedPlayer);
            handCards.AddRange(slotted);
            ForcedHands++;
            // An explicit matchup id overrides the inner deal's.
            return new DealResult(handCards, matchupId ?? baseDeal.MatchupId,
                Merge(baseDeal.OncePerQuestDealt, handCards, d => d.OncePerQuest),
                Merge(baseDeal.OncePerCombatDealt, handCards, d => d.OncePerCombat));
        }

        private static IReadOnlyList<VoteCardDefinition> Side(
            IReadOnlyList<VoteCardDefinition> defs, CombatSide side)
        {
            var kept = new List<VoteCardDefinition>();
            if (defs == null) return kept;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (VoteCardDefinition d in defs)
            {
                // seen.Add fails on a repeated id, so the first definition with a given id wins.
                if (d != null && d.Side == side && seen.Add(d.Id)) kept.Add(d);
            }
            return kept;
        }

        private static TargetPick PickTargets(VoteCardDefinition def, CombatSide side, string actorId,
            IReadOnlyList<CombatantSnapshot> all, IRandomSource rng)
        {
            // Player calls never pass an actor, so Self, Voters and None player cards skip
            // preselection and carry no targets.
            if (side == CombatSide.Player && actorId == null && (def.Target == CardTargetRule.Self
                || def.Target == CardTargetRule.Voters || def.Target == CardTargetRule.None)) return TargetPick.None;
            return TargetPreselector.PickFor(def, side, actorId, all, rng);
        }

        private static List<string> Merge(IReadOnlyList<string> dealt, List<DealtCard> hand,
            Func<VoteCardDefinition, bool> flag)
        {
            // Keeps the inner deal's ids in order and appends each flagged hand card's id once; a
            // null list starts empty.
            var ids = new List<string>();
            if (dealt != null) ids.AddRange(dealt);
            foreach (DealtCard c in hand)
                if (c.Def != null && flag(c.Def) && !ids.Contains(c.Def.Id)) ids.Add(c.Def.Id);
            return ids;
        }
    }
}
