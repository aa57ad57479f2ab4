/*
 * Holds one voter's submission for a turn as a map from card id to vote count, plus a locked flag.
 * A null map is replaced by the shared empty NoVotes, so Votes is never null.
 */
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    
    public sealed class Ballot
    {
        public Ballot(int turn, IReadOnlyDictionary<string, int> votes, bool locked = false)
        {
            Turn = turn;
            Votes = votes ?? NoVotes;
            Locked = locked;
        }

        public int Turn { get; }

        public IReadOnlyDictionary<string, int> Votes { get; }

        public bool Locked { get; }

        public static readonly IReadOnlyDictionary<string, int> NoVotes = new Dictionary<string, int>();
    }
}
