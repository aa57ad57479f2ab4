using System;
using System.Collections.Generic;
using Syretec;

namespace Syretec
{
    /// <summary>
    /// The five character stats.
    /// </summary>
    public enum CharacterStat
    {
        Health,
        Strength,
        Speed,
        Wisdom,
        Charisma
    }
}

/// <summary>
/// Five ints, one per CharacterStat. Used as:
///   - a character's *initial baseline* (deserialized from the generated
///     CharacterPack's <c>Statistics</c> object), and
///   - the *scoreboard* for the active game (a character's current stat block).
/// </summary>
[Serializable]
public class CharacterStats
{
    public int Health;
    public int Strength;
    public int Speed;
    public int Wisdom;
    public int Charisma;

    public CharacterStats() { }

    /// <summary>
    /// Values go through SetStat so negative inputs clamp to zero, e.g. (−3, 5, 5, 5, 5) yields
    /// Health 0.
    /// </summary>
    public CharacterStats(int health, int strength, int speed, int wisdom, int charisma)
    {
        SetStat(CharacterStat.Health, health);
        SetStat(CharacterStat.Strength, strength);
        SetStat(CharacterStat.Speed, speed);
        SetStat(CharacterStat.Wisdom, wisdom);
        SetStat(CharacterStat.Charisma, charisma);
    }

    /// <summary>Build a CharacterStats with every stat set to <paramref name="value"/>.</summary>
    public static CharacterStats Uniform(int value) => new CharacterStats(value, value, value, value, value);

    /// <summary>Independent copy. Used to snapshot baselines so a game's deltas don't mutate the original definition.</summary>
    public CharacterStats Clone() => new CharacterStats(Health, Strength, Speed, Wisdom, Charisma);

    /// <summary>Read a single stat by enum.</summary>
    public int GetStat(CharacterStat stat) => stat switch
    {
        CharacterStat.Health => Health,
        CharacterStat.Strength => Strength,
        CharacterStat.Speed => Speed,
        CharacterStat.Wisdom => Wisdom,
        CharacterStat.Charisma => Charisma,
        _ => 0,
    };

    /// <summary>Set a single stat by enum. Negative values clamp to zero.</summary>
    public void SetStat(CharacterStat stat, int value)
    {
        // Only a lower bound exists; there is no upper clamp.
        var clamped = Math.Max(0, value);
        // An unknown enum value is silently ignored after clamping.
        switch (stat)
        {
            case CharacterStat.Health: Health = clamped; break;
            case CharacterStat.Strength: Strength = clamped; break;
            case CharacterStat.Speed: Speed = clamped; break;
            case CharacterStat.Wisdom: Wisdom = clamped; break;
            case CharacterStat.Charisma: Charisma = clamped; break;
        }
    }

    /// <summary>Add a delta (positive or negative); clamps at zero from below.</summary>
    public void IncrementStat(CharacterStat stat, int delta) => SetStat(stat, GetStat(stat) + delta);

    /// <summary>Apply a batch of stat modifications.</summary>
    public void ApplyModifiers(IReadOnlyList<StatModifier> modifiers)
    {
        // Modifiers apply in list order, which matters because each step clamps: 1 −3 +2 gives 2,
        // but 1 +2 −3 gives 0.
        foreach (var m in modifiers)
        {
            IncrementStat(m.Stat, m.Amount);
        }
    }

    /// <summary>
    /// Parse the <c>Statistics</c> object printed in the generated packs into a
    /// CharacterStats. Returns null when the input is null.
    /// </summary>
    public static CharacterStats ParseFromDictionary(Dictionary<string, object> dict)
    {
        if (dict == null) return null;
        var stats = new CharacterStats();
        // Keys must match the enum names exactly, e.g. "Health"; a missing, null or non-integer
        // entry leaves that stat at 0.
        foreach (CharacterStat stat in Enum.GetValues(typeof(CharacterStat)))
        {
            if (dict.TryGetValue(stat.ToString(), out var raw) && raw != null)
            {
                // Parsing through ToString accepts numbers stored as boxed long or string; a
                // fractional value like 3.5 fails and leaves the stat at 0.
                if (int.TryParse(raw.ToString(), out var value))
                {
                    stats.SetStat(stat, value);
                }
            }
        }
        return stats;
    }
}
