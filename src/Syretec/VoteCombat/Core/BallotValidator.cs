/*
 * Checks a raw ballot against the current turn and the voter's seat. It splits the ballot into
 * accepted votes per card and a list of rejections, each with a reason and the number of votes
 * dropped. If the turn is wrong, the seat is not a voter or the seat has no votes left, every
 * entry is rejected through RejectAll. Otherwise each entry is checked on its own against the
 * card, ghost and target limits, single-voter claims and per-card capacity. The entries that
 * survive are then trimmed to the seat's VotesAllowed in card order.
 */
using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    // BallotRejectReason is declared once, in VoteCombatProtocol.cs (the fuller list).

    public sealed class BallotRejection
    {
        public BallotRejection(string cardId, int votesDropped, BallotRejectReason reason)
        {
            CardId = cardId;
            VotesDropped = votesDropped;
            Reason = reason;
        }

        public string CardId { get; }
        public int VotesDropped { get; }
        public BallotRejectReason Reason { get; }
    }

    
    public sealed class BallotVerdict
    {
        public BallotVerdict(IReadOnlyDictionary<string, int> accepted, IReadOnlyList<BallotRejection> rejected)
        {
            Accepted = accepted ?? Ballot.NoVotes;
            Rejected = rejected ?? Array.Empty<BallotRejection>();
        }

        public IReadOnlyDictionary<string, int> Accepted { get; }
        public IReadOnlyList<BallotRejection> Rejected { get; }

        /// <summary>
        /// Recomputed by summing Accepted on every read.
        /// </summary>
        public int VotesUsed
        {
            get
            {
                int sum = 0;
                foreach (var kv in Accepted) sum += kv.Value;
                return sum;
            }
        }

        public bool AnyAccepted => Accepted.Count > 0;
        public bool AnyRejected => Rejected.Count > 0;

        /// <summary>
        /// Each raw entry is rejected with its full count and the same reason. A null ballot gives
        /// an empty rejection list.
        /// </summary>
        public static BallotVerdict RejectAll(Ballot raw, BallotRejectReason reason)
        {
            var rejected = new List<BallotRejection>();
            if (raw != null)
                foreach (var kv in raw.Votes) rejected.Add(new BallotRejection(kv.Key, kv.Value, reason));
            return new BallotVerdict(Ballot.NoVotes, rejected);
        }

        public static readonly BallotVerdict Empty = new BallotVerdict(Ballot.NoVotes, Array.Empty<BallotRejection>());
    }

    public static class BallotValidator
    {
        public static BallotVerdict Validate(TurnState turn, VoterSeat seat, Ballot raw, long arrivalTicks)
        {
            // A null turn or ballot gives Empty, which has no rejections, so nothing is reported
            // back.
            if (turn == null || raw == null) return BallotVerdict.Empty;

            // The turn is checked before the seat, so a stale ballot from a non-voter is reported
            // as StaleTurn.
            if (raw.Turn != turn.Turn) return BallotVerdict.RejectAll(raw, BallotRejectReason.StaleTurn);
            if (seat == null || seat.Role == VoterRole.None) return BallotVerdict.RejectAll(raw, BallotRejectReason.NotAVoter);
            if (seat.VotesAllowed <= 0) return BallotVerdict.RejectAll(raw, BallotRejectReason.NoVotesThisTurn);
            var rejected = new List<BallotRejection>();
            var perCard = new List<KeyValuePair<DealtCard, int>>();

            foreach (var kv in raw.Votes)
            {
                string cardId = kv.Key;
                int asked = kv.Value;
                // A zero count is skipped without any record. A negative count is recorded as
                // InvalidCount with 0 votes dropped.
                if (asked <= 0)
                {
                    if (asked < 0) rejected.Add(new BallotRejection(cardId, 0, BallotRejectReason.InvalidCount));
                    continue;
                }
                
                // Auto cards are not votable and are reported the same way as ids this turn does
                // not hold.
                if (!turn.TryGetCard(cardId, out var card) || card.IsAuto)
                {
                    rejected.Add(new BallotRejection(cardId, asked, BallotRejectReason.UnknownCard));
                    continue;
                }

                if (seat.Role == VoterRole.Ghost && card.Side == CombatSide.Player)
                {
                    rejected.Add(new BallotRejection(cardId, asked, BallotRejectReason.GhostCannotVoteAttack));
                    continue;
                }
                
                if (card.Def.VoterRestriction == VoterRestriction.Target && !Contains(card.TargetIds, seat.PlayerId))
                {
                    rejected.Add(new BallotRejection(cardId, asked, BallotRejectReason.NotTheTarget));
                    continue;
                }

                
                // The entry is rejected only when another player already holds the claim. An
                // unclaimed card, or one claimed by this seat, passes. Validation itself records
                // no claim.
                if (card.Def.SingleVoter)
                {
                    var claimant = turn.ClaimantOf(cardId);
                    if (claimant != null && !string.Equals(claimant, seat.PlayerId, StringComparison.Ordinal))
                    {
                        rejected.Add(new BallotRejection(cardId, asked, BallotRejectReason.SingleVoterTaken));
                        continue;
                    }
                }

                
                // If 5 votes are asked and the capacity is 3, the card keeps 3 and 2 are rejected
                // as CapacityFull. One card can therefore appear in both the accepted and the
                // rejected results.
                int capacity = turn.RemainingCapacityFor(card, seat);
                if (capacity <= 0)
                {
                    rejected.Add(new BallotRejection(cardId, asked, BallotRejectReason.CapacityFull));
                    continue;
                }
                int granted = asked;
                if (granted > capacity)
                {
                    rejected.Add(new BallotRejection(cardId, granted - capacity, BallotRejectReason.CapacityFull));
                    granted = capacity;
                }

                perCard.Add(new KeyValuePair<DealtCard, int>(card, granted));
            }
            
            
            
            // Sorting here decides which cards get funded first when VotesAllowed runs short.
            // Player-side cards come before enemy-side cards, then lower Row values come first.
            // List.Sort is not stable, so cards with equal order keep no fixed sequence.
            perCard.Sort((a, b) => CardOrder(a.Key).CompareTo(CardOrder(b.Key)));

            var accepted = new Dictionary<string, int>(StringComparer.Ordinal);
            // With VotesAllowed 4 and sorted entries A:3 then B:2, A gets 3 and B gets 1, and 1
            // vote of B is rejected. Any later card is rejected in full as VotesAllowedExceeded.
            int remaining = seat.VotesAllowed;
            foreach (var pair in perCard)
            {
                if (remaining <= 0)
                {
                    rejected.Add(new BallotRejection(pair.Key.CardId, pair.Value, BallotRejectReason.VotesAllowedExceeded));
                    continue;
                }
                int grant = Math.Min(pair.Value, remaining);
                if (grant < pair.Value)
                    rejected.Add(new BallotRejection(pair.Key.CardId, pair.Value - grant, BallotRejectReason.VotesAllowedExceeded));
                accepted[pair.Key.CardId] = grant;
                remaining -= grant;
            }

            return new BallotVerdict(accepted, rejected);
        }

        /// <summary>
        /// A player card with row r ranks as r, and an enemy card ranks as 1000+r. Player cards
        /// stay ahead only while Row is below 1000.
        /// </summary>
        private static int CardOrder(DealtCard card) => (card.Side == CombatSide.Player ? 0 : 1000) + card.Row;

        /// <summary>
        /// Matching is ordinal. A null list or a null id never matches, which makes a
        /// Target-restricted card reject the seat.
        /// </summary>
        private static bool Contains(IReadOnlyList<string> ids, string id)
        {
            if (ids == null || id == null) return false;
            for (int i = 0; i < ids.Count; i++)
                if (string.Equals(ids[i], id, StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
