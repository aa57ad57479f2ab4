using System;

/// <summary>
/// A modifier to apply to a character's stat.
/// </summary>
[Serializable]
public struct StatModifier
{
    public Syretec.CharacterStat Stat;
    /// <summary>
    /// Signed change to the stat.
    /// </summary>
    public int                   Amount;

    public StatModifier(Syretec.CharacterStat stat, int amount)
    {
        Stat   = stat;
        Amount = amount;
    }
}
