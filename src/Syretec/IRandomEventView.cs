/*
 * Plays a roll with or without the full die intro, then shows loading and the outcome.
 */
using System.Collections;

namespace Syretec
{
    public interface IRandomEventView
    {
        IEnumerator Play(RandomEventRoll roll, bool playFullDieIntro);
        void ShowLoading();
        IEnumerator ReadOutcome(AIChatMessage message);
        void ShowOutcome(string prompt);
    }
}
