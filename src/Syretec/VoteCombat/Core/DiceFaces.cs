using System;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// Face counts for the dice the game rolls: the Design Doc §7.4
    /// d4/d6/d8/d10/d12/d20 progression. An unknown dice type has no face
    /// count and fails loudly.
    /// </summary>
    public static class DiceFaces
    {
        /// <summary>
        /// Example: D20 gives 20; a value outside the six listed types throws
        /// ArgumentOutOfRangeException instead of returning 0.
        /// </summary>
        public static int Of(DiceType type)
        {
            switch (type)
            {
                case DiceType.D4: return 4;
                case DiceType.D6: return 6;
                case DiceType.D8: return 8;
                case DiceType.D10: return 10;
                case DiceType.D12: return 12;
                case DiceType.D20: return 20;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, "Unknown dice type");
            }
        }
    }
}
