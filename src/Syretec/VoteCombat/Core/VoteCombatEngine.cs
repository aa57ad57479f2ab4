using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Wire;
using Side = Syretec.VoteCombat.Core.CombatSide;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// Orchestrates one encounter's vote turns. 
    ///   open turn -> accept ballots -> retally -> close voting -> executing -> settled.
    /// Scene code is a thin skin over this class: it reports player input and enemy events,
    /// and renders what the engine says. All combat numbers arrive in snapshots - the engine
    /// never reads live character data, which keeps it testable.
    /// </summary>
    public sealed class VoteCombatEngine : IBallotSink
    {
        /// <summary>
        /// Defaults to CardMagnitudeCalculator.Preview when the constructor gets null, so Retally
        /// never runs with a null preview.
        /// </summary>
        private readonly TallyEvaluator.PreviewFunc preview;
        private TurnState turn;

        /// <summary>
        /// Ghost seats outlive single turns: PrepareRoster lays them over every later roster until
        /// RemoveVoter drops the player.
        /// </summary>
        private readonly Dictionary<string, VoterSeat> encounterGhosts =
            new Dictionary<string, VoterSeat>(StringComparer.Ordinal);
        /// <summary>
        /// Filled by EndOfRound, consumed and cleared by StartTurn, so a stun applies to exactly
        /// one following turn.
        /// </summary>
        private readonly HashSet<string> stunnedNextTurn = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Shared empty list, so Tallies is never null before the first turn and Retally can
        /// compare counts straight away.
        /// </summary>
        private static readonly IReadOnlyList<CardTally> NoTallies = Array.Empty<CardTally>();

        private readonly List<string> executed = new List<string>();
        private readonly Dictionary<string, CardOutcome> outcomesByCard =
            new Dictionary<string, CardOutcome>(StringComparer.Ordinal);
        private IReadOnlyList<CombatantSnapshot> combatants = Array.Empty<CombatantSnapshot>();

        public VoteCombatEngine(LootPile pile = null, TallyEvaluator.PreviewFunc preview = null)
        {
            Pile = pile ?? new LootPile();
            this.preview = preview ?? CardMagnitudeCalculator.Preview;
            tallies = NoTallies;
        }

        public VoteCombatPhase Phase { get; private set; }

        public int CurrentTurn => turn?.Turn ?? 0;

        /// <summary>Current turn, for tests and read-only UI.</summary>
        public TurnState Turn => turn;

        public LootPile Pile { get; }
        public IReadOnlyList<CardTally> Tallies => tallies;

        private IReadOnlyList<CardTally> tallies;

        /// <summary>Latest combatant snapshots the engine is working from.</summary>
        public IReadOnlyList<CombatantSnapshot> Combatants => combatants;

        /// <summary>Set once the encounter is over.</summary>
        public EncounterOutcome Outcome { get; private set; }

        /// <summary>
        /// Lockdown still accepts ballots; only Executing and later phases refuse them.
        /// </summary>
        public bool AcceptingBallots =>
            turn != null && (Phase == VoteCombatPhase.Voting || Phase == VoteCombatPhase.Lockdown);

        /// <summary>A card with the flee result executed.</summary>
        public bool PlayerFleeExecuted { get; private set; }

        /// <summary>A card with the enemies-fled result executed.</summary>
        public bool EnemiesFled { get; private set; }

        /// <summary>Voter ids that come up skipped with no votes on the next roster.</summary>
        public IReadOnlyCollection<string> StunnedForNextTurn => stunnedNextTurn;

        /// <summary>Player ids holding a persistent ghost seat for this encounter.</summary>
        public IReadOnlyCollection<string> QueuedGhostIds => encounterGhosts.Keys;

        /// <summary>Card ids executed this turn, in execution order.</summary>
        public IReadOnlyList<string> ExecutedCardIds => executed;

        public event Action<IReadOnlyList<CardTally>> TalliesChanged;
        public event Action<VoteCombatPhase> PhaseChanged;

        void IBallotSink.Submit(string voterId, Ballot ballot, long arrivalTicks) =>
            SubmitBallot(voterId, ballot, arrivalTicks);

        void IBallotSink.Withdraw(string voterId) => WithdrawBallot(voterId);

        int IBallotSink.CurrentTurn => CurrentTurn;

        /// <summary>Voter ids that currently hold an effective ballot (for roster display).</summary>
        public IReadOnlyCollection<string> VotersWithBallots
        {
            get
            {
                var ids = new List<string>();
                if (turn == null) return ids;
                foreach (var kv in turn.Seats)
                {
                    if (turn.HasVotes(kv.Key)) ids.Add(kv.Key);
                }
                return ids;
            }
        }

        /// <summary>
        /// Overlay the engine-side persistent dead (ghost) seats and queued next-turn stun (skip)
        /// onto a candidate roster BEFORE StartTurn. Roles only; ids unchanged.
        /// </summary>
        public VoterRosterSnapshot PrepareRoster(VoterRosterSnapshot roster)
        {
            // A null roster becomes an empty one with zero bases, so an engine holding only queued
            // ghosts can still build seats.
            roster = roster ?? new VoterRosterSnapshot(null, 0, 0);
            var seats = new List<VoterSeat>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int activation = roster.ActivationBase;
            int block = roster.BlockBase;

            foreach (var raw in roster.Seats)
            {
                // Null seats, empty ids and repeated ids are dropped; the first occurrence of a
                // player id wins.
                if (raw == null || string.IsNullOrEmpty(raw.PlayerId) || !seen.Add(raw.PlayerId)) continue;
                var seat = raw;

                // A live seat for a queued ghost counts toward activation no longer, but it still
                // counts toward block, so only activation drops.
                if (encounterGhosts.ContainsKey(seat.PlayerId) && seat.Role == VoterRole.Alive)
                {
                    seat = seat.WithRole(VoterRole.Ghost);
                    activation--;
                }
                // A stunned voter keeps the seat with zero votes. It leaves block, and leaves
                // activation too if it was alive; a ghost is already out of activation.
                if (stunnedNextTurn.Contains(seat.PlayerId) && seat.VotesAllowed > 0)
                {
                    if (seat.Role == VoterRole.Alive) activation--;
                    block--;
                    seat = new VoterSeat(seat.PlayerId, seat.Role, 0, seat.CharacterId, stunned: true);
                }
                seats.Add(seat);
            }

            // Ghosts missing from the candidate roster are appended and each raises block by one,
            // which mirrors how ghost removal in RemoveVoter shrinks only block.
            foreach (var g in encounterGhosts)
            {
                if (seen.Contains(g.Key)) continue;
                seats.Add(g.Value);
                seen.Add(g.Key);
                block++;
            }

            // Clamped at zero, because the decrements above can outrun a small base.
            return new VoterRosterSnapshot(seats, Math.Max(0, activation), Math.Max(0, block));
        }

        public void StartTurn(IReadOnlyList<DealtCard> cards, VoterRosterSnapshot roster,
                              IReadOnlyList<CombatantSnapshot> snapshots)
        {
            // Once Outcome is set, whether by a card, a death or ForceOutcome, no turn can start
            // again.
            if (Outcome != null) throw new InvalidOperationException("The encounter is over; no further turns can start.");
            // Prepared before the stun queue is cleared, since PrepareRoster reads that queue to
            // zero out stunned seats.
            var prepared = PrepareRoster(roster);
            // Stun is delivered as the skipped roster seat; clear the queue once we consume it.
            stunnedNextTurn.Clear();
            // Turn numbers start at 1. With no snapshots passed, the previous turn's combatants
            // carry over.
            turn = new TurnState(CurrentTurn + 1, cards, prepared.Seats, prepared.ActivationBase, prepared.BlockBase, snapshots ?? combatants);
            combatants = turn.Combatants;
            executed.Clear();
            outcomesByCard.Clear();
            SetPhase(VoteCombatPhase.Voting);
            // Forced so that TalliesChanged fires for the new turn even when the fresh tallies
            // equal the old ones.
            Retally(force: true);
        }

        /// <summary>
        /// Accepts a ballot as the voter's whole ballot: everything previously held by that
        /// voter is released as a unit, then this ballot's votes are reserved. Returns the
        /// validation verdict (including which votes were trimmed and why).
        /// </summary>
        public BallotVerdict SubmitBallot(string voterId, Ballot ballot, long arrivalTicks)
        {
            if (ballot == null || string.IsNullOrEmpty(voterId)) return BallotVerdict.Empty;
            if (!AcceptingBallots) return BallotVerdict.RejectAll(ballot, BallotRejectReason.VotingClosed);
            // A ballot built for an earlier turn is refused whole rather than partly applied.
            if (ballot.Turn != turn.Turn) return BallotVerdict.RejectAll(ballot, BallotRejectReason.StaleTurn);
            if (!turn.TryGetSeat(voterId, out var seat)) return BallotVerdict.RejectAll(ballot, BallotRejectReason.NotAVoter);
            if (turn.IsLockedIn(voterId)) return BallotVerdict.RejectAll(ballot, BallotRejectReason.LockedIn);

            var verdict = BallotValidator.Validate(turn, seat, ballot, arrivalTicks);
            // Only real changes to the accepted votes touch arrival ticks and trigger a retally;
            // resubmitting the same votes keeps the earlier arrival time.
            if (!SameVotes(turn.BallotOf(voterId), verdict.Accepted))
            {
                turn.SetBallot(voterId, verdict.Accepted, arrivalTicks);
                Retally(force: false);
            }

            // The lock is applied after storing, so a locked submission still registers its votes,
            // and any later ballot is rejected as LockedIn.
            if (ballot.Locked) turn.LockIn(voterId);
            return verdict;
        }

        /// <summary>Drops everything a voter has on the turn (dead, left, or withdrawn).</summary>
        public void WithdrawBallot(string voterId)
        {
            if (turn == null || !turn.HasVotes(voterId)) return;
            if (turn.IsLockedIn(voterId)) return; // A locked ballot cannot be withdrawn.
            turn.ClearBallot(voterId);
            Retally(force: false);
        }

        /// <summary>
        /// Removes a voter from the running turn entirely: seat gone, held votes freed, and
        /// activation/block thresholds shrink by what that seat was contributing (headcount).
        /// </summary>
        public void RemoveVoter(string voterId)
        {
            if (string.IsNullOrEmpty(voterId)) return;
            // Ghost and stun queues are cleared even when no turn is open, so a leaver never comes
            // back on a later roster.
            encounterGhosts.Remove(voterId);
            stunnedNextTurn.Remove(voterId);
            if (turn == null || !turn.TryGetSeat(voterId, out var seat)) return;

            turn.RemoveSeat(voterId);
            // Alive seats with votes count toward both bases and ghosts only toward block. A seat
            // with zero votes (stunned) was already taken out in PrepareRoster, so it changes
            // nothing here.
            if (seat.VotesAllowed > 0 && seat.Role == VoterRole.Alive)
            {
                turn.ActivationBase = Math.Max(0, turn.ActivationBase - 1);
                turn.BlockBase = Math.Max(0, turn.BlockBase - 1);
            }
            else if (seat.VotesAllowed > 0 && seat.Role == VoterRole.Ghost)
            {
                turn.BlockBase = Math.Max(0, turn.BlockBase - 1); // ghost only shrinks block
            }
            // Done after the bases drop, so card vote floors are recomputed from the smaller pool.
            ShrinkThresholds();
            Retally(force: false);
        }

        /// <summary>
        /// Queues a persistent dead (ghost) seat for the rest of this encounter - overlays on roster.
        /// Preserves character id unless characterId given.
        /// </summary>
        public void QueueGhostSeat(string playerId, string characterId = null)
        {
            if (string.IsNullOrEmpty(playerId)) return;
            // Re-queuing without a character id is a no-op, which keeps the stored character id;
            // passing one overwrites it.
            if (encounterGhosts.TryGetValue(playerId, out var existing) && characterId == null) return;
            encounterGhosts[playerId] = new VoterSeat(playerId, VoterRole.Ghost, 1,
                characterId ?? existing?.CharacterId);
        }

        /// <summary>Rename a roster/seat/ballot key without enemy re-resolution (co-op true-id upgrade).</summary>
        public void RekeyVoter(string oldId, string newId)
        {
            if (string.IsNullOrEmpty(oldId) || string.IsNullOrEmpty(newId) || oldId == newId) return;
            // The ghost, stun, snapshot and seat entries all move to the new id, keeping every
            // per-voter table on the same key.
            if (encounterGhosts.TryGetValue(oldId, out var g))
            {
                encounterGhosts.Remove(oldId);
                encounterGhosts[newId] = g.WithPlayerId(newId);
            }
            if (stunnedNextTurn.Remove(oldId)) stunnedNextTurn.Add(newId);
            RekeySnapshot(oldId, newId);
            if (turn != null)
            {
                turn.RekeySeat(oldId, newId);
                Retally(force: false);
            }
        }

        /// <summary>
        /// Engine-side death effects: human -> ghost seat, gold into pile, snapshot updated.
        /// Returns a notice for the scene so it can also do presentation (portrait, underline).
        /// </summary>
        public DeathNotice MarkDead(string combatantId)
        {
            var snapshot = Find(combatantId);
            // Unknown or already-dead combatants produce a notice with no gold and no change, so a
            // repeated death never drops gold twice.
            if (snapshot == null || !snapshot.IsAlive) return new DeathNotice(combatantId, snapshot?.IsHuman ?? false, 0, false, false);

            // Negative gold is clamped to zero before it goes into the pile. The snapshot is then
            // set to zero gold so the same gold cannot drop twice.
            int droppedGold = Math.Max(0, snapshot.Gold);
            Pile.AddGold(droppedGold);
            ReplaceSnapshot(snapshot.With(isAlive: false, hp: 0, gold: 0));

            bool seatChanged = false;
            if (snapshot.IsHuman && turn != null && turn.TryGetSeat(combatantId, out var seat)
                && seat.Role == VoterRole.Alive)
            {
                var ghost = seat.WithRole(VoterRole.Ghost);
                turn.PutSeat(ghost);
                // Carried votes belong to a dead voter now - release them.
                var carried = new Ballot(turn.Turn, turn.BallotOf(combatantId), locked: false);
                // The carried votes are checked again against the ghost seat, so only what a ghost
                // may hold survives; arrival time is kept for ordering.
                var verdict = BallotValidator.Validate(turn, ghost, carried, turn.ArrivalTicksOf(combatantId));
                turn.SetBallot(combatantId, verdict.Accepted, turn.ArrivalTicksOf(combatantId));
                seatChanged = true;
            }

            // Runs before Retally, so a death that ends the encounter moves the phase to Outcome
            // first.
            RefreshOutcome();
            Retally(force: false);
            return new DeathNotice(combatantId, snapshot.IsHuman, droppedGold, seatChanged, true);
        }

        public bool MarkAlive(string combatantId, int hp)
        {
            var snapshot = Find(combatantId);
            if (snapshot == null || snapshot.IsAlive) return false;
            // A revive always leaves at least 1 hp, so a request for 0 still gives a living
            // combatant.
            ReplaceSnapshot(snapshot.With(isAlive: true, hp: Math.Max(1, hp)));
            RefreshOutcome();
            return true;
        }

        public void UpdateCombatants(IReadOnlyList<CombatantSnapshot> snapshots)
        {
            if (snapshots == null) return;
            combatants = snapshots;
            turn?.ReplaceCombatants(snapshots);
            RefreshOutcome();
            // Outside Voting and Lockdown the tallies stay frozen, so the execution order from
            // CloseVoting is not disturbed.
            if (AcceptingBallots) Retally(force: false);
        }

        public void UpdateCombatant(CombatantSnapshot snapshot)
        {
            if (snapshot == null) return;
            ReplaceSnapshot(snapshot);
            RefreshOutcome();
            if (AcceptingBallots) Retally(force: false);
        }

        public bool AllVotersSatisfied() => turn != null && VoterEligibilityPolicy.AllVotersSatisfied(turn);

        public bool ReadyToCollapse() => turn != null && VoterEligibilityPolicy.ReadyToCollapse(turn);

        public bool EnterLockdown()
        {
            if (Phase != VoteCombatPhase.Voting) return false;
            SetPhase(VoteCombatPhase.Lockdown);
            return true;
        }

        /// <summary>Timer/everyone met, everyone locked. Freezes the order and becomes Executing.</summary>
        public ExecutionPlan CloseVoting()
        {
            if (turn == null) throw new InvalidOperationException("No turn is open.");
            // Calling this again while already Executing leaves the phase alone but still rebuilds
            // the plan from the current tallies.
            if (Phase == VoteCombatPhase.Voting || Phase == VoteCombatPhase.Lockdown)
                SetPhase(VoteCombatPhase.Executing);
            return ExecutionOrderBuilder.Build(turn, tallies);
        }

        public CardTally TallyOf(string cardId)
        {
            foreach (var tally in tallies)
            {
                if (string.Equals(tally.CardId, cardId, StringComparison.Ordinal)) return tally;
            }
            return null;
        }

        public void RecordExecuted(string cardId, CardOutcome outcome)
        {
            if (turn == null || !turn.TryGetCard(cardId, out var card)) return;
            outcomesByCard[cardId] = outcome;
            // The outcome is recorded first, so fizzled or aborted cards can still be looked up
            // through TryGetCardOutcome.
            if (outcome != CardOutcome.Executed) return; // A fizzled card does not end the round.
            if (!executed.Contains(cardId)) executed.Add(cardId);

            EndCombatResult? result = null;
            foreach (var effect in card.Def.Effects)
            {
                // An explicit effect result takes precedence. Only a Flee card with no result
                // falls back to its side: a player card means the party fled, an enemy card means
                // the enemies fled.
                if (effect != null && effect.Result.HasValue) { result = effect.Result.Value; break; }
            }
            if (result == null && card.Def.Kind == CardKind.Flee)
            {
                result = card.Side == Side.Player ? EndCombatResult.Flee : EndCombatResult.EnemiesFled;
            }
            if (result == EndCombatResult.Flee) PlayerFleeExecuted = true;
            else if (result == EndCombatResult.EnemiesFled) EnemiesFled = true;
            RefreshOutcome();
        }

        /// <summary>Last executed outcome for a card id this turn (Executed / Fizzled / Aborted).</summary>
        public bool TryGetCardOutcome(string cardId, out CardOutcome outcome)
        {
            // A null id is looked up as an empty key, because Dictionary throws on a null key.
            return outcomesByCard.TryGetValue(cardId ?? string.Empty, out outcome);
        }

        public EndOfRoundPlan EndOfRound()
        {
            var instructions = new List<EndOfRoundInstruction>();
            var qualified = new List<string>();
            foreach (var c in combatants)
            {
                if (c == null || !c.IsAlive) continue;
                var instruction = VoterStatusRules.Upkeep(c);
                instructions.Add(instruction);
                // Only stunned humans are queued for next turn's skipped seat, since only they
                // vote; the upkeep instructions still cover every living combatant.
                if (instruction.WasStunned && c.IsHuman)
                {
                    qualified.Add(c.Id);
                    stunnedNextTurn.Add(c.Id);
                }
            }
            return new EndOfRoundPlan(CurrentTurn, instructions, qualified);
        }

        /// <summary>Locks an encounter's outcome without going through a card (e.g. party wipe).</summary>
        public void ForceOutcome(EncounterOutcome outcome)
        {
            if (Outcome != null || outcome == null) return;
            Outcome = outcome;
            SetPhase(VoteCombatPhase.Outcome);
        }

        private void Retally(bool force)
        {
            if (turn == null) return;
            var fresh = TallyEvaluator.Evaluate(turn, preview);
            // Tallies are compared pairwise by index, so a reordering alone also counts as a
            // change.
            bool changed = force || fresh.Count != tallies.Count;
            if (!changed)
            {
                for (int i = 0; i < fresh.Count; i++)
                {
                    if (!TallyEvaluator.SameAs(fresh[i], tallies[i])) { changed = true; break; }
                }
            }
            tallies = fresh;
            if (changed) TalliesChanged?.Invoke(tallies);
        }

        /// <summary>
        /// When a voter leaves, lowers each non-auto card's vote floor to what the smaller
        /// activation/block base now requires. Applied to the turn copy only; authored cards are untouched.
        /// </summary>
        private void ShrinkThresholds()
        {
            foreach (var card in new List<DealtCard>(turn.Cards))
            {
                if (card.IsAuto) continue;
                // Player cards are measured against the activation base, all others against the
                // block base.
                int basePool = card.Side == Side.Player ? turn.ActivationBase : turn.BlockBase;
                int floor = ActivationEvaluator.RequiredVotes(card.EffectiveActivation, basePool);
                // Floors only go down here, so a returning voter never raises a card's requirement
                // within the turn.
                if (floor < card.MinVotes) turn.ReplaceCard(card.WithMinVotes(floor));
            }
        }

        private void RefreshOutcome()
        {
            // The first outcome evaluated sticks, and later snapshot changes cannot override it.
            if (Outcome != null || turn == null || combatants.Count == 0) return;
            var evaluated = OutcomeEvaluator.Evaluate(combatants, PlayerFleeExecuted, EnemiesFled);
            if (evaluated == null) return;
            Outcome = evaluated;
            SetPhase(VoteCombatPhase.Outcome);
        }

        private void SetPhase(VoteCombatPhase phase)
        {
            // Setting the same phase again raises no PhaseChanged event.
            if (Phase == phase) return;
            Phase = phase;
            PhaseChanged?.Invoke(phase);
        }

        private CombatantSnapshot Find(string id)
        {
            if (id == null) return null;
            foreach (var c in combatants)
            {
                if (c != null && string.Equals(c.Id, id, StringComparison.Ordinal)) return c;
            }
            return null;
        }

        private void ReplaceSnapshot(CombatantSnapshot replacement)
        {
            var updated = new List<CombatantSnapshot>(combatants.Count);
            bool replaced = false;
            foreach (var c in combatants)
            {
                if (c != null && string.Equals(c.Id, replacement.Id, StringComparison.Ordinal))
                {
                    updated.Add(replacement);
                    replaced = true;
                }
                else updated.Add(c);
            }
            // A snapshot with an unknown id is appended rather than dropped.
            if (!replaced) updated.Add(replacement);
            combatants = updated;
            turn?.ReplaceCombatants(updated);
        }

        private void RekeySnapshot(string oldId, string newId)
        {
            var updated = new List<CombatantSnapshot>(combatants.Count);
            bool replaced = false;
            foreach (var c in combatants)
            {
                if (c != null && string.Equals(c.Id, oldId, StringComparison.Ordinal))
                {
                    updated.Add(c.WithId(newId));
                    replaced = true;
                }
                else updated.Add(c);
            }
            if (!replaced) return;
            combatants = updated;
            turn?.ReplaceCombatants(updated);
        }

        /// <summary>
        /// Entries with zero or negative votes are ignored on both sides. For example, {a:2,b:0}
        /// equals {a:2}.
        /// </summary>
        private static bool SameVotes(IReadOnlyDictionary<string, int> a, IReadOnlyDictionary<string, int> b)
        {
            int aCount = 0;
            foreach (var kv in a)
            {
                if (kv.Value <= 0) continue;
                aCount++;
                if (!b.TryGetValue(kv.Key, out var other) || other != kv.Value) return false;
            }
            int bCount = 0;
            foreach (var kv in b)
            {
                if (kv.Value > 0) bCount++;
            }
            return aCount == bCount;
        }
    }

    /// <summary>
    /// What IntentGate may do with a scene's UI intent while votes are running.
    /// </summary>
    public static class VoteCombatIntentPolicy
    {
        public static IntentDecision Decide(VoteCombatPhase phase, VoterRole role, string intentKind, ItemFacts item)
        {
            switch (intentKind)
            {
                case "itemUse":
                    return DecideItemUse(phase, role, item ?? ItemFacts.Unknown);
                case "purchase":
                case "sell":
                case "steal":
                    return IntentDecision.Reject(IntentDecisionReason.PurchasesFrozen);
                case "take":
                case "drop":
                case "give":
                case "place":
                    return IntentDecision.Ignore; // Local housekeeping; no round gameplay.
                case "equipment":
                    return IntentDecision.Reject(IntentDecisionReason.EquipmentFrozen);
                case "levelUp":
                    return IntentDecision.Reject(IntentDecisionReason.LevelUpFrozen);
                default:
                    return IntentDecision.Allow;
            }
        }

        private static IntentDecision DecideItemUse(VoteCombatPhase phase, VoterRole role, ItemFacts item)
        {
            // Throwables are checked before the kind rejections, so a throwable is allowed in any
            // phase and for any role.
            if (item.IsThrowable) return IntentDecision.Allow; // Hooked as a vote-granting card.
            if (item.IsDice || item.IsQuestOnlyItem || item.IsBlastOrPortal)
                return IntentDecision.Reject(IntentDecisionReason.ItemKindRejected);
            if (item.IsRevive)
            {
                // Revives are usable only while Voting, not in Lockdown, and only by a ghost.
                if (phase != VoteCombatPhase.Voting) return IntentDecision.Reject(IntentDecisionReason.NotDuringPhase);
                if (role == VoterRole.Ghost) return IntentDecision.Allow;
                if (role == VoterRole.Alive) return IntentDecision.Reject(IntentDecisionReason.ReviveNeedsGhost);
                return IntentDecision.Reject(IntentDecisionReason.UnknownVoter);
            }
            if (!item.IsSelfConsumable && !item.GrantsCombatVotes)
                return IntentDecision.Reject(IntentDecisionReason.NotAConsumable);
            if (phase != VoteCombatPhase.Voting) return IntentDecision.Reject(IntentDecisionReason.NotDuringPhase);
            if (role == VoterRole.Ghost) return IntentDecision.Reject(IntentDecisionReason.GhostCannotUseItems);
            if (role != VoterRole.Alive) return IntentDecision.Reject(IntentDecisionReason.UnknownVoter);
            return IntentDecision.Allow;
        }
    }
}
