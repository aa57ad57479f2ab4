using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// The pure Design §11 defeat-penalty planner — the FIRST caller of the
    /// RPG Party inventory mutators.
    ///
    /// The scope is a story/mode flag: Design Doc
    /// `_Project/2026-05-16_VoteCardCombat_Design.md` §11.2's default partial set
    /// touches the pile's Gold, nothing else; party wipe additionally levels
    /// the whole party to 1 with nothing (§11.3). Bespoke rules — class demotion,
    /// HP/MP caps, "bank ports rescue" (§11.4) — do NOT live in this service.
    ///
    /// Class-default innates are EXCLUDED from the lootable set; cosmetics and
    /// party items are never lootable.
    /// </summary>
    public sealed class DefeatPenaltyPlan
    {
        public DefeatPenaltyPlan(
            DefeatPenaltyScope scope,
            IReadOnlyList<PenaltyGoldRemoval> goldRemoved,
            IReadOnlyList<PenaltyItemRemoval> itemsRemoved,
            IReadOnlyList<PenaltyUnequip> unequip,
            bool demoteToLevelOne)
        {
            Scope = scope;
            GoldRemoved = goldRemoved ?? Array.Empty<PenaltyGoldRemoval>();
            ItemsRemoved = itemsRemoved ?? Array.Empty<PenaltyItemRemoval>();
            Unequip = unequip ?? Array.Empty<PenaltyUnequip>();
            DemoteToLevelOne = demoteToLevelOne;
        }

        /// <summary>What happened, for the caller's defeat card.</summary>
        public DefeatPenaltyScope Scope { get; }

        /// <summary>Gold entries for every party member with a pile (unconditional).</summary>
        public IReadOnlyList<PenaltyGoldRemoval> GoldRemoved { get; }

        /// <summary>Lootable entries fully removed from the crate — PartyWipe only.</summary>
        public IReadOnlyList<PenaltyItemRemoval> ItemsRemoved { get; }

        /// <summary>Every lootable item the party takes off — PartyWipe only.</summary>
        public IReadOnlyList<PenaltyUnequip> Unequip { get; }

        /// <summary>PartyWipe: the whole party drops to LV1 with nothing.</summary>
        public bool DemoteToLevelOne { get; }
    }

    /// <summary>
    /// Builds the penalty plan only; nothing here changes a member's gold or inventory.
    /// </summary>
    public static class DefeatPenaltyService
    {
        /// <param name="party">Snapshot per member: current gold/inventory and equipped map.</param>
        /// <param name="facts">The bundle catalog view — lootability is about the ITEM's kind.</param>
        /// <param name="scope">The caller has already resolved mode + current gold.</param>
        public static DefeatPenaltyPlan Plan(
            IEnumerable<PenaltySubject> party,
            Func<string, ItemFacts> facts,
            DefeatPenaltyScope scope)
        {
            var gold = new List<PenaltyGoldRemoval>();
            var items = new List<PenaltyItemRemoval>();
            var unequip = new List<PenaltyUnequip>();

            if (party != null)
                foreach (var member in party) {
                    // Members with no player id are skipped entirely, gold included.
                    if (member == null || string.IsNullOrEmpty(member.PlayerId)) continue;
                    // The whole positive gold amount is taken whatever the scope; zero or negative
                    // gold adds no entry.
                    if (member.Gold > 0)
                        gold.Add(new PenaltyGoldRemoval(member.PlayerId, member.Gold));
                    // Only a party wipe goes on to take items and unequip.
                    if (scope != DefeatPenaltyScope.PartyWipe) continue;

                    foreach (var held in LootableItems(member, facts)) {
                        items.Add(new PenaltyItemRemoval(member.PlayerId, held.Key, held.Value));
                        // The two walks coordinate: a stack isn't fully "taken"
                        // while it still holds a worn piece.
                        if (IsEquipped(member, held.Key))
                            unequip.Add(new PenaltyUnequip(member.PlayerId, held.Key));
                    }
                }

            // The level-one demotion follows the scope alone, even when the party list is null or
            // empty.
            return new DefeatPenaltyPlan(scope, gold, items, unequip,
                demoteToLevelOne: scope == DefeatPenaltyScope.PartyWipe);
        }

        /// <summary>
        /// The crate-counted subset of a member's carried inventory, in stable
        /// (ordinal item id) order, with count > 0: consumables, and equipment
        /// that is NOT the character's free class-default innate. Gold, cosmetics,
        /// party items, and absent facts are never lootable.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, int>> LootableItems(
            PenaltySubject subject,
            Func<string, ItemFacts> facts)
        {
            var loot = new List<KeyValuePair<string, int>>();
            if (subject == null) return loot;

            // Sorting ids ordinally makes the plan the same whatever order the inventory
            // dictionary returns.
            var ids = new List<string>(subject.Inventory.Keys);
            ids.Sort(StringComparer.Ordinal);
            foreach (var id in ids) {
                int count = subject.Inventory[id];
                // Zero or negative stacks are skipped, so they never show up as crate lines.
                if (count <= 0) continue;
                // Without a facts lookup every item has null facts and nothing is lootable.
                var resolved = facts != null ? facts(id) : null;
                if (IsLootable(id, resolved, subject.CharacterId)) loot.Add(
                    new KeyValuePair<string, int>(id, count));
            }
            return loot;
        }

        /// <summary>Gold is never a crate line, whatever its facts say.</summary>
        public static bool IsLootable(string itemId, ItemFacts facts, string characterId)
        {
            // The id "Gold" is refused before facts are read, since gold is handled by the gold
            // entries.
            if (string.IsNullOrEmpty(itemId) || itemId == "Gold") return false;
            if (facts == null) return false;
            if (facts.IsCosmetic || facts.IsPartyItem) return false;
            // The class-default check applies only to equippable items; a consumable is never
            // exempt this way.
            if (facts.IsEquippable && facts.IsClassDefaultFor(characterId)) return false;
            // An item that is neither consumable nor equippable, e.g. a key item, is not lootable.
            return facts.IsConsumable || facts.IsEquippable;
        }

        /// <summary>Total lootable items on a member (counts summed over stacks).</summary>
        public static int LootableItemCount(PenaltySubject subject, Func<string, ItemFacts> facts)
        {
            int total = 0;
            foreach (var held in LootableItems(subject, facts)) total += held.Value;
            return total;
        }

        private static bool IsEquipped(PenaltySubject subject, string itemId)
        {
            // Checks every slot, so an item worn in any slot counts as equipped.
            foreach (var worn in subject.Equipped)
                if (string.Equals(worn.Value, itemId, StringComparison.Ordinal))
                    return true;
            return false;
        }
    }
}
