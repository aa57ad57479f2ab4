/*
 * Stands in for the combat board without drawing anything. It records visibility, disposal, the
 * last rendered state and a render count, and turns callouts and vote changes into sound cues.
 * After Dispose, Show, Render, callouts and vote sounds are ignored, while Hide still works.
 */
using System.Collections;
using System.Collections.Generic;
using Syretec.VoteCombat.UI;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    /// <summary>A host view with no visuals: it keeps the last state and plays a UI sound per callout and vote change.</summary>
    public sealed class NullVoteCombatHostView : IVoteCombatHostView
    {
        private readonly IVoteCombatSfx sfx;

        public NullVoteCombatHostView(IVoteCombatSfx sfx = null)
        {
            this.sfx = sfx;
        }

        public bool IsVisible { get; private set; }
        public bool IsDisposed { get; private set; }
        public VoteCombatHostViewState LastState { get; private set; }
        public int RenderCount { get; private set; }

        public void Show()
        {
            if (IsDisposed) return;
            IsVisible = true;
        }

        public void Hide() { IsVisible = false; }

        public void Dispose()
        {
            IsVisible = false;
            IsDisposed = true;
            LastState = null;
        }

        public void Render(VoteCombatHostViewState state)
        {
            if (IsDisposed) return;
            LastState = state;
            RenderCount++;
        }

        public void UpdateCountdown(VoteCombatCountdownState countdown) { }

        public IEnumerator ShowCallout(VoteCombatCallout callout)
        {
            // The coroutine never waits a frame; it only plays a cue and ends.
            if (IsDisposed || callout == null) yield break;
            if (callout.Kind == VoteCombatCalloutKind.CardCallout
                && LastState?.CardOf(callout.CardId) == null) yield break;
            VoteCombatSfxCue? cue = CueFor(callout);
            if (cue.HasValue) VoteCombatSfxCues.PlayCue(sfx, cue.Value);
            yield break;
        }

        public static VoteCombatSfxCue? CueFor(VoteCombatCallout callout)
        {
            if (callout == null) return null;
            switch (callout.Kind)
            {
                case VoteCombatCalloutKind.CombatBegins:
                    // Combat start reuses the enemy card callout cue.
                    return VoteCombatSfxCue.CardCalloutEnemy;
                case VoteCombatCalloutKind.NewTurn:
                    return VoteCombatSfxCue.NewTurn;
                case VoteCombatCalloutKind.CardCallout:
                    return callout.Side == Core.CombatSide.Enemy
                        ? VoteCombatSfxCue.CardCalloutEnemy
                        : VoteCombatSfxCue.CardCalloutPlayer;
                case VoteCombatCalloutKind.Fled:
                case VoteCombatCalloutKind.EnemiesFled:
                    return VoteCombatSfxCue.FleeHorn;
                default:
                    return null;
            }
        }

        /// <summary>The vote-in cue's pitch index: zero-based circle that just filled, clamped by capacity.</summary>
        public static int FilledCircleIndex(VoteCombatHostViewState state, string cardId)
        {
            Core.CardTally tally = state?.TallyOf(cardId);
            if (tally == null) return 0;
            int filled = tally.Count;
            // A missing or non-positive capacity leaves the count unclamped. Example: 4 votes with
            // capacity 3 give index 2, and 0 votes give 0.
            if (state.CapacityByCard.TryGetValue(cardId, out int capacity) && capacity > 0)
                filled = Mathf.Min(filled, capacity);
            return Mathf.Max(0, filled - 1);
        }

        public void OnAllVotedCollapse()
        {
            if (IsDisposed) return;
            VoteCombatSfxCues.PlayCue(sfx, VoteCombatSfxCue.CollapseDrumroll);
        }

        public void OnVoteChanged(string cardId, int delta)
        {
            if (IsDisposed || cardId == null || delta == 0) return;
            // Any withdrawal plays the removal cue, with no pitch step.
            if (delta < 0)
            {
                VoteCombatSfxCues.PlayCue(sfx, VoteCombatSfxCue.VoteRemoved);
                return;
            }
            // Pitch follows the card's tally in the last rendered state, not the size of the
            // delta.
            VoteCombatSfxCues.PlayCue(sfx, VoteCombatSfxCue.VoteIn,
                VoteCombatSfxCues.VoteInPitch(FilledCircleIndex(LastState, cardId)));
        }

        /// <summary>
        /// No cover area is reported, and the list is left untouched.
        /// </summary>
        public bool TryGetVotingCover(List<Rect> into) { return false; }
    }
}
