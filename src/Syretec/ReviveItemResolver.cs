using System;
using UnityEngine;

namespace Syretec
{
    public class ReviveItemResolver
    {
        private readonly StatsService stats;
        private readonly Func<string, (int row, int col)?> positionOf;
        private readonly Func<bool> isGridCombatActive;
        private readonly Func<string, bool> canSpendCombatAction;
        private readonly Func<string, bool> trySpendCombatAction;
        private readonly Func<bool> isEncounterActive;
        private readonly Func<string, string, int, bool> applyInCombat;

        public ReviveItemResolver(
            StatsService stats,
            Func<string, (int row, int col)?> positionOf,
            Func<bool> isGridCombatActive = null,
            Func<string, bool> canSpendCombatAction = null,
            Func<string, bool> trySpendCombatAction = null,
            Func<bool> isEncounterActive = null,
            Func<string, string, int, bool> applyInCombat = null)
        {
            this.stats = stats;
            this.positionOf = positionOf;
            this.isGridCombatActive = isGridCombatActive;
            this.canSpendCombatAction = canSpendCombatAction;
            this.trySpendCombatAction = trySpendCombatAction;
            this.isEncounterActive = isEncounterActive;
            this.applyInCombat = applyInCombat;
        }

        private bool EncounterActive => isEncounterActive?.Invoke() ?? false;

        /// <summary>
        /// True if `userId` can legally apply `itemId` to `targetId` (or themselves when
        /// `targetId` is null/empty).
        ///
        /// The target must be down. A self-target is always legal. Anyone else must be a
        /// teammate of a living wielder, exactly 1 square away (Chebyshev distance — the
        /// 8-neighbor ring, including diagonals), and is not allowed while an encounter is
        /// active, nor during grid combat if the wielder has no action left.
        /// </summary>
        public bool CanApply(string userId, string itemId, string targetId)
        {
            // A missing user or a missing stats service blocks the revive without throwing.
            if (string.IsNullOrEmpty(userId) || stats == null) return false;
            string effectiveTarget = string.IsNullOrEmpty(targetId) ? userId : targetId;

            var target = stats.Get(effectiveTarget);
            // An unknown target or one still alive cannot be revived.
            if (target == null || target.IsAlive) return false;

            if (effectiveTarget == userId) return true; // self-revive is always legal

            // During an encounter only a self-revive passes.
            if (EncounterActive) return false;

            var wielder = stats.Get(userId);
            if (wielder == null || !wielder.IsAlive) return false;

            // Only a teammate can be revived.
            if (target.team != wielder.team) return false;

            var wielderPos = positionOf?.Invoke(userId);
            var targetPos = positionOf?.Invoke(effectiveTarget);
            // Both players must have a grid position; a missing position denies the revive instead
            // of assuming the two are next to each other.
            if (wielderPos == null || targetPos == null) return false;

            int dr = Math.Abs(wielderPos.Value.row - targetPos.Value.row);
            int dc = Math.Abs(wielderPos.Value.col - targetPos.Value.col);
            // This allows exactly one square in any direction, diagonals included; the wielder's
            // own square (distance 0) and distance 2 are both refused.
            if (Math.Max(dr, dc) != 1) return false;

            if (isGridCombatActive?.Invoke() ?? false)
            {
                // A missing canSpendCombatAction callback counts as no action left, so grid combat
                // denies the revive.
                if (canSpendCombatAction?.Invoke(userId) != true) return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the revive: injuries cleared and hp set to the item's revive amount (at
        /// least 1). During an encounter the revive is handed to the encounter instead.
        /// Reviving someone else spends the wielder's combat action while grid combat is active.
        ///
        /// Returns false when the preconditions in `CanApply` fail.
        /// </summary>
        public bool Apply(string userId, string itemId, string targetId)
        {
            // Every rule is checked again here, so Apply never writes hp that CanApply would
            // refuse.
            if (!CanApply(userId, itemId, targetId)) return false;
            string effectiveTarget = string.IsNullOrEmpty(targetId) ? userId : targetId;

            int reviveAmount = Math.Max(1, ReviveAmountFor(ItemCatalog.Get(itemId)));

            if (EncounterActive)
            {
                // The encounter resolves the revive, not a direct hp write.
                bool landed = applyInCombat != null && applyInCombat(userId, effectiveTarget, reviveAmount);
                Debug.Log($"[ReviveItemResolver] {userId} revive via the encounter with {itemId} (hp -> {reviveAmount}): {(landed ? "landed" : "refused")}");
                return landed;
            }

            // Injuries are cleared before hp is set, so the target comes back with the new hp and
            // no old injuries.
            stats.ClearInjuries(effectiveTarget);
            stats.SetHp(effectiveTarget, reviveAmount);

            // Self-revive uses the move's own action; later moves must not subtract the same action again.
            if (effectiveTarget != userId)
            {
                if (isGridCombatActive?.Invoke() ?? false)
                {
                    // Any result from spending the action is ignored, since CanApply already
                    // checked that an action was available.
                    trySpendCombatAction?.Invoke(userId);
                }
            }

            Debug.Log($"[ReviveItemResolver] {userId} revived {effectiveTarget} with {itemId} (hp -> {reviveAmount})");
            return true;
        }

        /// <summary>
        /// The amount a revive item restores, read straight off the item's own
        /// `effects` list. If an item has no Revive entry this returns 0 and `Apply`
        /// clamps it up to 1, so a revive never lands at 0 hp.
        /// </summary>
        public static int ReviveAmountFor(Item item)
        {
            if (item?.effects == null) return 0;
            foreach (var effect in item.effects)
            {
                if (effect != null && effect.effect == EventEffectKind.Revive)
                    return effect.amount;
            }
            return 0;
        }
    }
}
