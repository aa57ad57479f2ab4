using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// Deterministic dice: returns pinned values in order per roll, wrapping around when the list is
    /// used up, clamped into the type's face range; with no pinned values every roll is 1.
    /// </summary>
    public sealed class PinnedDiceRoller : IDiceRoller
    {
        private readonly List<int> pinned;
        private int cursor;

        public PinnedDiceRoller(IEnumerable<int> values)
        {
            // The values are copied, so changing the caller's list later does not affect the
            // rolls.
            pinned = values != null ? new List<int>(values) : new List<int>();
        }

        public PinnedDiceRoller(params int[] values) : this((IEnumerable<int>)values) { }

        /// <summary>
        /// Counts every draw, including wrapped ones; it stays 0 when nothing is pinned.
        /// </summary>
        public int Consumed => cursor;

        public int Roll(DiceType type)
        {
            int faces = DiceFaces.Of(type);
            if (pinned.Count == 0)
            {
                return 1;
            }

            // Wrapping: with pins 4 and 9, the third roll reads 4 again. A pinned 9 on a d6
            // returns 6, and 0 returns 1.
            int value = pinned[cursor % pinned.Count];
            cursor += 1;
            return Math.Max(1, Math.Min(faces, value));
        }
    }
}
