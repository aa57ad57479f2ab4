/*
 * Carries a Ballot's turn, per-key vote counts and lock flag in a form that converts to and from a
 * string-keyed object map; From and ToBallot move between it and Ballot, while ToDictionary and
 * Parse build and read the map.
 */
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Wire
{
    public sealed class BallotWire
    {
        public BallotWire(int turn, IReadOnlyDictionary<string, int> votes, bool locked = false)
        {
            Turn = turn;
            // A null votes map is replaced by Ballot.NoVotes, so Votes is never null and HasVotes
            // can enumerate it directly.
            Votes = votes ?? Ballot.NoVotes;
            Locked = locked;
        }

        public int Turn { get; }
        public IReadOnlyDictionary<string, int> Votes { get; }
        public bool Locked { get; }

        public bool HasVotes
        {
            get
            {
                // Only a positive count makes this true; a map holding only zero counts yields
                // false.
                foreach (var kv in Votes)
                    if (kv.Value > 0)
                        return true;
                return false;
            }
        }

        public static BallotWire From(Ballot ballot)
        {
            return ballot == null ? null : new BallotWire(ballot.Turn, ballot.Votes, ballot.Locked);
        }

        public Ballot ToBallot()
        {
            return new Ballot(Turn, Votes, Locked);
        }

        public Dictionary<string, object> ToDictionary()
        {
            var votes = new Dictionary<string, object>();
            foreach (var kv in Votes)
                votes[kv.Key] = kv.Value;

            var result = new Dictionary<string, object>
            {
                ["turn"] = Turn,
                ["votes"] = votes,
            };
            VoteCombatWireValues.PutIfTrue(result, "locked", Locked);
            return result;
        }

        public static BallotWire Parse(object raw)
        {
            // Anything other than a Dictionary<string, object>, or a map whose turn can't be read
            // as an integer, parses to null rather than throwing.
            if (!(raw is Dictionary<string, object> map))
                return null;
            int? turn = VoteCombatWireValues.AsNullableInt(map.GetValueOrDefault("turn"));
            if (turn == null)
                return null;
            return new BallotWire(
                turn.Value,
                VoteCombatWireValues.AsIntMap(map.GetValueOrDefault("votes")),
                map.GetBool("locked", false));
        }
    }
}
