/*
 * Drives the stage's scene work for a combat encounter: checking that the scene is free, fading
 * the screen, hiding the 2D backdrop and UI, claiming and loading the shared 3D environment,
 * building the arena asynchronously, spawning combatant rigs, the loot pile and the stage camera.
 * Work that takes time is returned as an IStageOperation that the caller polls. The environment
 * load has to succeed before BeginArenaBuild, because the build needs the loaded scene; the build
 * sets StageRoot, which the loot pile is parented to. Private flags record what this port itself
 * hid, claimed or turned off, so each undo call reverses only that. A generation counter cancels
 * an arena build that is still running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.UI;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// The production stage port: the one class that reaches the grid, the camera, the
    /// backdrop, the environment and the shared services on the stage's behalf.
    /// </summary>
    public sealed class VoteCombatStagePort : IVoteCombatStagePort
    {
        readonly VoteCombatStageContext context;
        readonly GameUIManager uiManager;
        readonly NarratorManager narrator;
        readonly Func<bool> gridSessionActive;
        readonly Func<bool> gridRoomActive;
        /// <summary>
        /// Bumped by each BeginArenaBuild, DestroyArena and UnloadEnvironment. A running build
        /// keeps the value it started with and gives up at each await checkpoint if the value has
        /// moved on. For example, a build starts with 3, DestroyArena raises it to 4, and the build
        /// fails as superseded once its preloads finish.
        /// </summary>
        int buildGeneration;
        /// <summary>
        /// Non-null exactly while this port holds the 2D backdrop hidden. IsBackdropHidden reads
        /// it, and HideBackdrop will not create a second hold while one exists.
        /// </summary>
        VoteCombatBackdropHold backdropHold;
        /// <summary>
        /// Set only when this port itself turned the scene camera off, so a later request to turn
        /// it on restores only a camera this port disabled.
        /// </summary>
        bool sceneCameraTurnedOff;
        /// <summary>
        /// True only after BeginEnvironmentLoad found the shared environment idle and started the
        /// load. UnloadEnvironment reads it to decide whether the environment is this port's to
        /// unload.
        /// </summary>
        bool environmentClaimed;
        readonly GridEnvironmentController environment = new GridEnvironmentController();

        public VoteCombatStagePort(
            VoteCombatStageContext context,
            GameUIManager uiManager,
            NarratorManager narrator,
            Func<bool> gridSessionActive,
            Func<bool> gridRoomActive)
        {
            // Only the context is required. uiManager and narrator may be null, and every use of
            // them checks first.
            this.context = context ?? throw new ArgumentNullException(nameof(context));
            this.uiManager = uiManager;
            this.narrator = narrator;
            // A null delegate becomes an always-false check, so that guard never blocks the stage.
            this.gridSessionActive = gridSessionActive ?? (() => false);
            this.gridRoomActive = gridRoomActive ?? (() => false);
        }

        public GridEnvironmentController Environment => environment;

        /// <summary>
        /// Returns null when the stage may start; otherwise it returns the reason for the first
        /// failing check, in the order written.
        /// </summary>
        public string EvaluateGuards()
        {
            if (context.Grid == null) return "no GridManager in the scene";
            if (context.Camera == null) return "no GridCameraController in the scene";
            if (gridSessionActive()) return "a grid exploration module is active";
            if (gridRoomActive()) return "GridRoomActive is set";
            if (SharedEnvironmentBusy())
                return "the 3D environment is owned by another controller (grid session or room preview)";
            if (context.Camera.Camera != null) return "the grid camera is already live";
            return null;
        }

        public IEnumerator Cover(float seconds)
        {
            return TransitionManager.FadeToBlack(seconds);
        }

        public IEnumerator Uncover(float seconds)
        {
            return TransitionManager.FadeFromBlack(seconds);
        }

        public void LogMemory(string context)
        {
            Syretec.Diagnostics.MemoryFootprint.Log(context);
        }

        /// <summary>
        /// Reports false rather than throwing when the UI manager or its background manager is
        /// missing.
        /// </summary>
        public bool IsBackdropBusy =>
            uiManager != null
            && uiManager.backgroundManager != null
            && uiManager.backgroundManager.IsTransitioning;

        public bool IsBackdropHidden => backdropHold != null;

        /// <summary>
        /// Repeated calls leave a single backdrop hold in place, but the UI hiding below runs again
        /// each time. RestoreBackdrop undoes only the backdrop hold.
        /// </summary>
        public void HideBackdrop()
        {
            if (uiManager == null) return;

            EnvironmentManager2D backgroundManager = uiManager.backgroundManager;
            if (backgroundManager != null && backdropHold == null)
            {
                backdropHold = new VoteCombatBackdropHold(backgroundManager);
                backdropHold.Hide();
            }

            narrator?.Hide();
            uiManager.HidePrompt();
            uiManager.SetTopVoteSlotActive(false);
            uiManager.PlayerGridUI?.SetPlayerGridPosition(
                PlayerGridUIManager.PlayerGridPosition.OffScreenBelow, 0f, 0f, false);
            uiManager.objectLauncherCanvasViewHandler?.HideAll();

            // Both the timer text and its parent object are deactivated.
            if (uiManager.timerText != null)
            {
                uiManager.timerText.gameObject.SetActive(false);
                if (uiManager.timerText.transform.parent != null)
                {
                    uiManager.timerText.transform.parent.gameObject.SetActive(false);
                }
            }

            if (uiManager.turnCounterContainer != null)
            {
                uiManager.turnCounterContainer.SetActive(false);
            }
        }

        public void RestoreBackdrop()
        {
            // The field is cleared before Restore runs, so a second call finds no hold and returns
            // without doing anything.
            VoteCombatBackdropHold hold = backdropHold;
            backdropHold = null;
            if (hold == null) return;
            hold.Restore();
        }

        public IStageOperation BeginEnvironmentLoad(string stageKey)
        {
            if (SharedEnvironmentBusy())
            {
                // Clearing the claim on failure means a later UnloadEnvironment leaves the other
                // owner's environment loaded.
                environmentClaimed = false;
                return StageOperation.Failed("environment owner busy");
            }

            environmentClaimed = true;
            EnvironmentManager3D manager = environment.Ensure();
            manager.TransitionToEnvironment(new EnvironmentTransitionSpec { EnvironmentId = stageKey }, null);

            // The poll reports failure when the manager has been destroyed (Unity's null check) or
            // when the transition ends without a loaded scene. It reports success once the
            // transition ends with a scene loaded.
            return new PolledOperation(() =>
            {
                if (manager == null) return (true, false, "environment manager destroyed");
                if (manager.IsTransitioning) return (false, false, null);
                if (!manager.LoadedScene.HasValue)
                    return (true, false, "environment scene '" + stageKey + "' did not load");
                return (true, true, null);
            });
        }

        public void UnloadEnvironment()
        {
            // The generation is bumped before the claim check, so a build still in flight stops
            // even when this port does not own the environment.
            buildGeneration++;
            bool claimed = environmentClaimed;
            environmentClaimed = false;
            if (!claimed)
            {
                Debug.LogWarning("[VoteCombatStage] Leaving the 3D environment alone: another controller owns it");
                return;
            }

            environment.UnloadEnvironment();
        }

        /// <summary>
        /// A null manager counts as idle; an active or transitioning one counts as busy.
        /// </summary>
        internal static bool IsBusy(EnvironmentManager3D shared)
        {
            return shared != null && (shared.IsEnvironmentActive || shared.IsTransitioning);
        }

        static bool SharedEnvironmentBusy()
        {
            return IsBusy(UnityEngine.Object.FindFirstObjectByType<EnvironmentManager3D>());
        }

        /// <summary>
        /// Returns the operation at once and lets the async build report its result later. It fails
        /// immediately when there is no grid or no loaded environment scene.
        /// </summary>
        public IStageOperation BeginArenaBuild(RoomData shell)
        {
            StageOperation op = new StageOperation();
            GridManager grid = context.Grid;
            EnvironmentManager3D manager = environment.Manager;
            if (grid == null || manager == null || !manager.LoadedScene.HasValue)
            {
                op.Fail("no grid or no loaded environment scene");
                return op;
            }

            int generation = ++buildGeneration;
            // The arena height comes from the room grid, or is 15 when the shell or its grid is
            // null.
            context.ArenaHeight = shell?.grid != null ? shell.grid.height : 15;
            // The task is discarded on purpose: BuildArenaAsync catches every exception itself and
            // reports it through op.
            _ = BuildArenaAsync(grid, manager, shell, generation, op);
            return op;
        }

        async Task BuildArenaAsync(
            GridManager grid,
            EnvironmentManager3D manager,
            RoomData shell,
            int generation,
            StageOperation op)
        {
            try
            {
                // The four preloads run at the same time, and the build waits for all of them to
                // finish.
                await Task.WhenAll(new Task[]
                {
                    GridPrefabService.Instance.PreloadModularTilesAsync(),
                    GridPrefabService.Instance.PreloadCharacterVisualAsync(),
                    GridPrefabService.Instance.PreloadSharedPrefabsAsync(VoteCombatStagePrewarm.SharedPrefabFields),
                    VoteCombatUiKitService.Instance.PreloadAsync()
                });

                // First checkpoint: a newer build, a DestroyArena or an unload has changed the
                // generation, or the grid, manager or scene has gone during the preload.
                if (generation != buildGeneration || grid == null || manager == null || !manager.LoadedScene.HasValue)
                {
                    op.Fail("arena build superseded");
                    return;
                }

                grid.LoadRoomFromDataLocal(shell);
                grid.FindWorldLayout();
                grid.SetTargetScene(manager.LoadedScene);
                // The room container is created from shell.roomId after the room data, world
                // layout and target scene have been set; the floor is then built into it.
                grid.CreateRoomContainer(shell.roomId);
                await grid.BuildFloorAsync();

                // Second checkpoint, after the floor await, with the same generation test.
                if (generation != buildGeneration || grid == null)
                {
                    op.Fail("arena build superseded");
                    return;
                }

                if (grid.CurrentRoomContainer == null)
                {
                    op.Fail("the arena room container is gone");
                    return;
                }

                grid.SnapDarknessToCurrentRoom();
                // Floor and dressing use ArenaCenter and the ArenaHeight set earlier, and the
                // backdrop is measured after the room is lit and dressed.
                VoteCombatArenaFloor.Lay(grid);
                VoteCombatArenaDressing.Dress(grid, context.ArenaCenter, context.ArenaHeight);
                VoteCombatArenaDressing.LightTheRoom(grid.CurrentRoomContainer.transform);
                context.MeasureBackdrop(grid.CurrentRoomContainer.transform);

                GameObject stageRoot = new GameObject("VoteCombatStage");
                // The stage root is parented under the room container, so it is destroyed together
                // with the room.
                stageRoot.transform.SetParent(grid.CurrentRoomContainer.transform, false);
                context.StageRoot = stageRoot.transform;
                stageRoot.AddComponent<VoteCombatBarCoverDriver>().Initialize(context.BarCover);

                // This check comes after the arena is built, so a failure here leaves the built
                // arena in place.
                if (GridPrefabService.Instance.GetCharacterVisualPrefab() == null)
                {
                    op.Fail("GridCharacterVisual prefab did not load");
                    return;
                }

                op.Complete();
            }
            catch (Exception e)
            {
                // The operation carries only the exception message; the full exception is logged
                // separately.
                op.Fail("arena build threw: " + e.Message);
                Debug.LogException(e);
            }
        }

        public void DestroyArena()
        {
            // Bumping the generation aborts any build in flight, and clearing StageRoot means
            // later loot piles get no parent.
            buildGeneration++;
            context.StageRoot = null;
            VoteCombatArenaDressing.RestoreRoomLight();
            context.Grid?.DespawnAll();
        }

        public IStageOperation BeginSpawn(IReadOnlyList<StageCombatant> combatants, string encounterSeed)
        {
            // A null or empty list counts as complete with nothing spawned.
            if (combatants == null || combatants.Count == 0) return StageOperation.Completed();

            IReadOnlyDictionary<string, Texture2D> drawings = ResolveDrawings(combatants, encounterSeed);
            IReadOnlyList<(int, int)> playerMarks =
                VoteCombatArenaLayout.Lineup(combatants, CombatSide.Player, VoteCombatStageContext.IsSpeciesSized);
            IReadOnlyList<(int, int)> enemyMarks =
                VoteCombatArenaLayout.Lineup(combatants, CombatSide.Enemy, VoteCombatStageContext.IsSpeciesSized);
            // Both lineups are stored in the registry before any rig spawns.
            context.Registry.SetLineup(CombatSide.Player, playerMarks);
            context.Registry.SetLineup(CombatSide.Enemy, enemyMarks);

            int spawned = 0;
            foreach (StageCombatant combatant in combatants)
            {
                if (combatant == null || string.IsNullOrEmpty(combatant.Id)) continue;

                // A slot inside the lineup uses its precomputed mark. Any other slot gets a
                // computed one; for example, slot 5 with 3 player marks becomes MarkFor(Player, 5,
                // 3).
                IReadOnlyList<(int, int)> marks = combatant.Side == CombatSide.Enemy ? enemyMarks : playerMarks;
                (int, int) mark = combatant.Slot >= 0 && combatant.Slot < marks.Count
                    ? marks[combatant.Slot]
                    : VoteCombatArenaLayout.MarkFor(combatant.Side, combatant.Slot, marks.Count);
                // When a combatant has no drawing, TryGetValue leaves drawing null and the rig
                // spawns without one.
                drawings.TryGetValue(combatant.Id, out Texture2D drawing);

                if (context.Rigs.Spawn(combatant, mark, combatant.IsGhost, combatant.GhostColor, drawing))
                {
                    spawned++;
                }
            }

            // Entries that are null or have no id are skipped. The operation fails only when no
            // rig spawned at all, so a partial spawn still succeeds.
            if (spawned <= 0 && combatants.Count != 0) return StageOperation.Failed("no rig could be spawned");
            return StageOperation.Completed();
        }

        IReadOnlyDictionary<string, Texture2D> ResolveDrawings(
            IReadOnlyList<StageCombatant> combatants,
            string encounterSeed)
        {
            // Returns an empty map when there is no drawing cache or drawing is disabled.
            // Otherwise the encounter seed drives the assignment, and only assignments whose
            // sprite has a texture are kept.
            Dictionary<string, Texture2D> drawings = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
            QuestDrawingCache cache = context.Drawings();
            if (cache == null || !GameSettings.EnableDrawing) return drawings;

            foreach (VoteCombatDrawingAssignment assignment in
                     VoteCombatDrawingAssigner.Assign(combatants, cache.GetEnemyDrawingCount, encounterSeed))
            {
                if (cache.TryGetEnemyDrawingAt(assignment.CatalogId, assignment.DrawingIndex, out Sprite sprite)
                    && sprite != null
                    && sprite.texture != null)
                {
                    drawings[assignment.CombatantId] = sprite.texture;
                }
            }

            return drawings;
        }

        public void DespawnAll()
        {
            context.Rigs.DespawnAll();
        }

        public IStageOperation BeginLootPile(LootPileSnapshot initial)
        {
            // Any existing pile is destroyed first, so there is at most one pile.
            context.Loot?.Destroy();
            context.Loot = null;

            // The camera is passed as a lambda, so the pile reads whatever camera is current each
            // time it asks.
            VoteCombatLootPileProp pile = new VoteCombatLootPileProp(
                context.StageRoot,
                context.HeapGround,
                () => context.Camera != null ? context.Camera.Camera : null);
            pile.DockedCovers = context.DockedCovers;
            pile.Hourglass = context.Hourglass;

            context.Loot = pile;
            // ShownPile is set to the initial snapshot before the pile's build operation has
            // finished.
            context.ShownPile = initial;
            return pile.Build(initial);
        }

        public void RemoveLootPile()
        {
            // Along with the pile, this clears the gold floats and runs the dice cleanup hook if
            // one is set.
            context.Loot?.Destroy();
            context.Loot = null;
            context.ShownPile = null;
            context.GoldFloats.Clear();
            context.DiceCleanup?.Invoke();
        }

        /// <summary>
        /// Returns false when the controller or grid is missing, or when initialisation produced no
        /// camera.
        /// </summary>
        public bool CreateStageCamera()
        {
            GridCameraController cameraController = context.Camera;
            GridManager grid = context.Grid;
            if (cameraController == null || grid == null) return false;

            cameraController.Initialize(grid.Logic, grid.WorldLayout);
            Camera camera = cameraController.Camera;
            if (camera == null) return false;

            // The 22-degree field of view is passed again to ArrangeBackWall, so the two values
            // must stay the same.
            camera.fieldOfView = 22f;
            // The overview shot is cut once before snapping the framing, and cut again after the
            // back wall has been rearranged.
            context.Cut(VoteCombatShotPlanner.Overview(), 0f);
            cameraController.SnapToComputedFraming();
            VoteCombatArenaCameraLook.Apply(camera);

            if (grid.CurrentRoomContainer != null)
            {
                VoteCombatArenaDressing.ArrangeBackWall(
                    grid.CurrentRoomContainer.transform,
                    context.ArenaCenter,
                    grid.WorldLayout != null ? grid.WorldLayout.CellSize : 1f,
                    context.ArenaHeight,
                    context.FrameOverview(),
                    context.OverviewBounds,
                    22f,
                    context.Aspect,
                    context.FightCentreZ,
                    context.FrontBackdrop,
                    context.SeatBoxes());
                VoteCombatStageContext stage = context;
                // The motes look up the camera through the lambda on each call, so they get null
                // after the camera controller has no camera.
                VoteCombatArenaDressing.SprinkleMotes(
                    grid.CurrentRoomContainer.transform,
                    () => stage.Camera != null ? stage.Camera.Camera : null);
                context.Cut(VoteCombatShotPlanner.Overview(), 0f);
            }

            grid.CharacterVisuals.SetCamera(camera);
            if (CombatFloatingTextManager.Instance != null)
            {
                CombatFloatingTextManager.Instance.SetWorldCamera(camera);
            }
            else
            {
                Debug.LogWarning("[VoteCombatStage] No CombatFloatingTextManager after the environment load; stage floats will not render");
            }

            return true;
        }

        public void DestroyStageCamera()
        {
            context.Camera?.Shutdown();
        }

        /// <summary>
        /// Turning the camera off always goes through; turning it back on happens only if this port
        /// was the one that turned it off.
        /// </summary>
        public void SetSceneCameraActive(bool active)
        {
            if (uiManager == null) return;

            if (!active)
            {
                sceneCameraTurnedOff = true;
                uiManager.SetSceneCameraActive(false);
                return;
            }

            if (!sceneCameraTurnedOff) return;
            sceneCameraTurnedOff = false;
            uiManager.SetSceneCameraActive(true);
        }

        public void ReleaseCaches()
        {
            GridPrefabService.Instance.ReleaseAll();
            VfxSpawner.ClearPoolsIfSpawned();
        }

        public IEnumerator UnloadUnusedAssetsIfTelevision()
        {
            // Unused assets are unloaded only on television platforms; everywhere else this
            // finishes immediately.
            if (!PlatformCapabilities.Current.IsTelevision) yield break;
            yield return Resources.UnloadUnusedAssets();
        }

        /// <summary>
        /// Polls only until it gets a done result, then keeps returning that cached result.
        /// Succeeded and Error go through IsDone, so reading either one also polls. Error stays
        /// null until the operation is done.
        /// </summary>
        sealed class PolledOperation : IStageOperation
        {
            readonly Func<(bool done, bool ok, string error)> poll;
            (bool done, bool ok, string error) last;

            public PolledOperation(Func<(bool done, bool ok, string error)> poll)
            {
                this.poll = poll;
            }

            public bool IsDone
            {
                get
                {
                    if (!last.done) last = poll();
                    return last.done;
                }
            }

            public bool Succeeded => IsDone && last.ok;

            public string Error => IsDone ? last.error : null;
        }
    }
}
