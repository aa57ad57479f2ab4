using System;
using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
    /// <summary>
    /// Pure (no MonoBehaviours/Unity scene reads) move-picking policy shared by the combat AIs &amp; simulator.
    /// Callers pass the side collections plus an optional "can this action land on this target?" predicate; absent that the heuristics
    /// fall back to the whole intended side (legacy behaviour). Uses the model's actual "power" for move selection.
    /// </summary>
    public static class CombatActionHeuristics
    {
        /// <summary>
        /// Inclusive threshold on integer percent: hp 35 of 100 counts as low, 36 does not.
        /// </summary>
        public const int LowHpPercent = 35;

        /// <summary>
        /// Pick an action for <paramref name="actor"/> to use. <paramref name="opponents"/> &amp; <paramref name="ownSide"/> are the two
        /// teams; <paramref name="availableActions"/> are what it may use. <paramref name="canLand"/>
        /// (action, recipient) → can it connect; when given, moves with no landable target are skipped so the enemy won't waste moves on null.
        /// </summary>
        public static ActionDefinition ChooseAction(Random random, CombatantModel actor, List<CombatantModel> opponents, List<CombatantModel> ownSide, List<ActionDefinition> availableActions, Func<ActionDefinition, CombatantModel, bool> canLand = null)
        {
            if (availableActions == null || availableActions.Count == 0)
                return null;

            var actionsMenu = LandableMenu(actor, opponents, ownSide, availableActions, canLand);

            // Harmless randomness so matches stay less predictable.
            if (RandomFloat(random) < 0.30f)
            {
                // The random pick draws from the filtered menu, so when filtering applies it still
                // never picks an aimed move that cannot land.
                return actionsMenu
                    .OrderBy(_ => random.Next())
                    .FirstOrDefault();
            }

            // Danger is judged over the living members of the own side only; a null entry would throw.
            bool ownSideInDanger = ownSide.Any(c => c.IsAlive && IsLowHp(c));

            var healActions = actionsMenu
                .Where(a => a.steps != null && a.steps.Count > 0 && a.steps[0].isHeal)
                .OrderByDescending(a => a.steps[0].power)
                .ToList();

            // Heals are only chosen under danger; otherwise a heal is neither a damage move nor
            // preferred, and can only come from the random branches.
            if (ownSideInDanger && healActions.Count > 0)
                return PickFromTop(random, healActions, topN: 2);

            var dealDamageActions = actionsMenu
                .Where(a => a.steps != null && a.steps.Count > 0 && !a.steps[0].isHeal && a.steps[0].power > 0)
                .OrderByDescending(a => a.steps[0].power)
                .ToList();
            if (dealDamageActions.Count > 0)
                return PickFromTop(random, dealDamageActions, topN: 3);

            // Fallback: anything.
            return actionsMenu
                .OrderBy(_ => random.Next())
                .FirstOrDefault();
        }

        /// <summary>
        /// Pick targets for using <paramref name="action"/>. Aimed actions aim at the LANDABLE pool when <paramref name="canLand"/> is given, otherwise the whole side
        /// (enemies ~60/25/15 weakest/2nd/random, allies ~65% on the weakest); Self/None pick the actor; all other target types pick nothing here.
        /// </summary>
        public static List<string> ChooseTargets(Random random, CombatantModel actor, ActionDefinition action, List<CombatantModel> opponents, List<CombatantModel> ownSide, Func<ActionDefinition, CombatantModel, bool> canLand = null)
        {
            var targetIds = new List<string>();
            TargetType targetType = TargetTypeOf(action);
            bool aimed = targetType == TargetType.SingleEnemy || targetType == TargetType.SingleAlly || targetType == TargetType.Any;
            // Landable is only computed for single-choice target types; for others it stays null
            // and the whole-side path is unused.
            List<CombatantModel> landable = canLand != null && aimed ? LandableRecipients(actor, action, opponents, ownSide, canLand) : null;

            switch (targetType)
            {
                case TargetType.None:
                case TargetType.Self:
                    targetIds.Add(actor.Id);
                    break;
                case TargetType.SingleEnemy:
                {
                    var pool = PoolOrWholeSide(landable, SideFor(targetType, actor, opponents, ownSide)).OrderBy(p => p.hp).ToList();
                    if (pool.Count > 0)
                    {
                        if (RandomFloat(random) < 0.60f)
                            targetIds.Add(pool[0].Id);
                        else if (pool.Count > 1 && RandomFloat(random) < 0.625f)
                            targetIds.Add(pool[1].Id);
                        else
                            targetIds.Add(pool[random.Next(pool.Count)].Id);
                    }
                    break;
                }
                case TargetType.SingleAlly:
                {
                    var allies = PoolOrWholeSide(landable, SideFor(targetType, actor, opponents, ownSide)).OrderBy(a => a.hp).ToList();
                    if (allies.Count > 0)
                    {
                        if (RandomFloat(random) < 0.65f)
                            targetIds.Add(allies[0].Id);
                        else
                            targetIds.Add(allies[random.Next(allies.Count)].Id);
                    }
                    break;
                }
                case TargetType.Any:
                {
                    // Unlike the single-side cases, dead combatants are filtered out here, because
                    // the pool mixes both teams.
                    var pick = PoolOrWholeSide(landable, SideFor(targetType, actor, opponents, ownSide)).Where(c => c.IsAlive).OrderBy(c => c.hp).ToList();
                    if (pick.Count > 0)
                    {
                        int idx = 0;
                        float f = RandomFloat(random);
                        if (pick.Count > 1 && f >= 0.60f && f < 0.85f) idx = 1;
                        else if (pick.Count > 2 && f >= 0.85f) idx = random.Next(Math.Min(4, pick.Count));
                        targetIds.Add(pick[idx].Id);
                    }
                    break;
                }
                // Random and all-target types return an empty list, leaving recipient choice to
                // the caller.
                case TargetType.RandomEnemy:
                    break;
                case TargetType.RandomAlly:
                case TargetType.AllEnemies:
                case TargetType.AllAllies:
                case TargetType.SingleDeadAlly:
                    break;
            }

            return targetIds;
        }

        /// <summary>The valid recipients for <paramref name="action"/> used by <paramref name="actor"/> (per our targeting model): the intended side, filtered
        /// down for `SingleDeadAlly` (dead) and low-HP healing moves (≤ <see cref="LowHpPercent"/>) so the enemy won't waste moves on non-landing targets. Empty if no
        /// <paramref name="canLand"/> given. Used to aim the enemy's single-target picks at LANDABLE recipients (no fizzles) and to drop unreachable moves from the menu.</summary>
        public static List<CombatantModel> LandableRecipients(CombatantModel actor, ActionDefinition action, List<CombatantModel> opponents, List<CombatantModel> ownSide, Func<ActionDefinition, CombatantModel, bool> canLand)
        {
            var result = new List<CombatantModel>();
            if (action == null || canLand == null) return result;
            var step = FirstStep(action);
            TargetType tt = TargetTypeOf(action);
            IEnumerable<CombatantModel> pool = SideFor(tt, actor, opponents, ownSide).Where(c => c != null);
            if (tt == TargetType.SingleDeadAlly) pool = pool.Where(c => !c.IsAlive);
            else if (step != null && step.isHeal) pool = pool.Where(IsLowHp);
            foreach (var c in pool)
                if (canLand(action, c)) result.Add(c);
            return result;
        }

        static bool IsAimed(ActionDefinition action)
        {
            TargetType tt = TargetTypeOf(action);
            // Any type other than Self or None counts as aimed, including all-target and
            // random-target moves.
            return tt != TargetType.Self && tt != TargetType.None;
        }

        /// <summary>True if the action addresses the actor's OWN side — heals, allies, or the caster — as opposed to the opposing team.</summary>
        public static bool AddressesOwnSide(ActionDefinition action)
        {
            var step = FirstStep(action);
            if (step == null) return false;
            if (step.isHeal) return true;
            switch (step.targetType)
            {
                case TargetType.Self:
                case TargetType.SingleAlly:
                case TargetType.AllAllies:
                case TargetType.RandomAlly:
                case TargetType.SingleDeadAlly:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Once some aimed move is known to land on an enemy, the aimed moves that cannot connect are dropped from the menu
        /// (applied only then — with no such move the list returns unchanged, so the enemy always has something). Self/untargeted moves always stay on the menu.</summary>
        private static List<ActionDefinition> LandableMenu(CombatantModel actor, List<CombatantModel> opponents, List<CombatantModel> ownSide, List<ActionDefinition> availableActions, Func<ActionDefinition, CombatantModel, bool> canLand)
        {
            if (canLand == null) return availableActions;
            var enemyIds = new HashSet<string>();
            foreach (var c in opponents ?? Enumerable.Empty<CombatantModel>()) if (c != null) enemyIds.Add(c.Id);

            var landableAimed = new HashSet<ActionDefinition>();
            bool anyEnemyAware = false;
            foreach (var a in availableActions)
            {
                if (!IsAimed(a)) continue;
                var recipients = LandableRecipients(actor, a, opponents, ownSide, canLand);
                if (recipients.Count == 0) continue;
                landableAimed.Add(a);
                foreach (var c in recipients)
                    if (enemyIds.Contains(c.Id)) { anyEnemyAware = true; break; }
            }
            // If no landable recipient is an enemy, the menu is left unfiltered, so an actor whose
            // aimed moves only reach allies still keeps unreachable enemy moves.
            if (!anyEnemyAware) return availableActions;
            // Self and untargeted moves are kept unconditionally; aimed moves stay only if at
            // least one recipient passed canLand.
            return availableActions.Where(a => !IsAimed(a) || landableAimed.Contains(a)).ToList();
        }

        // --- Helpers ---------------------------------------------------------

        static ActionStep FirstStep(ActionDefinition action) =>
            action?.steps != null && action.steps.Count > 0 ? action.steps[0] : null;

        static TargetType TargetTypeOf(ActionDefinition action) =>
            FirstStep(action)?.targetType ?? TargetType.None;

        /// <summary>Which side (list) an action's intended target lives on, by its first step's <see cref="TargetType"/> (null source → empty).</summary>
        static IEnumerable<CombatantModel> SideFor(TargetType targetType, CombatantModel actor, List<CombatantModel> opponents, List<CombatantModel> ownSide)
        {
            switch (targetType)
            {
                case TargetType.None:
                case TargetType.Self:
                    return actor == null ? Enumerable.Empty<CombatantModel>() : (IEnumerable<CombatantModel>)new[] { actor };
                case TargetType.SingleEnemy:
                case TargetType.AllEnemies:
                case TargetType.RandomEnemy:
                    return opponents ?? Enumerable.Empty<CombatantModel>();
                case TargetType.SingleAlly:
                case TargetType.AllAllies:
                case TargetType.RandomAlly:
                case TargetType.SingleDeadAlly:
                    return ownSide ?? Enumerable.Empty<CombatantModel>();
                case TargetType.Any:
                    // Opponents come first, so equal-hp ties in the stable OrderBy favour enemies.
                    return (opponents ?? Enumerable.Empty<CombatantModel>()).Concat(ownSide ?? Enumerable.Empty<CombatantModel>());
                default:
                    return Enumerable.Empty<CombatantModel>();
            }
        }

        /// <summary>Aim at the landable pool when we have one; otherwise the whole intended side (legacy path).</summary>
        static List<CombatantModel> PoolOrWholeSide(List<CombatantModel> landable, IEnumerable<CombatantModel> wholeSide)
        {
            // An empty landable list falls back to the whole side, so a pick may still aim at a
            // target that cannot land.
            return landable != null && landable.Count > 0 ? landable : wholeSide.ToList();
        }

        static bool IsLowHp(CombatantModel combatant) =>
            combatant.hp * 100 / Math.Max(1, combatant.maxHp) <= LowHpPercent;

        static ActionDefinition PickFromTop(Random random, List<ActionDefinition> ordered, int topN)
        {
            if (ordered == null || ordered.Count == 0)
                return null;

            // Clamps to at least 1 so random.Next never gets 0; ordered is non-empty here.
            int n = Math.Max(1, Math.Min(topN, ordered.Count));
            int idx = random.Next(n);
            return ordered[idx];
        }

        static float RandomFloat(Random random)
        {
            return (float)random.NextDouble();
        }
    }
}
