using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// One turn of balloting, and the only mutable thing in the vote-combat core.
    ///
    /// The dealt cards are immutable <see cref="DealtCard"/>s; this holds the votes on them —
    /// who put how many into each card, in what arrival order, and who has locked in.
    /// Enemy-side cards (not auto, not single-voter) accept any number of votes; other cards
    /// are capped by <see cref="CapacityOf"/>. A single-voter card is claimed by the first
    /// player to arrive on it.
    /// </summary>
    public sealed class TurnState
    {
        /// <summary> "Capacity" for a card whose votes are uncapped: any number of votes fits. </summary>
        public const int Uncapped = int.MaxValue;

        /// <summary>
        /// Keyed by card id, so a later duplicate id in the dealt list overwrites the earlier one
        /// here and shares one arrivals list.
        /// </summary>
        readonly Dictionary<string, DealtCard> cardsById =
            new Dictionary<string, DealtCard>(StringComparer.Ordinal);
        readonly List<DealtCard> cards;
        IReadOnlyList<CombatantSnapshot> combatants;

        readonly Dictionary<string, VoterSeat> seats =
            new Dictionary<string, VoterSeat>(StringComparer.Ordinal);

        // Outer key: voter. Inner key: card id. Keys are compared ordinally.
        readonly Dictionary<string, Dictionary<string, int>> ballots =
            new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        /// <summary>
        /// One tick per voter, not per card: the time of their latest ballot change.
        /// </summary>
        readonly Dictionary<string, long> arrivalTicks =
            new Dictionary<string, long>(StringComparer.Ordinal);

        // Per card, the order in which voters arrived on it — the claimant of a SINGLE card is
        // the first entry.
        readonly Dictionary<string, List<string>> arrivalsByCard =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);
        readonly Dictionary<string, CombatantSnapshot> combatantsById =
            new Dictionary<string, CombatantSnapshot>(StringComparer.Ordinal);

        // Voters who have locked in their votes for this turn.
        readonly HashSet<string> lockedIn =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The turn as dealt: the dealt cards (arrival order), the seats, the activation and
        /// block bases, and the combat table. Ballots start empty. Seats with a null or empty
        /// player id are skipped; a null card list or combat table is treated as empty.
        /// </summary>
        public TurnState(
            int turn,
            IReadOnlyList<DealtCard> cards,
            IEnumerable<VoterSeat> seats,
            int activationBase,
            int blockBase,
            IReadOnlyList<CombatantSnapshot> combatants)
        {
            Turn = turn;
            this.cards = cards != null ? new List<DealtCard>(cards) : new List<DealtCard>();
            foreach (DealtCard card in this.cards)
            {
                cardsById[card.CardId] = card;
                arrivalsByCard[card.CardId] = new List<string>();
            }

            if (seats != null)
                foreach (VoterSeat v in seats)
                    if (v != null && !string.IsNullOrEmpty(v.PlayerId)) this.seats[v.PlayerId] = v;

            ActivationBase = activationBase;
            BlockBase = blockBase;
            ReplaceCombatants(combatants);
        }

        public int Turn { get; }
        public IReadOnlyList<DealtCard> Cards => cards;

        /// <summary>
        /// The CURRENT electorate, keyed by player id — the seats dealt, minus leavers, plus
        /// joiners.
        /// </summary>
        public IReadOnlyDictionary<string, VoterSeat> Seats => seats;

        public int ActivationBase { get; internal set; }

        public int BlockBase { get; internal set; }

        /// <summary> The CURRENT combat table — may change mid-turn. </summary>
        public IReadOnlyList<CombatantSnapshot> Combatants => combatants;

        public bool TryGetCard(string cardId, out DealtCard card) =>
            cardsById.TryGetValue(cardId ?? string.Empty, out card);

        public bool TryGetSeat(string playerId, out VoterSeat seat) =>
            seats.TryGetValue(playerId ?? string.Empty, out seat);

        public bool TryGetCombatant(string id, out CombatantSnapshot snapshot) =>
            combatantsById.TryGetValue(id ?? string.Empty, out snapshot);

        /// <summary>
        /// How many seated voters CAN vote — alive and allowed at least one vote — not how many
        /// are voting.
        /// </summary>
        public int AliveVoterCount
        {
            get
            {
                int n = 0;
                foreach (KeyValuePair<string, VoterSeat> kv in seats)
                    if (kv.Value.Role == VoterRole.Alive && kv.Value.VotesAllowed > 0) n++;
                return n;
            }
        }

        /// <summary>
        /// The card's minimum required vote count on THIS turn. Auto cards: 0. An enemy card
        /// that requires a majority of the alive voters takes its threshold from its activation
        /// rule over <see cref="AliveVoterCount"/>; every other card uses its own minimum.
        /// </summary>
        public int EffectiveMinVotes(DealtCard card)
        {
            if (card == null) return 0;
            if (card.IsAuto) return 0;
            // Only enemy cards use the majority rule; a player-side card with the same flag falls
            // through to its own minimum.
            if (card.Def.RequiresMajorityAlive && card.Side == CombatSide.Enemy)
                return ActivationEvaluator.RequiredVotes(card.Def.Activation, AliveVoterCount);
            return card.MinVotes;
        }

        /// <summary>
        /// Capacity = <see cref="EffectiveMinVotes"/> + the card's extra votes (never negative).
        /// Auto cards take none; a single-voter card takes ONE vote, full stop.
        /// </summary>
        public int CapacityOf(DealtCard card)
        {
            if (card == null) return 0;
            if (card.IsAuto) return 0;
            if (card.Def.SingleVoter) return 1;
            // Example: effective minimum 2 and ExtraVotes -1 gives capacity 2, because negative
            // extras are floored at 0.
            return EffectiveMinVotes(card)
                   + Math.Max(0, card.Def.ExtraVotes);
        }

        /// <summary>
        /// An enemy card that is neither auto nor single-voter takes votes uncapped.
        /// </summary>
        public static bool AcceptsExtraBlockVotes(DealtCard card) =>
            card != null && card.Side == CombatSide.Enemy && !card.IsAuto && !card.Def.SingleVoter;

        /// <summary>
        /// How many votes <paramref name="seat"/> may hold on <paramref name="card"/> this turn:
        /// capacity minus the OTHER voters' standing votes (her own are about to be replaced).
        /// Floored at 0; <see cref="Uncapped"/> for cards that accept extra votes.
        ///
        /// CHARACTER GATE: on a card that requires a character, a voter who isn't that character
        /// gets one vote less of capacity until the required character has voted on it.
        /// </summary>
        public int RemainingCapacityFor(DealtCard card, VoterSeat seat)
        {
            // Uncapped cards skip the character gate entirely, even if one is set.
            if (AcceptsExtraBlockVotes(card)) return Uncapped;
            int capacity = CapacityOf(card);
            // Worked example: capacity 3, gated card, required character absent. A non-matching
            // voter sees 3 - 1 = 2 minus others' votes, which leaves the last slot for the
            // required character.
            if (card.Def.RequiresCharacter != null
                && !IsRequiredCharacter(card, seat)
                && !RequiredCharacterHasVoted(card))
                capacity -= 1;
            // The asking voter's own votes are excluded because SetBallot replaces the whole
            // ballot; counting them would make a voter compete with themself.
            int others = VotesOnExcluding(card.CardId, seat?.PlayerId);
            return Math.Max(0, capacity - others);
        }

        // Whether, and who, the card's required character has put a vote on it.
        public bool RequiredCharacterHasVoted(DealtCard card) =>
            RequiredCharacterVoterOf(card) != null;
        public string RequiredCharacterVoterOf(DealtCard card)
        {
            if (card == null || card.Def.RequiresCharacter == null) return null;
            // Scans in arrival order, so the earliest matching seat with a positive vote is
            // reported.
            foreach (string voter in ArrivalOrder(card.CardId))
                if (seats.TryGetValue(voter, out VoterSeat seat)
                    && IsRequiredCharacter(card, seat)
                    && ballots.TryGetValue(voter, out Dictionary<string, int> ballot)
                    && ballot.TryGetValue(card.CardId, out int v) && v > 0)
                    return voter;
            return null;
        }
        // The one identity test every gate check uses: the required character's name against
        // the seat's character id, compared ordinally.
        public static bool IsRequiredCharacter(DealtCard card, VoterSeat seat) =>
            card != null && seat != null && card.Def.RequiresCharacter != null
            && string.Equals(card.Def.RequiresCharacter.Value.ToString(),
                seat.CharacterId, StringComparison.Ordinal);

        /// <summary>
        /// The SINGLE card's claimant — the first player to arrive on it this turn — or null
        /// (unknown card, not single-voter, or nobody there yet).
        /// </summary>
        public string ClaimantOf(string cardId)
        {
            if (!cardsById.TryGetValue(cardId ?? string.Empty, out DealtCard card)
                || !card.Def.SingleVoter)
                return null;

            // The indexer is safe here because the constructor gave every dealt card an arrivals
            // list and the check above proved the id is dealt; ClaimantOf with a null id returns
            // before reaching it.
            List<string> votersForCard = arrivalsByCard[cardId];
            if (votersForCard.Count <= 0)
                return null;

            return votersForCard[0];
        }

        /// <summary> Total votes put on a card by everyone, this turn. </summary>
        public int VotesOn(string cardId) => VotesOnExcluding(cardId, null);

        public int VotesOnExcluding(string cardId, string playerId)
        {
            int total = 0;
            foreach (KeyValuePair<string, Dictionary<string, int>> kv in ballots)
            {
                if (playerId != null
                    && string.Equals(kv.Key, playerId, StringComparison.Ordinal))
                    continue;
                if (kv.Value.TryGetValue(cardId ?? string.Empty, out int v))
                    total += v;
            }

            return total;
        }

        /// <summary> Who holds how many votes on this card (voters in arrival order). </summary>
        public IReadOnlyDictionary<string, int> VotersOf(string cardId)
        {
            Dictionary<string, int> result =
                new Dictionary<string, int>(StringComparer.Ordinal);
            if (!arrivalsByCard.TryGetValue(cardId ?? string.Empty, out List<string> list))
                return result;

            foreach (string player in list)
                if (ballots.TryGetValue(player, out Dictionary<string, int> ballot)
                    && ballot.TryGetValue(cardId, out int v)
                    && v > 0)
                    result[player] = v;
            return result;
        }

        /// <summary>
        /// The order voters first stepped onto this card; empty for an unknown card.
        /// </summary>
        public IReadOnlyList<string> ArrivalOrder(string cardId) =>
            arrivalsByCard.TryGetValue(cardId ?? string.Empty, out List<string> list)
                ? list
                : Array.Empty<string>();

        public IReadOnlyDictionary<string, int> BallotOf(string playerId)
        {
            return ballots.TryGetValue(playerId ?? string.Empty, out Dictionary<string, int> b)
                ? b
                : Ballot.NoVotes;
        }

        public bool HasVotes(string playerId)
        {
            if (!ballots.TryGetValue(playerId ?? string.Empty, out Dictionary<string, int> b))
                return false;

            foreach (KeyValuePair<string, int> kv in b)
                if (kv.Value > 0)
                    return true;

            return false;
        }

        public long ArrivalTicksOf(string playerId) =>
            arrivalTicks.TryGetValue(playerId ?? string.Empty, out long t) ? t : 0L;

        /// <summary>
        /// Has this voter locked in their votes for this turn?
        /// </summary>
        public bool IsLockedIn(string playerId) => lockedIn.Contains(playerId ?? string.Empty);

        /// <summary> Every voter who has locked in. </summary>
        public IReadOnlyCollection<string> LockedInVoters => lockedIn;

        /// <summary>
        /// Locks <paramref name="playerId"/> in IF they have votes on the board (an empty seat
        /// can't commit to anything). Returns false for "already locked" and "nothing to lock."
        /// </summary>
        internal bool LockIn(string playerId)
        {
            if (!HasVotes(playerId))
                return false;

            // HashSet.Add returns false for an existing member, which yields the "already locked"
            // result.
            return lockedIn.Add(playerId);
        }

        /// <summary>
        /// Replaces <paramref name="playerId"/>'s whole ballot (an empty or missing set means
        /// no votes) at explicit arrival <paramref name="ticks"/>. Non-positive counts and keys
        /// of no card are ignored. A voter left with no votes is no longer locked in.
        /// </summary>
        internal void SetBallot(
            string playerId,
            IReadOnlyDictionary<string, int> accepted,
            long ticks)
        {
            Dictionary<string, int> own, previous;
            // Only the previous ballot's keys are read here; the normalized copy replaces it, so
            // callers never see a half-edited ballot.
            own = ballots.TryGetValue(playerId, out previous)
                ? previous
                : new Dictionary<string, int>(StringComparer.Ordinal);

            Dictionary<string, int> normalized =
                new Dictionary<string, int>(StringComparer.Ordinal);
            if (accepted != null)
                foreach (KeyValuePair<string, int> kv in accepted)
                    if (kv.Value > 0 && cardsById.ContainsKey(kv.Key))
                        normalized[kv.Key] = kv.Value;

            // Drop this voter from the arrival order of every card they no longer back, so a voter
            // who leaves a SINGLE card gives up the claim and the next arrival becomes the first
            // entry.
            foreach (KeyValuePair<string, int> kv in own)
                if (!normalized.ContainsKey(kv.Key))
                    arrivalsByCard[kv.Key].Remove(playerId);
            // A voter already on a card keeps their place in its arrival order; only new cards
            // append them, so changing the count on a card never costs a claim.
            foreach (KeyValuePair<string, int> kv in normalized)
            {
                List<string> list = arrivalsByCard[kv.Key];
                if (!list.Contains(playerId))
                    list.Add(playerId);
            }

            // An emptied ballot is removed rather than kept as an empty map, and lock-in goes with
            // it, so LockIn's "has votes" precondition keeps holding after the change.
            if (normalized.Count == 0)
            {
                ballots.Remove(playerId);
                lockedIn.Remove(playerId);
            }
            else
                ballots[playerId] = normalized;

            // Ticks are stored even when the ballot empties, so ClearBallot keeps a voter's
            // previous arrival time.
            arrivalTicks[playerId] = ticks;
        }

        internal void ClearBallot(string playerId) =>
            SetBallot(playerId, null, ArrivalTicksOf(playerId));

        /// <summary>
        /// One voter leaves: their ballot, arrival time and lock-in clear, and the seat is
        /// removed. True if they had a seat.
        /// </summary>
        internal bool RemoveSeat(string playerId)
        {
            // ClearBallot runs first while arrival ticks still exist, then the tick entry itself
            // is removed.
            ClearBallot(playerId);
            arrivalTicks.Remove(playerId ?? string.Empty);
            lockedIn.Remove(playerId ?? string.Empty);
            return seats.Remove(playerId ?? string.Empty);
        }

        /// <summary>
        /// Seats a player (or replaces their seat), keyed by player id.
        /// Null/empty ids are ignored.
        /// </summary>
        internal void PutSeat(VoterSeat seat)
        {
            if (seat == null || string.IsNullOrEmpty(seat.PlayerId)) return;
            seats[seat.PlayerId] = seat;
        }

        /// <summary>
        /// Moves a player's identity from <paramref name="oldId"/> to <paramref name="newId"/>:
        /// cards referring to the player, the seat, arrival order, ballot, arrival time and
        /// lock-in all follow the new id.
        /// </summary>
        internal void RekeySeat(string oldId, string newId)
        {
            if (string.IsNullOrEmpty(oldId) || string.IsNullOrEmpty(newId) || oldId == newId)
                return;

            // Iterates a snapshot because ReplaceCard writes into the same list during the loop.
            foreach (DealtCard card in cards.ToArray())
            {
                DealtCard rekeyed = card.WithPlayerRekeyed(oldId, newId);
                // WithPlayerRekeyed is expected to return the same instance when nothing changed;
                // only changed cards are swapped in.
                if (!ReferenceEquals(rekeyed, card))
                    ReplaceCard(rekeyed);
            }

            // Cards are rekeyed even for a player with no seat; the seat-bound state below moves
            // only when a seat exists.
            if (!seats.TryGetValue(oldId, out VoterSeat seat))
                return;

            // The ballot is copied before its key is removed, so the new id owns a separate map.
            Dictionary<string, int> ballot = ballots.TryGetValue(oldId, out Dictionary<string, int> b)
                ? new Dictionary<string, int>(b, StringComparer.Ordinal)
                : null;
            long arrivalTick = ArrivalTicksOf(oldId);

            seats.Remove(oldId);
            seats[newId] = seat.WithPlayerId(newId);

            foreach (KeyValuePair<string, List<string>> kv in arrivalsByCard)
            {
                int index = kv.Value.IndexOf(oldId);
                // A voter appears at most once per card list, so replacing the first index keeps
                // their arrival slot and claim intact.
                if (index >= 0) kv.Value[index] = newId;
            }

            ballots.Remove(oldId);
            if (ballot != null && ballot.Count > 0)
                ballots[newId] = ballot;

            arrivalTicks.Remove(oldId);
            // Arrival time moves even when it was 0 (no entry), so the new id always gets an
            // entry.
            arrivalTicks[newId] = arrivalTick;

            if (lockedIn.Remove(oldId))
                lockedIn.Add(newId);
        }

        /// <summary>
        /// Replaces the combat table mid-turn (null means empty) and re-indexes it by id.
        /// </summary>
        internal void ReplaceCombatants(IReadOnlyList<CombatantSnapshot> snapshots)
        {
            // Keeps the caller's list instance; only the id index is rebuilt.
            combatants = snapshots ?? Array.Empty<CombatantSnapshot>();
            combatantsById.Clear();
            foreach (CombatantSnapshot c in combatants)
                if (c != null && !string.IsNullOrEmpty(c.Id)) combatantsById[c.Id] = c;
        }

        /// <summary>
        /// Swaps a dealt card for a rewritten copy (same id, same arrival slot) — cards are
        /// immutable, so a change is a new value parked where the old one was.
        /// </summary>
        internal void ReplaceCard(DealtCard card)
        {
            if (card == null) return;
            for (int i = 0; i < cards.Count; i++)
            {
                // Matching is by id only; a card whose id isn't dealt is silently ignored.
                if (cards[i].CardId != card.CardId) continue;
                cards[i] = card;
                cardsById[card.CardId] = card;
                return;
            }
        }
    }
}
