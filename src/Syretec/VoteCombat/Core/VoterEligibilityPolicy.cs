using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core {

    /// <summary>
    /// Pure eligibility rules for turn voting: who may vote at the start of a round, and
    /// which cards they may act on. Stateless; <see cref="VoterCandidate"/> carries only
    /// plain facts, and <see cref="VoterSeat"/> is the immutable per-turn result.
    /// </summary>
    /// <remarks>
    /// Ghost participation: a character at 0 HP may vote as a ghost, but not on
    /// player-side cards. Stun removes vote weight for that round: the stunned voter keeps
    /// a seat with no votes, so they never count toward the bases nor gate the others.
    /// <see cref="VotesAllowed"/> returns exactly <c>1 + <see cref="VoterCandidate.ExtraVotesFromItems"/></c>.
    /// Mandatory <see cref="VoterRestriction.Target"/> cards may only be voted by a named
    /// target, so a ghost has a legal option when they are the target.
    /// </remarks>
    public static class VoterEligibilityPolicy {

        /// <summary>
        /// Decide a character's turn participation from plain facts. No character (a
        /// spectator), not yet customized, or a pending join all abstain. A live HP is
        /// <see cref="VoterRole.Alive"/>; zero or below is a <see cref="VoterRole.Ghost"/>.
        /// </summary>
        public static VoterRole Resolve(VoterCandidate c) {
            if (c == null) return VoterRole.None;
            if (!c.HasCharacter || c.AwaitingCustomization || c.IsPending) return VoterRole.None;
            // Exactly 0 HP counts as a ghost, as does any negative HP.
            return c.Hp > 0 ? VoterRole.Alive : VoterRole.Ghost;
        }

        /// <summary>
        /// The voter's vote allowance for a round: <c>1 + <see cref="VoterCandidate.ExtraVotesFromItems"/></c>,
        /// or 0 when stunned. The extra-vote item seam is wired here without item logic yet.
        /// </summary>
        public static int VotesAllowed(VoterCandidate c) {
            if (c == null) return 0;
            if (c.IsStunned) return 0;
            // A negative item bonus is clamped to zero, so an unstunned voter always has at least
            // one vote; 2 extras give 3.
            return 1 + Math.Max(0, c.ExtraVotesFromItems);
        }

        /// <summary>
        /// Fix the voters and turn base for a round from the start-of-turn candidates.
        /// Returns the <see cref="VoterRosterSnapshot"/> in candidate order and the two
        /// bases; a stunned voter keeps a seat but is not counted, and a candidate with no
        /// player id or no role is omitted.
        /// </summary>
        public static VoterRosterSnapshot SnapshotAtTurnStart(IEnumerable<VoterCandidate> candidates) {
            // Seats keep candidate order, and a duplicate player id gets a second seat because
            // nothing here deduplicates.
            List<VoterSeat> seats = new List<VoterSeat>();
            int activationBase = 0;
            int blockBase = 0;
            if (candidates != null) {
                foreach (VoterCandidate candidate in candidates) {
                    if (candidate == null || string.IsNullOrEmpty(candidate.PlayerId)) continue;
                    VoterRole role = Resolve(candidate);
                    if (role == VoterRole.None) continue;
                    int allowed = VotesAllowed(candidate);
                    // A stunned voter (0 allowed) still gets a seat below but adds to neither
                    // base, so two alive, one ghost and one stunned alive give bases 2 and 3.
                    if (allowed > 0) {
                        if (role == VoterRole.Alive) activationBase++; else blockBase++;
                    }
                    seats.Add(new VoterSeat(candidate.PlayerId, role, allowed, candidate.CharacterId, candidate.IsStunned));
                }
            }
            // The block base is passed as the sum: living voters with votes plus ghosts with
            // votes, never ghosts alone.
            return new VoterRosterSnapshot(seats, activationBase, activationBase + blockBase);
        }

        /// <summary>
        /// True once every voter who is not exempt from the gate (see
        /// <see cref="IsExemptFromGate"/>) has placed a vote; false when no voter gates.
        /// </summary>
        public static bool AllVotersSatisfied(TurnState t) {
            if (t == null) return false;
            bool anyGatingVoter = false;
            foreach (KeyValuePair<string, VoterSeat> entry in t.Seats) {
                VoterSeat seat = entry.Value;
                if (IsExemptFromGate(seat, t)) continue;
                anyGatingVoter = true;
                // Returning on the first gating voter with no votes means the rest of the seats
                // need not be read.
                if (!t.HasVotes(seat.PlayerId)) return false; // not satisfied yet
            }
            return anyGatingVoter; // no gating voter at all means nothing to collapse on
        }

        /// <summary>
        /// Whether <paramref name="seat"/> is exempt from the collapse gate: no role,
        /// no votes, or no legal option on any card of the turn. A voter who has already
        /// voted is never exempt.
        /// </summary>
        public static bool IsExemptFromGate(VoterSeat seat, TurnState t) {
            if (seat == null || t == null) return true;
            if (seat.Role == VoterRole.None || seat.VotesAllowed <= 0) return true;
            // A voter who has voted stays gating, so options that appear later cannot
            // reopen the gate.
            if (t.HasVotes(seat.PlayerId)) return false;
            // An exempt voter is one with no legal option on any dealt card, so this stops at the
            // first open card.
            foreach (DealtCard c in t.Cards)
                if (HasLegalOption(seat, c, t)) return false;
            return true;
        }

        /// <summary>
        /// Whether locking in now gives a valid Collapse for this turn: every voter is
        /// satisfied (see <see cref="AllVotersSatisfied"/>, which also refuses a turn
        /// with no gating voter) and a strict majority of the gating voters are locked in.
        /// </summary>
        public static bool ReadyToCollapse(TurnState t) {
            return AllVotersSatisfied(t) && MajorityLockedIn(t);
        }

        /// <summary>
        /// True when a strict majority of the gating voters are locked in. Exempt voters
        /// are not gating, matching <see cref="AllVotersSatisfied"/>.
        /// </summary>
        public static bool MajorityLockedIn(TurnState t) {
            if (t == null) return false;
            int gating = 0, locked = 0;
            foreach (KeyValuePair<string, VoterSeat> entry in t.Seats) {
                VoterSeat seat = entry.Value;
                if (IsExemptFromGate(seat, t)) continue;
                gating++;
                if (t.IsLockedIn(seat.PlayerId)) locked++;
            }
            // Strict majority: 2 of 4 gating voters is not enough, 3 of 4 is; with no gating voter
            // this is always false.
            return gating > 0 && locked * 2 > gating; // strict majority of those who could vote
        }

        /// <summary>
        /// Whether a non-automatic card is a legal vote target for this voter — the
        /// per-voter complement to TurnState's roster-wide capacity. A ghost may
        /// not act on player-side cards; a target card is open only to a named target;
        /// a single-voter card claimed by another voter is closed; an enemy card stays
        /// open only while another vote would still change its outcome.
        /// </summary>
        public static bool HasLegalOption(VoterSeat seat, DealtCard card, TurnState t) {
            if (seat == null || card == null || t == null) return false;
            if (card.IsAuto) return false;
            if (seat.Role == VoterRole.None || seat.VotesAllowed <= 0) return false;
            // Ghosts are closed out of player-side cards, but enemy cards remain open to them.
            if (seat.Role == VoterRole.Ghost && card.Side == CombatSide.Player) return false;
            // A mandatory target card is votable only by its named target: the symmetric
            // twin of a ghost being closed out of harmful cards. A ghost named on a card at 0 HP
            // is a legal option here, so they are not exempt from the collapse gate.
            if (card.Def.VoterRestriction == VoterRestriction.Target && !IsTarget(card, seat.PlayerId)) return false;
            // A single-voter card already claimed by someone else leaves this voter nothing.
            if (card.Def.SingleVoter) {
                string owner = t.ClaimantOf(card.CardId);
                // An unclaimed card (null claimant) or one the seat claimed itself stays open.
                if (owner != null && owner != seat.PlayerId) return false;
            }
            // A voter blocked for CAPACITY has nothing here (a ghost can still raise cards at 0 HP).
            if (t.RemainingCapacityFor(card, seat) <= 0) return false;
            if (card.Side == CombatSide.Enemy && !StillBlockable(card, seat, t)) return false;
            return true;
        }

        // A Block card stays open until the party's tally meets its requirements — above them an extra vote adds nothing.
        private static bool StillBlockable(DealtCard card, VoterSeat seat, TurnState t) {
            // For cards with an activation rule the test is a plain count: open while the others'
            // votes are still below the effective minimum.
            if (card.Def.Activation.Kind != ActivationRuleKind.Never)
                return t.VotesOnExcluding(card.CardId, seat.PlayerId) < t.EffectiveMinVotes(card);
            IReadOnlyList<CombatantSnapshot> allies = TallyEvaluator.VoterSnapshotsPerBallot(t, card, t.VotersOf(card.CardId));
            List<CombatantSnapshot> ballot = new List<CombatantSnapshot>(allies) { TallyEvaluator.BallotSnapshotOf(t, seat.PlayerId) };
            // With a Never activation rule the card stays open only if adding this voter's ballot
            // would lower the previewed magnitude against the current voters alone.
            int? adding = CardMagnitudeCalculator.Preview(card.Def, ballot);
            int? without = CardMagnitudeCalculator.Preview(card.Def, allies);
            // A null from either preview makes this comparison false, so the card counts as
            // closed.
            return adding < without;
        }

        private static bool IsTarget(DealtCard card, string playerId) {
            foreach (string id in card.TargetIds) if (id == playerId) return true;
            return false;
        }
    }
}
