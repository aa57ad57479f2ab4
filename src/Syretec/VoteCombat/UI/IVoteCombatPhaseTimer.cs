using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// The scene's round clock, lent to the vote-combat board while a fight runs
    /// (production: the global <c>ScenePhaseTimer</c>).
    /// </summary>
    public interface IVoteCombatPhaseTimer
    {
        /// <summary>Places the clock in the given viewport rect and prints the whole seconds left.</summary>
        void Show(Rect viewport, int seconds);

        void Hide();
    }
}
