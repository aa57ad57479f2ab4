using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Syretec.VoteCombat.Host;
using Syretec.VoteCombat.Stage;
using Syretec.VoteCombat.UI;

namespace Syretec.VoteCombat
{
    /// <summary>
    /// The production presentation pair: the 3D stage and the 2D TV view of a
    /// fight. Wires the lifecycle's stage and view factories and the roster
    /// prewarm; the lifecycle owns their timing.
    /// </summary>
    public sealed class VoteCombatProductionPresentation
    {
        private readonly Func<VoteCombatStageView> buildStage;
        private readonly Func<VoteCombatUiKit> loadKit;
        private readonly Func<VoteCombatHostViewOptions, IVoteCombatHostView> buildView;
        private readonly Func<IReadOnlyList<CharacterId>, Task> prewarm;
        private readonly Func<float> combatSpeed;
        private readonly Func<IVoteCombatPhaseTimer> phaseTimer;
        private readonly Func<string> roomCode;

        public VoteCombatProductionPresentation(
            Func<VoteCombatStageView> buildStage,
            Func<VoteCombatUiKit> loadKit,
            IVoteCombatSfx sfx,
            Func<float> combatSpeed = null,
            Func<IReadOnlyList<CharacterId>, Task> prewarm = null,
            Func<VoteCombatHostViewOptions, IVoteCombatHostView> buildView = null,
            Func<IVoteCombatPhaseTimer> phaseTimer = null,
            Func<string> roomCode = null)
        {
            this.buildStage = buildStage ?? throw new ArgumentNullException(nameof(buildStage));
            this.loadKit = loadKit ?? throw new ArgumentNullException(nameof(loadKit));
            Sfx = sfx;
            // When no speed source is given, the speed defaults to a constant 1.
            this.combatSpeed = combatSpeed ?? (() => 1f);
            this.prewarm = prewarm;
            this.buildView = buildView ?? (options => VoteCombatHostView.Create(options));
            this.phaseTimer = phaseTimer;
            this.roomCode = roomCode;
        }

        /// <summary>
        /// The production composition: scene-backed 3D stage + roster prewarm +
        /// resident panel kit, with the combat speed read from settings when
        /// the view is built.
        /// </summary>
        public static VoteCombatProductionPresentation ForGame(
            GameManager game, IVoteCombatSfx sfx)
        {
            return new VoteCombatProductionPresentation(
                buildStage: () => VoteCombatStageView.Create(game, sfx),
                loadKit: () => VoteCombatUiKitService.Instance.GetOrLoadImmediate(),
                sfx: sfx,
                combatSpeed: () => GameSettings.CombatSpeed,
                prewarm: PrewarmProductionAsync,
                phaseTimer: () => TimerOf(game != null ? game.uiManager : null),
                roomCode: () => game != null && !GameSettings.HideGameCode ? game.GameCode : null);
        }

        /// <summary>
        /// The scene's countdown timer for the fight, or null when the scene
        /// carries no timer text.
        /// </summary>
        public static IVoteCombatPhaseTimer TimerOf(GameUIManager uiManager)
        {
            return uiManager != null && uiManager.timerText != null
                ? new ScenePhaseTimer(uiManager)
                : null;
        }

        public IVoteCombatSfx Sfx { get; }
        public VoteCombatStageView CurrentStage { get; private set; }

        /// <summary>The live 3D arena (null until built or after teardown).</summary>
        public GridManager StageGridOrNull => CurrentStage?.StageGridOrNull;

        /// <summary>
        /// Wires both lifecycle factories to this presentation and prewarms
        /// every encounter's enemy roster.
        /// </summary>
        public void BindTo(VoteCombatEncounterLifecycle lifecycle)
        {
            if (lifecycle == null)
            {
                throw new ArgumentNullException(nameof(lifecycle));
            }

            lifecycle.StageFactory = CreateStage;
            lifecycle.ViewFactory = CreateView;
            lifecycle.PrewarmCharacters = Prewarm;
        }

        /// <summary>
        /// Builds the encounter's 3D stage; a build failure leaves the fight
        /// running cards-only.
        /// </summary>
        public IVoteCombatStage CreateStage()
        {
            // CurrentStage is cleared first, so if the build throws, CreateView and
            // StageGridOrNull do not reuse the previous fight's stage.
            CurrentStage = null;
            try
            {
                CurrentStage = buildStage();
            }
            catch (Exception exception)
            {
                Debug.LogError(
                    $"[VoteCombatPresentation] The 3D stage could not be built; " +
                    $"this fight runs cards-only: {exception}");
            }

            // The lifecycle always gets a stage; on failure a NullVoteCombatStage is returned, so
            // the fight goes on showing cards only.
            return CurrentStage ?? (IVoteCombatStage)new NullVoteCombatStage(Sfx);
        }

        /// <summary>
        /// Builds the encounter's view: drawing art from the current stage, the
        /// kit from the loader, the speed option, the phase timer and the room
        /// code. A missing kit or a failed build logs an error and falls back to
        /// the Null view.
        /// </summary>
        public IVoteCombatHostView CreateView()
        {
            // The current stage is captured now, so drawing lookups keep pointing at this fight's
            // stage even if CurrentStage changes later.
            var stage = CurrentStage;
            Func<string, Sprite> drawingSprite = id =>
                stage != null ? stage.DrawingSpriteOf(id) : null;
            try
            {
                var kit = loadKit();
                if (kit != null)
                {
                    var view = buildView(new VoteCombatHostViewOptions(
                        kit: kit,
                        sfx: Sfx,
                        drawingSprite: drawingSprite,
                        combatSpeed: combatSpeed,
                        phaseTimer: phaseTimer?.Invoke(),
                        roomCode: roomCode));
                    if (view != null)
                    {
                        return view;
                    }
                }

                // Control reaches this point both when the kit is null and when the view builder
                // returns null, and both cases log the kit message.
                Debug.LogError(
                    "[VoteCombatPresentation] The VoteCombat UI kit is missing " +
                    "(Assets/MelsaVik/Addressable Groups/UIPrefabs/VoteCombatUiKit.asset); " +
                    "the TV board is not drawn this fight.");
            }
            catch (Exception exception)
            {
                Debug.LogError(
                    $"[VoteCombatPresentation] The TV board could not be built; " +
                    $"it is not drawn this fight: {exception}");
            }

            // Every failure path ends here, so the lifecycle never receives a null view.
            return new NullVoteCombatHostView(Sfx);
        }

        /// <summary>
        /// Warms every enemy character before their bodies appear; no prewarm
        /// service degrades to an already-complete task, a null roster to an
        /// empty one.
        /// </summary>
        public Task Prewarm(IReadOnlyList<CharacterId> enemyCharacters)
        {
            // A null roster becomes empty before it reaches the prewarm service, so that service
            // never sees null.
            return prewarm != null
                ? prewarm(enemyCharacters ?? Array.Empty<CharacterId>())
                : Task.CompletedTask;
        }

        /// <summary>
        /// Production prewarm: the fight's 3D stage AND the 2D TV panel kit,
        /// combined into one Task per encounter.
        /// </summary>
        private static Task PrewarmProductionAsync(
            IReadOnlyList<CharacterId> enemyCharacters)
        {
            // The Task completes only once both the stage warm-up and the UI kit preload have
            // finished, and it faults if either one faults.
            return Task.WhenAll(
                VoteCombatStagePrewarm.PrewarmAsync(enemyCharacters),
                VoteCombatUiKitService.Instance.PreloadAsync());
        }
    }
}
