using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Stage;
using UnityEngine;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// The encounter form of the controller: built from a plan and its tableau, entered once, and
    /// waited on until an instant of its run. It drives the same <see cref="Run"/> as the setup
    /// form.
    /// </summary>
    public sealed partial class VoteCombatController
    {
        private readonly VoteCombatEncounterSetup encounterSetup;
        private readonly Func<bool> pausedSource;
        private IEnumerator pendingRun;
        private bool entered;
        private bool runFinished;
        private bool resultShown;

        public VoteCombatController(
            EncounterPlan plan,
            VoteCombatTableau tableau,
            Rect frame,
            float cameraDistance,
            Func<bool> paused,
            float voteWindowSeconds,
            float allVotedSeconds,
            VoteCombatControllerDeps deps)
            : this(deps)
        {
            Tableau = tableau ?? throw new ArgumentNullException(nameof(tableau));
            Plan = plan;
            Frame = frame;
            CameraDistance = cameraDistance;
            pausedSource = paused;
            // The first fight of the session carries the tutorial: its hands grow turn by turn,
            // and the lines are read by the caller (the fallback to the in-run beat).
            UsesTutorialFallback = VoteCombatTutorial.TakeForNextFight();
            string encounterId = tableau.EncounterId;
            encounterSetup = new VoteCombatEncounterSetup(
                encounterId,
                tableau.Combatants,
                plan,
                StableHash.Of(encounterId),
                combatEnvironments: tableau.Player.CombatEnvironments,
                environmentId: tableau.Player.EnvironmentId,
                tutorial: UsesTutorialFallback ? (Func<IEnumerator>)NoTutorialBeat : null,
                voteWindowSeconds: voteWindowSeconds,
                allVotedSeconds: allVotedSeconds);
            StageScene = new VoteCombatStageScene(StageEntriesOf(tableau), deps.Stage);
        }

        public VoteCombatTableau Tableau { get; }
        public EncounterPlan Plan { get; }
        /// <summary>The screen frame the fight is composed in.</summary>
        public Rect Frame { get; }
        public float CameraDistance { get; }
        /// <summary>True when this fight is the session's tutorial and its lines are read by the
        /// caller rather than played inside the run.</summary>
        public bool UsesTutorialFallback { get; }
        /// <summary>Who will stand on the stage, known before the run begins.</summary>
        public VoteCombatStageScene StageScene { get; }

        /// <summary>Where the encounter is: the engine's phase, then <see cref="VoteCombatPhase.ResultDisplay"/>
        /// once the outcome has been shown.</summary>
        public VoteCombatPhase Phase
        {
            get
            {
                if (resultShown) return VoteCombatPhase.ResultDisplay;
                return session != null ? session.Engine.Phase : VoteCombatPhase.Intro;
            }
        }

        /// <summary>The instant the controller reaches <paramref name="phase"/>.</summary>
        public static Func<VoteCombatController, bool> PhaseInstant(VoteCombatPhase phase)
        {
            return controller => controller != null && controller.Phase == phase;
        }

        /// <summary>Starts the encounter's run on the deps' runner (or, with none, on the first
        /// <see cref="When"/>).</summary>
        public void Enter()
        {
            if (encounterSetup == null)
            {
                throw new InvalidOperationException("This controller was built without an encounter; use Run(setup).");
            }
            if (disposed) { throw new ObjectDisposedException(nameof(VoteCombatController)); }
            if (entered) { throw new InvalidOperationException("The encounter was already entered."); }
            entered = true;
            // A fight that starts behind the pause screen starts with its countdown paused.
            if (pausedSource != null && pausedSource()) { paused = true; }
            IEnumerator routine = RunToResult();
            if (deps.Runner != null) { deps.Runner.StartCoroutine(routine); }
            else { pendingRun = routine; }
        }

        /// <summary>Yields until <paramref name="instant"/> holds or the run has ended.</summary>
        public IEnumerator When(Func<VoteCombatController, bool> instant)
        {
            IEnumerator run = pendingRun;
            pendingRun = null;
            if (run != null) { yield return run; }
            while (!runFinished && (instant == null || !instant(this)))
            {
                yield return null;
            }
        }

        private IEnumerator RunToResult()
        {
            try
            {
                yield return Run(encounterSetup);
                if (!aborted && Summary != null)
                {
                    resultShown = true;
                    PhaseChanged?.Invoke(VoteCombatPhase.ResultDisplay);
                }
            }
            finally { runFinished = true; }
        }

        private static IEnumerator NoTutorialBeat()
        {
            yield break;
        }

        private static List<StageCombatant> StageEntriesOf(VoteCombatTableau tableau)
        {
            var entries = new List<StageCombatant>();
            int party = 0;
            int foes = 0;
            foreach (VoteCombatCombatant c in tableau.Combatants)
            {
                if (c?.Model == null) { continue; }
                bool enemy = c.Side == CombatSide.Enemy;
                int slot = c.IsHuman && c.PlayerSlotIndex >= 0 ? c.PlayerSlotIndex : (enemy ? foes : party);
                if (enemy) { foes++; } else { party++; }
                entries.Add(new StageCombatant(c.Id, c.Side, c.CharacterId, c.CatalogId, c.IsCompanion, slot,
                    equipmentByPlacement: c.EquipmentByPlacement, allowQuestDrawing: c.AllowQuestDrawing && enemy));
            }
            return entries;
        }
    }

    /// <summary>
    /// The stage's cast for one encounter, known before the stage comes up, so its views can be
    /// warmed while the entrance plays.
    /// </summary>
    public sealed class VoteCombatStageScene
    {
        private readonly IVoteCombatStage stage;

        public VoteCombatStageScene(IReadOnlyList<StageCombatant> entries, IVoteCombatStage stage)
        {
            Entries = entries ?? Array.Empty<StageCombatant>();
            this.stage = stage;
        }

        public IReadOnlyList<StageCombatant> Entries { get; }

        /// <summary>Warms the views of every entry on a stage that pools them.</summary>
        public Task WarmEntriesAsync(CancellationToken cancel)
        {
            if (cancel.IsCancellationRequested) { return Task.FromCanceled(cancel); }
            try
            {
                (stage as VoteCombatStage)?.Warm(Entries);
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }
    }
}
