using System;
using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// Pure logic for guided quests' paired-voting round, kept free of Unity/scene dependencies so it can be
    /// unit tested in isolation.
    ///
    /// With four or more counted players, the round's questions are asked in "pairs": each pair shares ONE shuffled group of
    /// players (`Partition`), each player answers only their own question, and (for the draw question) the whole group
    /// votes on everyone's drawing. Below four counted players the round falls back to the original solo-per-question flow.
    /// </summary>
    public static class GuidedPairedRoundLogic
    {
        /// <summary>Paired voting only kicks in once there are at least this many counted players; below this it's the solo flow.</summary>
        public const int MinPlayersForPairedMode = 4;

        /// <summary>Hard cap on the number of questions (so answer groups) per round, regardless of player count.</summary>
        public const int MaxQuestionCount = 4;

        /// <summary>
        /// How many questions (= answer groups) a round uses with `countedPlayers` counted players: one per two players,
        /// capped at <see cref="MaxQuestionCount"/>. Must stay consistent with `Partition` (a group needs at least 2 players).
        /// </summary>
        public static int QuestionCountFor(int countedPlayers) => Math.Min(countedPlayers / 2, MaxQuestionCount);

        /// <summary>
        /// Randomly splits `playerIds` into <see cref="QuestionCountFor"/> groups (one per question), dealing the shuffled
        /// players out round-robin so group sizes differ by at most one. Each player appears in exactly one group. Returns an
        /// empty list if there are fewer than `MinPlayersForPairedMode` players.
        /// </summary>
        public static List<List<string>> Partition(IReadOnlyList<string> playerIds, Random rng)
        {
            var groups = new List<List<string>>();
            // Returning an empty list here is what callers treat as the solo flow, so fewer than
            // four players, or a missing list or rng, never produce groups.
            if (playerIds == null || rng == null || playerIds.Count < MinPlayersForPairedMode)
            {
                return groups;
            }

            // The input is copied so the caller's list order is left untouched by the in-place
            // shuffle.
            var shuffled = new List<string>(playerIds);
            for (var i = shuffled.Count - 1; i > 0; i--) // Fisher-Yates
            {
                // Next(i + 1) picks from 0..i inclusive; using Next(i) would never leave an
                // element in place and skew the shuffle.
                var j = rng.Next(i + 1);
                (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
            }

            // With at least four players this is always two or more, so the modulo below never
            // divides by zero. For 7 players: min(7/2, 4) = 3 groups.
            var groupCount = QuestionCountFor(shuffled.Count);
            for (var g = 0; g < groupCount; g++)
            {
                groups.Add(new List<string>());
            }
            for (var i = 0; i < shuffled.Count; i++)
            {
                // For 7 players in 3 groups the sizes come out 3, 2, 2; for 10 players in 4 groups
                // they come out 3, 3, 2, 2.
                groups[i % groupCount].Add(shuffled[i]); // round-robin: group sizes end as evenly as possible
            }

            return groups;
        }

        /// <summary>
        /// True once every present assigned player has an answer for their own group's question. Absent assigned players
        /// don't block the question here.
        /// </summary>
        public static bool AllAssignedAnswersIn(IReadOnlyList<IReadOnlyList<string>> groups, ISet<string> presentCountedPlayerIds, ISet<string> answeredPlayerIds)
        {
            if (groups == null || groups.Count == 0)
            {
                return true; // solo flow — there are no assigned groups to gate on
            }
            foreach (var group in groups)
            {
                if (group == null)
                {
                    continue;
                }
                foreach (var playerId in group)
                {
                    if (string.IsNullOrEmpty(playerId))
                    {
                        continue;
                    }
                    // A null present set means presence isn't checked, so every assigned player
                    // must have answered.
                    if (presentCountedPlayerIds != null && !presentCountedPlayerIds.Contains(playerId))
                    {
                        continue; // absent assigned players don't block this question
                    }
                    // A null answered set counts as nobody having answered, so any present
                    // assigned player blocks the question.
                    if (answeredPlayerIds == null || !answeredPlayerIds.Contains(playerId))
                    {
                        return false; // a present assigned player hasn't answered yet
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Ballot options for one question's group — one answer per group member, in their group order — all with `Votes == 0`
        /// (the votes/points start at zero and get incremented later when the voting results come back). Members absent at
        /// ballot-build time drop their own entry.
        /// </summary>
        public static List<Answer> BuildBallotAnswers(IReadOnlyList<string> groupMemberIds, IReadOnlyList<Answer> collectedAnswers, ISet<string> presentPlayerIds)
        {
            var ballot = new List<Answer>();
            // A null presence set below means nobody is dropped for being absent.
            if (groupMemberIds == null || collectedAnswers == null)
            {
                return ballot;
            }
            foreach (var memberId in groupMemberIds)
            {
                if (string.IsNullOrEmpty(memberId))
                {
                    continue;
                }
                if (presentPlayerIds != null && !presentPlayerIds.Contains(memberId))
                {
                    continue;
                }
                // Only the first answer per member is taken; any later duplicates from the same
                // player never reach the ballot.
                foreach (var answer in collectedAnswers)
                {
                    if (answer == null || answer.PlayerId != memberId)
                    {
                        continue;
                    }
                    // This resets the Votes on the shared Answer object itself, not a copy, so the
                    // caller's collected answers are zeroed too.
                    answer.Votes = 0;
                    ballot.Add(answer);
                    break;
                }
            }
            return ballot;
        }
    }
}
