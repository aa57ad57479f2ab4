using System;
using System.Collections.Generic;
using MelsaVik.FirebaseRest;

namespace Syretec
{
    /// <summary>
    /// The audience round's game wiring, bundled: live state and ballot, seating
    /// and removing ballot answers, the round's text rule and rewrite, the d20 roll
    /// and the clock.
    /// </summary>
    public sealed class AudienceRoundDeps
    {
        public Func<GameState> State;
        public Func<List<Answer>> CurrentAnswers;

        /// <summary>Seats an allowed audience answer in the running vote.</summary>
        public Action<Answer> SeatAnswerInVote;

        public Action<string> RemoveAnswerFromVote;

        /// <summary>Rewrites an admitted card's text (no-op by default).</summary>
        public Action<Answer> RewriteCard = _ => { };
        public Func<string, bool> AdmitsText = _ => true;
        /// <summary>
        /// Default roller; the argument's meaning is defined by SkillCheckUtils.
        /// </summary>
        public Func<int> RollD20 = () => SkillCheckUtils.RollD20(false);

        /// <summary>The clock used to time-stamp allowed cards.</summary>
        public ISystemClock Clock = new SystemClock();

        public static AudienceRoundDeps ForGame(GameManager game, VotingPhaseManager voting)
        {
            return new AudienceRoundDeps
            {
                State = () => game.currentState,
                CurrentAnswers = () => game.currentAnswers,
                SeatAnswerInVote = voting.Ballot.Seat,
                RemoveAnswerFromVote = voting.Ballot.Remove,
                AdmitsText = game.RandomEvents.Effects.Answers.Admits,
                RewriteCard = game.RandomEvents.Effects.Answers.Rewrite,
            };
        }
    }
}
