using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// The TV board the host's vote-combat round draws to: the production
    /// <see cref="VoteCombatHostView"/> or the visual-less
    /// <see cref="Syretec.VoteCombat.Host.NullVoteCombatHostView"/>.
    /// </summary>
    public interface IVoteCombatHostView : IDisposable
    {
        bool IsVisible { get; }

        void Show();

        void Hide();

        void Render(VoteCombatHostViewState state);

        void UpdateCountdown(VoteCombatCountdownState countdown);

        /// <summary>Plays one callout; the routine ends when the callout is done.</summary>
        IEnumerator ShowCallout(VoteCombatCallout callout);

        void OnAllVotedCollapse();

        /// <summary>One card's vote count moved by <paramref name="delta"/>.</summary>
        void OnVoteChanged(string cardId, int delta);

        /// <summary>Adds the viewport rects the voting board covers; false when none is drawn.</summary>
        bool TryGetVotingCover(List<Rect> into);
    }
}
