using System.Collections;

namespace Syretec
{
    /// <summary>
    /// The opening of a group-answer round: decides whether the round applies and, when it does,
    /// resets the paired-submitter record, speaks the intro and opens the round.
    /// </summary>
    public static class GroupAnswerOpening
    {
        /// <summary>
        /// Whether the round opens at all: the setting is on, there is a hero name to attach an
        /// answer to, players are not drawing, no guided setup is active, the pack is not a
        /// grid-flow pack, enough players count, and this is the final turn.
        /// </summary>
        public static bool AppliesTo(GameManager game) =>
            GroupAnswerRoundPolicy.ShouldRun(
                GameSettings.EnableGroupAnswers,
                game.heroNameSet,
                game.playersDraw,
                game.GuidedCustomQuest.IsGuidedSetupActive,
                GameManager.IsGridFlowPack(GameManager.SelectedGamePackId),
                PlayerRosterManager.CountedPlayerCount(game.players.Values),
                game.turnsTaken,
                game.turnLimit);

        public static IEnumerator Open(GameManager game, RoomService room)
        {
            // The paired-submitter record starts empty and is republished before anyone can answer.
            game.pairedSubmitters.Clear();
            // The room copy is cleared too, so pads never see pairings from an earlier round.
            game.PushPairedSubmittersToFirebase(null);

            // The explanation first, spoken before the pads can take a word; a later round in the
            // same session hears only the intro line.
            yield return game.narratorManager.SpeakDialogues(GroupAnswerRound.TakeIntroLines());
            // Begin runs only after the narration coroutine finishes, so drafts are not listened
            // to during the intro.
            game.GroupAnswer.Begin(room, GroupAnswerRoundPolicy.SegmentLengthFor(
                PlayerRosterManager.CountedPlayerCount(game.players.Values)));
        }
    }
}
