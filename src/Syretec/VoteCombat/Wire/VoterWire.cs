/*
 * Holds one voter seat as an immutable value and converts it to and from the per-player record in
 * the voters map. From builds a seat from a VoterSeat. ToDictionary and ToMap produce the outbound
 * shape. Parse and ParseMap read it back, using the map key as the player id.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Wire
{
    public sealed class VoterWire : IEquatable<VoterWire>
    {
        public VoterWire(string playerId, int votes, bool ghost = false, bool locked = false)
        {
            PlayerId = playerId;
            // Negative counts are clamped on every construction path, parsing included; for
            // example, -3 becomes 0.
            Votes = Math.Max(0, votes);
            Ghost = ghost;
            Locked = locked;
        }

        /// <summary>The seat's player id — also the map key it is stored at.</summary>
        public string PlayerId { get; }

        public int Votes { get; }

        public bool Ghost { get; }

        /// <summary>Written to the wire only when true.</summary>
        public bool Locked { get; }

        public static VoterWire From(VoterSeat seat, bool locked = false)
        {
            // A missing seat, an empty player id or an Unknown role gives null, which ToMap then
            // skips. A stunned seat is published with 0 votes whatever it is allowed, and ghost is
            // true only for the Ghost role.
            if (seat == null || string.IsNullOrEmpty(seat.PlayerId) || seat.Role == VoterRole.Unknown)
            {
                return null;
            }
            return new VoterWire(
                seat.PlayerId,
                seat.Stunned ? 0 : seat.VotesAllowed,
                seat.Role == VoterRole.Ghost,
                locked);
        }

        /// <summary>
        /// Votes is always written, even when it is 0; ghost and locked appear only when true.
        /// Example: 2 votes, not ghost and locked give votes 2 and locked true.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            var d = new Dictionary<string, object>
            {
                { VoteCombatWireKeys.VoterVotes, Votes },
            };
            VoteCombatWireValues.PutIfTrue(d, VoteCombatWireKeys.VoterGhost, Ghost);
            VoteCombatWireValues.PutIfTrue(d, VoteCombatWireKeys.VoterLocked, Locked);
            return d;
        }

        /// <summary>
        /// Null voters and empty ids are skipped, and for a repeated id the last voter's record
        /// wins.
        /// </summary>
        public static Dictionary<string, object> ToMap(IEnumerable<VoterWire> voters)
        {
            var map = new Dictionary<string, object>();
            if (voters == null)
            {
                return map;
            }
            foreach (var voter in voters)
            {
                if (voter != null && !string.IsNullOrEmpty(voter.PlayerId))
                {
                    map[voter.PlayerId] = voter.ToDictionary();
                }
            }
            return map;
        }

        /// <summary>
        /// A non-dictionary value or an empty key gives null, and ParseMap drops that entry.
        /// </summary>
        public static VoterWire Parse(string playerId, object raw)
        {
            var d = raw as Dictionary<string, object>;
            if (d == null || string.IsNullOrEmpty(playerId))
            {
                return null;
            }
            return new VoterWire(
                playerId,
                d.GetInt(VoteCombatWireKeys.VoterVotes),
                d.GetBool(VoteCombatWireKeys.VoterGhost),
                d.GetBool(VoteCombatWireKeys.VoterLocked));
        }

        public static Dictionary<string, VoterWire> ParseMap(object raw)
        {
            var map = new Dictionary<string, VoterWire>();
            var dict = raw as Dictionary<string, object>;
            if (dict == null)
            {
                return map;
            }
            foreach (var kv in dict)
            {
                var voter = Parse(kv.Key, kv.Value);
                if (voter != null)
                {
                    map[kv.Key] = voter;
                }
            }
            return map;
        }

        public bool Equals(VoterWire other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return other != null && string.Equals(PlayerId, other.PlayerId, StringComparison.Ordinal)
                && Votes == other.Votes && Ghost == other.Ghost && Locked == other.Locked;
        }

        public override bool Equals(object obj) { return Equals(obj as VoterWire); }

        /// <summary>
        /// Uses the same fields as Equals, combined with multiply-by-397 and XOR in unchecked
        /// arithmetic, so overflow wraps; a null PlayerId hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hash = PlayerId != null ? StringComparer.Ordinal.GetHashCode(PlayerId) : 0;
                hash = (hash * 397) ^ Votes;
                hash = (hash * 397) ^ (Ghost ? 1 : 0);
                hash = (hash * 397) ^ (Locked ? 1 : 0);
                return hash;
            }
        }

        public override string ToString()
        {
            return $"{PlayerId}:{Votes}{(Ghost ? " ghost" : string.Empty)}{(Locked ? " locked" : string.Empty)}";
        }
    }
}
