/*
 * Decides from a seeded roll whether a section gets a random encounter on a given day, and tracks
 * when the spawned enemies are all defeated. Plan picks a template from EncounterPool and asks
 * SpecAt for each seat's enemy. It gives each seat fixed enemy and loot ids made from
 * ObjectIdPrefix and the seat number, and gets each seat's loot from RollLoot. A caller passes the
 * spawned enemy ids to RandomEncounterVictoryTracker.Arm and reports each defeat through
 * OnEnemyDefeated.
 */
using System;
using System.Collections.Generic;
using Syretec;

/// <summary>One brawl of the encounter pool: the enemies it lists and what any further seat gets.</summary>
public class RandomEncounterTemplate
{
    public sealed class EnemySpec
    {
        public CharacterId CharacterId { get; }
        public int         BaseHealth { get; }

        public EnemySpec(CharacterId characterId, int baseHealth)
        {
            CharacterId = characterId;
            BaseHealth  = baseHealth;
        }
    }

    public string                        Id          { get; }
    public IReadOnlyList<EnemySpec>      Enemies     { get; }

    /// <summary>What every seat past the listed enemies gets; by default the last listed enemy.</summary>
    public EnemySpec                     Reinforcement { get; }

    /// <summary>
    /// This constructor needs at least one enemy, because an empty array throws when its last
    /// element is read. The last listed enemy also becomes the reinforcement.
    /// </summary>
    public RandomEncounterTemplate(string id, params EnemySpec[] enemies)
        : this(id, enemies, enemies[enemies.Length - 1])
    {
    }

    public RandomEncounterTemplate(string id, EnemySpec[] enemies, EnemySpec reinforcement)
    {
        Id            = id;
        Enemies       = enemies;
        Reinforcement = reinforcement;
    }

    /// <summary>
    /// Seats past the list get Reinforcement: for impAndSkeletons, seat 0 is the Imp and seats 1
    /// and up are Skeletons.
    /// </summary>
    public EnemySpec SpecAt(int index) => index < Enemies.Count ? Enemies[index] : Reinforcement;
}

/// <summary>
/// Keeps track of the enemies a random encounter spawned until every one of them has been defeated.
/// </summary>
public class RandomEncounterVictoryTracker
{
    private readonly HashSet<string> spawnedObjectIds  = new HashSet<string>();
    private readonly HashSet<string> defeatedObjectIds = new HashSet<string>();

    public string SectionId { get; private set; }
    public int    Day       { get; private set; }

    /// <summary>True while at least one spawned enemy id is armed.</summary>
    public bool IsTracking => spawnedObjectIds.Count > 0;

    /// <summary>
    /// Arm replaces any earlier tracking. Null or empty ids are skipped and duplicates collapse, so
    /// completion needs each distinct id defeated once.
    /// </summary>
    public void Arm(string sectionId, int day, IEnumerable<string> enemyObjectIds)
    {
        Reset();
        SectionId = sectionId;
        Day       = day;

        if (enemyObjectIds == null)
            return;

        foreach (string id in enemyObjectIds)
            if (!string.IsNullOrEmpty(id))
                spawnedObjectIds.Add(id);
    }

    public void Reset()
    {
        spawnedObjectIds.Clear();
        defeatedObjectIds.Clear();
        SectionId = null;
        Day       = 0;
    }

    /// <returns>True only on the defeat that completes the set.</returns>
    public bool OnEnemyDefeated(string sourceObjectId)
    {
        // Ids outside the armed set and repeated defeats return false, so a repeated report can
        // never complete the set a second time.
        if (!IsTracking || string.IsNullOrEmpty(sourceObjectId))
            return false;

        if (!spawnedObjectIds.Contains(sourceObjectId))
            return false;

        if (!defeatedObjectIds.Add(sourceObjectId))
            return false;

        // This is true once, when the last distinct id is added. The sets stay filled afterwards,
        // so IsTracking stays true until Reset or Arm is called.
        return defeatedObjectIds.Count == spawnedObjectIds.Count;
    }
}

public static class RandomEncounterPlanner
{
    public const float EncounterChance        = 0.25f;
    public const float MaxExpectedAmbushesPerDay = 2f;

    public const int HealthPerDay = 2;
    public const int GoldPerDay   = 2;

    public const int   GoldMin    = 4;
    public const int   GoldSpread = 6;

    public const float PotionChance        = 0.25f;
    public const float BonusItemChance     = 0.20f;

    public const string ObjectIdPrefix = "random_encounter_";

    /// <summary>Once-a-day flag key, per section and day.</summary>
    public static string DoneKey(string sectionId, int day) => $"randomEncounter:done:{sectionId}:day{day}";

    /// <summary>
    /// restlessGhosts uses its single Ghost for every seat. The other templates have one leader and
    /// a different reinforcement, for example trollPack with a leader of 26 base health and
    /// reinforcements of 12.
    /// </summary>
    public static readonly RandomEncounterTemplate[] EncounterPool =
    {
        new RandomEncounterTemplate("restlessGhosts",
            new RandomEncounterTemplate.EnemySpec(CharacterId.Ghost, 12)),
        new RandomEncounterTemplate("impAndSkeletons",
            new[] { new RandomEncounterTemplate.EnemySpec(CharacterId.Imp,      12) },
            new RandomEncounterTemplate.EnemySpec(CharacterId.Skeleton,  8)),
        new RandomEncounterTemplate("witchAndGhosts",
            new[] { new RandomEncounterTemplate.EnemySpec(CharacterId.Witch, 10) },
            new RandomEncounterTemplate.EnemySpec(CharacterId.Ghost, 12)),
        new RandomEncounterTemplate("trollPack",
            new[] { new RandomEncounterTemplate.EnemySpec(CharacterId.Troll, 26) },
            new RandomEncounterTemplate.EnemySpec(CharacterId.Troll, 12)),
    };

    /// <returns>A not-triggered plan when the encounter roll fails.</returns>
    public static RandomEncounterPlan Plan(string gameCode, string sectionId, int day, int partySize)
    {
        // Every roll comes from one System.Random seeded with StableStringHash.Hash of game code
        // plus section id, offset by day * 31, so an equal seed replays the same sequence. A null
        // gameCode counts as empty.
        var random = new System.Random(StableStringHash.Hash((gameCode ?? "") + sectionId) + day * 31);

        // Draws happen in a fixed order: trigger, template, count, then each seat's loot. Adding
        // or moving a draw changes every later result for the same seed.
        if (random.NextDouble() >= EncounterChance)
            return RandomEncounterPlan.NotTriggered();

        RandomEncounterTemplate pick =
            EncounterPool[random.Next(EncounterPool.Length)];

        // The party size sets the count, from 1 to max(1, partySize). A party of 3 gives Next(3)
        // in 0..2, so 1 to 3 enemies, and a party of 0 still gets one.
        int enemyCount = 1 + random.Next(Math.Max(1, partySize));

        var enemies = new List<RandomEncounterPlan.PlannedEnemy>(enemyCount);
        for (int i = 0; i < enemyCount; i++)
        {
            RandomEncounterTemplate.EnemySpec spec = pick.SpecAt(i);

            // Health grows by 2 per day: an Imp with base 12 has 22 health on day 5.
            enemies.Add(new RandomEncounterPlan.PlannedEnemy(
                objectId:    EnemyObjectId(i),
                lootObjectId: LootObjectId(i),
                characterId: spec.CharacterId,
                health:      spec.BaseHealth + day * 2,
                loot:        RollLoot(random, day)));
        }

        return RandomEncounterPlan.Of(pick.Id, enemies);
    }

    /// <summary>Deterministic spawn id for seat <paramref name="index"/>, so "every spawned enemy counts" is
    /// checkable without comparing names.</summary>
    public static string EnemyObjectId(int index) => $"{ObjectIdPrefix}enemy_{index}";

    /// <summary>Deterministic loot id for seat <paramref name="index"/>.</summary>
    public static string LootObjectId(int index) => $"{ObjectIdPrefix}loot_{index}";

    /// <summary>
    /// This matches both enemy ids and loot ids, since both start with ObjectIdPrefix;
    /// IsEncounterLootId narrows the match to loot ids.
    /// </summary>
    public static bool IsEncounterObjectId(string objectId)
        => !string.IsNullOrEmpty(objectId) && objectId.StartsWith(ObjectIdPrefix, StringComparison.Ordinal);

    public static bool IsEncounterLootId(string objectId)
        => !string.IsNullOrEmpty(objectId) && objectId.StartsWith($"{ObjectIdPrefix}loot_", StringComparison.Ordinal);

    // Some gold every time, a potion now and then, and the odd bonus item.
    private static List<ItemEntry> RollLoot(System.Random rng, int day)
    {
        // Gold is GoldMin, plus 0 to GoldSpread − 1, plus 2 per day. That gives 4 to 9 on day 0
        // and 14 to 19 on day 5.
        var loot = new List<ItemEntry>
        {
            new ItemEntry { itemKey = "Gold", qty = GoldMin + rng.Next(GoldSpread) + day * 2 }
        };

        // The potion and bonus rolls are drawn in this order even when earlier rolls miss, so each
        // seat uses at least three draws before the next seat's loot.
        if (rng.NextDouble() < PotionChance)
            loot.Add(new ItemEntry { itemKey = "HealthPotion", qty = 1 });

        if (rng.NextDouble() < BonusItemChance)
            loot.AddRange(LabyrinthLootTable.RollBonusItems(rng, LabyrinthLootTable.TierForDay(day), 1));

        return loot;
    }
}
