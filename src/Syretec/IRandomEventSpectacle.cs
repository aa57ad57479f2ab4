/*
 * Plays the spectacle for one random event roll as a coroutine.
 */
using System.Collections;

namespace Syretec
{
    public interface IRandomEventSpectacle
    {
        IEnumerator Play(RandomEventRoll roll);
    }
}
