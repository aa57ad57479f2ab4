/*
 * Rolls dice from a random source: a zero-based draw below the type's face count, plus one, so six
 * faces give 1 to 6.
 */
using System;

namespace Syretec.VoteCombat.Core
{
    public sealed class SeededDiceRoller : IDiceRoller
    {
        private readonly IRandomSource random;

        public SeededDiceRoller(IRandomSource random)
        {
            this.random = random ?? throw new ArgumentNullException(nameof(random));
        }

        public int Roll(DiceType type) => 1 + random.Next(DiceFaces.Of(type));
    }
}
