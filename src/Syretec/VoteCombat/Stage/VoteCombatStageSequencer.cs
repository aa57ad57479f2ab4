using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// The bring-up / teardown coroutine stack. Owns no Unity objects; every side effect
    /// goes through <see cref="IVoteCombatStagePort"/>, every clock read through an
    /// injected <see cref="Func{T}"/> wall-clock, so it can run without a scene.
    ///
    /// Every port call goes through <see cref="Safe(IEnumerator,string)"/> /
    /// <see cref="Try{T}"/>, and <see cref="TearDown"/> is the single cleanup path.
    /// The enter/exit hooks are ticked to completion behind the curtain, bounded by a
    /// wall-clock failsafe.
    ///
    /// Any throw from a step or a port call is caught, the failure path's own port calls
    /// are wrapped again, and the caller is told the stage fell back to cards-only.
    /// </summary>
    public sealed class VoteCombatStageSequencer
    {
        /// <summary>How long bring-up waits for the backdrop to stop being busy before
        /// hiding it.</summary>
        public const float BackdropSettleSeconds = 5f;

        /// <summary>The memory-log edges.</summary>
        public const string MemoryEnter = "votecombat stage enter";
        public const string MemoryUp = "votecombat stage up";
        public const string MemoryExit = "votecombat stage exit";
        public const string MemoryDown = "votecombat stage down";

        readonly IVoteCombatStagePort port;
        readonly Func<float> clock;
        readonly Action<string> log;
        readonly float curtainSeconds;
        readonly float hookFailsafeSeconds;

        /// <summary>Everything that actually came up, in bring-up order.</summary>
        readonly List<VoteCombatStageStep> steps = new List<VoteCombatStageStep>();

        public VoteCombatStageSequencer(IVoteCombatStagePort port, Func<float> clock,
            Action<string> log = null, float curtainSeconds = 0.3f,
            float hookFailsafeSeconds = 20f)
        {
            this.port = port ?? throw new ArgumentNullException(nameof(port));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            this.log = log;
            this.curtainSeconds = Math.Max(0f, curtainSeconds);
            this.hookFailsafeSeconds = hookFailsafeSeconds > 0f
                ? hookFailsafeSeconds : 20f;
        }

        /// <summary>True between a successful <see cref="Enter"/> and the next transition.</summary>
        public bool IsUp { get; private set; }

        /// <summary>Bumps on EVERY transition; a step that resumes against a changed value
        /// aborts.</summary>
        public int Epoch { get; private set; }

        /// <summary>The resolved stage key from the last Enter that got that far.</summary>
        public string LastStageKey { get; private set; }

        /// <summary>The steps that came up, in bring-up order (test / diagnostics surface).</summary>
        public IReadOnlyList<VoteCombatStageStep> Steps => steps;

        public bool HasStage => steps.Count > 0;

        public IEnumerator Enter(StageEnterRequest request, Action<StageEnterResult> completed)
        {
            // The epoch is bumped before anything else, so any earlier Enter or Exit still
            // suspended sees a changed value on its next check and reports Superseded.
            int epoch = ++Epoch;
            IsUp = false;
            EnterFlow flow = new EnterFlow(request, completed);

            // A stage left standing (for example by an Enter that was superseded mid-way) is
            // removed first; otherwise its steps would mix with the new ones and TearDown would
            // undo both in one pass.
            if (steps.Count > 0)
            {
                Warn("Enter while a previous stage is still standing; tearing it down first");
                TearDown();
            }

            if (request == null)
            {
                // A null request still reports, so the caller's completion fires exactly once even
                // on this path.
                flow.Report(StageEnterResult.CardsOnly(StageFallbackReason.LoadFailed, "null request"));
                yield break;
            }
            if (request.ForceCardsOnly)
            {
                // Even the cards-only paths run the enter hook, so the caller's covered work
                // happens whichever way the battle goes.
                yield return RunHook(flow);
                Finish(flow, epoch, StageEnterResult.CardsOnly(StageFallbackReason.Forced,
                    "ForceCardsOnly"));
                yield break;
            }

            string guard = Try(port.EvaluateGuards, "guards", "guard threw");
            if (guard != null)
            {
                Warn("stage guard refused: " + guard);
                yield return RunHook(flow);
                Finish(flow, epoch, StageEnterResult.CardsOnly(StageFallbackReason.GuardFailed, guard));
                yield break;
            }

            // Covered has no teardown case; it is recorded only so HasStage turns true once the
            // curtain is involved.
            steps.Add(VoteCombatStageStep.Covered);
            yield return Safe(port.Cover(curtainSeconds), "cover");
            if (Stale(epoch, flow)) { yield break; }

            Try(() => port.LogMemory(MemoryEnter), "memory log");

            // Wait for the backdrop to settle, bounded by the wall clock.
            float backdropDeadline = clock() + BackdropSettleSeconds;
            // A throw from IsBackdropBusy reads as not busy, so a broken query ends the wait at
            // once instead of spinning until the deadline.
            while (Try(() => port.IsBackdropBusy, "backdrop busy", false) && clock() < backdropDeadline)
            {
                yield return null;
                if (Stale(epoch, flow)) { yield break; }
            }

            // Steps are RECORDED BEFORE the call that brings them up: a throw mid-step then
            // still tears the step down on the way out.
            steps.Add(VoteCombatStageStep.BackdropHidden);
            // Failures from here on go through Fail, which tears down the recorded steps, so the
            // backdrop step recorded just above is restored even when the hide call itself threw.
            if (!Do(() => port.HideBackdrop(), "hide backdrop", out string hideError))
            {
                yield return Fail(flow, epoch, StageFallbackReason.LoadFailed, hideError);
                yield break;
            }

            string stageKey = VoteCombatStageResolver.Resolve(request.CombatEnvironments,
                request.EnvironmentId);
            LastStageKey = stageKey;
            // One deadline covers all four awaited steps, not one per step. With a timeout of 10
            // s, an environment load taking 7 s leaves 3 s for arena, spawn and loot together.
            float deadline = clock() + request.LoadTimeoutSeconds;
            WaitResult wait = new WaitResult();

            steps.Add(VoteCombatStageStep.EnvironmentLoading);
            yield return Await(() => port.BeginEnvironmentLoad(stageKey),
                "environment " + stageKey, deadline, epoch, wait);
            // Stale is checked before Ok: a superseded bring-up reports Superseded and leaves
            // teardown to the Exit or Enter that bumped the epoch.
            if (wait.Stale) { ReportStale(flow); yield break; }
            if (!wait.Ok) { yield return Fail(flow, epoch, wait.Reason, wait.Detail); yield break; }

            // The shell is built before its step is recorded; a throw here falls back to
            // cards-only through Fail.
            RoomData shell = null;
            if (!Do(() => shell = VoteCombatArenaShellBuilder.Build(stageKey, request.Combatants),
                "arena shell build", out string shellError))
            {
                yield return Fail(flow, epoch, StageFallbackReason.LoadFailed, shellError);
                yield break;
            }
            steps.Add(VoteCombatStageStep.ArenaBuilt);
            yield return Await(() => port.BeginArenaBuild(shell), "arena shell", deadline, epoch, wait);
            if (wait.Stale) { ReportStale(flow); yield break; }
            if (!wait.Ok) { yield return Fail(flow, epoch, wait.Reason, wait.Detail); yield break; }

            steps.Add(VoteCombatStageStep.Spawned);
            yield return Await(() => port.BeginSpawn(request.Combatants, request.EncounterId),
                "spawn", deadline, epoch, wait);
            if (wait.Stale) { ReportStale(flow); yield break; }
            if (!wait.Ok) { yield return Fail(flow, epoch, wait.Reason, wait.Detail); yield break; }

            steps.Add(VoteCombatStageStep.LootPlaced);
            yield return Await(() => port.BeginLootPile(request.InitialLootPile), "loot pile",
                deadline, epoch, wait);
            if (wait.Stale) { ReportStale(flow); yield break; }
            if (!wait.Ok) { yield return Fail(flow, epoch, wait.Reason, wait.Detail); yield break; }

            steps.Add(VoteCombatStageStep.StageCamera);
            // Creation reporting false is treated the same as a throw: both fall back to
            // cards-only after tearing down.
            if (!Try(() => port.CreateStageCamera(), "stage camera", false))
            {
                yield return Fail(flow, epoch, StageFallbackReason.LoadFailed, "stage camera not created");
                yield break;
            }

            steps.Add(VoteCombatStageStep.SceneCameraOff);
            if (!Do(() => port.SetSceneCameraActive(false), "scene camera off", out string camOffError))
            {
                yield return Fail(flow, epoch, StageFallbackReason.LoadFailed, camOffError);
                yield break;
            }

            // IsUp turns true only after every step, including switching the scene camera off, has
            // succeeded.
            IsUp = true;
            Try(() => port.LogMemory(MemoryUp), "memory log");

            // The hook, bounded by a wall-clock failsafe so a stalled client can never
            // keep the curtain closed.
            yield return RunHook(flow);
            // Only the epoch is checked here; RunHook already ran, so a stale flow reports
            // Superseded without a second hook run.
            if (Epoch != epoch) { ReportStale(flow); yield break; }

            yield return Safe(port.Uncover(curtainSeconds), "uncover");
            Finish(flow, epoch, StageEnterResult.Up);
        }

        public IEnumerator Exit(StageExitRequest request)
        {
            int epoch = ++Epoch;
            IsUp = false;
            // A null request is an unaborted exit with no hook.
            Func<IEnumerator> hook = request?.WhileCovered;
            bool aborted = request != null && request.Aborted;

            if (steps.Count == 0)
            {
                // Nothing came up, or the stage is already down: only the exit hook runs.
                if (hook != null) { yield return Bounded(hook, "exit hook"); }
                yield break;
            }

            // An abort skips the curtain fades.
            float fade = aborted ? 0f : curtainSeconds;

            // The exit hook runs after the cover, so its work stays hidden while the stage is
            // still standing.
            yield return Safe(port.Cover(fade), "cover");
            Try(() => port.LogMemory(MemoryExit), "memory log");
            if (hook != null) { yield return Bounded(hook, "exit hook"); }
            if (Epoch != epoch) { yield break; }

            // Teardown happens while covered; the asset unload follows it so the released stage
            // objects can be collected.
            TearDown();
            yield return Safe(port.UnloadUnusedAssetsIfTelevision(), "unload unused assets");
            Try(() => port.LogMemory(MemoryDown), "memory log");
            if (Epoch != epoch) { yield break; }
            yield return Safe(port.Uncover(fade), "uncover");
        }

        /// <summary>
        /// Removes only what was actually brought up, in reverse order, each step
        /// individually guarded.
        /// </summary>
        void TearDown()
        {
            // Reverse order undoes each step after everything brought up on top of it, e.g. the
            // scene camera comes back on before the stage camera is destroyed.
            for (int i = steps.Count - 1; i >= 0; i--)
            {
                switch (steps[i])
                {
                    case VoteCombatStageStep.SceneCameraOff:
                        // Each undo is guarded on its own, so one throwing leaves the rest of the
                        // rollback running.
                        Do(() => port.SetSceneCameraActive(true), "scene camera on", out _);
                        break;
                    case VoteCombatStageStep.StageCamera:
                        Do(() => port.DestroyStageCamera(), "destroy stage camera", out _);
                        break;
                    case VoteCombatStageStep.LootPlaced:
                        Do(() => port.RemoveLootPile(), "remove loot pile", out _);
                        break;
                    case VoteCombatStageStep.Spawned:
                        Do(() => port.DespawnAll(), "despawn", out _);
                        break;
                    case VoteCombatStageStep.ArenaBuilt:
                        Do(() => port.DestroyArena(), "destroy arena", out _);
                        break;
                    case VoteCombatStageStep.EnvironmentLoading:
                        Do(() => port.UnloadEnvironment(), "unload environment", out _);
                        Do(() => port.ReleaseCaches(), "release caches", out _);
                        break;
                    case VoteCombatStageStep.BackdropHidden:
                        Do(() => port.RestoreBackdrop(), "restore backdrop", out _);
                        break;
                    default:
                        break;
                }
            }
            // Cleared even when undo calls threw, so a second TearDown never repeats them.
            steps.Clear();
        }

        IEnumerator Fail(EnterFlow flow, int epoch, StageFallbackReason reason, string detail)
        {
            Warn("stage bring-up fell back to cards-only (" + reason + "): " + detail);
            // TearDown runs before the hook and uncover, so the hook and the uncovered screen see
            // the cards-only state, not a half-built stage.
            IsUp = false;
            TearDown();
            yield return RunHook(flow);
            // Safe-wrapped, so the uncover can never be a second fault.
            yield return Safe(port.Uncover(curtainSeconds), "uncover");
            Finish(flow, epoch, StageEnterResult.CardsOnly(reason, detail));
        }

        void Finish(EnterFlow flow, int epoch, StageEnterResult result)
        {
            // A flow whose epoch moved on during the hook or uncover reports Superseded instead of
            // its own result; EnterFlow still limits it to one report.
            if (Epoch != epoch)
            {
                ReportStale(flow);
                return;
            }
            flow.Report(result);
        }

        bool Stale(int epoch, EnterFlow flow)
        {
            if (Epoch == epoch) { return false; }
            ReportStale(flow);
            return true;
        }

        void ReportStale(EnterFlow flow)
        {
            Warn("stage bring-up superseded by Exit");
            flow.Report(StageEnterResult.CardsOnly(StageFallbackReason.Superseded,
                "superseded by Exit"));
        }

        IEnumerator RunHook(EnterFlow flow)
        {
            // HookRan makes the enter hook run at most once per Enter, even when both a failure
            // path and the success path reach it.
            if (flow.HookRan)
            {
                yield break;
            }
            flow.HookRan = true;
            Func<IEnumerator> hook = flow.Request?.WhileCovered;
            if (hook == null) { yield break; }
            yield return Bounded(hook, "enter hook");
        }

        /// <summary>
        /// One bring-up step: start the operation, then poll it until it is done, the
        /// epoch changes or the deadline passes.
        /// </summary>
        IEnumerator Await(Func<IStageOperation> begin, string what, float deadline, int epoch,
            WaitResult result)
        {
            // WaitResult is shared across steps, so it is reset first; otherwise one step's Ok
            // would leak into the next.
            result.Reset();
            IStageOperation op = Try(begin, what, null);
            if (op == null)
            {
                // A begin that returned null has nothing to wait on, and must not look
                // “done”: this is a bring-up failure, not a successful no-op.
                result.Fail(StageFallbackReason.LoadFailed, what + ": step did not start");
                yield break;
            }
            while (true)
            {
                // The epoch is checked before IsDone, so a finished operation still counts as
                // stale if an Exit or a new Enter started meanwhile.
                if (Epoch != epoch)
                {
                    result.Stale = true;
                    yield break;
                }
                if (op.IsDone)
                {
                    if (op.Succeeded) { result.Ok = true; }
                    else { result.Fail(StageFallbackReason.LoadFailed,
                           what + ": " + op.Error); }
                    yield break;
                }
                // The deadline is checked after IsDone, so an operation finishing exactly at the
                // deadline still counts as success.
                if (clock() >= deadline)
                {
                    result.Fail(StageFallbackReason.LoadTimedOut,
                        what + " still loading at the deadline");
                    yield break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Advances an iterator, reporting a throw instead of letting it unwind, and
        /// abandons the iterator after one. Nested iterators (other than custom yield
        /// instructions) are wrapped the same way.
        /// </summary>
        IEnumerator Safe(IEnumerator inner, string what)
        {
            if (inner == null) { yield break; }
            while (true)
            {
                bool advanced;
                // MoveNext and Current are read inside the try, but yield cannot sit in a try with
                // a catch, so the value is carried out and yielded after it.
                object current = null;
                try
                {
                    advanced = inner.MoveNext();
                    if (advanced) { current = inner.Current; }
                }
                catch (Exception e) { Warn(what + " threw: " + e); yield break; }
                if (!advanced) { yield break; }
                // CustomYieldInstruction implements IEnumerator but must go to Unity as is so
                // Unity evaluates its wait condition; other nested iterators are wrapped so their
                // throws are caught too.
                if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                {
                    yield return Safe(nested, what);
                }
                else
                {
                    yield return current;
                }
            }
        }

        /// <summary>
        /// Ticks a hook's iterator chain behind the <see cref="hookFailsafeSeconds"/>
        /// wall-clock bound. Nested iterators are flattened onto a stack, async operations
        /// are polled until done, and a throw is reported and the throwing level dropped.
        /// </summary>
        IEnumerator Bounded(Func<IEnumerator> hook, string what)
        {
            IEnumerator first = Try(hook, what, null);
            if (first == null) { yield break; }

            // The failsafe clock starts after the hook factory returns; time spent inside the
            // factory is not counted.
            float deadline = clock() + hookFailsafeSeconds;
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(first);

            while (stack.Count > 0)
            {
                if (clock() >= deadline)
                {
                    Warn(what + " still running after " + hookFailsafeSeconds
                         + " s behind the curtain; abandoning it (failsafe)");
                    yield break;
                }

                IEnumerator top = stack.Peek();
                object yielded;
                try
                {
                    // A finished level is popped and the loop carries on with its parent,
                    // flattening nested iterators without Unity nesting them.
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    yielded = top.Current;
                }
                catch (Exception e)
                {
                    Warn(what + " threw: " + e);
                    // Only the throwing level is dropped; its parent resumes as if the nested
                    // iterator had ended.
                    stack.Pop();
                    continue;
                }

                // Realtime delays are re-yielded verbatim.
                if (yielded is WaitForSecondsRealtime)
                {
                    yield return yielded;
                    continue;
                }
                // Nested iterators are stepped here instead of handed to Unity, so the deadline
                // and the throw guard still apply inside them.
                if (yielded is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (yielded is AsyncOperation wait)
                {
                    // Poll each frame, honouring isDone and the deadline.
                    while (!wait.isDone && clock() < deadline)
                    {
                        yield return null;
                    }
                    continue;
                }
                yield return yielded;
            }
        }

        T Try<T>(Func<T> action, string what, T fallback)
        {
            try { return action(); }
            catch (Exception e) { Warn(what + " threw: " + e); return fallback; }
        }

        void Try(Action action, string what)
        {
            try { action(); }
            catch (Exception e) { Warn(what + " threw: " + e); }
        }

        bool Do(Action action, string what, out string error)
        {
            // The error passed out carries only the message, while the log gets the full exception
            // text.
            try { action(); error = null; return true; }
            catch (Exception e) { error = what + " threw: " + e.Message; Warn(what + " threw: " + e); return false; }
        }

        void Warn(string message)
        {
            log?.Invoke("[VoteCombatStage] " + message);
        }

        /// <summary>The container's request plus the exactly-once completion guarantee:
        /// every exit path reports once, and a report that itself throws is swallowed.</summary>
        sealed class EnterFlow
        {
            readonly Action<StageEnterResult> completed;
            bool reported;

            public EnterFlow(StageEnterRequest request, Action<StageEnterResult> completed)
            {
                Request = request;
                this.completed = completed;
            }

            public StageEnterRequest Request { get; }
            public bool HookRan { get; set; }

            public void Report(StageEnterResult result)
            {
                if (reported) { return; }
                reported = true;
                // A throwing callback is swallowed; reported is already set, so it is never
                // invoked a second time.
                try { completed?.Invoke(result); }
                catch (Exception) { /* cannot report a report failing */ }
            }
        }

        /// <summary>Out-parameter carrier for <see cref="Await"/> (coroutines cannot take
        /// ref/out).</summary>
        sealed class WaitResult
        {
            public bool Ok;
            public bool Stale;
            public StageFallbackReason Reason;
            public string Detail;

            public void Reset() { Ok = false; Stale = false; Reason = StageFallbackReason.None; Detail = null; }

            public void Fail(StageFallbackReason reason, string detail)
            {
                // Stale is left untouched; only Reset clears it.
                Ok = false;
                Reason = reason;
                Detail = detail;
            }
        }
    }
}
