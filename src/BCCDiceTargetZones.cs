/*
 * Defines the stat-changing zones a character-customization roll can land on and hands out a
 * random, non-repeating selection of them. Each of the twelve pool zones pairs a localization key
 * and a display color with its modifiers. The golden zone sits outside the pool, so
 * PickRandomZones never returns it and it is reachable only through the GoldenZone field.
 */
using System.Collections.Generic;
using Syretec;
using UnityEngine;

// Roll-zone definitions for character customization. Each pool zone's stat
// modifiers add up to +1 overall; the golden zone gives +1 to every stat.
public static class BCCDiceTargetZones
{
    /// <summary>
    /// Holds one zone and is immutable at the field level, but because it is a struct, every copy
    /// shares the same Modifiers list object, since only the list reference is copied.
    /// </summary>
    public readonly struct ZoneDefinition
    {
        /// <summary>
        /// A key under basicCharacterCustomization.zones, not display text.
        /// </summary>
        public readonly string NameKey;
        public readonly Color Color;
        // Applied as-is to the character when this zone is hit.
        public readonly List<StatModifier> Modifiers;

        /// <summary>
        /// With params, each definition lists its modifiers inline, from two up to five here. The
        /// array is copied into a fresh list, so later changes to the passed array do not reach the
        /// zone.
        /// </summary>
        public ZoneDefinition(string nameKey, Color color, params StatModifier[] modifiers)
        {
            NameKey = nameKey;
            Color = color;
            Modifiers = new List<StatModifier>(modifiers);
        }
    }

    /// <summary>
    /// The order of entries has no effect on selection, because PickRandomZones draws indices at
    /// random. As a check of the +1 rule, berserkerPit nets 3 - 1 - 1 = +1, sageGarden 2 + 1 - 2 =
    /// +1 and galeCorridor 3 - 2 = +1.
    /// </summary>
    private static readonly List<ZoneDefinition> ZonePool = new()
    {
        // Small trades: +2 in one stat, -1 in another.
        new ZoneDefinition("basicCharacterCustomization.zones.lunkZone", new Color(1f, 0.6f, 0.2f),
            new StatModifier(CharacterStat.Strength, 2),
            new StatModifier(CharacterStat.Wisdom, -1)),
        new ZoneDefinition("basicCharacterCustomization.zones.brainBog", new Color(0.6f, 0.3f, 0.9f),
            new StatModifier(CharacterStat.Wisdom, 2),
            new StatModifier(CharacterStat.Strength, -1)),
        new ZoneDefinition("basicCharacterCustomization.zones.zoomPatch", new Color(0.2f, 0.9f, 0.9f),
            new StatModifier(CharacterStat.Speed, 2),
            new StatModifier(CharacterStat.Charisma, -1)),
        new ZoneDefinition("basicCharacterCustomization.zones.beefCircle", new Color(0.9f, 0.2f, 0.2f),
            new StatModifier(CharacterStat.Health, 2),
            new StatModifier(CharacterStat.Speed, -1)),
        new ZoneDefinition("basicCharacterCustomization.zones.charmPond", new Color(1f, 0.5f, 0.7f),
            new StatModifier(CharacterStat.Charisma, 2),
            new StatModifier(CharacterStat.Health, -1)),

        // Skewed: bigger gains paid for with bigger losses.
        new ZoneDefinition("basicCharacterCustomization.zones.berserkerPit", new Color(0.7f, 0.1f, 0.1f),
            new StatModifier(CharacterStat.Strength, 3),
            new StatModifier(CharacterStat.Wisdom, -1),
            new StatModifier(CharacterStat.Charisma, -1)),
        new ZoneDefinition("basicCharacterCustomization.zones.sageGarden", new Color(0.2f, 0.3f, 0.8f),
            new StatModifier(CharacterStat.Wisdom, 2),
            new StatModifier(CharacterStat.Charisma, 1),
            new StatModifier(CharacterStat.Strength, -2)),
        new ZoneDefinition("basicCharacterCustomization.zones.galeCorridor", new Color(0.2f, 0.8f, 0.7f),
            new StatModifier(CharacterStat.Speed, 3),
            new StatModifier(CharacterStat.Health, -2)),
        new ZoneDefinition("basicCharacterCustomization.zones.ironKeep", new Color(0.6f, 0.6f, 0.65f),
            new StatModifier(CharacterStat.Health, 2),
            new StatModifier(CharacterStat.Strength, 1),
            new StatModifier(CharacterStat.Speed, -2)),
        new ZoneDefinition("basicCharacterCustomization.zones.silverTongue", new Color(0.9f, 0.3f, 0.7f),
            new StatModifier(CharacterStat.Charisma, 3),
            new StatModifier(CharacterStat.Strength, -1),
            new StatModifier(CharacterStat.Speed, -1)),

        // Mild mixes: +1 in two stats, -1 in a third.
        new ZoneDefinition("basicCharacterCustomization.zones.wildlands", new Color(0.3f, 0.8f, 0.3f),
            new StatModifier(CharacterStat.Strength, 1),
            new StatModifier(CharacterStat.Speed, 1),
            new StatModifier(CharacterStat.Wisdom, -1)),
        new ZoneDefinition("basicCharacterCustomization.zones.mysticPool", new Color(0.3f, 0.2f, 0.7f),
            new StatModifier(CharacterStat.Wisdom, 1),
            new StatModifier(CharacterStat.Charisma, 1),
            new StatModifier(CharacterStat.Health, -1))
    };

    // Bullseye: +1 to every stat.
    public static readonly ZoneDefinition GoldenZone = new ZoneDefinition(
        "basicCharacterCustomization.zones.goldenZone",
        new Color(1f, 0.84f, 0f),
        new StatModifier(CharacterStat.Health, 1),
        new StatModifier(CharacterStat.Strength, 1),
        new StatModifier(CharacterStat.Speed, 1),
        new StatModifier(CharacterStat.Wisdom, 1),
        new StatModifier(CharacterStat.Charisma, 1));

    /// <summary>
    /// Returns up to count distinct zones in random order. A count above twelve yields all twelve,
    /// and a count of zero or below yields an empty list.
    /// </summary>
    public static List<ZoneDefinition> PickRandomZones(int count)
    {
        // Works on a copy, so removals never shrink the shared static pool between calls.
        var available = new List<ZoneDefinition>(ZonePool);
        var picked = new List<ZoneDefinition>();
        // The second condition ends the loop once the pool is exhausted. For example, a count of
        // 15 stops after 12 picks.
        for (var i = 0; i < count && available.Count > 0; i++)
        {
            // The index runs from 0 up to but not including available.Count, so each remaining
            // zone is equally likely. Removing the picked zone right after keeps it from being
            // chosen twice.
            var index = Random.Range(0, available.Count);
            picked.Add(available[index]);
            available.RemoveAt(index);
        }

        return picked;
    }
}
