/*
 * An immutable result holding a resolved magnitude value and two kill flags named as on
 * MagnitudeSource. The voter flag defaults to false.
 */
namespace Syretec.VoteCombat.Core
{
    public sealed class MagnitudeResolution
    {
        public MagnitudeResolution(int value, bool killOnMaxRoll, bool killVotersOnMinRoll = false)
        {
            Value = value;
            KillOnMaxRoll = killOnMaxRoll;
            KillVotersOnMinRoll = killVotersOnMinRoll;
        }

        public int Value { get; }
        public bool KillOnMaxRoll { get; }
        public bool KillVotersOnMinRoll { get; }
    }
}
