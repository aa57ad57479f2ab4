using System;
using System.Collections.Generic;
using Syretec;

/// <summary>
/// The labyrinth's own item pools, banded by tier. Chests and enemy corpses
/// draw from the floor's own tier band, or sometimes from a lower one.
/// </summary>
public static class LabyrinthLootTable
{
    public const int MaxTier = 2;

    // Each bonus item comes from the tier's own band 60% of the time,
    // otherwise from a random lower band.
    public const float OwnTierChance = 0.6f;

    // Chest gold: 6 + roll(8) + tier * 4.
    public const int ChestGoldMin = 6;
    public const int ChestGoldSpread = 8;
    public const int ChestGoldPerTier = 4;

    // Chest picks: 35% two items, otherwise one.
    public const float ChestSecondItemChance = 0.35f;

    // Half of all chests hold a Wacky Gizmo; a fifth of those hold two.
    public const float ChestGizmoChance = 0.5f;
    public const float ChestSecondGizmoChance = 0.2f;

    // Tier-ordered pools.
    static readonly string[][] TierPools =
    {
        new[]   // 0: potions, tier-0 wares, labyrinth trinkets
        {
            "HealthPotion", "TravelersRation",
            "SoldiersSabre", "WoodcuttersHatchet", "HuntersShortbow", "HedgeWizardsCane",
            "PaddedJerkin", "ScholarsRobe",
            "LeatherCap", "TravelersTrousers", "MuddyClogs",
            "TarnishedSpoon", "MysteriousEgg", "GildedAcorn",
            "WackyGizmo", "LabyrinthKey",
        },
        new[]   // 1: brigand gear, wares, maze relics
        {
            "GreaterHealthPotion", "QuicksilverDraught", "OxbloodTonic", "ShadowveilPhial", "BlessedWater",
            "Widowbite", "DuellistsRapier", "AbbotsMorningstar", "TricksterWand", "KnightsBlade",
            "ElvenBow", "SagesStaff",
            "BrigandsLeathers", "ChainmailVest", "CircletOfClarity", "HelmOfTheBoar",
            "ThinkingCap", "GreavesOfTheGolem", "MarchersBoots", "SwiftBoots", "SwampstridersWaders",
            "AmuletOfVigor", "RingOfTheZephyr", "SagesPendant", "GildedBrooch", "LuckyCharm", "BruteRing",
            "ThievesKnot", "LockpickersCharm", "OwlEyeTalisman", "CatspawCharm", "LiarsLocket",
            "DreadIronPendant", "VerdantSprig", "WackyGizmo", "LabyrinthKey",
        },
        new[]   // 2: miniboss drops, named relics, the gold hat
        {
            "SuperiorHealthPotion", "StoneskinBrew",
            "HeadsmansAxe", "WhisperingLongbow", "StaffOfTheDeepLibrary",
            "LionfangBlade", "LionGuardScale", "AegisOfTheFallenKnight",
            "JestersMotley", "HoodOfShadows", "DancersLeggings", "WindstepBoots",
            "SilverTongueAmulet", "MartyrsBand", "LionsHeartMedallion", "Hat_Gold", "WackyGizmo", "LabyrinthKey",
        },
    };

    /// <summary>
    /// Days past MaxTier stay at tier 2, and negative days map to tier 0.
    /// </summary>
    public static int TierForDay(int day) => Clamp(day, 0, MaxTier);

    /// <summary>Deterministic floor tier from manhattan distance off the entrance:
    /// rooms 0-2 are tier 0, 3-5 tier 1, 6+ tier 2.</summary>
    public static int TierForDepth(int manhattanDepth) => Clamp(manhattanDepth / 3, 0, MaxTier);

    /// <summary>Ids in a tier's band, for finite authored-drop checks.</summary>
    public static IReadOnlyList<string> PoolForTier(int tier) => TierPools[Clamp(tier, 0, MaxTier)];

    /// <summary>`count` tier-appropriate bonus items (the enemy loot roll): each from
    /// the tier's own pool 60% of the time, otherwise from a random lower tier.</summary>
    public static List<ItemEntry> RollBonusItems(Random rng, int tier, int count)
    {
        tier = Clamp(tier, 0, MaxTier);
        var picks = new List<ItemEntry>(count);
        for (int i = 0; i < count; i++)
        {
            // Tier 0 never makes the extra NextDouble draw. At higher tiers, a miss picks
            // uniformly from the lower bands, so tier 2 falls to band 0 or 1.
            int band = tier > 0 && rng.NextDouble() >= OwnTierChance ? rng.Next(tier) : tier;
            string[] pool = TierPools[band];
            // Picks are uniform and can repeat across iterations.
            picks.Add(new ItemEntry { itemKey = pool[rng.Next(pool.Length)], qty = 1 });
        }
        return picks;
    }

    /// <summary>A chest roll: gold, one or two band items, and sometimes one
    /// or two Wacky Gizmos.</summary>
    public static List<ItemEntry> RollChestLoot(Random rng, int tier)
    {
        tier = Clamp(tier, 0, MaxTier);
        var loot = new List<ItemEntry>
        {
            new ItemEntry { itemKey = "Gold", qty = ChestGoldMin + rng.Next(ChestGoldSpread) + tier * ChestGoldPerTier },
        };
        int itemCount = rng.NextDouble() < ChestSecondItemChance ? 2 : 1;
        loot.AddRange(RollBonusItems(rng, tier, itemCount));
        if (rng.NextDouble() < ChestGizmoChance)
        {
            int gizmoCount = rng.NextDouble() < ChestSecondGizmoChance ? 2 : 1;
            // Two gizmos come as a single entry with qty 2, not as two entries. Band picks can add
            // separate WackyGizmo entries.
            loot.Add(new ItemEntry { itemKey = "WackyGizmo", qty = gizmoCount });
        }
        return loot;
    }

    static int Clamp(int value, int min, int max)
        => value < min ? min : (value > max ? max : value);
}
