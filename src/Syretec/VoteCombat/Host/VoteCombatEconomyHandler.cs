/*
 * Implements ICombatEconomy on top of per-player inventory counts, where gold is simply the "Gold"
 * item. Party items go to a shared PartyInventory, and enemy gold lives in a private in-memory
 * purse dictionary. Looting asks DefeatPenaltyService which items are lootable, supplying facts
 * that mark class-default items. It then removes them most valuable first and unequips gear the
 * loser no longer owns. Null or empty ids and non-positive amounts are ignored or yield zero
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Host
{
    public sealed class VoteCombatEconomyHandler : ICombatEconomy
    {
        private readonly PlayerInventoryService inventory;
        private readonly PartyInventory partyInventory;
        private readonly PlayerEquipmentService equipment;
        private readonly Func<string, IReadOnlyCollection<string>> classDefaultItemsOf;
        private readonly Func<string, Item> itemLookup;
        /// <summary>
        /// Purses are keyed ordinally by enemy id and exist only as long as this handler.
        /// EnemyPurses exposes this same dictionary read-only, so it reflects later changes.
        /// </summary>
        private readonly Dictionary<string, int> purses = new Dictionary<string, int>(StringComparer.Ordinal);

        public VoteCombatEconomyHandler(
            PlayerInventoryService inventory,
            PartyInventory partyInventory,
            PlayerEquipmentService equipment,
            Func<string, IReadOnlyCollection<string>> classDefaultItemsOf,
            Func<string, Item> itemLookup = null)
        {
            this.inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
            this.partyInventory = partyInventory;
            this.equipment = equipment;
            this.classDefaultItemsOf = classDefaultItemsOf;
            // Without an injected lookup, item definitions come from ItemCatalog.Get.
            this.itemLookup = itemLookup ?? ItemCatalog.Get;
        }

        public IReadOnlyDictionary<string, int> EnemyPurses => purses;

        public int GetGold(string pid) => string.IsNullOrEmpty(pid) ? 0 : inventory.GetCount(pid, "Gold");

        public void GiveGold(IReadOnlyList<string> pids, int amount)
        {
            if (pids == null || amount <= 0)
                return;
            // Each non-empty id receives the full amount, so an id listed twice is paid twice.
            foreach (string pid in pids)
            {
                if (!string.IsNullOrEmpty(pid))
                    inventory.Add(pid, "Gold", amount);
            }
        }

        public int RemoveGold(string pid, int amountOrAll)
        {
            if (string.IsNullOrEmpty(pid))
                return 0;
            int held = inventory.GetCount(pid, "Gold");
            if (held <= 0)
                return 0;
            // Zero or a negative amount means take everything; otherwise the request is clamped to
            // what is held. For example, holding 30 and asking for 50 removes 30.
            int qty = amountOrAll <= 0 ? held : Math.Min(amountOrAll, held);
            inventory.Remove(pid, "Gold", qty);
            // The result is the measured drop in the count rather than qty, so it reports what the
            // inventory actually removed.
            return held - inventory.GetCount(pid, "Gold");
        }

        public void GiveItem(IReadOnlyList<string> pids, string itemId, int qty)
        {
            if (string.IsNullOrEmpty(itemId) || qty <= 0)
                return;
            // Gold passed as an item is redirected so it follows GiveGold's per-player rules.
            if (itemId == "Gold")
            {
                GiveGold(pids, qty);
                return;
            }
            Item item = itemLookup(itemId);
            // A party item is added once to the shared inventory however many players are listed,
            // and only when at least one recipient is given. Without a party inventory, nothing is
            // added, and party items never reach personal inventories.
            if (item != null && item.partyItem)
            {
                if (partyInventory != null && pids != null && pids.Count > 0)
                    partyInventory.Add(itemId, qty, true);
                return;
            }
            if (pids == null)
                return;
            foreach (string pid in pids)
            {
                if (!string.IsNullOrEmpty(pid))
                    inventory.Add(pid, itemId, qty);
            }
        }

        public IReadOnlyList<(string id, int count)> TakeLootableItems(string fromPid)
        {
            var takes = new List<(string, int)>();
            if (string.IsNullOrEmpty(fromPid))
                return takes;
            // Class defaults are fetched once per call and captured by the facts closure below.
            // That closure's predicate ignores its argument and tests the id being described
            // against the defaults list.
            IReadOnlyCollection<string> defaults = classDefaultItemsOf?.Invoke(fromPid);
            var owner = new PenaltySubject(fromPid, null, inventory.ToDict(fromPid), null);
            Func<string, ItemFacts> facts = id => ItemFactsBuilder.FromItem(
                itemLookup(id),
                _ => defaults != null && System.Linq.Enumerable.Contains(defaults, id));
            System.Collections.Generic.List<(Item Item, int Qty)> ordered =
                new System.Collections.Generic.List<(Item Item, int Qty)>();
            foreach (KeyValuePair<string, int> kv in DefeatPenaltyService.LootableItems(owner, facts))
                ordered.Add((itemLookup(kv.Key), kv.Value));
            // Most expensive first; at equal cost, gear with a placement comes before non-gear;
            // ties end on ordinal id. For example, a cost-10 sword with a placement precedes a
            // cost-10 potion without one.
            ordered.Sort((a, b) =>
            {
                int byCost = b.Item.cost.CompareTo(a.Item.cost);
                if (byCost != 0)
                    return byCost;
                bool gearA = a.Item.placement.HasValue;
                bool gearB = b.Item.placement.HasValue;
                if (gearA != gearB)
                    return gearA ? -1 : 1;
                return string.CompareOrdinal(a.Item.id, b.Item.id);
            });
            foreach (var (item, want) in ordered)
            {
                // Counting before and after records what was really removed, which may be less
                // than wanted; entries where nothing came off are left out of the result.
                int before = inventory.GetCount(fromPid, item.id);
                inventory.Remove(fromPid, item.id, want);
                int lost = before - inventory.GetCount(fromPid, item.id);
                if (lost <= 0)
                    continue;
                takes.Add((item.id, lost));
                // Taken gear is unequipped only if no copy remains, and only when an equipment
                // service was supplied.
                if (item.placement.HasValue)
                    equipment?.UnequipIfUnowned(fromPid, item.id);
            }
            return takes;
        }

        public int GetEnemyPurse(string enemyId)
        {
            return string.IsNullOrEmpty(enemyId) || !purses.TryGetValue(enemyId, out int purse) ? 0 : purse;
        }

        public void AddEnemyPurse(string enemyId, int delta)
        {
            if (string.IsNullOrEmpty(enemyId))
                return;
            purses.TryGetValue(enemyId, out int purse);
            // An unknown enemy starts from 0, and the purse is clamped at zero: a purse of 5 with
            // a delta of -8 becomes 0, not -3.
            purses[enemyId] = Math.Max(0, purse + delta);
        }
    }
}
