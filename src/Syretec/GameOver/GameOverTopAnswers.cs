using System;
using System.Collections.Generic;
using System.Linq;

namespace Syretec.GameOver
{
    // One page in the winners' top card: the answer with the card's own name set.
    public readonly struct TopAnswerPage
    {
        public readonly Answer Answer;
        public readonly IReadOnlyList<AnswerCardAuthor> Authors;
        public TopAnswerPage(Answer answer, IReadOnlyList<AnswerCardAuthor> authors) { Answer = answer; Authors = authors; }
    }

    // The Game Over scene's top answers: the voted answers, most-voted first, with their credited names.
    public static class GameOverTopAnswers
    {
        public const int MaxShown = 5;       // the pages kept
        public const string TitleKey = "gameOver.topAnswers"; // the card's header

        public static IReadOnlyList<TopAnswerPage> Pick(IReadOnlyList<RoundTopAnswer> rounds,
            Func<RoundTopAnswer, IReadOnlyList<AnswerCardAuthor>> credit, int max = MaxShown)
        {
            if (rounds == null) return Array.Empty<TopAnswerPage>();
            // Rounds that are null or have no votes never appear. Rounds with equal votes keep
            // their input order.
            return rounds.Where(round => round != null && round.Votes > 0)
                .OrderByDescending(round => round.Votes).Take(max)
                .Select(round => new TopAnswerPage(new Answer(round.WriterIds.Count > 0 ? round.WriterIds[0] : string.Empty, round.Content)
                    { PlayerName = round.CreditedTo, Votes = round.Votes }, credit(round))).ToList();
        }
    }
}
