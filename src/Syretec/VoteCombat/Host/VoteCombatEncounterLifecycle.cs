using System;
using System.Collections;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Data;
using Syretec.VoteCombat.Stage;
using Syretec.VoteCombat.UI;
using Syretec.VoteCombat.Wire;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    /// <summary>The encounter's whole life: build the tableau + spawn the enemies, hand control to the
    /// shared controller, and — when it ends — read its report, tear down, and hand control back to the
    /// normal host, which owns XP, despawn, and quest handoff.</summary>
    public sealed class VoteCombatEncounterLifecycle
    {
        public const float DefaultResultNarrationHoldSeconds = 2.5f;

        private readonly IVoteCombatEncounterHost host;
        private readonly CombatOutcomeHandler outcomeHandler;

        // ── per-encounter state ───────────────────────────────────────────────
        private readonly List<string> encounterScopedIds = new List<string>();
        private readonly List<CombatantModel> fightingHumans = new List<CombatantModel>();
        private readonly HashSet<string> questCardsUsed = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> matchupsUsed = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<string> enemyNames = new List<string>();
        private object memoryQuest;

        private RunState state = RunState.Idle;
        private bool paused;
        private bool bracketOpen;
        private bool abortRequested;
        private int encounterIndex;
        private VoteCombatController controller;
        private IVoteCombatStage stage;
        private IVoteCombatHostView view;
        /// <summary>Bumped on every fresh encounter AND on every forced reset. A coroutine graph still
        /// alive from an OLDER run can never leak into the new one: every laziness seam re-reads this
        /// generation tag instead of trusting a delegate captured at start.</summary>
        private int generation;
        private IVoteCombatWirePublisher wire;
        private EncounterOutcomeReport controllerReport;
        private bool exitStarted;
        private bool reconciled;
        private bool handedBack;

        /// <summary>How long the result card holds before the story popup, before combat speed scaling.</summary>
        public float ResultNarrationHoldSeconds { get; set; } = DefaultResultNarrationHoldSeconds;

        public float VoteWindowSeconds { get; set; } = 60f;
        public float AllVotedSeconds { get; set; } = 3f;

        public event Action<VoteCombatController> EncounterStarted;
        public event Action ResultFinalized;

        public Func<IVoteCombatStage> StageFactory { get; set; }
        public Func<IVoteCombatHostView> ViewFactory { get; set; }
        public Func<IReadOnlyList<CharacterId>, System.Threading.Tasks.Task> PrewarmCharacters { get; set; }

        public Func<DealRequest, DealResult> DealOverride { get; set; }
        public IDiceRoller DiceOverride { get; set; }
        public IRandomSource RandomOverride { get; set; }
        public Func<string, ActionDefinition> ActionLookup { get; set; }
        public IReadOnlyList<VoteCardDefinition> CardCatalog { get; set; }
        public IReadOnlyList<MatchupDefinition> Matchups { get; set; }
        public IEnemyCatalog EnemyCatalog { get; set; }
        public IReadOnlyList<BalanceRow> BalanceRows { get; set; }
        public IReadOnlyList<TierDefinition> Tiers { get; set; }
        public IReadOnlyList<EnemyFamilyDefinition> EnemyFamilies { get; set; }
        /// <summary>Tutorial only: the tutorial's single fixed card, no variant rotation.</summary>
        public bool ForceCardsOnly { get; set; }

        public bool IsActive => state != RunState.Idle;
        /// <summary>Fighting = the dimmed view + round UI exist; Closing = the outcome is doing its work
        /// and the surfaces are being torn down.</summary>
        public bool IsFighting => state == RunState.Fighting;
        public VoteCombatController ActiveController => state == RunState.Fighting ? controller : null;
        public VoteCombatController LastController { get; private set; }
        public EncounterPlan LastPlan { get; private set; }
        public int EncounterIndex => encounterIndex;

        public VoteCombatEncounterLifecycle(IVoteCombatEncounterHost host, CombatOutcomeHandler outcomeHandler)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
            this.outcomeHandler = outcomeHandler ?? throw new ArgumentNullException(nameof(outcomeHandler));
        }

        /// <summary>Warms the enemies the planner will very likely roll for the next encounter (the
        /// roster is already on the table), so their kit is cached before the dice land.</summary>
        public void Prewarm(CheckCombatResult check)
        {
            var prewarm = PrewarmCharacters;
            // Prewarming is optional: with no PrewarmCharacters hook set, nothing is planned or
            // loaded.
            if (prewarm == null) return;
            // Prewarm is best effort. A throw while building the roster or planning is logged as a
            // warning and never reaches the caller.
            try
            {
                var roster = BuildRoster(check?.EnemyCombatants);
                // Uses the same seed that EncounterRoutine will use (room code plus encounterIndex
                // + 1), so the planner rolls the same enemies it will roll when the fight begins.
                int seed = StableHash.CombatSeed(host.RoomCode, encounterIndex + 1);
                // Counts the CPU allies that will fill the party, so the prewarmed plan is
                // balanced for the same party size the fight will use.
                int size = roster.BalancePartySize + CpuCombatAllies.Needed(roster.BalancePartySize);
                // The planner needs a party of at least one. An empty roster with no allies is
                // treated as a party of one.
                var plan = PlanEncounter(Math.Max(1, size), check, seed);
                var ids = new List<CharacterId>();
                foreach (var enemy in plan.Enemies)
                {
                    // An enemy kind can appear more than once in a plan, but each character id is
                    // warmed only once.
                    if (enemy != null && !ids.Contains(enemy.CharacterId)) ids.Add(enemy.CharacterId);
                }
                // Nobody awaits the prewarm task. ObserveTask only logs it if it faults.
                ObserveTask(prewarm(ids), "prewarm");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[VoteCombatEncounterLifecycle] Prewarm skipped: {e.Message}");
            }
        }

        /// <summary>Starts the fight loop on the caller's runner; an in-flight encounter is forcibly settled
        /// first (inflight closeout happens BEFORE anything new touches game state).</summary>
        public void Begin(CheckCombatResult check)
        {
            // ForceReset bumps the generation, so the old run's coroutines stop acting before the
            // new run claims any shared state.
            if (IsActive) ForceReset("A new encounter started while the previous one was still active");
            host.Runner.StartCoroutine(RunEncounter(check));
        }

        /// <summary>The whole fight, start to finish. Returns to Idle no matter HOW it ended.</summary>
        public IEnumerator RunEncounter(CheckCombatResult check)
        {
            // A direct caller that skips Begin while a run is active gets a no-op. Only Begin
            // force-resets a running encounter.
            if (IsActive) yield break;
            // This run's generation tag. Each isCurrent check compares against it, so a run that
            // has been superseded stops acting.
            int run = ++generation;
            state = RunState.Fighting;
            abortRequested = false;
            ResetEncounterProgress(check);
            Exception fault = null;
            try
            {
                // The WHOLE fight-and-settle body runs under one breaker (VoteCombatRoutineGuard): a
                // throw mid-encounter ends THAT encounter with a normal settle instead of leaking the
                // dimmed set and a stuck lock. A stale generation skips the settle — the superseding
                // encounter owns the game by then.
                yield return VoteCombatRoutineGuard.Run(
                    EncounterRoutine(check, run),
                    captured => { fault = captured; },
                    keepRunning: () => generation == run);
                // The fault path tears down only when this run is still current and has not
                // already returned to Idle. A superseded run leaves teardown to its successor.
                if (fault != null && generation == run && state != RunState.Idle)
                {
                    Debug.LogError(
                        $"[VoteCombatEncounterLifecycle] The encounter faulted; tearing it down and handing the story back: {fault}");
                    Exception teardownFault = null;
                    yield return VoteCombatRoutineGuard.Run(
                        TearDownWithoutOutcome(run),
                        captured => { teardownFault = captured; },
                        keepRunning: () => generation == run);
                    if (teardownFault != null)
                        Debug.LogError($"[VoteCombatEncounterLifecycle] The fault teardown faulted too: {teardownFault}");
                }
            }
            finally
            {
                // The COMMON settle: a caller that stopped this coroutine (stage switch, host leaving) or
                // any path above that did not settle still ends the encounter SOMEWHERE.
                if (generation == run && state != RunState.Idle)
                    ForceReset("The encounter ended while still active", true);
            }
        }

        private IEnumerator EncounterRoutine(CheckCombatResult check, int run)
        {
            // The encounter's WHOLE setup — the planning, dealing, pool filtering — happens before the
            // first await: the screen reveal, then the vote window.
            var roster = BuildRoster(check?.EnemyCombatants);
            int size = roster.BalancePartySize + CpuCombatAllies.Needed(roster.BalancePartySize);
            var plan = PlanEncounter(Math.Max(1, size), check, StableHash.CombatSeed(host.RoomCode, encounterIndex + 1));
            LastPlan = plan;
            var player = VoteCombatPresentation.TableauMember(host);
            var enemies = CreateEnemies(plan, encounterIndex + 1);
            // How many CPU allies are needed depends on the player model and the enemies already
            // created, so allies must be made after the enemies.
            var allies = CreateCpuAllies(CpuCombatAllies.Needed(player.Model, enemies),
                                         encounterIndex + 1);
            encounterIndex++;
            var frame = VoteCombatPresentation.Frame();

            var stageInstance = StageFactory != null
                ? StageFactory()
                : new VoteCombatStage(host.CombatantViewPools);
            var viewInstance = ViewFactory != null
                ? ViewFactory()
                : VoteCombatHostView.Create(host.RunnerCanvas,
                                         new VoteCombatHostViewActions(
                                             castNameOf: name => host.CastName(name),
                                             chooseItem: (receiver, toolbox, done) =>
                                                 host.RunVoteCombatItem(receiver, toolbox, done),
                                             useUtility: (utility, done) =>
                                                 host.UseVoteCombatUtilityItem(utility, done)),
                                         new CombatItemHud(host.Mouse));
            // The wire key comes from the room code. A null room code is hashed as an empty string
            // so that StableHash.Of never receives null.
            var wireInstance = host.BeginCombatWire(StableHash.Of(host.RoomCode ?? string.Empty), null);
            stage = stageInstance;
            view = viewInstance;
            wire = wireInstance;
            // Keeps a fallback list of humans for settles that happen before or without a
            // controller Summary.
            fightingHumans.Add(player.Model);

            var deps = BuildDeps(stageInstance, viewInstance, wireInstance, host.BeginCombatEconomy());
            VoteCombatController running;
            try
            {
                running = new VoteCombatController(plan, new VoteCombatTableau(player, allies, enemies),
                    frame, host.CameraDistance, () => paused, VoteWindowSeconds, AllVotedSeconds, deps);
                controller = running;
                // This subscription must be removed again by ReleaseEncounter. Otherwise a
                // finished controller could still write controllerReport.
                running.ResultFinalized += OnResultFinalized;
                LastController = running;
                ObserveTask(running.StageScene.WarmEntriesAsync(host.Cancel), "stage prewarm");
                // Late joiner: the controller notices humans.Count vs player.Id at call time.
                host.PublishCombatStarted(player);
                EncounterStarted?.Invoke(running);
                running.Enter();
            }
            catch (Exception e)
            {
                // Construction / Enter threw: nothing else may fire. The surfaces are disposed, the
                // combat state is cleared and the ambient track is switched back on.
                Debug.LogWarning($"[VoteCombatEncounterLifecycle] controller/enter fault: {e.Message}");
                Try(() => stageInstance.Dispose(), "stage dispose");
                Try(() => viewInstance.Dispose(), "view dispose");
                // ReleaseEncounter runs after both Dispose calls, because it nulls the stage and
                // view fields. The local references are what get disposed.
                ReleaseEncounter();
                Try(host.ClearCombatState, "combat state clear");
                Try(host.PlayAmbient, "ambient track");
                // Nothing came up and the party never fought: hand the story back so it does not
                // strand forever.
                if (host.CurrentState == GameState.Combat)
                    host.SetGameState(GameState.ReadingPrompt);
                // Setting state to Idle with no ForceReset keeps RunEncounter's finally block from
                // settling a second time.
                ClearWireOnce();
                state = RunState.Idle;
                yield break;
            }

            IEnumerator running_;
            try
            {
                // A coverage fault must neither undo the already-entered vote nor strand the host.
                yield return VoteCombatRoutineGuard.Run(
                    WhileEnterCovered(run),
                    _ => { },
                    keepRunning: () => generation == run);

                // The tutorial narration only plays when a human speaker is present. Without one,
                // the run goes straight to waiting on the result.
                if (running.UsesTutorialFallback
                    && host.HumanStreamSpeaker != null)
                {
                    yield return VoteCombatRoutineGuard.Run(
                        VoteCombatTutorial.Narrate(host.Speak),
                        _ => { },
                        keepRunning: () => generation == run);
                }

                // The controller's wait is pumped by hand rather than yielded as a whole, so that
                // the finally block below runs if this routine is stopped part-way.
                running_ = running.When(
                    VoteCombatController.PhaseInstant(VoteCombatPhase.ResultDisplay));
                while (running_.MoveNext()) yield return running_.Current;
            }
            finally
            {
                // A GameState/scene teardown STOPS this routine right here: abort IN PLACE (no yields)
                // so the vote window, round motion and result screen cannot keep firing against a dead
                // scene later.
                if (running != null && running.Phase != VoteCombatPhase.ResultDisplay)
                {
                    // Sets abortRequested for the log in the teardown tail. The controller is then
                    // aborted directly, because Abort() returns early once the state has left
                    // Fighting.
                    Abort();
                    running.Abort();
                }
            }

            // No finalized result: the encounter closes through the shared abort tail.
            if (controllerReport == null)
            {
                yield return TearDownWithoutOutcome(run);
                yield break;
            }

            // Post-result hand-back: the settle runs under the stage's exit cover, then the host-owned
            // beat hands the story back.
            var report = controllerReport;
            // The controller's Summary roster is preferred. The snapshot of fightingHumans covers
            // a controller that produced no Summary.
            var humans = running.Summary?.Humans
                         ?? fightingHumans.ToArray();
            var heldStage = stage;
            // exitStarted guards against running the stage exit twice if another tail has already
            // begun it.
            if (heldStage != null && !exitStarted)
            {
                exitStarted = true;
                yield return heldStage.Exit(new StageExitRequest(
                    running.Outcome,
                    whileCovered: () => WhileExitCovered(run, report, humans)));
            }
            // Runs the settle again after the covered exit. This also covers a missing stage or an
            // exit that never invoked whileCovered. Reconcile and the bracket are idempotent, so
            // the repeat is harmless.
            SettleOwed(report, humans);
            ReleaseEncounter();
            Try(host.PlayAmbient, "ambient track");
            yield return VoteCombatRoutineGuard.Run(
                outcomeHandler.ContinueAfterEncounterRoutine(
                    report,
                    AfterHandBack,
                    shouldEnterNextState: () => host.CurrentState == GameState.Combat,
                    phoneHoldSeconds: ResultCardHoldSeconds()),
                _ => { },
                keepRunning: () => generation == run);
            ClearWireOnce();
            // Setting Idle only at the very end keeps IsActive true through the handoff, so Begin
            // will force-reset a fight that is still closing.
            state = RunState.Idle;
        }

        // ── mid-encounter events ─────────────────────────────────────────────

        public void HandlePlayerLeaving(string playerId)
        {
            if (!IsFighting || controller == null || string.IsNullOrEmpty(playerId)) return;
            // Write back before the controller excludes the departed person from result publication.
            var stats = host.Stats;
            CombatantStatsWriteBack
                .WritePlayerCombatantToStatsService(stats, stats?.Get(playerId));
            // Null entries are pruned as well, so later ToArray snapshots hold only live humans.
            fightingHumans.RemoveAll(h => h == null || h.Id == playerId);
            controller.HandlePlayerLeaving(playerId);
        }

        /// <summary>
        /// Gives a player who JOINED during the encounter their seat in the live tableau. The controller
        /// owns the idempotence (an already-seated id is a silent no-op); this side only resolves the
        /// player's character id. Character unknown → nothing.
        /// </summary>
        public void AttachLateJoiner(string playerId)
        {
            if (!IsFighting || controller == null || string.IsNullOrEmpty(playerId)) return;
            var players = host.Players;
            Player player = null;
            if (players != null)
            {
                foreach (var candidate in players)
                {
                    if (candidate != null && candidate.Id == playerId) { player = candidate; break; }
                }
            }
            // An unresolved player or a default character id means there is no seat to give, so
            // nothing is attached.
            if (player == null || player.Character == default(CharacterId)) return;
            controller.AttachLateJoiner(playerId, player.Character.ToString());
        }

        public void RekeyPlayer(string oldId, string newId)
        {
            if (!IsFighting || controller == null) return;
            controller.RekeyPlayer(oldId, newId);
        }

        /// <summary>The host's pause edge lands here and is forwarded to the controller while fighting.</summary>
        public void PauseEdge(bool paused) { this.paused = paused; if (IsFighting) controller?.PauseEdge(paused); }

        /// <summary>Cancel: stop the controller and let the host loop finish the normal exit.
        /// Stage/view disposal happens ONCE on the settle path.</summary>
        public void Abort()
        {
            // Once the state is Closing or Idle, Abort is a no-op. Any teardown already in
            // progress owns the exit.
            if (!IsFighting) return;
            abortRequested = true;
            controller?.Abort();
        }

        /// <summary>Starts the battle theme, clears the round item state and opens the vote-combat
        /// bracket for the current run.</summary>
        private IEnumerator WhileEnterCovered(int run)
        {
            // A covered callback that runs after a newer encounter has started must not touch that
            // encounter's music, items or bracket.
            if (run != generation) yield break;
            Try(host.PlayBattleTheme, "battle theme");
            Try(host.ClearRoundItemState, "round item state");
            // The bracket opens after the controller exists, so the host receives the live
            // ItemHost.
            OpenBracket(controller?.ItemHost);
            yield break;
        }

        /// <summary>The clean peer-outcome exit settles what is owed while the stage covers the exit.</summary>
        private IEnumerator WhileExitCovered(
            int run, EncounterOutcomeReport reportOrNull,
            IReadOnlyList<CombatantModel> humans)
        {
            if (run != generation) yield break;
            SettleOwed(reportOrNull, humans);
            yield break;
        }

        private IEnumerator WhileAbortCovered(int run, IReadOnlyList<CombatantModel> humans)
        {
            if (run != generation) yield break;
            SettleOwed(controllerReport, humans);
            yield break;
        }

        /// <summary>The shared owed-settle for every exit path: close the bracket and reconcile the
        /// outcome BEFORE the enemies are unregistered and the view is disposed. Each step is
        /// fault-isolated.</summary>
        private void SettleOwed(
            EncounterOutcomeReport reportOrNull, IReadOnlyList<CombatantModel> humans)
        {
            // The order matters: bracket, then reconcile, then unregister, then view. The
            // reconcile still sees the registered enemies and the live view.
            Try(CloseBracket, "close the bracket");
            Reconcile(reportOrNull, humans);
            Try(UnregisterEncounterScoped, "unregister the enemies and CPU allies");
            Try(DisposeView, "dispose the view");
        }

        /// <summary>The ONE outcome reconcile for every tail path: settles once, through the outcome
        /// handler's peer-report lane or its aborted-encounter lane.</summary>
        private void Reconcile(
            EncounterOutcomeReport reportOrNull, IReadOnlyList<CombatantModel> humans)
        {
            // Once per encounter, whichever of the exit, abort or ForceReset tails gets here
            // first. ResetEncounterProgress clears the flag.
            if (reconciled) return;
            reconciled = true;
            var fighters = humans ?? Array.Empty<CombatantModel>();
            if (reportOrNull != null)
                Try(() => outcomeHandler.ResolveOutcome(reportOrNull, fighters), "outcome reconcile");
            else
                Try(() => outcomeHandler.CloseOutAbortedEncounter(fighters), "aborted-encounter closeout");
        }

        /// <summary>The shared abort / fault tail: owe the fallback prompt, exit the stage with the
        /// settle under cover, release the encounter, then hand the story back.</summary>
        private IEnumerator TearDownWithoutOutcome(int run)
        {
            // The state becomes Closing at once, so IsFighting turns false and the leave, join,
            // pause and Abort entry points stop reaching the controller.
            state = RunState.Closing;
            var running = controller;
            Debug.Log($"[VoteCombatEncounterLifecycle] Encounter ended without an outcome "
                      + $"(abort requested: {abortRequested}, enter: {running?.EnterResult?.Reason})");
            // The controller is disposed before its Summary is read. The null-coalescing fallback
            // to fightingHumans covers a Summary that is gone.
            Try(() => running?.Dispose(), "controller dispose");
            var humans = running?.Summary?.Humans
                         ?? fightingHumans.ToArray();
            // EXACTLY ONE hand-back per encounter. A null report means this tail owns the hand-back
            // (the broken-off prompt below); a non-null one already got its prompt.
            bool handBack = !handedBack && host.CurrentState == GameState.Combat;
            var report = controllerReport;
            // A report that already exists had its prompt raised in OnResultFinalized, so only a
            // report-less end owes the fallback flee prompt.
            if (handBack && report == null)
            {
                // Owe the fallback prompt BEFORE anything that can fault.
                report = BrokenOffReport(enemyNames);
                Try(() => outcomeHandler.OnCombatResultFinalized(report), "post-combat prompt");
            }

            var exiting = stage;
            if (exiting != null && !exitStarted)
            {
                exitStarted = true;
                yield return exiting.Exit(new StageExitRequest(
                    running?.Outcome, whileCovered: () => WhileAbortCovered(run, humans)));
            }
            SettleOwed(controllerReport, humans);
            ReleaseEncounter();
            Try(host.PlayAmbient, "ambient track");
            if (handBack)
            {
                // This call has no guard wrapper, unlike the result path. A throw here reaches the
                // outer guard in RunEncounter, and the finally block in RunEncounter then settles.
                yield return outcomeHandler.ContinueAfterEncounterRoutine(
                    report, AfterHandBack,
                    shouldEnterNextState: () => host.CurrentState == GameState.Combat,
                    phoneHoldSeconds: controllerReport != null
                        ? ResultCardHoldSeconds()
                        : 0f);
            }
            ClearWireOnce();
            state = RunState.Idle;
        }

        /// <summary>
        /// Cross-encounter settle rule: a new encounter arrived while the previous one never settled,
        /// OR the previous one's teardown needs hard forcing. Bump the gate FIRST (every old coroutine
        /// belongs to a past generation), capture the old handles, then tear down the way a clean tail
        /// would. Never touches GameState beyond the safety hand-back below, which only fires when the
        /// story never regained control.
        /// </summary>
        private void ForceReset(string why, bool handBackStory = false)
        {
            Debug.LogError($"[VoteCombatEncounterLifecycle] {why} (state {state}); forcing the encounter down.");
            // The generation is bumped before anything else, so every isCurrent and run check in
            // the old coroutines fails from here on.
            generation++;

            var running = controller;
            var exiting = stage;
            IReadOnlyList<CombatantModel> humans =
                running?.Summary?.Humans
                ?? fightingHumans.ToArray();
            // Disposing here stops the controller from driving rounds while the settle runs.
            Try(() => running?.Dispose(), "controller dispose");
            // Owed settle: the fighters' real HP closes BEFORE anything unregisters or the detached
            // exit below returns the originals.
            SettleOwed(controllerReport, humans);
            // The detached exit outlives this reset: it runs on its own coroutine, so only its
            // storage restore remains.
            if (exiting != null)
            {
                // The exit cannot be yielded from this synchronous method, so it runs as its own
                // coroutine. No whileCovered is passed, because the settle has already happened
                // above.
                Try(() => host.Runner.StartCoroutine(VoteCombatRoutineGuard.Run(
                        exiting.Exit(new StageExitRequest(running?.Outcome)),
                        exception => Debug.LogWarning(
                            $"[VoteCombatEncounterLifecycle] The detached stage exit threw: {exception}"))),
                    "detached stage exit");
            }
            // Only the common settle in RunEncounter's finally block passes handBackStory. A reset
            // from Begin leaves the story to the new encounter.
            bool handBack = handBackStory && !handedBack && host.CurrentState == GameState.Combat;
            var heldReport = controllerReport;
            ReleaseEncounter();
            state = RunState.Idle;
            if (handBack)
            {
                // A peer report already owns its prompt; the broken-off tail still owes its own prompt.
                if (heldReport == null)
                {
                    var report = BrokenOffReport(enemyNames);
                    Try(() => outcomeHandler.OnCombatResultFinalized(report), "post-combat prompt");
                }
                handedBack = true;
                // Moving to ReadingPrompt is what hands control back. handedBack is set first, so
                // a tail that is still running does not hand back a second time.
                Try(() => host.SetGameState(GameState.ReadingPrompt), "hand the story back");
            }
            ClearWireOnce();
        }

        /// <summary>
        /// The report for an encounter that ended without an outcome: a flee that names the encounter's
        /// enemies, built from the lifecycle's own record of them.
        /// </summary>
        public static EncounterOutcomeReport BrokenOffReport(IReadOnlyList<string> enemyNames)
        {
            var names = new List<string>();
            if (enemyNames != null)
            {
                foreach (var n in enemyNames)
                {
                    // Blank names are dropped, so the flee report lists only enemies that can be
                    // named.
                    if (!string.IsNullOrWhiteSpace(n)) names.Add(n);
                }
            }
            return new EncounterOutcomeReport(CombatResult.Flee, false,
                Array.Empty<string>(), names, Array.Empty<string>());
        }

        private float ResultCardHoldSeconds()
            => VoteCombatPacing.Scaled(ResultNarrationHoldSeconds, host.CombatSpeed);

        private void AfterHandBack() { handedBack = true; ClearWireOnce(); }

        /// <summary>Fire-and-forget with the fault surfaced — and EXACTLY once: the wire is taken
        /// before it is cleared, so a second call is a no-op.</summary>
        private void ClearWireOnce()
        {
            // The field is nulled before Clear is called. If Clear throws or re-enters, the second
            // call finds null and returns.
            var held = wire;
            wire = null;
            if (held == null) return;
            try { ObserveTask(held.Clear(), "wire clear"); }
            catch (Exception e) { Debug.LogError($"[VoteCombatEncounterLifecycle] wire clear failed: {e}"); }
        }

        // ── brackets ─────────────────────────────────────────────────────────

        private void OpenBracket(ICombatItemHost itemHost)
        {
            // Begin and End calls on the host must stay paired. These flags keep a repeated open
            // or close from unbalancing them.
            if (bracketOpen) return;
            bracketOpen = true;
            host.BeginVoteCombat(itemHost);
        }

        private void CloseBracket()
        {
            if (!bracketOpen) return;
            bracketOpen = false;
            host.EndVoteCombat();
        }

        // ── controller callbacks ─────────────────────────────────────────────

        private void OnResultFinalized(EncounterOutcome outcome)
        {
            var report = controller?.Summary?.Report;
            // A finalize event with no Summary report is ignored. The encounter then closes
            // through the no-outcome tail, which owes the fallback prompt.
            if (report == null) return;
            controllerReport = report;
            // The host owns the whole post-combat beat, so it takes over as soon as the encounter
            // result can no longer be undone.
            Try(() => outcomeHandler.OnCombatResultFinalized(report), "post-combat prompt");
            Try(() => ResultFinalized?.Invoke(), "result finalized");
        }

        // ── roster / plan / spawn helpers ────────────────────────────────────

        /// <summary>Builds the tableau roster: humans seated by GRID order (the host's shared
        /// PlayerGridOrder rule), companions and enemies. A human still pending character creation
        /// or still mid-spawn (no Stats record / no hp yet) is filtered out here.</summary>
        internal CombatPlayerRosterBuilder.PlayerRosterResult BuildRoster(EnemyCombatant[] enemies)
        {
            var stats = host.Stats;
            Func<string, bool> awaiting = host.IsAwaitingCustomization;
            return CombatPlayerRosterBuilder.Build(
                PlayerGridOrder.Order(host.Players),
                host.Companions,
                enemies,
                model => IsPendingJoiner(model as Player, stats, awaiting));
        }

        /// <summary>Cheap roster filter: a human still pending character creation, not yet spawned
        /// (no hp), or with no Stats record would be a dead seat. Anything that is not a player counts
        /// as pending.</summary>
        public static bool IsPendingJoiner(Player player, StatsService stats,
                                           Func<string, bool> isAwaitingCustomization)
        {
            if (player == null || string.IsNullOrEmpty(player.Id)) return true;
            if (player.Character == default(CharacterId)) return true;
            if (isAwaitingCustomization != null && isAwaitingCustomization(player.Id)) return true;
            if (player.maxHp <= 0) return true;
            // With no stats service at all, the player is not filtered. Only a stats service that
            // is present but lacks the id counts as pending.
            return stats != null && !stats.HasEntity(player.Id);
        }

        /// <summary>0-based grid slot of a player in the host's sorted order, or -1.</summary>
        public static int SlotIndexOf(string playerId, IReadOnlyList<Player> sortedPlayers)
        {
            if (string.IsNullOrEmpty(playerId) || sortedPlayers == null) return -1;
            for (int i = 0; i < sortedPlayers.Count; i++)
            {
                if (sortedPlayers[i] != null && sortedPlayers[i].Id == playerId) return i;
            }
            return -1;
        }

        private static Player FindPlayer(IEnumerable<Player> players, string playerId)
        {
            if (players == null || string.IsNullOrEmpty(playerId)) return null;
            foreach (var candidate in players)
            {
                if (candidate != null && candidate.Id == playerId) return candidate;
            }
            return null;
        }

        private static string DisplayNameOf(CombatantModel model)
        {
            if (model == null) return null;
            if (!string.IsNullOrWhiteSpace(model.Name)) return model.Name.Trim();
            return model.Id;
        }

        internal EncounterPlan PlanEncounter(int partySize, CheckCombatResult check, int seed)
        {
            var families = EnemyFamilies ?? VoteCardCatalog.EnemyFamilies;
            var request = new EncounterRequest(
                partySize,
                FlavorOf(check?.EnemyCombatants, host.LivingSceneCast),
                seed,
                exactRoster: check?.ExactRoster == true);
            return VoteCombatEncounterPlanner.Plan(
                request,
                EnemyCatalog ?? new CatalogEnemyArchetypes(families),
                BalanceRows ?? VoteCardCatalog.BalanceTable,
                Tiers ?? VoteCardCatalog.Tiers,
                families,
                null);
        }

        /// <summary>Turns the check's enemies into the planner's flavor input: id, name and the quest
        /// character the enemy comes from, if any.</summary>
        public static IReadOnlyList<FlavorEnemy> FlavorOf(
            EnemyCombatant[] enemies, IEnumerable<QuestCharacter> livingSceneCast)
        {
            var flavor = new List<FlavorEnemy>();
            if (enemies == null) return flavor;
            foreach (var enemy in enemies)
            {
                if (enemy != null)
                    flavor.Add(new FlavorEnemy(
                        enemy.Id, enemy.Name,
                        CombatPlayerRosterBuilder.QuestCharacterIdOf(enemy, livingSceneCast)));
            }
            return flavor;
        }

        private List<VoteCombatCombatant> CreateEnemies(EncounterPlan plan, int index)
        {
            var stats = host.Stats;
            // Scoped ids left over from a previous encounter are released first.
            UnregisterEncounterScoped();
            var enemies = new List<VoteCombatCombatant>();
            foreach (var planned in plan.Enemies)
            {
                if (planned == null) continue;
                string dialogueName = !string.IsNullOrWhiteSpace(planned.DisplayName)
                    ? planned.DisplayName.Trim()
                    : host.EnemyDisplayName(planned.CatalogId);
                string name = host.CastName(dialogueName);
                var model = BuildEnemyModel(planned, UniqueEnemyId(stats, planned.EntityId, index), name);
                stats.RegisterEntity(model.Id, model);
                encounterScopedIds.Add(model.Id);
                enemies.Add(VoteCombatCombatant.Enemy(
                    model, planned, name, name != dialogueName, true));
            }
            // Reconcile cleanup uses this current roster; a prior case's names must not survive after
            // recovery replaces the enemy list.
            if (enemies.Count > 0)
            {
                enemyNames.Clear();
                foreach (var enemy in enemies) enemyNames.Add(enemy.DisplayName);
            }
            return enemies;
        }

        private List<VoteCombatCombatant> CreateCpuAllies(int count, int index)
        {
            var allies = new List<VoteCombatCombatant>();
            if (count <= 0) return allies;
            var stats = host.Stats;
            var picked = CpuCombatAllies.Pick(count, host.SeatedCpus, host.Players,
                Array.ConvertAll(Syretec.CpuPlayers.NameKeys, key => host.Localize(key)),
                StableHash.Of(host.RoomCode ?? string.Empty));
            foreach (var ally in picked)
            {
                var model = ally.CreateModel();
                // CPU allies go through the same collision check as enemies, so they never
                // overwrite a player's stats entry.
                model.Id = UniqueEnemyId(stats, model.Id, index);
                stats.RegisterEntity(model.Id, model);
                encounterScopedIds.Add(model.Id);
                allies.Add(VoteCombatCombatant.Companion(model, host.CastName(DisplayNameOf(model))));
            }
            return allies;
        }

        /// <summary>
        /// A planner-minted enemy keeps its planned EntityId unless it collides with the stat-service
        /// key space; a collision gets a suffixed id instead of overwriting the other entity.
        /// </summary>
        internal static string UniqueEnemyId(StatsService stats, string plannedId, int encounterIndex)
        {
            string candidate = string.IsNullOrEmpty(plannedId) ? "enemy_x" : plannedId;
            if (stats == null || !stats.HasEntity(candidate)) return candidate;

            // Example: if "wolf" exists on encounter 3, the id tries "wolf_3", then "wolf_3_2",
            // "wolf_3_3", and so on until it finds a free key.
            string suffixed = candidate + "_" + encounterIndex;
            int attempt = 2;
            while (stats.HasEntity(suffixed))
            {
                suffixed = candidate + "_" + encounterIndex + "_" + attempt;
                attempt++;
            }
            Debug.LogWarning($"[VoteCombatEncounterLifecycle] Id '{candidate}' collides with an existing "
                             + $"entity; using '{suffixed}'.");
            return suffixed;
        }

        /// <summary>A planner-minted enemy model: catalog actor, the planned HP and the catalog's
        /// first-level actions.</summary>
        public static CombatantModel BuildEnemyModel(
            PlannedEnemy planned, string entityId, string displayName)
        {
            if (planned == null) throw new ArgumentNullException(nameof(planned));
            var model = CombatantCatalog.GetBaseByCombatantId(planned.CatalogId, Team.Enemies);
            // A planned HP of zero or less is clamped to 1, so a spawned enemy never starts dead.
            int hp = Math.Max(1, planned.Hp);
            model.Id = entityId;
            model.Name = displayName ?? planned.CatalogId;
            model.CatalogId = planned.CatalogId;
            model.Character = planned.CharacterId;
            model.team = Team.Enemies;
            model.hostile = true;
            // The max and current health are both set, so the enemy starts at full health.
            model.SetBaseStat(CharacterStat.Health, hp);
            model.hp = hp;
            // Only actions up to level 1 are given. Planned enemies always use their first-level
            // kit.
            model.availableActions = CombatantCatalog.GetActionsThroughLevel(planned.CatalogId, 1);
            return model;
        }

        private void UnregisterEncounterScoped()
        {
            var stats = host.Stats;
            if (stats != null)
            {
                foreach (var id in encounterScopedIds) stats.UnregisterEntity(id);
            }
            encounterScopedIds.Clear();
        }

        // ── controller deps (the host-owned seams) ───────────────────────────

        private VoteCombatControllerDeps BuildDeps(
            IVoteCombatStage stage, IVoteCombatHostView view,
            IVoteCombatWirePublisher wire, ICombatEconomy economy)
        {
            var h = host;
            var stats = h.Stats;
            Func<string, bool> awaiting = h.IsAwaitingCustomization;
            return new VoteCombatControllerDeps(
                stats,
                economy,
                wire,
                (sink, isKnown) => h.CreateBallotReceiver(sink, isKnown),
                stage,
                view,
                h.Sfx,
                h.Runner,
                () => h.DeltaTime,
                () => h.CombatSpeed,
                CardCatalog ?? VoteCardCatalog.All,
                ActionLookup ?? ActionCatalog.Get,
                Matchups ?? VoteCardCatalog.Matchups,
                DiceOverride,
                RandomOverride,
                DealOverride,
                null,
                (pid, status, name, xp) => h.GrantQuestKillXp(pid, status, name, xp),
                pid => h.ExtraVotesFromItems(pid),
                awaiting,
                pid => IsPendingJoiner(FindPlayer(h.Players, pid), stats, awaiting),
                pid => h.LootableItemCount(pid),
                null,
                pid => DisplayNameOf(FindPlayer(h.Players, pid)) ?? pid,
                pid => SlotIndexOf(pid, PlayerGridOrder.Order(h.Players)),
                key => h.Localize(key),
                null,
                (pid, name) => h.RenamePlayer(pid, name));
        }

        // ── bookkeeping ──────────────────────────────────────────────────────

        private void DisposeView()
        {
            var held = view;
            view = null;
            if (held == null) return;
            held.Dispose();
        }

        private void ReleaseEncounter()
        {
            // The handler is detached before the reference is dropped, so a finalize that arrives
            // late cannot store a report for a finished run.
            if (controller != null) controller.ResultFinalized -= OnResultFinalized;
            controller = null;
            stage = null;
            view = null;
            fightingHumans.Clear();
        }

        private void ResetEncounterProgress(CheckCombatResult check)
        {
            // Nothing of the previous encounter's settle carries over into a new one.
            wire = null;
            controllerReport = null;
            exitStarted = false;
            reconciled = false;
            handedBack = false;
            enemyNames.Clear();
            var enemies = check?.EnemyCombatants;
            if (enemies == null) return;
            foreach (var enemy in enemies)
            {
                string name = enemy?.Name;
                // A blank name falls back to the id, and blank ids are skipped. This gives the
                // flee report names even if no enemy spawns.
                if (string.IsNullOrWhiteSpace(name)) name = enemy?.Id;
                if (!string.IsNullOrWhiteSpace(name)) enemyNames.Add(name.Trim());
            }
        }

        /// <summary>One teardown step, fault-isolated: a later step still runs.</summary>
        private static void Try(Action step, string what)
        {
            try { step(); }
            catch (Exception e) { Debug.LogError($"[VoteCombatEncounterLifecycle] {what} failed: {e}"); }
        }

        /// <summary>Clears the per-quest once-memory when the active quest changes.</summary>
        private void RefreshQuestMemory()
        {
            var active = host.ActiveQuest;
            // The comparison is by reference, so a different quest object, even an equal one,
            // resets what has been remembered.
            if (ReferenceEquals(active, memoryQuest)) return;
            memoryQuest = active;
            questCardsUsed.Clear();
            matchupsUsed.Clear();
        }

        private void RememberQuestMemory(VoteCombatController running)
        {
            foreach (var id in running.QuestCardsDealt) questCardsUsed.Add(id);
            foreach (var id in running.MatchupsOffered) matchupsUsed.Add(id);
        }

        private static void ObserveTask(System.Threading.Tasks.Task task, string what)
        {
            task?.ContinueWith(t =>
                Debug.LogWarning($"[VoteCombatEncounterLifecycle] {what} failed: "
                                 + t.Exception?.GetBaseException().Message),
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }

        private enum RunState { Idle, Fighting, Closing }
    }
}
