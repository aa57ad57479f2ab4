/*
 * Builds one target list per action step for a single card cast, aligned by index with
 * action.steps. Each step's TargetType gives it a side, which is compared with the side implied by
 * the card's CardTargetRule. A compatible step reuses the card's resolved targets. Otherwise the
 * step draws from livePool: every living id for AllEnemies or AllAllies, one random pick for the
 * rest. Self and None steps hit the actor, or every card target under the Voters rule.
 */
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// Per-step union of actor sides: step 1 may hit allies while step 2 hits enemies (e.g.
    /// attack enemy + heal self). Per-step target lists give each executing step its own
    /// target pool.
    /// </summary>
    public static class VoteCombatStepTargets
    {
        enum Side
        {
            Any,
            Self,
            Opponents,
            Allies,
        }

        /// <summary>
        /// One ordered list per action step. <paramref name="cardTargets"/> is the resolved
        /// card targets for this cast. <paramref name="livePool"/> is a pool
        /// probe: <c>true</c> → living opponents; <c>false</c> → living allies.
        /// </summary>
        public static List<List<string>> Build(
            ActionDefinition action,
            CardTargetRule rule,
            string actorId,
            IReadOnlyList<string> cardTargets,
            System.Func<bool, IReadOnlyList<string>> livePool,
            IRandomSource rng)
        {
            // A null action or step list gives an empty outer list. Otherwise there is exactly one
            // inner list per step, so callers can index lists by step position.
            var perStep = new List<List<string>>();
            if (action?.steps == null)
            {
                return perStep;
            }
            cardTargets ??= System.Array.Empty<string>();
            Side actorSide = SideOfRule(rule);
            foreach (ActionStep step in action.steps)
            {
                var list = new List<string>();
                // The list is added before the null check, so a null step still fills its slot
                // with an empty list.
                perStep.Add(list);
                if (step == null)
                {
                    continue;
                }
                Side stepSide = SideOfStep(step.targetType);
                switch (step.targetType)
                {
                    case TargetType.None:
                    case TargetType.Self:
                        // Under the Voters rule a self step hits every resolved card target
                        // instead of the actor. An empty actorId leaves the list empty.
                        if (rule == CardTargetRule.Voters)
                            AddAll(list, cardTargets);
                        else if (!string.IsNullOrEmpty(actorId))
                            list.Add(actorId);
                        break;
                    case TargetType.RandomEnemy:
                    case TargetType.RandomAlly:
                        // Random steps ignore the card targets and pick one id from the living
                        // pool of their side.
                        AddOne(list, Pool(livePool, stepSide), rng);
                        break;
                    default:
                        // For example, an Opponents rule with a SingleAlly step is incompatible,
                        // so the step falls through to one random living ally. An empty
                        // card-target list also falls through, even when the sides match.
                        if (Compatible(actorSide, stepSide) && cardTargets.Count > 0)
                            AddAll(list, cardTargets);
                        else if ((step.targetType == TargetType.AllEnemies || step.targetType == TargetType.AllAllies))
                            AddAll(list, Pool(livePool, stepSide));
                        else
                            AddOne(list, Pool(livePool, stepSide), rng);
                        break;
                }
            }
            return perStep;
        }

        static Side SideOfRule(CardTargetRule rule)
        {
            switch (rule)
            {
                case CardTargetRule.SingleEnemy:
                case CardTargetRule.LowestHpEnemy:
                case CardTargetRule.HighestHpEnemy:
                case CardTargetRule.StrongestEnemy:
                case CardTargetRule.RichestEnemy:
                case CardTargetRule.AllEnemies:
                case CardTargetRule.AllEnemiesButOne:
                    return Side.Opponents;
                case CardTargetRule.Self:
                case CardTargetRule.Voters:
                case CardTargetRule.SingleAlly:
                case CardTargetRule.LowestHpAlly:
                case CardTargetRule.PoorestAlly:
                case CardTargetRule.AllAllies:
                case CardTargetRule.DeadAlly:
                case CardTargetRule.RichestDeadAlly:
                    return Side.Allies;
                default:
                    return Side.Any;
            }
        }

        static Side SideOfStep(TargetType type)
        {
            switch (type)
            {
                case TargetType.SingleEnemy:
                case TargetType.AllEnemies:
                case TargetType.RandomEnemy:
                    return Side.Opponents;
                case TargetType.SingleAlly:
                case TargetType.AllAllies:
                case TargetType.RandomAlly:
                case TargetType.SingleDeadAlly:
                    return Side.Allies;
                case TargetType.Self:
                case TargetType.None:
                    return Side.Self;
                default:
                    return Side.Any;
            }
        }

        static bool Compatible(Side card, Side step)
        {
            // Any on either side matches everything. Otherwise the sides must be equal.
            return card == Side.Any || step == Side.Any || card == step;
        }

        static IReadOnlyList<string> Pool(System.Func<bool, IReadOnlyList<string>> livePool, Side side)
        {
            if (livePool == null)
            {
                return System.Array.Empty<string>();
            }
            if (side == Side.Opponents)
            {
                return livePool(true) ?? System.Array.Empty<string>();
            }
            if (side == Side.Allies)
            {
                return livePool(false) ?? System.Array.Empty<string>();
            }
            // The Any side merges both pools, opponents first, without empty ids or duplicates.
            var both = new List<string>();
            AddAll(both, livePool(true) ?? System.Array.Empty<string>());
            AddAll(both, livePool(false) ?? System.Array.Empty<string>());
            return both;
        }

        static void AddAll(List<string> into, IReadOnlyList<string> ids)
        {
            foreach (string id in ids)
            {
                // Skips null or empty ids and ids already present, keeping first-seen order.
                if (!string.IsNullOrEmpty(id) && !into.Contains(id))
                {
                    into.Add(id);
                }
            }
        }

        static void AddOne(List<string> into, IReadOnlyList<string> pool, IRandomSource rng)
        {
            if (pool == null || pool.Count == 0)
            {
                return;
            }
            // With no rng the first entry is taken. An out-of-range index from rng falls back to 0
            // instead of throwing.
            int index = rng != null ? rng.Next(pool.Count) : 0;
            if (index < 0 || index >= pool.Count)
            {
                index = 0;
            }
            // An empty entry at the chosen index adds nothing, with no retry.
            if (!string.IsNullOrEmpty(pool[index]))
            {
                into.Add(pool[index]);
            }
        }
    }
}
