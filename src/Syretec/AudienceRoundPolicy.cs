using System;
using System.Collections.Generic;
using MelsaVik.FirebaseRest;

namespace Syretec
{
    public static class AudienceRoundPolicy
    {
        /// <summary>
        /// Collect-only, paired-collect and skip-voting rounds hide the audience;
        /// rounds where audience answers are disabled or don't fit (group answer,
        /// players draw, design, naming, restricted submitters) only let it watch;
        /// all others open the answer desk.
        /// </summary>
        public static AudienceRoundMode Decide(bool collectOnly, bool pairedCollect, bool skipsVoting, bool groupAnswer, bool playersDraw, bool designRound, bool namingHero, bool restrictedSubmitters, bool audienceAnswersEnabled)
        {
            if (collectOnly || pairedCollect || skipsVoting) return AudienceRoundMode.Hidden;
            if (!audienceAnswersEnabled || groupAnswer || playersDraw || designRound || namingHero || restrictedSubmitters) return AudienceRoundMode.Watch;
            return AudienceRoundMode.Open;
        }

        /// <summary>Free answer seats for the audience: of 8 seats, those the players don't hold.</summary>
        public static int OpenSlots(int playerCount)
        {
            // Example: 5 players leave 3 audience slots; 8 or more players leave 0.
            return Math.Max(0, 8 - Math.Max(0, playerCount));
        }

        /// <summary>
        /// May another audience answer be allowed? The larger of the player count and
        /// the player answer cards, plus the allowed audience cards, plus the new card
        /// itself must fit in 8 seats.
        /// </summary>
        public static bool HasSeatForAnotherAnswer(int playerCount, int playerAnswerCards, int audienceAnswerCards)
        {
            // Example: 4 players, 5 player cards, 2 allowed audience cards: 5 + 2 + 1 = 8 fits;
            // one more allowed card would not.
            return Math.Max(Math.Max(0, playerCount), Math.Max(0, playerAnswerCards)) + Math.Max(0, audienceAnswerCards) + 1 <= 8;
        }

        /// <summary>The ballot timer decision: more than one answer, and either several players or a single player facing outside answers.</summary>
        public static bool ShouldRunVotingTimer(int playerCount, int answerCount, bool ballotHasOutsideAnswers)
        {
            return answerCount > 1 && (playerCount > 1 || (playerCount == 1 && ballotHasOutsideAnswers));
        }
    }

    /// <summary>
    /// Folds the audience vote counts into the ballot's vote counts and splits a
    /// gold pool across the cards in proportion to their audience votes.
    /// </summary>
    public static class AudienceVoteTally
    {
        /// <summary>Upper bound on one card's audience vote count read from the tally.</summary>
        private const long MaxVotesPerCard = 100_000_000L;

        public static int Apply(IReadOnlyList<Answer> answers, IReadOnlyDictionary<string, object> voteCounts, int goldCap)
        {
            if (answers == null) return 0;

            var perId = new Dictionary<string, int>(StringComparer.Ordinal);
            int total = 0;
            foreach (var answer in answers)
            {
                if (answer == null) continue;
                // Audience fields are reset on every card first, so an earlier tally never leaks
                // through, even when no votes arrive.
                answer.AudienceVotes = 0;
                answer.AudienceGold = 0;
                answer.AudienceFavorite = false;
                // A duplicate id counts its votes once toward the total, though every card
                // carrying that id is credited below.
                if (!string.IsNullOrEmpty(answer.Id) && !perId.ContainsKey(answer.Id))
                {
                    int count = (voteCounts != null && voteCounts.TryGetValue(answer.Id, out var raw)) ? ReadCount(raw) : 0;
                    perId[answer.Id] = count;
                    total += count;
                }
            }
            if (total == 0) return 0;

            // The pool never exceeds the vote total, so a few votes pay at most one gold each.
            int pool = Math.Min(total, Math.Max(0, goldCap));
            int maxVotes = 0;
            foreach (var votes in perId.Values) maxVotes = Math.Max(maxVotes, votes);
            foreach (var answer in answers)
            {
                if (answer != null && !string.IsNullOrEmpty(answer.Id) && perId.TryGetValue(answer.Id, out var votes))
                {
                    answer.AudienceVotes = votes;
                    answer.Votes += votes;
                    answer.AudienceGold = GoldShare(pool, votes, total);
                    // Ties for the most votes all become favorites; zero votes never count.
                    answer.AudienceFavorite = votes > 0 && votes == maxVotes;
                }
            }
            return total;
        }

        /// <summary>pool·votes/total, rounded half up.</summary>
        public static int GoldShare(int pool, int votes, int totalVotes)
        {
            if (pool <= 0 || votes <= 0 || totalVotes <= 0) return 0;
            // Integer half-up rounding. Example: pool 10, votes 1 of 3: (20+3)/6 = 3. The shares
            // can add up to more or less than the pool.
            return (int)((2L * pool * votes + totalVotes) / (2L * totalVotes));
        }

        private static int ReadCount(object raw)
        {
            // Clamped to 0..100,000,000 so the int total can't go negative from one row.
            return (int)Math.Max(0L, Math.Min(MaxVotesPerCard, raw.AsLong()));
        }
    }
}
