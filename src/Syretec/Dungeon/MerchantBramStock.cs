/*
 * Supplies fixed stock lists for one merchant and works out what he leaves on death. ShopStock and
 * CartStock build a fresh list on each call, so callers can change the result without affecting
 * later calls. DeathSpoils takes whatever stock remains, keeps half of each entry rounded down,
 * leaves out the seal and puts the purse gold first.
 */
using System;
using System.Collections.Generic;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Stock lists for the merchant Bram: his shop, his cart and what he drops on death.
    /// </summary>
    public static class MerchantBramStock
    {
        /// <summary>Difficulty of picking Bram's pocket.</summary>
        public const int BramPickpocketDc = 13;
        /// <summary>Gold in Bram's purse.</summary>
        public const int BramPurseGold = 25;

        /// <summary>Bram's shop stock.</summary>
        public static List<ItemEntry> ShopStock() => new()
        {
            new ItemEntry { itemKey = "HealthPotion", qty = 3 },
            new ItemEntry { itemKey = "GreaterHealthPotion", qty = 1 },
            new ItemEntry { itemKey = "RevivalPotion", qty = 1 },
            new ItemEntry { itemKey = "TravelersRation", qty = 3 },
            new ItemEntry { itemKey = "LuckyDice", qty = 2 },
            new ItemEntry { itemKey = "JarOfHoney", qty = 2 },
            new ItemEntry { itemKey = "Tomato", qty = 5 },
            new ItemEntry { itemKey = "SoldiersSabre", qty = 1 },
            new ItemEntry { itemKey = "PaddedJerkin", qty = 1 },
            new ItemEntry { itemKey = "TravelersTrousers", qty = 1 },
            new ItemEntry { itemKey = "OwlEyeTalisman", qty = 1 },
            new ItemEntry { itemKey = "QuicksilverDraught", qty = 1 },
            new ItemEntry { itemKey = "RoaringSeal", qty = 1 },
        };

        /// <summary>Bram's cart stock.</summary>
        public static List<ItemEntry> CartStock() => new()
        {
            new ItemEntry { itemKey = "HealthPotion", qty = 2 },
            new ItemEntry { itemKey = "ChainmailVest", qty = 1 },
            new ItemEntry { itemKey = "Widowbite", qty = 1 },
            new ItemEntry { itemKey = "SilverTongueAmulet", qty = 1 },
            new ItemEntry { itemKey = "StoneskinBrew", qty = 1 },
            new ItemEntry { itemKey = "MartyrsBand", qty = 1 },
            new ItemEntry { itemKey = "BookPotionsPrimer", qty = 1 },
        };

        /// <summary>
        /// Spoils left when Bram dies: his purse gold plus half of each remaining
        /// stock entry (the seal excluded), sorted by item key.
        /// </summary>
        public static List<ItemEntry> DeathSpoils(IEnumerable<ItemEntry> stockAtDeath)
        {
            // Gold comes first even when there is no stock, so the result always has at least one
            // entry.
            var spoils = new List<ItemEntry>
            {
                new ItemEntry { itemKey = "Gold", qty = BramPurseGold },
            };
            if (stockAtDeath == null)
                return spoils;

            var partial = new List<ItemEntry>();
            foreach (var entry in stockAtDeath)
            {
                // Null entries and entries with no key are ignored.
                if (entry == null || string.IsNullOrEmpty(entry.itemKey))
                    continue;
                if (entry.itemKey == "RoaringSeal")
                    continue;

                // Zero or negative quantities count as 1, then integer halving rounds down: 5
                // gives 2, 1 gives 0 and -3 gives 0.
                int soldQty = (entry.qty > 0 ? entry.qty : 1) / 2;
                // Entries that halve to zero are left out instead of being added with qty 0.
                if (soldQty > 0)
                {
                    // New entries are built, so the caller's stock objects are not changed;
                    // duplicate keys are not merged.
                    partial.Add(new ItemEntry
                    {
                        itemKey = entry.itemKey,
                        qty = soldQty,
                    });
                }
            }

            // Ordinal sorting by key makes the order independent of the incoming stock order and
            // of culture; gold stays ahead because it is added separately.
            partial.Sort((a, b) => string.CompareOrdinal(a.itemKey, b.itemKey));
            spoils.AddRange(partial);
            return spoils;
        }
    }
}
