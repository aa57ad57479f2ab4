/*
 * Immutable result of planning an encounter: whether it triggered, its template id, and the
 * enemies with their object ids, loot pile ids, character, health and loot. The private
 * constructor leaves the two factories as the only way to build a plan.
 */
using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;

public class RandomEncounterPlan
{
    public bool Triggered { get; }
    public string TemplateId { get; }
    public IReadOnlyList<PlannedEnemy> Enemies { get; }

    private RandomEncounterPlan(bool triggered, string templateId, IReadOnlyList<PlannedEnemy> enemies)
    {
        Triggered = triggered;
        TemplateId = templateId;
        Enemies = enemies;
    }

    /// <summary>
    /// An empty list rather than null, so callers can iterate Enemies without a null check.
    /// </summary>
    public static RandomEncounterPlan NotTriggered() => new RandomEncounterPlan(false, null, new List<PlannedEnemy>());

    /// <summary>
    /// Always marks the plan as triggered, whatever the size of the enemy list.
    /// </summary>
    public static RandomEncounterPlan Of(string templateId, IReadOnlyList<PlannedEnemy> enemies) =>
        new RandomEncounterPlan(true, templateId, enemies);

    public sealed class PlannedEnemy
    {
        public string ObjectId { get; }
        public string LootObjectId { get; }
        public CharacterId CharacterId { get; }
        public int Health { get; }
        public IReadOnlyList<ItemEntry> Loot { get; }

        public PlannedEnemy(string objectId, string lootObjectId, CharacterId characterId, int health,
            IReadOnlyList<ItemEntry> loot)
        {
            ObjectId = objectId;
            LootObjectId = lootObjectId;
            CharacterId = characterId;
            Health = health;
            Loot = loot;
        }
    }
}
