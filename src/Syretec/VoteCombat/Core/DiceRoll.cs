/*
 * Plain value holders for dice: DiceRoll pairs a die type with one value and DiceSpec pairs a die
 * type with a count, both stored as given with no range check against DiceFaces.
 */
using System;

namespace Syretec.VoteCombat.Core
{
    public sealed class DiceRoll
    {
        public DiceRoll(DiceType type, int value)
        {
            Type = type;
            Value = value;
        }

        public DiceType Type { get; }
        public int Value { get; }
    }

    public readonly struct DiceSpec
    {
        public DiceSpec(DiceType type, int count)
        {
            Type = type;
            Count = count;
        }

        public DiceType Type { get; }
        public int Count { get; }
    }
}
