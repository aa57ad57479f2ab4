using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Drives the projector side of a group-answer round: raises the shared card (so everyone sees
    /// every pad being typed on), ticks it as writers type, applies the grace window, clears the
    /// round's segments, posts the one joined answer to the audience, and hands off to the vote.
    ///
    /// Owns only its card instance (created on first use) and the assembly of the answer; the
    /// state machine stays in GameManager.
    /// </summary>
    public sealed class GroupAnswerSubmitPhase
    {
        private const float SubmitGraceSeconds = 3f;

        private readonly GameManager game;
        private readonly GameUIManager ui;
        private GroupAnswerCardView card;

        public GroupAnswerSubmitPhase(GameManager game, GameUIManager ui)
        {
            this.game = game;
            this.ui = ui;
        }

        /// <summary>
        /// Raise the shared card for this round, creating it on first use.
        /// </summary>
        public void ShowCard()
        {
            if (card == null)
            {
                // Inherit the voting slot's frame, font and player-name typography so the two cards
                // read as the same object. Null when there is no voting slot.
                AnswerSlot topSlot = ui.topVoteSlot;
                card = GroupAnswerCardView.Create(
                    ui.canvas.transform, ui.PlayerGridUI.transform,
                    topSlot != null && topSlot.slotBackgroundImage != null
                        ? topSlot.slotBackgroundImage.sprite : null,
                    topSlot != null ? topSlot.answerText : null,
                    topSlot != null ? topSlot.PlayerNameFont : null);
            }
            RefreshCard();
            card.Show();
        }

        /// <summary>Redraw the writer text pads from the latest drafts and submitted answers.</summary>
        public void RefreshCard()
        {
            var round = game.GroupAnswer;
            card?.Render(round.CardEntries(Writers(), game.currentAnswers), round.SegmentLength);
        }

        /// <summary>Hide the card once the round is over.</summary>
        public void HideCard() => card?.Hide();

        /// <summary>
        /// Closes the round: waits up to a short grace window for writers who are still typing,
        /// then composes the one combined answer, clears the round's parts and hands off to the
        /// vote.
        /// </summary>
        public IEnumerator CompleteIntoVote()
        {
            var round = game.GroupAnswer;
            float grace = SubmitGraceSeconds;
            // The wait ends early once nobody has unsent text, or after about 3 seconds of frame
            // time.
            while (grace > 0f && !round.AllTypedPartsSubmitted(Writers(), game.currentAnswers))
            {
                grace -= UnityEngine.Time.deltaTime;
                RefreshCard();
                yield return null;
            }
            RefreshCard();

            // Dice-roll item effects land on each writer's part before the parts are joined.
            game.ItemsManager?.ApplyDiceRollItemEffectsToAnswers(game.currentAnswers);
            // The fallback roll is 1 to 20, because the upper bound of the int Range is excluded.
            var composition = round.Complete(
                Writers(), game.currentAnswers,
                game.turnsTaken, UnityEngine.Random.Range(1, 21));

            HideCard();

            // Clear the round's segments from the room before the vote starts.
            var clearParts = game.ClearAnswersFromFirebase();
            // The room must be cleared before the composed answer replaces the per-writer ones, so
            // that stale parts do not reach the vote.
            yield return new WaitUntil(() => clearParts.IsCompleted);

            // This replaces the record that Open cleared, so it is set only after the room has
            // been cleared.
            game.pairedSubmitters = composition.ToPairedSubmitters();
            game.currentAnswers.Clear();
            if (composition.Answer != null)
            {
                game.ItemsManager?.SanitizeAnswerItem(composition.Answer);
                game.RandomEvents.Effects.Answers.Rewrite(composition.Answer);
                game.currentAnswers.Add(composition.Answer);
            }

            // The joined answer goes out to the audience like any other answer; pairedSubmitters
            // lets the guess result credit the whole group.
            game.AudienceManager?.MirrorAnswersToAudience(
                game.aiInteractor?.currentMessage?.narrative ?? "", game.currentAnswers);
            game.SetGameState(GameState.Voting);
        }

        private List<GroupAnswerWriter> Writers() => GroupAnswerRound.Writers(
            ui.PlayerGridUI.Slots.Select(slot => (
                slot.PlayerId, slot.IsCompanion,
                slot.backgroundImage != null ? slot.backgroundImage.color : Color.gray)),
            game.players);
    }
}
