using System;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// Keeps a ghost-qualified allied enemy hand from sitting at or below the
    /// vote base: while the hand's summed threshold does not clear the base
    /// plus 1, its lowest single-card thresholds climb one rung at a time.
    /// </summary>
    public static class EnemyHandGhostCap
    {
        /// <summary>
        /// A card still carries an authored vote threshold unless its
        /// activation rule is Never. A (Sans) card has no threshold at all
        /// and is excluded from both the count and the climb.
        /// </summary>
        public static bool HasThreshold(DealtCard card) {
            // A card with no definition counts as having a threshold, so it is counted and summed
            // by its MinVotes.
            return card?.Def == null
                || card.Def.Activation.Kind != ActivationRuleKind.Never;
        }

        /// <summary>
        /// The number of threshold-backed cards in this hand -- the same
        /// enumeration <see cref="Apply"/>'s climb loop draws from.
        /// </summary>
        public static int CountThresholds(System.Collections.Generic.IList<DealtCard> enemyHand) {
            int n = 0;
            if (enemyHand == null) return 0;
            foreach (DealtCard card in enemyHand)
                if (HasThreshold(card)) n++;
            return n;
        }

        /// <summary>
        /// True if this hand's summed threshold already clears
        /// <paramref name="blockBase"/> plus 1. A hand with fewer than two
        /// threshold-backed cards short-circuits to true, the same early
        /// return <see cref="Apply"/> takes.
        /// </summary>
        public static bool Holds(System.Collections.Generic.IList<DealtCard> enemyHand, int blockBase) {
            // With fewer than two threshold cards the hand always holds, whatever the base.
            if (CountThresholds(enemyHand) < 2) return true;
            return Sum(enemyHand) >= blockBase + 1;
        }

        /// <summary>
        /// Climbs single-card thresholds one rung at a time, lowest threshold
        /// first, until the hand's current summed threshold clears
        /// <paramref name="blockBase"/> plus 1 -- or no climbable card remains.
        /// Nothing at all when the base is not positive or fewer than 2
        /// threshold-backed cards exist. Returns the number of climbs made.
        ///
        /// <paramref name="isPinned"/> (optional) marks cards that climb only
        /// when no unmarked card can; without it every card is treated as
        /// unmarked.
        /// </summary>
        public static int Apply(System.Collections.Generic.IList<DealtCard> enemyHand, int blockBase,
                                System.Func<DealtCard, bool> isPinned = null) {
            if (enemyHand == null || blockBase <= 0 || CountThresholds(enemyHand) < 2) return 0;
            int applied = 0;
            // Upper bound on climbs: no card can climb more than the whole ladder.
            int guard = enemyHand.Count * (ActivationEvaluator.Ladder.Length + 1);
            while (Sum(enemyHand) < blockBase + 1 && guard-- > 0) {
                int idx = Lowest(enemyHand, blockBase, isPinned, false);
                // Pinned cards are tried only when no unpinned card can climb.
                if (idx < 0 && isPinned != null) idx = Lowest(enemyHand, blockBase, isPinned, true);
                if (idx < 0) break;
                var stricter = ActivationEvaluator.NextStricterRule(enemyHand[idx].MinVotes,
                    blockBase);
                // Lowest only picks cards that have a stricter rule, so Value is present here.
                ActivationRuleKind newRule = stricter.Value;
                // The new threshold is worked out with a count of 1, to match the Count=1 rule
                // stored below.
                int newThreshold = ActivationEvaluator.RequiredVotes(newRule, 1, blockBase);
                // A climbed rule carries a fixed Count=1 override, so a
                // dice-backed card no longer reads its original dice value.
                enemyHand[idx] = enemyHand[idx].WithMinVotes(newThreshold,
                    new ActivationRule(newRule, 1));
                applied++;
            }
            return applied;
        }

        /// <summary>Current summed threshold over this hand's threshold cards.</summary>
        public static int Sum(System.Collections.Generic.IList<DealtCard> enemyHand) {
            int sum = 0;
            // Unlike CountThresholds, a null hand throws here, so callers must pass a list.
            for (int i = 0; i < enemyHand.Count; i++)
                if (HasThreshold(enemyHand[i])) sum += enemyHand[i].MinVotes;
            return sum;
        }

        /// <summary>
        /// The lowest-threshold climbable card in one pin class: threshold-backed
        /// (<see cref="HasThreshold"/>), not restricted to its target as voter,
        /// and with at least one rung left to climb.
        /// </summary>
        static int Lowest(System.Collections.Generic.IList<DealtCard> enemyHand, int blockBase,
                          System.Func<DealtCard, bool> isPinned, bool pinned) {
            int best = -1;
            for (int i = 0; i < enemyHand.Count; i++) {
                DealtCard card = enemyHand[i];
                if (!HasThreshold(card)) continue;
                // Cards whose target is the only voter never climb.
                if (card.Def != null && card.Def.VoterRestriction == VoterRestriction.Target) continue;
                if ((isPinned != null && isPinned(card)) != pinned) continue;
                if (!ActivationEvaluator.NextStricterRule(card.MinVotes, blockBase).HasValue) continue;
                // Uses a strict less-than, so among equal thresholds the earliest card wins.
                if (best < 0 || card.MinVotes < enemyHand[best].MinVotes) best = i;
            }
            return best;
        }
    }
}
