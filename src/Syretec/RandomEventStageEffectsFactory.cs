using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// The one place the stage's implementation of <see cref="IRandomEventStageEffects"/> is wired; every family it
    /// dispatches to is created here.
    /// </summary>
    public static class RandomEventStageEffectsFactory
    {
        public static RandomEventStageEffects Create(GameManager game, GameUIManager uiManager, QuestSceneTransitioner sceneTransitioner)
        {
            // The UI manager may be absent; everything downstream accepts a null stage and grid.
            EnvironmentManager2D stage = uiManager != null ? uiManager.backgroundManager : null;
            PlayerGridUIManager grid = uiManager != null ? uiManager.PlayerGridUI : null;
            // Without a custom background there is no container, so the layer stays null and
            // overlays never show.
            SceneOverlayLayer overlayLayer = new SceneOverlayLayer(stage != null && stage.CustomBackground != null ? stage.CustomBackground.transform : null,
                () => game.QuestManager?.SceneRuntimeState?.CurrentSceneId);
            if (stage != null)
            {
                // A new backdrop puts the overlay layer back in front of it; both tell the layer the scene may
                // have changed.
                stage.BackgroundSwapped += overlayLayer.OnBackdropLanded;
                stage.CastChanged += overlayLayer.OnCastChanged;
            }
            // One look service for the scene's cast and the battle's grid.
            CharacterLookEffect lookEffect = new CharacterLookEffect(stage, grid);
            // The overlays are one family on the stage, with a kind for each overlay: a new kind goes into Overlays.
            SceneOverlayEffect overlayEffect = new SceneOverlayEffect(overlayLayer, Overlays(overlayLayer));
            // Registered as run participants so they receive activation, round completion and
            // reset.
            game.RandomEvents.Effects.Register(lookEffect);
            // The overlay effect must be registered for its lifetime rules to fire;
            // CompleteStandardRound and Reset are what take overlays down.
            game.RandomEvents.Effects.Register(overlayEffect);
            // A change of names redecorates the scene's cast and refreshes the grid.
            RandomEventStageCast stageCast = new RandomEventStageCast(lookEffect, game.QuestManager, () =>
            {
                if (stage != null)
                    stage.RedecorateCast();
                // The grid is refreshed even without a stage.
                game.RefreshPlayerGrid();
            });
            game.RandomEvents.Effects.Register(stageCast);
            // The same decorator serves stage and grid, so names and looks agree in both.
            if (stage != null)
                stage.CastDecorator = stageCast;
            if (grid != null)
                grid.CastDecorator = stageCast;
            return new RandomEventStageEffects(
                scene: new SceneChangeEffect(game.QuestManager, sceneTransitioner),
                spawns: new CharacterSpawnEffect(game.QuestManager, game, CharacterPrefabAddressableService.Instance, stage),
                looks: lookEffect,
                overlays: overlayEffect,
                spectacles: Spectacles(uiManager),
                cast: stageCast);
        }

        /// <summary>
        /// Which overlay kind is shown by what (SceneOverlayPresenter).
        /// </summary>
        internal static IReadOnlyDictionary<RandomEventOverlay, ISceneOverlay> Overlays(ISceneOverlayHost host) =>
            new Dictionary<RandomEventOverlay, ISceneOverlay>
            {
                { RandomEventOverlay.Fire, new FireOverlay(host) },
                { RandomEventOverlay.Lava, new LavaOverlay(host) },
                { RandomEventOverlay.Truck, new TruckOverlay(host) },
                { RandomEventOverlay.Chickens, new ChickenOverlay(host) }
            };

        /// <summary>
        /// Which built-in spectacles exist for the effects to call on.
        /// </summary>
        internal static IReadOnlyDictionary<RandomEventSpectacle, IRandomEventSpectacle> Spectacles(GameUIManager uiManager) =>
            new Dictionary<RandomEventSpectacle, IRandomEventSpectacle>
            {
                { RandomEventSpectacle.SixSeven, new SixSevenSpectacle(uiManager) }
            };
    }
}
