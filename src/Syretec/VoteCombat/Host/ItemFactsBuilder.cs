/*
 * Derives ItemFacts from a catalog Item. The item's placement fields, its inventory-use flag and
 * its effect list feed the boolean facts, two fixed id sets mark dice and quest-only items, and a
 * class-default predicate is attached. ForItemId resolves an id through the catalog and delegates
 * to FromItem. IsCatalogDefault serves as the default predicate and checks a character's catalog
 * list of default items.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// Host-side builder of <see cref="ItemFacts"/>: decides which item properties determine
    /// each per-item fact.
    /// </summary>
    public static class ItemFactsBuilder
    {
        private static readonly HashSet<string> DiceItemIds = new HashSet<string>(StringComparer.Ordinal)
        {
            "LuckyDice",
            "TerribleDice",
        };

        private static readonly HashSet<string> QuestOnlyItemIds = new HashSet<string>(StringComparer.Ordinal)
        {
            "RighteousFlames",
            "Dagger",
            "Confusion",
        };

        /// <summary>Facts for an item id; empty or unresolvable ids give <see cref="ItemFacts.Unknown"/>.</summary>
        public static ItemFacts ForItemId(string itemId)
        {
            return FromItem(string.IsNullOrEmpty(itemId) ? null : ItemCatalog.Get(itemId));
        }

        /// <summary>
        /// Facts for a catalog item. <paramref name="isClassDefaultFor"/> decides whether the item
        /// is some character's starting kit; the default resolves through
        /// <see cref="CombatantCatalog"/>.
        /// </summary>
        public static ItemFacts FromItem(Item item, Func<string, bool> isClassDefaultFor = null)
        {
            if (item == null || string.IsNullOrEmpty(item.id)) return ItemFacts.Unknown;

            bool skinApply = item.skinPlacement.HasValue;
            bool charBound = item.placement.HasValue;
            // Self-use needs the item usable from inventory and neither character-bound nor
            // skin-applied; for example, a usable item with a placement is char-bound, so selfUse
            // is false.
            bool selfUse = item.useableFromInventory && !charBound && !skinApply;
            // Items with an OpenPortal effect count as combat blasts even when IsCombatBlast is
            // false.
            bool combatBlast = item.IsCombatBlast || HasEffect(item, EventEffectKind.OpenPortal);
            bool selfRevive = HasEffect(item, EventEffectKind.Revive);
            bool voteEffect = HasEffect(item, EventEffectKind.CombatVotes);
            // Heal-only needs selfUse plus a non-empty effect list whose non-null entries are all
            // Heal or ApplyStatus. An item with no effects is not heal-only, but one whose effects
            // are all null entries is.
            bool healOnly = selfUse && OnlyHealOrStatusEffects(item);
            string itemId = item.id;
            // The id is copied into a local so the default predicate captures only the string;
            // that predicate does a catalog lookup on every call.
            Func<string, bool> classDefault = isClassDefaultFor ?? (characterId => IsCatalogDefault(characterId, itemId));

            // Arguments are positional, so swapping two neighbours of the same type would silently
            // exchange facts.
            return new ItemFacts(
                skinApply,
                item.partyItem,
                charBound,
                selfUse,
                healOnly,
                selfRevive,
                DiceItemIds.Contains(itemId),
                QuestOnlyItemIds.Contains(itemId),
                combatBlast,
                voteEffect,
                classDefault,
                item.IsThrowable);
        }

        public static bool IsCatalogDefault(string characterId, string itemId)
        {
            // An empty character or item id returns false without a catalog lookup; an unknown
            // character, or one without default items, also gives false.
            if (string.IsNullOrEmpty(characterId) || string.IsNullOrEmpty(itemId)) return false;
            CombatantCatalogEntry entry = CombatantCatalog.GetBaseStats(characterId);
            return entry?.defaultItems != null && entry.defaultItems.Contains(itemId);
        }

        private static bool HasEffect(Item item, EventEffectKind kind)
        {
            // Null effect entries are skipped, and the first matching kind ends the scan.
            if (item.effects == null) return false;
            foreach (EventEffect effect in item.effects)
                if (effect != null && effect.effect == kind) return true;
            return false;
        }

        private static bool OnlyHealOrStatusEffects(Item item)
        {
            if (item.effects == null || item.effects.Count == 0) return false;
            foreach (EventEffect effect in item.effects)
            {
                if (effect == null) continue;
                if (effect.effect != EventEffectKind.Heal && effect.effect != EventEffectKind.ApplyStatus) return false;
            }
            return true;
        }
    }
}
