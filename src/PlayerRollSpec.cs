using System.Collections.Generic;
using System.Linq;
using Syretec;

/// <summary>
/// Which dice a player rolls, and how many of each.
/// </summary>
public class PlayerRollSpec
{
    public Dictionary<DiceType, int> RollCounts { get; }

    /// <summary>
    /// One die type with the given count.
    /// </summary>
    public PlayerRollSpec(DiceType diceType, int count = 1)
    {
        RollCounts = new Dictionary<DiceType, int> { { diceType, count } };
    }

    public PlayerRollSpec(Dictionary<DiceType, int> rollCounts)
    {
        // A null map gives an empty spec whose TotalDice is 0.
        RollCounts = rollCounts ?? new Dictionary<DiceType, int>();
    }

    /// <summary>
    /// Negative counts are not filtered, so they reduce the total.
    /// </summary>
    public int TotalDice => RollCounts.Values.Sum();

    /// <summary>
    /// The wire shape: dice type name mapped to its count.
    /// </summary>
    public Dictionary<string, int> ToFirebasePayload()
    {
        // Keys are the enum member names, e.g. a count of 2 for one type gives {"<TypeName>": 2}.
        return RollCounts.ToDictionary(
            kv => kv.Key.ToString(),
            kv => kv.Value);
    }
}
