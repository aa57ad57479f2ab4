using System.Collections;
using System.Collections.Generic;

namespace Syretec
{
    // The extension shape for effect families. `CommitModel` makes the model decision;
    // `Apply` plays the visible sequence.
    public interface IRandomEventStageFamily
    {
        /// <summary>
        /// CommitModel changes state with no presentation. Call it before Apply, which only plays
        /// visuals.
        /// </summary>
        void CommitModel(RandomEventRoll roll, IReadOnlyList<RandomEventEffect> effects);
        IEnumerator Apply(RandomEventRoll roll, IReadOnlyList<RandomEventEffect> effects);
    }

    public interface IRandomEventStageEffects
    {
        /// <summary>
        /// Same split as each family, across every effect in the roll.
        /// </summary>
        void CommitModel(RandomEventRoll roll);
        IEnumerator Apply(RandomEventRoll roll);
        IEnumerator PlaySpectacle(RandomEventRoll roll);
    }
}
