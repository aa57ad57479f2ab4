/*
 * Counts answer rounds and pays vote XP to the given recipients for the current round, outside
 * grid runs.
 */
using System.Collections.Generic;

namespace Syretec
{

    public sealed class QuestAnswerXp
    {
        public int CurrentRound { get; private set; }

        public void BeginRound()
        {
            CurrentRound++;
        }

        /// <summary>
        /// Pays nothing before the first BeginRound or during a grid run. The round number keeps
        /// repeat payouts in one round from being paid again.
        /// </summary>
        public void PayReveal(PartyProgression progression, IEnumerable<string> recipients,
            int paidVotes, bool isGridRunActive)
        {
            if (isGridRunActive || CurrentRound <= 0 || progression == null || recipients == null) return;
            if (paidVotes <= 0) return;
            foreach (string pid in recipients)
            {
                if (string.IsNullOrEmpty(pid)) continue;
                progression.GrantAnswerVoteXp(pid, CurrentRound, paidVotes);
            }
        }
    }
}
