using System;
using System.Collections.Generic;
using Syretec;

/// <summary>
/// The corpse loot roll for a killed enemy, as a pure seeded function so gold and
/// loot are reproducible from (game, session, object, day).
/// </summary>
public static class EnemyLootRules
{
    // Gold = GoldMin + roll(GoldSpread) + round(xpValue * GoldPerXp).
    public const int GoldMin = 3;
    public const int GoldSpread = 4;
    public const float GoldPerXp = 0.15f;

    // Flat 20%: the "maybe a little healing" beat for finishing a fight.
    public const float PotionChance = 0.20f;

    // A small chance of one extra tier-appropriate bonus item.
    public const float BonusItemChance = 0.15f;

    /// <summary>The per-corpse rng, seeded by the game, section, killed object
    /// and day.</summary>
    public static Random SeededRng(string gameCode, string sectionId, string objectId, int day)
        => new Random(StableStringHash.Hash(gameCode + ":" + sectionId + ":" + objectId + ":corpseLoot") + day * 31);

    /// <summary>True when this corpse has no authored drop list.</summary>
    public static bool ShouldRollFallback(RoomObject authoring)
        => authoring?.drops == null;

    /// <summary>Gold + the 20% potion + the 15% bonus item + the object's own authored
    /// `items` (when it is not an inventory container), in that roll order.</summary>
    public static List<ItemEntry> BuildCorpseLoot(Random rng, RoomObject authoring, int xpValue, int tier)
    {
        var loot = new List<ItemEntry>
        {
            new ItemEntry { itemKey = "Gold",
                qty = GoldMin + rng.Next(GoldSpread) + (int)Math.Round((double)(Math.Max(0, xpValue) * GoldPerXp)) }
        };
        // Rolls must stay in this order: gold, then potion, then bonus. Reordering them changes
        // the outcome for every seed.
        if (rng.NextDouble() < PotionChance)
            loot.Add(new ItemEntry { itemKey = "HealthPotion", qty = 1 });
        if (rng.NextDouble() < BonusItemChance)
            loot.AddRange(LabyrinthLootTable.RollBonusItems(rng, tier, 1));
        // Inventory containers keep their own items, so those are not copied into corpse loot.
        // Entries with a non-positive qty count as 1.
        if (authoring?.items != null && !authoring.hasInventory)
            foreach (ItemEntry item in authoring.items)
                if (item != null && !string.IsNullOrEmpty(item.itemKey))
                    loot.Add(new ItemEntry { itemKey = item.itemKey, qty = item.qty > 0 ? item.qty : 1 });
        return loot;
    }
}
