using System.Collections.Generic;
using System.Linq;

namespace Syretec.GameOver
{
    /// <summary>What the end screen tells the player: the verdict first, and the seat that won when one did.</summary>
    public readonly struct GameOverResult
    {
        /// <summary>The roll-up's title for a solved hunt.</summary>
        public const string QuestCompleteKey = "gameOver.questComplete";

        /// <summary>The roll-up's title for a failed run.</summary>
        public const string QuestFailedKey = "gameOver.questFailed";

        /// <summary>The roll-up's title for any other end.</summary>
        public const string TheEndKey = "gameOver.theEnd";

        /// <summary>The punch line of a won turn.</summary>
        public const string WinnerKey = "gameOver.winner";

        /// <summary>The punch line of a tied turn.</summary>
        public const string TieKey = "gameOver.tie";

        /// <summary>The title the roll-up sets the state with.</summary>
        public readonly string VerdictKey;

        /// <summary>The seat with the most points, when one seat beat the rest.</summary>
        public readonly Player Winner;

        /// <summary>Whether two or more seats topped the list.</summary>
        public readonly bool Tie;

        private GameOverResult(string verdictKey, Player winner, bool tie)
        {
            VerdictKey = verdictKey;
            Winner = winner;
            Tie = tie;
        }

        /// <summary>The verdict for the final state, and the top-scoring seat; a shared top score is a tie with no winner.</summary>
        public static GameOverResult From(QuestState state, IEnumerable<Player> players)
        {
            // A null list or null seats count as none, so an empty cast gives no winner and no
            // tie.
            var cast = (players ?? System.Linq.Enumerable.Empty<Player>()).Where(p => p != null).ToList();
            Player winner = null;
            var tie = false;
            if (cast.Count > 0)
            {
                var best = cast.Max(p => p.Score);
                // Scores are compared exactly. Two seats sharing the best score make a tie, and so
                // leave Winner null.
                var leaders = cast.Where(p => p.Score == best).ToList();
                tie = leaders.Count > 1;
                winner = tie ? null : leaders[0];
            }
            return new GameOverResult(VerdictFor(state), winner, tie);
        }

        /// <summary>The title a final state earns.</summary>
        public static string VerdictFor(QuestState state)
        {
            switch (state)
            {
                case QuestState.Failed:
                    return QuestFailedKey;
                case QuestState.Success:
                    return QuestCompleteKey;
                default:
                    // Any state other than Failed or Success gets the neutral title.
                    return TheEndKey;
            }
        }
    }
}
