/*
 * An immutable description of where a card-step magnitude comes from. With only a kind given, the
 * constructor produces no stat, no dice, no flat value, multiplier 1, scope FirstStep and both
 * kill flags off. A null dice list is stored as an empty array.
 */
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// Where a card-step's magnitude comes from: a fixed value, a stat (+ flat), or a dice
    /// expression (+ flat), with a multiplier and a scope.
    /// </summary>
    public sealed class MagnitudeSource
    {
        public MagnitudeSource(
            MagnitudeSourceKind kind,
            CharacterStat? stat = null,
            IReadOnlyList<DiceSpec> dice = null,
            int? flat = null,
            int multiplier = 1,
            MagnitudeScope appliesTo = MagnitudeScope.FirstStep,
            bool killOnMaxRoll = false,
            bool killVotersOnMinRoll = false)
        {
            Kind = kind;
            Stat = stat;
            // Dice is never null, so code reading it can iterate even for kinds that use no dice.
            Dice = dice ?? System.Array.Empty<DiceSpec>();
            Flat = flat;
            Multiplier = multiplier;
            AppliesTo = appliesTo;
            KillOnMaxRoll = killOnMaxRoll;
            KillVotersOnMinRoll = killVotersOnMinRoll;
        }

        public MagnitudeSourceKind Kind { get; }
        public CharacterStat? Stat { get; }
        public IReadOnlyList<DiceSpec> Dice { get; }
        public int? Flat { get; }
        public int Multiplier { get; }
        public MagnitudeScope AppliesTo { get; }
        public bool KillOnMaxRoll { get; }
        public bool KillVotersOnMinRoll { get; }

        /// <summary>
        /// A shared Fixed-kind instance with every other field at its constructor default. Because
        /// it is static and immutable, it can be reused freely.
        /// </summary>
        public static readonly MagnitudeSource Authored = new MagnitudeSource(MagnitudeSourceKind.Fixed);
    }
}
