/*
 * Resolves a target rule into a TargetPick for the acting side. Pick first splits the combatants
 * into living enemies, living allies and dead allies. Each rule then takes a random member of a
 * pool through RandomOf, the extreme of a key through MinBy or MaxBy, or every id in a pool. An
 * empty pool produces TargetPick.None, and a random rule draws from the source only when its pool
 * is not empty.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>Chooses a card's targets from the combatants by its target rule.</summary>
    public static class TargetPreselector
    {
        /// <summary>
        /// Passes the definition's target rule and its players-only flag, which limits enemies to
        /// human combatants.
        /// </summary>
        public static TargetPick PickFor(VoteCardDefinition def, CombatSide actingSide, string actorId, IReadOnlyList<CombatantSnapshot> all, IRandomSource rng) =>
            Pick(def.Target, actingSide, actorId, all, rng, def.TargetsPlayersOnly);

        public static TargetPick Pick(CardTargetRule rule, CombatSide actingSide, string actorId, IReadOnlyList<CombatantSnapshot> all, IRandomSource rng, bool playersOnly = false)
        {
            // A null list is treated as empty, and then only the Self rule can still return a
            // target.
            all = all ?? Array.Empty<CombatantSnapshot>();
            // The players-only flag narrows enemies alone; allies and dead allies ignore it, and
            // Everyone uses the full list.
            var enemies = Filter(all, c => c.IsAlive && c.Side != actingSide && (!playersOnly || c.IsHuman));
            var allies = Filter(all, c => c.IsAlive && c.Side == actingSide);
            var deadAllies = Filter(all, c => !c.IsAlive && c.Side == actingSide);

            switch (rule)
            {
                case CardTargetRule.None:
                case CardTargetRule.Voters:
                    return TargetPick.None;
                case CardTargetRule.Self:
                    // Self uses the actor id as given, without checking that it is in the list or
                    // alive.
                    return actorId == null ? TargetPick.None : Single(actorId);
                case CardTargetRule.SingleEnemy:
                    return RandomOf(enemies, rng);
                // MinBy and MaxBy keep the first combatant on a tie, so list order breaks ties for
                // these rules.
                case CardTargetRule.LowestHpEnemy:
                    return Single(MinBy(enemies, c => c.Hp));
                case CardTargetRule.HighestHpEnemy:
                    return Single(MaxBy(enemies, c => c.Hp));
                case CardTargetRule.StrongestEnemy:
                    return Single(MaxBy(enemies, c => c.Strength));
                case CardTargetRule.RichestEnemy:
                    return Single(MaxBy(enemies, c => c.Gold));
                case CardTargetRule.AllEnemies:
                    return new TargetPick(Ids(enemies), null);
                case CardTargetRule.AllEnemiesButOne:
                {
                    // The weakest enemy is spared.
                    if (enemies.Count == 0)
                    {
                        return TargetPick.None;
                    }

                    // With enemies at HP 5, 3 and 3, the first 3-HP enemy is spared and the other
                    // two are targeted; a lone enemy is spared and the target list is empty.
                    var spared = MinBy(enemies, c => c.Hp);
                    return new TargetPick(Ids(Filter(enemies, c => c.Id != spared.Id)), spared.Id);
                }
                case CardTargetRule.SingleAlly:
                {
                    // Prefers an ally other than the actor and falls back to the actor only when
                    // it is the sole living ally; an empty ally pool gives None.
                    var others = actorId != null ? Filter(allies, c => c.Id != actorId) : allies;
                    return RandomOf(others.Count > 0 ? others : allies, rng);
                }
                case CardTargetRule.LowestHpAlly:
                    return Single(MinBy(allies, c => c.Hp));
                case CardTargetRule.PoorestAlly:
                {
                    // Companions are passed over unless every living ally is one.
                    var nonCompanions = Filter(allies, c => !c.IsCompanion);
                    return Single(MinBy(nonCompanions.Count > 0 ? nonCompanions : allies, c => c.Gold));
                }
                case CardTargetRule.AllAllies:
                    return new TargetPick(Ids(allies), null);
                case CardTargetRule.DeadAlly:
                    return RandomOf(deadAllies, rng);
                case CardTargetRule.RichestDeadAlly:
                    // Item count outweighs gold: 2 items and 0 gold score 2000, beating 1 item and
                    // 999 gold at 1999, though gold of 1000 or more can outrank an extra item.
                    return Single(MaxBy(deadAllies, c => c.ItemCount * 1000 + c.Gold));
                case CardTargetRule.Everyone:
                    // Everyone ignores sides and the players-only flag and takes every living
                    // combatant.
                    return new TargetPick(Ids(Filter(all, c => c.IsAlive)), null);
                default:
                    // Unknown rules select nothing.
                    return TargetPick.None;
            }
        }

        private static TargetPick Single(CombatantSnapshot combatant) =>
            combatant != null ? Single(combatant.Id) : TargetPick.None;

        private static TargetPick Single(string id) => new TargetPick(new[] { id }, null);

        private static TargetPick RandomOf(List<CombatantSnapshot> pool, IRandomSource rng)
        {
            if (pool.Count == 0)
            {
                return TargetPick.None;
            }

            // Without a source the first pool member is taken, so the pick does not vary.
            var index = rng != null ? rng.Next(pool.Count) : 0;
            return Single(pool[index]);
        }

        private static List<CombatantSnapshot> Filter(IReadOnlyList<CombatantSnapshot> all, Func<CombatantSnapshot, bool> keep)
        {
            var kept = new List<CombatantSnapshot>();
            foreach (var combatant in all)
            {
                // Null entries are dropped before the predicate runs, so no selector sees a null.
                if (combatant != null && keep(combatant))
                {
                    kept.Add(combatant);
                }
            }

            return kept;
        }

        private static IReadOnlyList<string> Ids(List<CombatantSnapshot> pool)
        {
            var ids = new List<string>(pool.Count);
            foreach (var combatant in pool)
            {
                ids.Add(combatant.Id);
            }

            return ids;
        }

        private static CombatantSnapshot MinBy(List<CombatantSnapshot> pool, Func<CombatantSnapshot, int> key)
        {
            CombatantSnapshot best = null;
            var bestKey = int.MaxValue;
            foreach (var combatant in pool)
            {
                var value = key(combatant);
                // Checking for a null best lets the first combatant win even if its key equals
                // int.MaxValue; later ones need a strictly smaller key, so ties keep the earlier
                // one.
                if (best == null || value < bestKey)
                {
                    best = combatant;
                    bestKey = value;
                }
            }

            return best;
        }

        private static CombatantSnapshot MaxBy(List<CombatantSnapshot> pool, Func<CombatantSnapshot, int> key)
        {
            CombatantSnapshot best = null;
            var bestKey = int.MinValue;
            foreach (var combatant in pool)
            {
                var value = key(combatant);
                // As in MinBy, but a later combatant needs a strictly larger key, so the first one
                // still wins when its key is int.MinValue.
                if (best == null || value > bestKey)
                {
                    best = combatant;
                    bestKey = value;
                }
            }

            return best;
        }
    }
}
