using System;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Central validation and dispatch for using inventory items. `CanUse` checks ownership and the per-item rules;
    /// `ApplyEffects` is the single entry point the use paths route through: it hands throwables, self-consumables,
    /// portal openers, combat blasts and revive items to their callbacks, and records the use of dice, the dagger and
    /// the righteous flames on the items manager.
    /// </summary>
    public class ItemUseResolver
    {
        readonly PlayerInventoryService inventory;
        readonly ItemsManager itemsManager;
        readonly Func<string, string, int, bool> applyConsumable;
        readonly Func<string, string, bool> applyPortalItem;
        readonly Func<bool> canApplyPortalItem;
        readonly Func<string, string, bool> applyBlastItem;
        readonly Func<bool> canApplyBlastItem;
        readonly Func<string, string, string, bool> applyReviveItem;
        readonly Func<string, string, string, bool> canApplyReviveItem;
        readonly Func<string, bool> isPlayerDead;
        readonly Func<string, string, ThrowParams, bool> applyThrowItem;
        readonly Func<bool> canApplyThrowItem;

        /// <summary>
        /// `applyConsumable` is the self-consumable callback; the other callbacks are optional and, when missing, make
        /// the matching items unusable.
        /// </summary>
        public ItemUseResolver(
            PlayerInventoryService inventory,
            ItemsManager itemsManager,
            Func<string, string, int, bool> applyConsumable,
            Func<string, string, bool> applyPortalItem = null,
            Func<bool> canApplyPortalItem = null,
            Func<string, string, bool> applyBlastItem = null,
            Func<bool> canApplyBlastItem = null,
            Func<string, string, string, bool> applyReviveItem = null,
            Func<string, string, string, bool> canApplyReviveItem = null,
            Func<string, bool> isPlayerDead = null,
            Func<string, string, ThrowParams, bool> applyThrowItem = null,
            Func<bool> canApplyThrowItem = null)
        {
            this.inventory = inventory;
            this.itemsManager = itemsManager;
            this.applyConsumable = applyConsumable;
            this.applyPortalItem = applyPortalItem;
            this.canApplyPortalItem = canApplyPortalItem;
            this.applyBlastItem = applyBlastItem;
            this.canApplyBlastItem = canApplyBlastItem;
            this.applyReviveItem = applyReviveItem;
            this.canApplyReviveItem = canApplyReviveItem;
            this.isPlayerDead = isPlayerDead;
            this.applyThrowItem = applyThrowItem;
            this.canApplyThrowItem = canApplyThrowItem;
        }

        /// <summary>
        /// The item is owned, usable from the inventory, a use path exists for it, and the per-item target rules pass
        /// (`Confusion`/`Dagger` need a target; the dice and `RighteousFlames` don't).
        /// </summary>
        public bool CanUse(string playerId, string itemId, string target)
        {
            if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(itemId))
            {
                return false;
            }
            // Ownership of at least one unit is checked before any catalog or rule lookup.
            if (inventory == null || !inventory.Has(playerId, itemId, 1))
            {
                return false;
            }
            var item = ItemCatalog.Get(itemId);
            if (item == null || !item.useableFromInventory)
            {
                return false;
            }
            // The category checks run in a fixed order that ApplyEffects repeats; an item matching
            // several categories is handled only by the first. Reordering one method without the
            // other would let CanUse approve one path while ApplyEffects runs another.
            if (item.IsThrowable)
            {
                // A missing callback makes the item unusable rather than throwing.
                return canApplyThrowItem?.Invoke() ?? false;
            }
            // Self-consumables are usable while the player is alive.
            if (IsSelfConsumable(item))
            {
                // With no isPlayerDead callback, the player is treated as alive and the consumable
                // is allowed.
                return isPlayerDead?.Invoke(playerId) != true;
            }
            // Portal-opening items are usable only when the portal callback allows it.
            if (HasOpenPortalEffect(item))
            {
                return canApplyPortalItem?.Invoke() ?? false;
            }
            if (item.IsCombatBlast)
            {
                return canApplyBlastItem?.Invoke() ?? false;
            }
            if (HasReviveEffect(item))
            {
                return canApplyReviveItem?.Invoke(playerId, itemId, target) ?? false;
            }
            // Only these ids are usable once no effect category matches; any other item returns
            // false.
            switch (itemId)
            {
                case "Confusion":
                    return !string.IsNullOrEmpty(target);
                // The dice need no target.
                case "LuckyDice":
                case "TerribleDice":
                    return true;
                case "Dagger":
                    return !string.IsNullOrEmpty(target);
                case "RighteousFlames":
                    return true;
                default:
                    return false;
            }
        }

        static bool IsSelfConsumable(Item item)
        {
            if (item?.effects == null)
            {
                return false;
            }
            var any = false;
            foreach (var effect in item.effects)
            {
                if (effect == null)
                {
                    continue;
                }
                // An item counts as a self-consumable only if every non-null effect is Heal or
                // ApplyStatus, and there is at least one; a single other effect rules it out.
                if (effect.effect != EventEffectKind.Heal && effect.effect != EventEffectKind.ApplyStatus)
                {
                    return false;
                }
                any = true;
            }
            return any;
        }

        /// <summary>
        /// True when any of the item's effects opens a portal.
        /// </summary>
        public static bool HasOpenPortalEffect(Item item)
        {
            if (item?.effects == null)
            {
                return false;
            }
            foreach (var effect in item.effects)
            {
                if (effect?.effect == EventEffectKind.OpenPortal)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when any of the item's effects is a revive.
        /// </summary>
        public static bool HasReviveEffect(Item item)
        {
            if (item?.effects == null)
            {
                return false;
            }
            foreach (var effect in item.effects)
            {
                if (effect?.effect == EventEffectKind.Revive)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The single entry point the use paths route through. `target` is the optional target the effect needs.
        /// Returns false & no-op for anything failing `CanUse`. `toss` (throws only) is where the throw landed; it defaults
        /// to a centered toss.
        /// </summary>
        public bool ApplyEffects(string playerId, string itemId, string target, ThrowParams? toss = null)
        {
            if (!CanUse(playerId, itemId, target))
            {
                return false;
            }
            // CanUse has already returned a non-null catalog item here, so no null check is
            // needed.
            var item = ItemCatalog.Get(itemId);
            if (item.IsThrowable)
            {
                // CenteredToss stands in when no landing point is given.
                return applyThrowItem != null && applyThrowItem(playerId, itemId, toss ?? ThrowParams.CenteredToss);
            }
            if (IsSelfConsumable(item))
            {
                // Exactly one unit is passed to the consumable callback per use.
                return applyConsumable?.Invoke(playerId, itemId, 1) ?? false;
            }
            if (HasOpenPortalEffect(item))
            {
                return applyPortalItem?.Invoke(playerId, itemId) ?? false;
            }
            if (item.IsCombatBlast)
            {
                return applyBlastItem?.Invoke(playerId, itemId) ?? false;
            }
            if (HasReviveEffect(item))
            {
                return applyReviveItem?.Invoke(playerId, itemId, target) ?? false;
            }
            switch (itemId)
            {
                case "LuckyDice":
                case "TerribleDice":
                    itemsManager?.RecordDiceUse(playerId, itemId);
                    break;
                case "Dagger":
                    // The dagger is recorded against the target, not the user; CanUse has already
                    // required that target to be non-empty.
                    itemsManager?.RecordRoguesDagger(target);
                    break;
                case "RighteousFlames":
                    itemsManager?.RecordRighteousFlames(playerId);
                    break;
            }
            // The dice, dagger and flames report success even when no items manager is set and
            // nothing gets recorded.
            return true;
        }
    }
}
