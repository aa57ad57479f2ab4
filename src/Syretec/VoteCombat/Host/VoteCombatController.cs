/*
 * Drives one vote-combat encounter as a Unity coroutine. Run enters the stage and plays the intro
 * and an optional tutorial. It then loops StartTurn, Voting, Execute and EndOfRound until the
 * engine reports an outcome or the run is aborted, and ends with OutcomeFlow and Finalize.
 * Per-encounter state lives in a VoteCombatSession that Begin creates and EndSession retires; the
 * controller keeps only flags, overrides and the no-repeat lists. Public leave, late-join, rekey
 * and debug entry points act only while running and go through the current session's roster,
 * engine, stage and view. Side beats run beside main beats when a host exists, and every wait on
 * them is capped at 30 seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Stage;
using Syretec.VoteCombat.UI;
using Syretec.VoteCombat.Wire;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// The one-encounter vote-combat host: session state, round orchestration, the
    /// countdown, effects, finalization, testability hooks, disposal, and the
    /// leave/rekey/late-join fences. Phase logic and the data it produces live in the
    /// pure core; this is the Unity shell that drives them.
    ///
    /// One instance runs one encounter. Construct it with
    /// <see cref="VoteCombatControllerDeps"/>, then <code>yield return controller.Run(setup)</code>.
    /// </summary>
    public sealed partial class VoteCombatController : IVoteCombatDebugControls, IDisposable
    {
        /// <summary>
        /// Fixed for the controller's lifetime; supplies the stage, view, frame delta, optional
        /// deal override, economy, stats and the player and joiner lookups used below.
        /// </summary>
        private readonly VoteCombatControllerDeps deps;
        /// <summary>
        /// Built over a lambda that yields the session only while running, so item calls made
        /// between runs see no session.
        /// </summary>
        private readonly VoteCombatItemHost itemHost;
        /// <summary>
        /// Once-per-quest card ids dealt during this run, without duplicates; Deal appends them to
        /// the next deal's no-repeat list and Begin clears them.
        /// </summary>
        private readonly List<string> questCardsDealt = new List<string>();
        /// <summary>
        /// Matchup ids offered during this run, without duplicates; fed into each later deal's
        /// no-repeat list and cleared by Begin.
        /// </summary>
        private readonly List<string> matchupsOffered = new List<string>();

        /// <summary>
        /// Replaced by Begin on each run and left in place after EndSession, so Receiver, Session
        /// and LootPile stay readable once a run is over.
        /// </summary>
        private VoteCombatSession session;
        private CardDealer dealer;
        /// <summary>
        /// Kept across runs: Begin reapplies both overrides to every new session, so a roller set
        /// between encounters still takes effect.
        /// </summary>
        private IDiceRoller diceOverride;
        private IRandomSource randomOverride;

        /// <summary>
        /// True from Begin until EndSession retires the same session; most public entry points do
        /// nothing while it is false.
        /// </summary>
        private bool running;
        /// <summary>
        /// Checked after every yield of the round loop and in the wait helpers, so an abort stops
        /// the run at the next frame boundary.
        /// </summary>
        private bool aborted;
        /// <summary>
        /// Outlives turns and runs: StartTurn pauses each fresh countdown when this is set.
        /// </summary>
        private bool paused;
        /// <summary>
        /// One-shot latch read by the Voting loop; cleared when a turn starts and again when the
        /// loop exits, so a stale request cannot end the next window.
        /// </summary>
        private bool forceExpire;
        /// <summary>
        /// Makes Finalize run once per run; Begin resets it.
        /// </summary>
        private bool finalized;
        private bool disposed;

        public VoteCombatController(VoteCombatControllerDeps deps)
        {
            // A null deps fails at construction rather than at the first run.
            this.deps = deps ?? throw new ArgumentNullException(nameof(deps));
            itemHost = new VoteCombatItemHost(() => running ? session : null);
        }

        /// <summary>
        /// Raised as the last step of Finalize, after Outcome and Summary are set, so handlers can
        /// read both.
        /// </summary>
        public event Action<EncounterOutcome> ResultFinalized;
        /// <summary>
        /// Relays the engine's phase changes; Begin moves the subscription from the old session's
        /// engine to the new one.
        /// </summary>
        public event Action<VoteCombatPhase> PhaseChanged;

        // ---- Read side ----------------------------------------------------------

        /// <inheritdoc />
        public ICombatItemHost ItemHost => itemHost;
        /// <summary>
        /// Read by callers to see if an encounter is live; cleared only through EndSession.
        /// </summary>
        public bool IsRunning => running;
        public EncounterOutcome Outcome { get; private set; }
        /// <summary>Null until the encounter finalizes.</summary>
        public VoteCombatEncounterSummary Summary { get; private set; }
        /// <summary>True entrance or a fallback — the caller wants to know which.</summary>
        public StageEnterResult EnterResult { get; private set; }
        public IReadOnlyList<string> QuestCardsDealt => questCardsDealt;
        public IReadOnlyList<string> MatchupsOffered => matchupsOffered;
        /// <summary>
        /// Receiver and Session ignore the running flag, unlike Engine and Countdown, so they
        /// remain reachable after the run ends.
        /// </summary>
        internal VoteCombatBallotReceiver Receiver => session?.Receiver;
        internal VoteCombatSession Session => session;
        /// <summary>
        /// Engine and Countdown read as null outside a run even though the session object still
        /// exists.
        /// </summary>
        public VoteCombatEngine Engine => running ? session?.Engine : null;
        public VoteCountdown Countdown => running ? session?.Countdown : null;
        /// <summary>
        /// The plan is exposed only while the engine is in the Executing phase; in voting or
        /// lockdown this reads null even if a plan is stored.
        /// </summary>
        public ExecutionPlan CurrentPlan => running && session != null
                                            && session.Engine.Phase == VoteCombatPhase.Executing
            ? session.CurrentPlan : null;
        /// <summary>
        /// Before any run there is no session, so this falls back to a snapshot built from zero and
        /// null.
        /// </summary>
        public LootPileSnapshot LootPile => session?.Engine.Pile.ToSnapshot()
                                            ?? new LootPileSnapshot(0, null);

        // ---- Testability --------------------------------------------------------

        /// <inheritdoc />
        public void ForceExpireTimer()
        {
            // Only raises a latch; the Voting loop sees it on its next pass and breaks before
            // advancing the clock. Calls in any phase other than Voting or Lockdown are ignored.
            if (!running || session == null) { return; }
            VoteCombatPhase phase = session.Engine.Phase;
            if (phase == VoteCombatPhase.Voting || phase == VoteCombatPhase.Lockdown) { forceExpire = true; }
        }

        /// <inheritdoc />
        public void CollapseNow()
        {
            // Allowed only in the Voting phase; Collapse still returns early if the engine refuses
            // lockdown.
            if (!running || session == null || session.Engine.Phase != VoteCombatPhase.Voting) { return; }
            Collapse();
        }

        /// <inheritdoc />
        public void PauseEdge(bool paused)
        {
            // Stored even when nothing is running, so the next StartTurn builds its countdown
            // already paused.
            this.paused = paused;
            VoteCombatSession current = session;
            VoteCountdown c = current?.Countdown;
            if (!running || c == null || c.Closed) { return; }
            // Pause and Resume report whether anything changed; when they return false there is
            // nothing new to draw.
            if (!(paused ? c.Pause() : c.Resume())) { return; }
            current.View.UpdateCountdown(VoteCombatCountdownState.From(c));
            current.Render();
        }

        /// <inheritdoc />
        public void SetDiceRoller(IDiceRoller roller)
        {
            // Remembered for later runs and pushed into the live session if one exists.
            diceOverride = roller;
            session?.SetDiceRoller(roller);
        }

        /// <inheritdoc />
        public void SetRandomSource(IRandomSource random)
        {
            // Same pattern as the dice roller: stored for Begin, applied now if a session exists.
            randomOverride = random;
            session?.SetRandomSource(random);
        }

        /// <inheritdoc />
        public void KillCombatant(string combatantId)
        {
            // Deals damage equal to the combatant's current hp, so for example a model at 7 hp
            // takes 7; unknown ids and combatants already at 0 hp are ignored.
            VoteCombatSession current = running ? session : null;
            CombatantModel model = current?.Roster.ModelOf(combatantId);
            if (model == null || model.hp <= 0) { return; }
            current.Mutator.Damage(combatantId, model.hp);
            // Sync, render and reevaluate in that order so the view and the voting state both
            // reflect the death before the next frame.
            current.Sync(false);
            current.Render();
            current.Reevaluate();
        }

        /// <inheritdoc />
        public void ReviveCombatant(string combatantId, int hp)
        {
            if (!running) { return; }
            // Revival goes through the item host, which resolves the session through the same
            // running-gated lambda.
            itemHost.Revive(combatantId, hp);
        }

        /// <inheritdoc />
        public void SkipToOutcome(CombatResult result, bool enemiesFled)
        {
            VoteCombatSession current = running ? session : null;
            // A debug skip never overwrites an outcome the engine already has.
            if (current == null || current.Engine.Outcome != null) { return; }
            ForceOutcome(current, result, enemiesFled, null);
        }

        /// <summary>
        /// Stamp the encounter with a concluded outcome — a departure that emptied the
        /// encounter and the debug skip both converge here. The excluded player (if any)
        /// is left out of the lists.
        /// </summary>
        private static void ForceOutcome(VoteCombatSession s, CombatResult result,
                                         bool enemiesFled, string excludedId)
        {
            // Enemies are split by alive into survived or killed; dead humans on the other side
            // become ghosts; living humans and non-human allies appear in no list. The excluded id
            // is skipped entirely.
            var killed = new List<string>();
            var survived = new List<string>();
            var ghosts = new List<string>();
            foreach (CombatantSnapshot combatant in s.Engine.Combatants)
            {
                if (combatant == null || combatant.Id == excludedId) { continue; }
                if (combatant.Side == CombatSide.Enemy) { (combatant.IsAlive ? survived : killed).Add(combatant.Id); }
                else if (combatant.IsHuman && !combatant.IsAlive) { ghosts.Add(combatant.Id); }
            }
            // EnemiesFled is kept only on a Win: SkipToOutcome(Flee, true) records EnemiesFled as
            // false.
            s.Engine.ForceOutcome(new EncounterOutcome(result,
                enemiesFled && result == CombatResult.Win, killed, survived, ghosts));
            // Raises the session's AbandonWaits flag, which Abort also sets and OutcomeFlow clears
            // before playing the ending.
            s.AbandonWaits = true;
        }

        // ---- Lifecycle ----------------------------------------------------------

        /// <summary>
        /// Run one encounter from entrance to finalize.
        /// </summary>
        public IEnumerator Run(VoteCombatEncounterSetup setup)
        {
            // Checks run in this order: null setup, then disposal, then an already running
            // encounter.
            if (setup == null) { throw new ArgumentNullException(nameof(setup)); }
            if (disposed) { throw new ObjectDisposedException(nameof(VoteCombatController)); }
            if (running) { throw new InvalidOperationException("A VoteCombat encounter is already running on this controller."); }

            // Begin sets running and builds the session synchronously, so the checks above and
            // Begin happen before the first yield.
            Begin(setup);
            // Identity for teardown: only this run's session may be retired by this run.
            VoteCombatSession mine = session;
            // The finally retires this run's session whether the run ends by outcome, by abort or
            // by an exception thrown inside the loop.
            try
            {
                StageEnterResult enter = null;
                // The board is handed to the stage before Enter so the entrance can show it while
                // covered.
                deps.Stage.SetBoard(deps.View);
                // Enter reports through the callback; if it never calls back, enter stays null and
                // the fallback below is used.
                yield return deps.Stage.Enter(BuildEnterRequest(), r => enter = r);
                EnterResult = enter ?? StageEnterResult.CardsOnly(StageFallbackReason.LoadFailed, "Enter reported no result");

                // A superseding site still owns the stage — nothing announced, nothing revealed.
                if (EnterResult.Reason == StageFallbackReason.Superseded) { Abort(); }
                // Also catches an Abort called from outside while Enter was yielding.
                if (aborted) { yield break; }

                yield return Beside(deps.View.ShowCallout(VoteCombatCallout.CombatBegins()),
                    deps.Stage.PlayIntro());

                // The optional tutorial runs before round 1.
                VoteCombatSession s = session;
                // The tutorial gets a keep-going predicate, so it stops as soon as the run aborts
                // or an outcome appears.
                if (!aborted && s.Engine.Outcome == null && setup.Tutorial != null)
                {
                    yield return s.SideBeats.Run(setup.Tutorial(),
                        () => !aborted && s.Engine.Outcome == null);
                }

                // Each phase is followed by the same check, so a death, a departure or a debug
                // skip mid-phase skips the rest of the round.
                while (!aborted && s.Engine.Outcome == null)
                {
                    yield return StartTurn();
                    if (aborted || s.Engine.Outcome != null) { break; }
                    yield return Voting();
                    if (aborted || s.Engine.Outcome != null) { break; }
                    yield return Execute();
                    if (aborted || s.Engine.Outcome != null) { break; }
                    yield return EndOfRound();
                }
                // An aborted run never reaches OutcomeFlow, so Finalize, Outcome and Summary are
                // left unset.
                if (!aborted && s.Engine.Outcome != null) { yield return OutcomeFlow(s.Engine.Outcome); }
            }
            finally { EndSession(mine); }
        }

        /// <summary>
        /// Retire a session. The running flag is only cleared if it is still the one this
        /// controller owns — a teardown from an older run must not touch its successor.
        /// </summary>
        private void EndSession(VoteCombatSession s)
        {
            if (s == null) { return; }
            // If another Begin has already installed a newer session, the stale teardown leaves
            // running alone; the rest still retires the old session.
            if (session == s) { running = false; }
            if (s.Receiver != null) { s.Receiver.AcceptingBallots = false; }
            // Guarded because Dispose and Run's finally can both retire the same session; the
            // second pass skips purse clearing.
            if (!s.IsDisposed) { s.ClearEnemyPurses(); }
            s.Dispose();
        }

        /// <summary>
        /// <para>
        /// A human left the table. They stop voting and are removed from the roster. If
        /// that empties the player side of a live encounter, the encounter ends as a FLEE
        /// right now.
        /// </para>
        /// <para>
        /// A no-op outside a run or for a player who is not part of this encounter.
        /// </para>
        /// </summary>
        public void HandlePlayerLeaving(string playerId)
        {
            VoteCombatSession current = running ? session : null;
            if (current == null || string.IsNullOrEmpty(playerId)) { return; }
            VoteCombatRoster.Entry entry = current.Roster.Find(playerId);
            // Decided before removal because IsAlive and AnyOtherAliveHuman read the roster that
            // Remove is about to change. Only the last living human's departure ends the
            // encounter.
            bool ends = entry != null && entry.Source.IsHuman && current.IsAlive(playerId)
                        && !AnyOtherAliveHuman(playerId);
            bool removed = current.Roster.Remove(playerId);
            // The engine drops the voter even if the roster had no entry; the rest runs only when
            // the roster actually removed someone.
            current.Engine.RemoveVoter(playerId);
            if (!removed) { return; }
            if (ends && current.Engine.Outcome == null)
            {
                // The leaver is excluded so they are not listed as a ghost; the result is a Flee
                // with EnemiesFled false.
                ForceOutcome(current, CombatResult.Flee, false, playerId);
            }
            current.Sync(false);
            current.Stage.DespawnCombatant(playerId);
            // The session may already be disposed here, in which case nothing is published.
            if (!current.IsDisposed) { VoteCombatSession.Observe(current.Wire.PublishVoterRemoved(playerId)); }
            current.Reevaluate();
            current.Render();
        }

        /// <summary>
        /// Reads session directly; its only caller has already confirmed a running session.
        /// </summary>
        private bool AnyOtherAliveHuman(string exceptId)
        {
            foreach (VoteCombatRoster.Entry human in session.Roster.Humans)
            {
                if (human.Id != exceptId && session.IsAlive(human.Id)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Queue a human who joined mid-encounter to take a seat at the next round
        /// boundary, spawning when that round is dealt (<see cref="StartTurn"/>).
        /// No-op if no encounter is running or the player is already part of this one.
        /// </summary>
        public void AttachLateJoiner(string playerId, string characterId)
        {
            VoteCombatSession current = running ? session : null;
            // Players already in the roster, including queued late ghosts that Find returns, are
            // not attached twice.
            if (current == null || string.IsNullOrEmpty(playerId)
                || current.Roster.Find(playerId) != null) { return; }
            // Display name and slot come from optional deps; a missing slot lookup passes -1. A
            // null from AddLateGhost means nothing was queued and nothing is redrawn.
            if (current.Roster.AddLateGhost(playerId, characterId,
                                            deps.PlayerDisplayName?.Invoke(playerId),
                                            deps.PlayerSlotIndex?.Invoke(playerId) ?? -1) == null) { return; }
            current.Render();
        }

        /// <summary>
        /// Re-point a player's combatant at a new id. No-op if no encounter is running or
        /// nothing matches the old id.
        /// </summary>
        public void RekeyPlayer(string oldId, string newId)
        {
            VoteCombatSession current = running ? session : null;
            // Empty ids and a rename to the same id are ignored.
            if (current == null || string.IsNullOrEmpty(oldId) || string.IsNullOrEmpty(newId)
                || oldId == newId) { return; }
            bool renamed = current.Roster.Rekey(oldId, newId);
            // The engine's voter is rekeyed even when the roster had no match; kill xp, aliases
            // and cached ballots move only after a roster rename.
            current.Engine.RekeyVoter(oldId, newId);
            if (!renamed) { return; }
            current.RekeyKillXp(oldId, newId);
            current.AddAlias(oldId, newId);
            current.RekeyCachedBallots(oldId, newId);
            // The body under the old id is gone once the roster remaps; the new id needs
            // its own sprite.
            current.Stage.DespawnCombatant(oldId);
            VoteCombatRoster.Entry entry = current.Roster.Find(newId);
            CombatantSnapshot snapshot = current.SnapshotOf(newId);
            // A fighter is respawned from its fresh snapshot; otherwise a late ghost that was
            // already spawned is respawned. A ghost not yet spawned waits for StartTurn.
            if (entry != null && snapshot != null)
            {
                current.QueueSpawn(StageCombatant.FromSnapshot(
                    snapshot, entry.Slot, entry.GhostColor, entry.Source.EquipmentByPlacement, entry.Source.AllowQuestDrawing));
            }
            else if (current.Roster.FindLateGhost(newId) is VoteCombatRoster.LateGhost late && late.Spawned)
            {
                current.QueueSpawn(VoteCombatSession.StageCombatantOf(late));
            }
            current.Render();
        }

        /// <summary>Retire the encounter without finalizing it (the caller is tearing the stage down).</summary>
        public void Abort()
        {
            if (!running) { return; }
            // The controller flag is set even when no session exists, so the round loop and wait
            // helpers stop at their next check.
            aborted = true;
            VoteCombatSession current = session;
            if (current == null) { return; }
            current.Aborted = true;
            current.AbandonWaits = true;
            // Ballots stop first, then queued and running beats are dropped so nothing more plays
            // for this encounter.
            if (current.Receiver != null) { current.Receiver.AcceptingBallots = false; }
            current.ClearPendingBeats();
            current.SideBeats.StopAll();
        }

        public void Dispose()
        {
            // Dispose is idempotent; a second call returns at once.
            if (disposed) { return; }
            disposed = true;
            // Abort marks the run first, then EndSession retires it; a suspended Run will call
            // EndSession again from its finally, which the session guards absorb.
            Abort();
            EndSession(session);
        }

        private void Begin(VoteCombatEncounterSetup setup)
        {
            // A reused controller must not inherit the previous encounter's terminal facts.
            if (session != null)
            {
                // Unhooked so the replaced engine no longer forwards phase changes into
                // PhaseChanged.
                session.Engine.PhaseChanged -= OnEnginePhaseChanged;
                session.Dispose();
            }
            running = true;
            aborted = false;
            forceExpire = false;
            finalized = false;
            Outcome = null;
            Summary = null;
            EnterResult = null;
            questCardsDealt.Clear();
            matchupsOffered.Clear();

            // The overrides are applied right after construction so the first deal already uses
            // them.
            session = new VoteCombatSession(deps, setup);
            if (diceOverride != null) { session.SetDiceRoller(diceOverride); }
            if (randomOverride != null) { session.SetRandomSource(randomOverride); }
            session.Engine.PhaseChanged += OnEnginePhaseChanged;
            // The built-in dealer exists only when no Deal override is supplied; Deal uses exactly
            // one of the two.
            dealer = deps.Deal == null ? new CardDealer(deps.CardCatalog, setup.Seed) : null;
        }

        private void OnEnginePhaseChanged(VoteCombatPhase phase)
        {
            PhaseChanged?.Invoke(phase);
        }

        private StageEnterRequest BuildEnterRequest()
        {
            VoteCombatSession current = session;
            var fighters = new List<StageCombatant>();
            // Fighters without a snapshot are left out of the entrance.
            foreach (VoteCombatRoster.Entry entry in current.Roster.Fighters)
            {
                CombatantSnapshot snapshot = current.SnapshotOf(entry.Id);
                if (snapshot == null) { continue; }
                fighters.Add(StageCombatant.FromSnapshot(
                    snapshot, entry.Slot, entry.GhostColor, entry.Source.EquipmentByPlacement, entry.Source.AllowQuestDrawing));
            }
            // WhileEnterCovered is handed to the stage as a callback; the stage decides when to
            // run it during the entrance.
            return new StageEnterRequest(current.Setup.EncounterId, fighters, current.Setup.CombatEnvironments,
                current.Setup.EnvironmentId, current.Engine.Pile.ToSnapshot(), WhileEnterCovered,
                30f, current.Setup.ForceCardsOnly);
        }

        /// <summary>
        /// Runs while the stage entrance is covered: the board is shown and the encounter
        /// start is published.
        /// </summary>
        private IEnumerator WhileEnterCovered()
        {
            VoteCombatSession current = session;
            current.View.Show();
            current.Render();
            // The start handshake uses the same turn-start eligibility snapshot and sorted voter
            // rows as each turn advance.
            VoteCombatSession.Observe(current.Wire.PublishEncounterStart(
                VotersOf(VoterEligibilityPolicy.SnapshotAtTurnStart(Candidates()).Seats)));
            // An optional setup hook runs last, still under the entrance cover.
            if (current.Setup.WhileStageCovered != null) { yield return current.Setup.WhileStageCovered(); }
        }

        /// <summary>Handshake rows for a snapshot, sorted by player id.</summary>
        private static List<VoterWire> VotersOf(IEnumerable<VoterSeat> seats)
        {
            var list = new List<VoterWire>();
            foreach (VoterSeat seat in seats)
            {
                // Seats for which From returns null are dropped.
                VoterWire wire = VoterWire.From(seat, false);
                if (wire != null) { list.Add(wire); }
            }
            // Ordinal sort makes the published order independent of how the seats were enumerated.
            list.Sort((a, b) => string.CompareOrdinal(a.PlayerId, b.PlayerId));
            return list;
        }

        private List<VoterCandidate> Candidates()
        {
            var humans = new List<VoteCombatSeatBuilder.HumanFacts>();
            foreach (VoteCombatRoster.Entry entry in session.Roster.Humans)
            {
                // Each human contributes id, character id or null, and current hp; the builder
                // combines these with the extra-vote and joiner lookups from deps.
                humans.Add(new VoteCombatSeatBuilder.HumanFacts(
                    entry.Id, VoteCombatSeatBuilder.CharacterIdOrNull(entry.Model.Character), entry.Model.hp));
            }
            return VoteCombatSeatBuilder.Build(humans,
                deps.ExtraVotesFromItems, deps.IsAwaitingCustomization, deps.IsPendingJoiner);
        }

        // ---- One round ----------------------------------------------------------

        /// <summary>
        /// Start a new turn: late ghosts queued since the last boundary are seated and
        /// spawned, then a fresh electorate, a fresh deal of cards and a fresh countdown.
        /// The new-turn beat runs beside the voting phase when a side-beat host exists.
        /// </summary>
        private IEnumerator StartTurn()
        {
            VoteCombatSession current = session;
            // Pending beats from the previous round play before any seating, and either an outcome
            // or an abort during them ends the turn early.
            current.Sync(false);

            if (current.HasPendingBeats) { yield return current.PlayPendingBeats(); }
            if (current.Engine.Outcome != null) { yield break; }
            if (aborted) { yield break; }

            // Two passes: first every queued ghost not still joining is marked seated and queued
            // in the engine; ghosts still joining are retried at the next boundary.
            foreach (VoteCombatRoster.LateGhost ghost in current.Roster.LateGhosts)
            {
                if (!ghost.Seated && !IsStillJoining(ghost.Id))
                {
                    ghost.Seated = true;
                    current.Engine.QueueGhostSeat(ghost.Id, ghost.CharacterId);
                }
            }
            // Iterates a copy because each spawn yields, and a late joiner attached during that
            // yield would change the live list.
            foreach (VoteCombatRoster.LateGhost ghost in new List<VoteCombatRoster.LateGhost>(current.Roster.LateGhosts))
            {
                if (!ghost.Seated || ghost.Spawned) { continue; }
                ghost.Spawned = true;
                yield return current.Stage.SpawnCombatant(VoteCombatSession.StageCombatantOf(ghost));
            }

            // The encounter may have ended during a spawn beat.
            if (current.Engine.Outcome != null) { yield break; }
            if (aborted) { yield break; }
            // Aliases recorded by RekeyPlayer last only until the next turn boundary.
            current.ClearAliases();

            // The electorate is fixed from a fresh eligibility snapshot before cards are dealt,
            // and the same roster goes to both the deal and the engine.
            VoterRosterSnapshot roster = current.Engine.PrepareRoster(
                VoterEligibilityPolicy.SnapshotAtTurnStart(Candidates()));
            // The deal numbers the round one past the engine's current turn, for example 3 after
            // turn 2.
            int turn = current.Engine.CurrentTurn + 1;
            DealResult deal = Deal(turn, roster);

            // Tally events are muted while the engine starts the turn; the finally unmutes them
            // even if StartTurn throws.
            current.SuppressTallyEvents = true;
            try
            {
                current.Engine.StartTurn(deal.Cards, roster, current.Engine.Combatants);
            }
            finally
            {
                current.SuppressTallyEvents = false;
            }
            var countdown = new VoteCountdown(current.Setup.VoteWindowSeconds,
                current.Setup.AllVotedSeconds, 5f);
            // A pause requested earlier carries into the new countdown.
            if (paused) { countdown.Pause(); }
            current.Countdown = countdown;
            current.CurrentPlan = null;
            current.FrozenTable = null;
            current.ExecutingCardId = null;
            current.Execution.Clear();
            // Per-turn state is reset before ballots are accepted, so no stale plan, latch or
            // ballot carries into the new window.
            forceExpire = false;
            current.BallotSink.ResetTurn();
            current.Receiver.AcceptingBallots = true;
            current.ResetTallyBaseline();
            // The turn advance carries the new turn number, its cards and the voter rows taken
            // from the engine's seats.
            VoteCombatSession.Observe(current.Wire.PublishTurnAdvance(new TurnAdvanceWire(
                turn, current.TurnCards(), VotersOf(current.Engine.Turn.Seats.Values))));
            current.View.UpdateCountdown(VoteCombatCountdownState.From(countdown));
            current.Render();
            current.Reevaluate();
            IEnumerator newTurnBeat = Beside(
                current.View.ShowCallout(VoteCombatCallout.NewTurn(turn)),
                current.Stage.PlayNewTurn(turn));
            // With a side-beat host the turn returns immediately and voting runs during the beat;
            // without one the beat plays to its end first.
            if (current.SideBeats.HasHost)
            {
                // Voting opens now; the new-turn beat runs beside it.
                current.SideBeats.Start(newTurnBeat);
            }
            else { yield return newTurnBeat; }
        }

        /// <summary>
        /// <para>
        /// Whether a player is still awaiting customization or still pending as a joiner.
        /// </para>
        /// </summary>
        private bool IsStillJoining(string pid)
        {
            // Missing lookups count as false; the player is still joining if either lookup says
            // so.
            if (!(deps.IsAwaitingCustomization?.Invoke(pid) ?? false)) { return deps.IsPendingJoiner?.Invoke(pid) ?? false; }
            return true;
        }

        /// <summary>
        /// One round's cards: a controller override, or the built-in dealer.
        /// </summary>
        private DealResult Deal(int turn, VoterRosterSnapshot prepared)
        {
            VoteCombatSession current = session;
            VoteCombatEncounterSetup setup = current.Setup;
            // Matchups need a plan that allows them; otherwise the request gets no definitions and
            // a chance of 0.
            bool matchupsOn = setup.Plan != null && setup.Plan.AllowMatchup;

            // The no-repeat lists lead with what the encounter already carried in and
            // then cover this run's own draws. Fresh lists every deal.
            var usedMatchups = new List<string>(setup.UsedMatchupIds);
            usedMatchups.AddRange(matchupsOffered);
            var usedQuestCards = new List<string>(setup.UsedQuestCardIds);
            usedQuestCards.AddRange(questCardsDealt);

            var request = new DealRequest(
                turn, current.Engine.Combatants, prepared,
                setup.PlayerHandSizeOn(turn), setup.EnemyHandSizeOn(turn),
                current.Engine.Pile.ToSnapshot(), setup.FamilyByCatalogId,
                matchupsOn ? deps.Matchups : Array.Empty<MatchupDefinition>(),
                matchupsOn ? setup.Plan.MatchupChance : 0,
                usedMatchups, usedQuestCards,
                deps.CompanionPicker ?? DefaultCompanionPick, current.Random);

            DealResult result = deps.Deal != null ? deps.Deal(request) : dealer.Deal(request);
            // A null result becomes a DealResult built from four nulls.
            result = result ?? new DealResult(null, null, null, null);
            // Ids are recorded once each, so a repeated offer does not grow the no-repeat lists.
            if (!string.IsNullOrEmpty(result.MatchupId) && !matchupsOffered.Contains(result.MatchupId)) { matchupsOffered.Add(result.MatchupId); }
            foreach (string id in result.OncePerQuestDealt)
            {
                if (!questCardsDealt.Contains(id)) { questCardsDealt.Add(id); }
            }
            return result;
        }

        /// <summary>
        /// The fallback companion driver. Deterministic per (encounter, round, companion);
        /// it may answer null.
        /// </summary>
        private CompanionPick DefaultCompanionPick(CombatantSnapshot companion)
        {
            VoteCombatSession current = session;
            CombatantModel model = current?.Roster.ModelOf(companion?.Id);
            // No model or no listed actions means no pick.
            if (model?.availableActions == null || model.availableActions.Count == 0) { return null; }

            var candidates = new List<ActionDefinition>();
            foreach (string actionId in model.availableActions)
            {
                // Empty action ids and ids the lookup cannot resolve are dropped.
                ActionDefinition action = string.IsNullOrEmpty(actionId) ? null : deps.ActionLookup(actionId);
                if (action != null) { candidates.Add(action); }
            }
            if (candidates.Count == 0) { return null; }

            var friends = new List<CombatantModel>();
            var foes = new List<CombatantModel>();
            foreach (VoteCombatRoster.Entry fighter in current.Roster.Fighters)
            {
                // Dead fighters are ignored; every non-enemy fighter, including the companion
                // itself, counts as a friend.
                if (fighter.Model.hp <= 0) { continue; }
                (fighter.Source.Side == CombatSide.Enemy ? foes : friends).Add(fighter.Model);
            }

            ActionDefinition chosen = CombatActionHeuristics.ChooseAction(
                new System.Random(current.Setup.Seed + current.Engine.CurrentTurn * 7919
                                  + StableHash.Of(companion.Id)),
                model, foes, friends, candidates, null);
            if (chosen == null) { return null; }

            // One target type per non-null step, in step order.
            var targets = new List<TargetType>();
            if (chosen.steps != null)
            {
                foreach (ActionStep step in chosen.steps)
                {
                    if (step != null) { targets.Add(step.targetType); }
                }
            }
            return CompanionPick.For(chosen.id, targets);
        }

        // ---- Voting -------------------------------------------------------------

        /// <summary>
        /// The voting window: pending beats, re-evaluation requests, the all-voted
        /// collapse, the force-expire hook and the countdown ticks; then the vote is
        /// locked and the execution plan frozen.
        /// </summary>
        private IEnumerator Voting()
        {
            VoteCombatSession current = session;
            VoteCountdown c = current.Countdown;
            bool forced = false;
            // One pass per frame: beats, reevaluation, collapse check and latch, then the clock
            // advances and the loop yields.
            for (;;)
            {
                if (aborted || current.Engine.Outcome != null) { yield break; }
                if (current.HasPendingBeats)
                {
                    // Without a host pending beats block the loop; with a host they start only
                    // when no side beat is running.
                    if (!current.SideBeats.HasHost) { yield return current.PlayPendingBeats(); }
                    else if (current.SideBeats.RunningCount == 0) { current.SideBeats.Start(current.PlayPendingBeats()); }
                }
                if (aborted || current.Engine.Outcome != null) { yield break; }
                bool reeval = current.BallotSink.TakeReevaluateRequest();
                if (reeval) { current.Reevaluate(); }
                // Collapse is tried only in the Voting phase, when the engine says everyone is
                // ready or no seat left can still vote.
                if (current.Engine.Phase == VoteCombatPhase.Voting
                    && (current.Engine.ReadyToCollapse() || NobodyCanVote(current.Engine.Turn)))
                {
                    Collapse();
                }
                // A latch raised this frame ends the loop before the clock advances.
                if (forceExpire) { forced = true; break; }

                // A negative frame delta is clamped to zero so the clock never runs backwards.
                CountdownTick tick = c.Advance(Math.Max(0f, deps.DeltaTime()));
                current.View.UpdateCountdown(VoteCombatCountdownState.From(c));
                if (tick.DisplayChanged) { current.Render(); }
                if (tick.ShouldPlayTickSfx) { current.Cue(VoteCombatSfxCue.LastSecondsTick); }
                if (c.Expired) { break; }
                yield return null;
            }
            // Cleared here so a latch raised during the last frame cannot end the next window.
            forceExpire = false;

            current.StopCue(VoteCombatSfxCue.CollapseDrumroll);
            // The crash cue marks a natural collapse; a forced expiry only stops the drumroll.
            if (c.Collapsed && !forced) { current.Cue(VoteCombatSfxCue.CollapseCrash); }
            // The clock and ballots are closed before the engine freezes the plan.
            c.Close();
            current.Receiver.AcceptingBallots = false;

            ExecutionPlan plan = current.Engine.CloseVoting();
            current.CurrentPlan = plan;
            // The frozen table is taken right after CloseVoting, from the engine's state at lock
            // time.
            current.FrozenTable = VoteCombatViewStateBuilder.Freeze(current.Engine);
            VoteCombatSession.Observe(current.Wire.PublishVoting(false));
            current.Cue(VoteCombatSfxCue.VotesLocked);
            current.Execution.Clear();
            // Execution views are keyed by card id; entries with no card are skipped and a
            // repeated card id keeps the last entry.
            foreach (ExecutionEntry entry in plan.Entries)
            {
                if (entry?.Card != null)
                {
                    current.Execution[entry.Card.CardId] = CardExecutionView.ForEntry(entry);
                }
            }
            current.View.UpdateCountdown(VoteCombatCountdownState.From(c));
            current.Render();
        }

        /// <summary>Enter lockdown and collapse the countdown.</summary>
        private void Collapse()
        {
            VoteCombatSession current = session;
            VoteCountdown c = current?.Countdown;
            // Does nothing without a countdown or when the engine refuses lockdown, so only the
            // call that enters lockdown collapses the clock.
            if (c == null || !current.Engine.EnterLockdown()) { return; }
            c.Collapse();
            current.View.UpdateCountdown(VoteCombatCountdownState.From(c));
            current.Render();
            current.View.OnAllVotedCollapse();
        }

        /// <summary>
        /// True when every seat that has not voted is exempt from the gate. A missing turn
        /// never collapses.
        /// </summary>
        internal static bool NobodyCanVote(TurnState turn)
        {
            if (turn == null) { return false; }
            foreach (KeyValuePair<string, VoterSeat> pair in turn.Seats)
            {
                // A seat blocks the collapse only if it has not voted and is not exempt. For
                // example, A voted and B exempt gives true; an empty seat table also gives true.
                if (turn.HasVotes(pair.Key) || !VoterEligibilityPolicy.IsExemptFromGate(pair.Value, turn)) { return false; }
            }
            return true;
        }

        // ---- Execution ----------------------------------------------------------

        private IEnumerator Execute()
        {
            VoteCombatSession current = session;
            // Side beats still running from voting are drained, with the 30-second cap, before
            // execution starts.
            yield return AwaitSideBeats();
            if (aborted || current.Engine.Outcome != null) { yield break; }

            // The execution-start beat plays only when the plan has at least one active entry.
            if (HasActiveEntries(current.CurrentPlan))
            {
                yield return current.Stage.PlayExecutionStart();
            }
            if (aborted || current.Engine.Outcome != null) { yield break; }

            var executor = new CardExecutor(current);
            // The executor polls the abort flag; the plan is cleared afterwards.
            yield return executor.Run(current.CurrentPlan, () => aborted);
            current.CurrentPlan = null;
        }

        private static bool HasActiveEntries(ExecutionPlan plan)
        {
            if (plan == null) { return false; }
            // Returns on the first active entry without walking the rest.
            foreach (ExecutionEntry entry in plan.ActiveEntries) { return true; }
            return false;
        }

        /// <summary>
        /// Poison, status ticks and status removals, applied one instruction at a time.
        /// Non-human combatants keep their stun here.
        /// </summary>
        private IEnumerator EndOfRound()
        {
            VoteCombatSession current = session;
            current.Sync(false);

            // Each instruction applies to one combatant; no-ops and combatants missing or already
            // at 0 hp are skipped.
            foreach (EndOfRoundInstruction instruction in current.Engine.EndOfRound().Instructions)
            {
                if (instruction == null || instruction.IsNoOp) { continue; }
                string id = instruction.CombatantId;
                VoteCombatRoster.Entry entry = current.Roster.Find(id);
                CombatantModel model = entry?.Model;
                if (model == null || model.hp <= 0) { continue; }
                // Non-human combatants are treated as ghosts here; their Stunned status is neither
                // ticked nor removed.
                bool ghost = !entry.Source.IsHuman;

                if (instruction.PoisonDamage > 0)
                {
                    // Invincibility blocks poison damage entirely and shows a float instead.
                    if (model.HasStatus(StatusAilmentType.Invincible))
                    {
                        current.Stage.ShowFloat(id, current.T("combat.invincible"), StageFloatStyle.Generic);
                    }
                    else
                    {
                        current.Mutator.Damage(id, instruction.PoisonDamage);
                        current.Stage.ShowFloat(id, current.T("combat.poisoned"), StageFloatStyle.Generic);
                    }
                }

                foreach (StatusAilmentType type in instruction.StatusesToTick)
                {
                    if (ghost && type == StatusAilmentType.Stunned) { continue; }
                    // A tick needs the status to be present; removals below are sent regardless.
                    if (model.HasStatus(type)) { deps.Stats.TickSingleStatus(id, type); }
                }
                foreach (StatusAilmentType type in instruction.StatusesToRemove)
                {
                    if (ghost && type == StatusAilmentType.Stunned) { continue; }
                    current.Mutator.RemoveStatus(id, type);
                }
            }

            // A final sync and render, then any beats queued by the damage play before the round
            // ends.
            current.Sync(false);
            current.Render();
            yield return current.PlayPendingBeats();
        }

        // ---- Outcome --------------------------------------------------------------

        /// <summary>
        /// Close the vote, drain the side beats, finalize, then play the revives, the
        /// flee runs and the end beat for the outcome.
        /// </summary>
        private IEnumerator OutcomeFlow(EncounterOutcome outcome)
        {
            VoteCombatSession current = session;
            // Clears the flag that ForceOutcome and Abort raise before the ending beats play.
            current.AbandonWaits = false;
            current.CurrentCard = null;
            current.ExecutingCardId = null;
            current.CurrentPlan = null;
            if (current.Receiver != null) { current.Receiver.AcceptingBallots = false; }
            // An outcome can land with the window still open: the vote is over, so the
            // lock is too.
            if (current.Countdown != null && current.Countdown.Close())
            {
                VoteCombatSession.Observe(current.Wire.PublishVoting(false));
                current.View.UpdateCountdown(VoteCombatCountdownState.From(current.Countdown));
            }

            yield return AwaitSideBeats();
            if (current.HasPendingBeats) { yield return current.PlayPendingBeats(); }

            // Finalize runs before any ending beat; an abort after this point still leaves Outcome
            // and Summary set.
            Finalize(outcome);
            if (aborted) { yield break; }
            // A Loss plays no revives.
            IReadOnlyList<string> revived = outcome.Result == CombatResult.Loss || Summary == null
                ? Array.Empty<string>() : Summary.RevivedIds;

            if (outcome.Result == CombatResult.Flee)
            {
                yield return PlayRevives(revived);
                if (aborted) { yield break; }
                // Fleers are the living players plus revived ids not already listed.
                var fleers = AliveIds(CombatSide.Player);
                foreach (string id in revived) { if (!fleers.Contains(id)) { fleers.Add(id); } }
                yield return current.Stage.PlayFlee(CombatSide.Player, fleers);
            }
            else
            {
                // On a win where the enemies fled, the survivors' flee plays before any revive.
                if (outcome.Result == CombatResult.Win && outcome.EnemiesFled)
                {
                    yield return current.Stage.PlayFlee(CombatSide.Enemy, outcome.SurvivedIds);
                    if (aborted) { yield break; }
                }
                yield return PlayRevives(revived);
            }
            if (aborted) { yield break; }
            yield return Beside(current.View.ShowCallout(VoteCombatCallout.ForOutcome(outcome)),
                current.Stage.PlayEndBeat(outcome));
        }

        private IEnumerator PlayRevives(IReadOnlyList<string> ids)
        {
            foreach (string id in ids)
            {
                // Checked before each revive, so an abort stops the sequence between beats.
                if (aborted) { yield break; }
                yield return session.Stage.PlayRevive(id);
            }
        }

        /// <summary>
        /// The end state — latched once. On a win the loot is split evenly across the
        /// living humans; otherwise the pile is returned as unclaimed. Builds the summary
        /// and plays the loot feedback.
        /// </summary>
        private void Finalize(EncounterOutcome outcome)
        {
            if (finalized || outcome == null) { return; }
            finalized = true;
            VoteCombatSession current = session;

            // Ordinal keys match the ordinal comparisons used for player ids elsewhere.
            var paid = new Dictionary<string, int>(StringComparer.Ordinal);
            var payItems = new Dictionary<string, IReadOnlyDictionary<string, int>>(StringComparer.Ordinal);
            var unclaimed = new LootPileSnapshot(0, null);
            var awarded = new List<string>();

            // Only a win pays out; otherwise the whole pile goes back untouched.
            List<string> claimants = outcome.Result == CombatResult.Win ? AliveHumanIds() : new List<string>();
            if (claimants.Count > 0)
            {
                // The split uses the session's random source, so a SetRandomSource override
                // affects who receives which share.
                IReadOnlyList<LootAllocation> payouts = current.Engine.Pile.SplitEvenly(claimants, current.Random);
                foreach (LootAllocation pay in payouts)
                {
                    // Gold and each item stack are granted per recipient, and the item map is
                    // copied for the summary.
                    if (pay.Gold > 0) { current.Deps.Economy.GiveGold(new[] { pay.RecipientId }, pay.Gold); paid[pay.RecipientId] = pay.Gold; }
                    if (pay.Items.Count > 0)
                    {
                        foreach (KeyValuePair<string, int> item in pay.Items)
                        {
                            current.Deps.Economy.GiveItem(new[] { pay.RecipientId }, item.Key, item.Value);
                        }
                        payItems[pay.RecipientId] = CopyOf(pay.Items);
                    }
                    // Only recipients who got gold or at least one item count toward the loot
                    // cues.
                    if (pay.Gold > 0 || pay.Items.Count > 0) { awarded.Add(pay.RecipientId); }
                }
            }
            else
            {
                // With no claimants, including a win with no living human, the pile goes into the
                // summary as unclaimed and is emptied.
                unclaimed = current.Engine.Pile.ToSnapshot();
                current.Engine.Pile.Clear();
            }

            var ghosts = new List<string>();
            // Ghost ids no longer in the roster, such as a departed player's, are dropped from the
            // summary.
            foreach (string id in outcome.GhostIds)
            {
                if (current.Roster.Find(id) != null) { ghosts.Add(id); }
            }
            var humans = new List<CombatantModel>();
            foreach (VoteCombatRoster.Entry human in current.Roster.Humans) { humans.Add(human.Model); }

            var killXp = new Dictionary<string, int>(StringComparer.Ordinal);
            // Copied so the summary keeps the kill xp as it stood at finalize time.
            foreach (KeyValuePair<string, int> pair in current.KillXp) { killXp[pair.Key] = pair.Value; }

            Outcome = outcome;
            Summary = new VoteCombatEncounterSummary(outcome, paid, payItems, unclaimed, killXp, ghosts, humans,
                BuildReport(outcome));

            current.SyncStagePile();
            current.Render();

            if (awarded.Count > 0)
            {
                // One coin cue per awarded recipient, at most 5: three recipients play 3, eight
                // play 5.
                for (int i = 0, n = Math.Min(awarded.Count, 5); i < n; i++)
                {
                    current.Cue(VoteCombatSfxCue.LootCoin);
                }
                current.Cue(VoteCombatSfxCue.LootTinkle);
                // Grab and gold floats are shown only for recipients who received gold.
                foreach (KeyValuePair<string, int> pair in paid)
                {
                    current.Stage.ShowLootGrab(pair.Key, pair.Value);
                    current.Stage.ShowFloat(pair.Key, "+" + pair.Value, StageFloatStyle.Gold);
                }
            }
            // The event fires last, after the summary, pile sync and loot feedback.
            ResultFinalized?.Invoke(outcome);
        }

        private EncounterOutcomeReport BuildReport(EncounterOutcome outcome)
        {
            VoteCombatSession current = session;
            var deads = new List<string>();
            var survivors = new List<string>();
            var killedQuestIds = new List<string>();
            // Ids no longer in the roster are skipped; killed enemies with a quest character id
            // also feed the quest list.
            foreach (string id in outcome.KilledIds)
            {
                VoteCombatRoster.Entry entry = current.Roster.Find(id);
                if (entry == null) { continue; }
                deads.Add(entry.DisplayName);
                if (!string.IsNullOrEmpty(entry.Source.QuestCharacterId))
                { killedQuestIds.Add(entry.Source.QuestCharacterId); }
            }
            foreach (string id in outcome.SurvivedIds)
            {
                VoteCombatRoster.Entry entry = current.Roster.Find(id);
                if (entry != null) { survivors.Add(entry.DisplayName); }
            }
            return new EncounterOutcomeReport(outcome.Result, outcome.EnemiesFled, deads, survivors,
                killedQuestIds);
        }

        private List<string> AliveHumanIds()
        {
            var list = new List<string>();
            foreach (VoteCombatRoster.Entry human in session.Roster.Humans)
            {
                // Living-ness comes from the session, not the roster model.
                if (session.IsAlive(human.Id)) { list.Add(human.Id); }
            }
            return list;
        }

        private List<string> AliveIds(CombatSide side)
        {
            var list = new List<string>();
            foreach (CombatantSnapshot snapshot in session.Engine.Combatants)
            {
                // Only non-null, living snapshots on the given side are listed.
                if (snapshot is { Side: var s, IsAlive: true } && s == side) { list.Add(snapshot.Id); }
            }
            return list;
        }

        /// <summary>
        /// Builds an independent ordinal-keyed dictionary so the summary does not share the
        /// payout's map.
        /// </summary>
        private static Dictionary<string, int> CopyOf(IReadOnlyDictionary<string, int> source)
        {
            var copy = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> pair in source) { copy[pair.Key] = pair.Value; }
            return copy;
        }

        /// <summary>
        /// Play a beat to its end with a side beat running beside it, then wait for the
        /// side beat (bounded). Without a host — or with no side beat — the two run one
        /// after the other.
        /// </summary>
        private IEnumerator Beside(IEnumerator main, IEnumerator side)
        {
            VoteCombatSideBeats beats = session?.SideBeats;
            // Without a host or a side beat, main plays first and side afterwards.
            if (beats == null || !beats.HasHost || side == null)
            {
                if (main != null) { yield return main; }
                if (side != null) { yield return side; }
                yield break;
            }

            // The side beat starts before main plays, then the wait on it is capped at 30 seconds.
            VoteCombatSideBeats.Beat beat = beats.Start(side);
            if (main != null) { yield return main; }
            yield return AwaitBeat(beat);
        }

        /// <summary>
        /// Yield until the running side beats drain, capped at 30 seconds; past the cap
        /// the remaining beats are stopped.
        /// </summary>
        private IEnumerator AwaitSideBeats()
        {
            VoteCombatSideBeats beats = session?.SideBeats;
            if (beats == null || !beats.HasHost) { yield break; }
            // Time is added after each yielded frame, using the clamped delta.
            float waited = 0f;
            while (beats.RunningCount > 0 && !aborted && waited < 30f)
            {
                yield return null;
                waited += Math.Max(0f, deps.DeltaTime());
            }
            // After an abort the remaining beats are left alone; only a timeout stops them here.
            if (!aborted && beats.RunningCount > 0) { beats.StopAll(); }
        }

        private IEnumerator AwaitBeat(VoteCombatSideBeats.Beat beat)
        {
            float waited = 0f;
            // Ends when the beat finishes, the run aborts or 30 seconds of clamped delta pass.
            while (beat != null && !beat.IsDone && !aborted && waited < 30f)
            {
                yield return null;
                waited += Math.Max(0f, deps.DeltaTime());
            }
            if (beat != null && !beat.IsDone && !aborted)
            {
                // Past the cap the beat is stopped so it never holds the round.
                session?.SideBeats.Stop(beat);
            }
        }
    }
}
