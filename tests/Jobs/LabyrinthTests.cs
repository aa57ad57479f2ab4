using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MelsaVik.FirebaseRest.Fakes;
using Syretec;
using Syretec.Dungeon;
using Syretec.Dungeon.Save;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests.Jobs
{
    public class LabyrinthTests
    {
        // Job 52: the tavern's start builds a seeded labyrinth (full build): every section reachable from the start,
        // a final room, keys/seals solvable, and five seals to collect for eight rooms.
        [Fact]
        public void StartLionsLabyrinthBuildsAReachableLabyrinthWithAFinalRoom()
        {
            // No local settings file: the full build.
            WithLocalSettings(null, () => RunInMainScene(gm =>
            {
                gm.StartLionsLabyrinth();
                Assert.IsType<LionsGameManager>(gm.DlcGameManager);
                var layout = gm.DlcGameManager.DungeonLayout;
                Assert.NotNull(layout.FinalRoom);
                Assert.Empty(DungeonValidator.GetUnreachableRooms(layout));
                var all = DungeonValidator.ValidateAll(layout);
                Assert.True(all.Passed, string.Join("; ", all.Issues));
                Assert.Equal(5, layout.RequiredSealCount);
            }));
        }

        // Job 52, demo limits and the save gate: a demo build (a local settings file with no flags lifted) starts
        // the demo's track: every room reachable, no seals, no NPCs; and a room entry there writes no save slot.
        [Fact]
        public void DemoStartBuildsTheSealFreeTrackAndRoomEntryWritesNoSave()
        {
            WithLocalSettings(new LocalExperimentSettings(), () => RunInMainScene(gm =>
            {
                gm.StartLionsLabyrinth();
                Assert.IsType<SteamDemoLionsGameManager>(gm.DlcGameManager);
                var layout = gm.DlcGameManager.DungeonLayout;
                Assert.Empty(DungeonValidator.GetUnreachableRooms(layout));
                Assert.Equal(0, layout.RequiredSealCount);
                Assert.All(layout.Sections.Values, section => Assert.Empty(section.Npcs));

                gm.DlcGameManager.CurrentSectionId = layout.StartSectionId;
                int slotsBefore = DlcSaveSystem.Service.ListSlots("LionsLabyrinth").Count;
                new GridSaveResumeCoordinator(gm, null).WriteDlcSaveOnRoomEnter();
                DlcSaveSystem.Flush();
                Assert.Null(gm.DlcGameManager.ActiveSaveSlotId);
                Assert.Equal(slotsBefore, DlcSaveSystem.Service.ListSlots("LionsLabyrinth").Count);
            }));
        }

        // Jobs 67 + 68: entering a room writes the run's slot under the save root; the lobby's Load reads it
        // back into a fresh session (same labyrinth, same room), and a pack that is not the slot's is refused.
        [Fact]
        public void RoomEntryAutosaveIsReadBackByLoadGame()
        {
            WithLocalSettings(new LocalExperimentSettings { enableSaveLoad = true, isDemo = false }, () => RunInMainScene(gm =>
            {
                gm.StartLionsLabyrinth();
                var run = gm.DlcGameManager;
                run.CurrentSectionId = run.DungeonLayout.StartSectionId;
                new GridSaveResumeCoordinator(gm, null).WriteDlcSaveOnRoomEnter();
                DlcSaveSystem.Flush();

                string slot = run.ActiveSaveSlotId;
                Assert.False(string.IsNullOrEmpty(slot));
                Assert.Contains(Directory.EnumerateFiles(PersistentStorage.RootPath, "*", SearchOption.AllDirectories),
                    f => Path.GetFileName(f).Contains(slot));

                // A new session (as after a restart) loads the slot.
                DlcSaveSystem.OverrideService(null);
                var gm2 = BootMainScene();
                Assert.False(gm2.LoadDlcSaveSlot("CreatorContent", slot));
                Assert.Null(gm2.PendingResumeSave);
                Assert.True(gm2.LoadDlcSaveSlot("LionsLabyrinth", slot));
                Assert.Equal(run.DungeonLayout.Seed, gm2.DlcGameManager.DungeonLayout.Seed);
                Assert.Equal(run.CurrentSectionId, gm2.DlcGameManager.CurrentSectionId);
                Assert.Equal(slot, gm2.DlcGameManager.ActiveSaveSlotId);
                Assert.NotNull(gm2.PendingResumeSave);
            }));
        }

        // Job 53: a move intent is checked by the room's grid: a shut door on the cell's east edge stops the step
        // (a locked door even when open), the route goes around it and the wall, and an opened door lets it through.
        [Fact]
        public void ExploreMoveIsStoppedByAShutDoorAndPassesOnceItIsOpen()
        {
            var grid = new GridLogic(3, 3, new[] { new[] { 1, 1 } });
            grid.SetPlayerPosition("p1", 0, 0, "E");
            var door = new RoomObjectState { Id = "door1", Type = "door", Pos = new[] { 0, 0 }, Facing = "E" };
            grid.SetObject(door);

            Assert.False(grid.ValidateMove("p1", 1, 0));
            var path = grid.FindPath(0, 0, 2, 0, "p1");
            Assert.Equal((2, 0), path.Last());
            Assert.DoesNotContain((1, 1), path);
            Assert.NotEqual((1, 0), path.SkipWhile(c => c == (0, 0)).First());

            door.IsOpen = true;
            grid.SetObject(door);
            Assert.True(grid.ValidateMove("p1", 1, 0));
            door.Locked = true;
            grid.SetObject(door);
            Assert.False(grid.ValidateMove("p1", 1, 0));
        }

        // Job 62 (Monty Hall room): the shipped first chamber has three doors and stairs back to the lobby; the first
        // pick opens every other door but one, which hides the exit when the pick was wrong; picks during the reveal
        // are ignored, and switching to the door left shut wins; the onward stairs wait hidden behind it.
        [Fact]
        public void MontyHallFirstWrongPickLeavesTheExitShutAndSwitchingWins()
        {
            RoomData chamber = MontyHallRoomBehavior.BuildDetachedRooms("lobby")[0];
            var behavior = new MontyHallRoomBehavior(MontyHallRoomVariant.First());
            behavior.ConfigureRoom(chamber);
            var logic = behavior.Logic;
            Assert.Equal(3, logic.DoorCount);
            Assert.Equal("lobby", chamber.GetObject(MontyHallRoomLogic.ReturnStairsId).leadsTo);
            int wrong = (logic.ExitDoorIndex + 1) % 3;

            var first = logic.HandleDoorChoice(wrong);
            Assert.Equal(MontyHallRoomLogic.MontyChoiceKind.FirstChoice, first.Kind);
            int revealed = Assert.Single(first.RevealDoorIndices);
            Assert.NotEqual(logic.ExitDoorIndex, revealed);
            Assert.NotEqual(wrong, revealed);
            Assert.Equal(MontyHallRoomLogic.MontyChoiceKind.Ignored, logic.HandleDoorChoice(logic.ExitDoorIndex).Kind);

            logic.FinishReveal();
            Assert.Equal(MontyHallRoomLogic.MontyChoiceKind.Ignored, logic.HandleDoorChoice(revealed).Kind);
            Assert.Equal(MontyHallRoomLogic.MontyChoiceKind.FinalCorrect, logic.HandleDoorChoice(logic.ExitDoorIndex).Kind);
            Assert.Equal(MontyHallRoomLogic.MontyPhase.Resolved, logic.Phase);
            RoomObject onward = chamber.GetObject(MontyHallRoomLogic.OnwardStairsId);
            Assert.True(onward.hidden);
            Assert.Equal("lobby_monty_second", onward.leadsTo);
        }

        // Job 57: a hero's adjacent strike damages the goblin beside it; a downed goblin is no target for the hero,
        // while the hostile goblin's blows on a downed hero add injuries; a foe two cells away is out of reach.
        [Fact]
        public void GridStrikeDamagesAdjacentFoeAndOnlyHostilesInjureTheDowned()
        {
            var grid = new GridLogic(4, 1, null);
            var stats = new StatsService();
            stats.RegisterEntity("p1", new CombatantModel { Id = "p1", team = Team.Players, hp = 3, maxHp = 20 });
            stats.RegisterEntity("g1", new CombatantModel { Id = "g1", team = Team.Enemies, hostile = true, hp = 6, maxHp = 6 });
            grid.SetPlayerPosition("p1", 0, 0, "E");
            grid.SetPlayerPosition("g1", 1, 0, "W");
            var strike = new ActionDefinition
            {
                id = "strike", gridRange = 1,
                steps = new List<ActionStep> { new ActionStep { power = 4, targetType = TargetType.SingleEnemy } },
            };
            var resolver = new GridActionResolver(() => grid, stats);

            var first = resolver.Resolve("p1", strike, 1, 0);
            Assert.True(first.Success, first.FailReason);
            Assert.Equal(new[] { "g1" }, first.AffectedEntityIds);
            Assert.Equal(2, stats.GetHp("g1"));

            Assert.True(resolver.Resolve("g1", strike, 0, 0).Success);
            Assert.False(stats.IsAlive("p1"));
            Assert.True(resolver.Resolve("g1", strike, 0, 0).Success);
            Assert.Equal(1, stats.Get("p1").injuries);

            stats.SetHp("p1", 20);
            Assert.True(resolver.Resolve("p1", strike, 1, 0).Success);
            Assert.False(stats.IsAlive("g1"));
            Assert.Equal(GridActionResolver.NoValidTargetFailReason, resolver.Resolve("p1", strike, 1, 0).FailReason);

            stats.SetHp("g1", 6);
            grid.SetPlayerPosition("g1", 2, 0, "W");
            Assert.Equal("out-of-range", resolver.Resolve("p1", strike, 2, 0).FailReason);
        }

        // Job 59: two of three phones vote to nap: the party is fully restored, a nap is spent and the overlay's
        // counters are written where phones read them; a later camp majority hands off to the camp.
        [Fact]
        public void RestVotesFromPhonesTriggerANapThenACamp()
        {
            var backend = new FakeFirebaseBackend();
            var room = new RoomService(backend.CreateRoomCommunicator());
            room.Connect("ABCD");
            var grid = backend.CreateGridCommunicator();
            grid.Connect("ABCD");
            var session = new GridRestSession();
            try
            {
                var stats = new StatsService();
                foreach (var id in new[] { "p1", "p2", "p3" })
                    stats.RegisterEntity(id, new CombatantModel { Id = id, team = Team.Players, hp = 2, maxHp = 12 });
                int camps = 0;
                session.Ensure(stats, () => GameState.GridExploration, grid, () => camps++, null, null, roomService: room);
                foreach (var id in new[] { "p1", "p2", "p3" }) session.TrackPlayer(id);

                backend.Db.Put("games/ABCD/submissions/restVotes/p1", new Dictionary<string, object> { ["votedToNap"] = true });
                backend.DrainUntilQuiet();
                Assert.Equal(2, stats.GetHp("p1"));
                backend.Db.Put("games/ABCD/submissions/restVotes/p2", new Dictionary<string, object> { ["votedToNap"] = true });
                backend.DrainUntilQuiet();

                Assert.All(new[] { "p1", "p2", "p3" }, id => Assert.Equal(12, stats.GetHp(id)));
                Assert.Equal(1, session.Rest.NapsRemaining);
                Assert.Equal(1L, Convert.ToInt64(backend.Db.Get("games/ABCD/shared/rest/napsRemaining")));
                Assert.Null(backend.Db.Get("games/ABCD/submissions/restVotes/p1"));

                backend.Db.Put("games/ABCD/submissions/restVotes/p2", new Dictionary<string, object> { ["votedToCamp"] = true });
                backend.Db.Put("games/ABCD/submissions/restVotes/p3", new Dictionary<string, object> { ["votedToCamp"] = true });
                backend.DrainUntilQuiet();
                Assert.Equal(1, camps);
                Assert.Equal(2, session.Rest.CampsRemaining);
            }
            finally
            {
                session.Dispose();
                grid.Disconnect();
                room.Disconnect();
            }
        }

        // Job 60: in Bram's shop built from the shipped catalogs, a phone's purchase intent beside Bram takes one from
        // his stock, charges the price and adds the item where phones read inventories; selling it back pays half the
        // price (at least one); a buyer not beside him, or without the gold for the price, is refused.
        [Fact]
        public void MerchantPurchaseAndSellIntentsMoveStockGoldAndInventory()
        {
            EngineLoop.Reset();
            var backend = new FakeFirebaseBackend();
            var room = new RoomService(backend.CreateRoomCommunicator());
            room.Connect("ABCD");
            var grid = backend.CreateGridCommunicator();
            grid.Connect("ABCD");
            SubmissionResolver resolver = null;
            var previousContext = System.Threading.SynchronizationContext.Current;
            var frame = new FrameContext();
            try
            {
                var players = new Dictionary<string, object>
                {
                    ["p1"] = RoomSessionReset.BuildPlayerEntry("p1", "Ada", 1000L),
                    ["p2"] = RoomSessionReset.BuildPlayerEntry("p2", "Bo", 1001L),
                };
                room.SetValue("", RoomSessionReset.Build("ABCD", 6, "LionsLabyrinth", "host-uid", null, players)).Wait();
                backend.DrainUntilQuiet();

                var shop = new RoomData { roomId = "bram", grid = new GridDimensions { width = 16, height = 9 } };
                new MerchantBramRoomBehavior().ConfigureRoom(shop);
                var gridManager = new GameObject("Grid").AddComponent<GridManager>();
                gridManager.LoadRoomFromDataLocal(shop);
                var bram = shop.GetObject(MerchantBramRoomBehavior.BramId);
                gridManager.Logic.SetPlayerPosition("p1", bram.pos[0], bram.pos[1] - 1, "N");
                gridManager.Logic.SetPlayerPosition("p2", 15, 0, "W");
                var merchant = new GridMerchantCoordinator(gridManager, grid);

                var inventory = new PlayerInventoryService();
                inventory.Add("p1", "Gold", 10, false);
                inventory.Add("p2", "Gold", 10, false);
                resolver = new SubmissionResolver(room);
                resolver.Configure(new EconomyDeps
                {
                    ItemLookup = ItemCatalog.Get,
                    PlayerInventoryCounts = inventory.GetCount,
                    SyncPurchasedItem = (pid, iid, party) => inventory.Add(pid, iid, 1, false),
                    SyncSpentItem = (pid, iid) => inventory.Remove(pid, iid, 1, false),
                    MerchantTakeStock = merchant.TryTakeStock,
                    MerchantAddStock = merchant.TryAddStock,
                    MerchantPlayerAdjacent = merchant.IsPlayerAdjacent,
                });
                resolver.SyncGoldCount = (pid, gold) =>
                {
                    inventory.Remove(pid, "Gold", inventory.GetCount(pid, "Gold"), false);
                    inventory.Add(pid, "Gold", (int)gold, false);
                };
                // The game's awaits come back to this thread, as to the engine's main thread, not to the pool beside the drain.
                System.Threading.SynchronizationContext.SetSynchronizationContext(frame);
                resolver.Start();

                Intent("p2", "-b1", "purchase", new Dictionary<string, object> { ["itemId"] = "HealthPotion", ["merchantId"] = bram.id });
                Settle(() => backend.Db.Get("games/ABCD/intentResults/p2/-b1") != null);
                Assert.Equal(false, backend.Db.Get("games/ABCD/intentResults/p2/-b1/ok"));
                Assert.Equal(3, merchant.StockCount(bram.id, "HealthPotion"));

                Intent("p1", "-a1", "purchase", new Dictionary<string, object> { ["itemId"] = "HealthPotion", ["merchantId"] = bram.id });
                Intent("p1", "-a3", "purchase", new Dictionary<string, object> { ["itemId"] = "JarOfHoney", ["merchantId"] = bram.id });
                Settle(() => backend.Db.Get("games/ABCD/intentResults/p1/-a1") != null && backend.Db.Get("games/ABCD/intentResults/p1/-a3") != null);
                Assert.Equal(true, backend.Db.Get("games/ABCD/intentResults/p1/-a1/ok"));
                Assert.Equal(1L, Convert.ToInt64(backend.Db.Get("games/ABCD/playerInventories/p1/HealthPotion")));
                Assert.Equal(1L, Convert.ToInt64(backend.Db.Get("games/ABCD/playerInventories/p1/JarOfHoney")));
                Assert.Equal(5L, Convert.ToInt64(backend.Db.Get("games/ABCD/playerInventories/p1/Gold")));
                Assert.Equal(2, merchant.StockCount(bram.id, "HealthPotion"));

                Intent("p1", "-a2", "sell", new Dictionary<string, object> { ["itemId"] = "HealthPotion", ["merchantId"] = bram.id });
                Settle(() => backend.Db.Get("games/ABCD/intentResults/p1/-a2") != null);
                Assert.Equal(true, backend.Db.Get("games/ABCD/intentResults/p1/-a2/ok"));
                Assert.Equal(6L, Convert.ToInt64(backend.Db.Get("games/ABCD/playerInventories/p1/Gold")));
                Assert.Equal(3, merchant.StockCount(bram.id, "HealthPotion"));

                // 6 gold does not buy the 8-gold sabre.
                Intent("p1", "-a4", "purchase", new Dictionary<string, object> { ["itemId"] = "SoldiersSabre", ["merchantId"] = bram.id });
                Settle(() => backend.Db.Get("games/ABCD/intentResults/p1/-a4") != null);
                Assert.Equal(false, backend.Db.Get("games/ABCD/intentResults/p1/-a4/ok"));
                Assert.Equal(6L, Convert.ToInt64(backend.Db.Get("games/ABCD/playerInventories/p1/Gold")));
                Assert.Equal(1, merchant.StockCount(bram.id, "SoldiersSabre"));
            }
            finally
            {
                System.Threading.SynchronizationContext.SetSynchronizationContext(previousContext);
                resolver?.Stop();
                grid.Disconnect();
                room.Disconnect();
                EngineLoop.Reset();
            }

            void Intent(string player, string pushId, string kind, Dictionary<string, object> data) =>
                backend.Db.Put($"games/ABCD/submissions/intents/{player}/{pushId}",
                    new Dictionary<string, object> { ["kind"] = kind, ["data"] = data });

            void Settle(Func<bool> done)
            {
                // The resolver's projection lands on a continuation; a bounded wait lets it through.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (!done() && clock.Elapsed < TimeSpan.FromSeconds(5))
                {
                    frame.RunPosted();
                    backend.DrainUntilQuiet();
                    EngineLoop.Tick(0.02f);
                    System.Threading.Thread.Sleep(5);
                }
                frame.RunPosted();
                backend.DrainUntilQuiet();
            }
        }

        // Job 56: a lockpick check on a locked door rolls the door's authored face against its DC (a miss leaves it
        // locked); on success the door unlocks and opens, the lockpick action goes, the way through is clear, and
        // the door's new state is written where phones read the grid.
        [Fact]
        public void LockpickCheckOnALockedDoorUnlocksAndOpensIt()
        {
            EngineLoop.Reset();
            var backend = new FakeFirebaseBackend();
            var grid = backend.CreateGridCommunicator();
            grid.Connect("ABCD");
            try
            {
                var check = new SkillCheckData { skill = "Thievery", difficultyClass = 12, faces = new[] { 11 } };
                var door = new RoomObject { id = "door1", type = "door", pos = new[] { 0, 0 }, facing = "E", locked = true,
                    actions = new List<RoomObjectAction> { new RoomObjectAction { id = "lockpick", skillCheck = check } } };
                var gridManager = new GameObject("Grid").AddComponent<GridManager>();
                gridManager.LoadRoomFromDataLocal(new RoomData { roomId = "r", grid = new GridDimensions { width = 2, height = 1 },
                    objects = new List<RoomObject> { door } });
                var logic = gridManager.Logic;
                logic.SetPlayerPosition("p1", 0, 0, "E");
                Assert.False(logic.ValidateMove("p1", 1, 0));

                Assert.False(GridSkillCheckManager.Resolve(0, check.GetSkillEnum().Value, check.difficultyClass, false, check.faces).Success);
                var roll = GridSkillCheckManager.Resolve(1, check.GetSkillEnum().Value, check.difficultyClass, false, check.faces);
                Assert.True(roll.Success);
                GridLockpickUnlocker.Unlock(gridManager, grid, "door1").Wait(TimeSpan.FromSeconds(5));
                backend.DrainUntilQuiet();

                Assert.True(logic.TryGetObject("door1", out var state));
                Assert.False(state.Locked);
                Assert.True(state.IsOpen);
                Assert.DoesNotContain(state.Actions ?? new List<GridAction>(), a => a.id == "lockpick");
                Assert.True(logic.ValidateMove("p1", 1, 0));
                Assert.NotNull(backend.Db.Get("games/ABCD/grid/objects/door1"));
            }
            finally
            {
                grid.Disconnect();
                EngineLoop.Reset();
            }
        }

        // Job 53 (a room's walls): the top wall's mirrored pair of torches stands where the planner put them,
        // each over its own cell of the strip, not both on the strip's end.
        [Fact]
        public void TopWallTorchPairStandsApartOnItsPlannedCells()
        {
            EngineLoop.Reset();
            try
            {
                var top = new GridWallAutotile.WallSegment(GridWallAutotile.WallSegmentKind.Straight, 1, 9, 9, WallTorchPlanner.TopWallRotation);
                var plan = WallTorchPlanner.Plan(new[] { top });
                Assert.Equal(2, plan.Count);
                var parent = new GameObject("Decorations");
                var torch = new GameObject("PaperWallTorch");
                var placed = new List<GameObject>();
                ModularGridPlacer.PlaceDecorations(parent.transform, 1f, _ => torch, plan,
                    (prefab, p) => UnityEngine.Object.Instantiate(prefab, p), default, (_, instance) => placed.Add(instance));

                Assert.Equal(2, placed.Count);
                Assert.NotEqual(placed[0].transform.localPosition.x, placed[1].transform.localPosition.x, 3);
                for (int i = 0; i < 2; i++)
                    Assert.Equal(top.X + plan[i].AlongCells.Value, placed[i].transform.localPosition.x, 3);
            }
            finally
            {
                EngineLoop.Reset();
            }
        }

        // Job 53 (exits): the hidden walls start fading back in while their fade-out (which ends by hiding them)
        // is still running; they come back, shown, instead of staying hidden.
        [Fact]
        public void HiddenWallsFadingInDuringTheirFadeOutStayShown()
        {
            EngineLoop.Reset();
            try
            {
                var walls = new GameObject("HiddenWalls");
                var wall = new GameObject("Wall");
                wall.transform.SetParent(walls.transform, false);
                wall.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));

                RoomFadeUtility.FadeOut(walls, 0.3f, () => { if (walls != null) walls.SetActive(false); });
                for (int frame = 0; frame < 5; frame++) EngineLoop.Tick(0.02f);
                Assert.True(walls.activeSelf);

                RoomFadeUtility.FadeIn(walls, 0.3f);
                for (int frame = 0; frame < 30; frame++) EngineLoop.Tick(0.02f);
                Assert.True(walls.activeSelf);
            }
            finally
            {
                EngineLoop.Reset();
            }
        }

        // Job 52, the demo's track: every section after the start of a linear layout holds a room and is typed as one,
        // so the game loads the authored room there and room lookups (keys, seals) find them.
        [Fact]
        public void LinearLayoutTypesEachRoomSectionAsARoom()
        {
            var pool = SteamDemoContent.BuildLabyrinthRoomPool();
            var layout = LinearDungeonLayoutBuilder.Build(7, pool);
            Assert.Equal(SectionType.Hallway, layout.GetSection(layout.StartSectionId).Type);
            Assert.Equal(pool.Select(r => r.RoomId).OrderBy(id => id), layout.Rooms.Select(s => s.RoomDef.RoomId).OrderBy(id => id));
        }

        // Job 53 (exits): a room unloads while an enterable's badge is still loading and the enterable is entered
        // again at once; when its occupants leave, the new badge is dismissed instead of staying on screen.
        [Fact]
        public void EnterableBadgeClearedWhileLoadingIsDismissedWhenItsNewOccupantsLeave()
        {
            EngineLoop.Reset();
            global::Host.Prefabs.Register();
            // A new process: the banner's prefab loads over a frame.
            AddressablePrefabService.Instance.ReleaseAll();
            // The game's awaits come back to this thread, as to the engine's main thread.
            var previousContext = System.Threading.SynchronizationContext.Current;
            var frame = new FrameContext();
            System.Threading.SynchronizationContext.SetSynchronizationContext(frame);
            try
            {
                var door = new RoomObject { id = "door1", type = "door", pos = new[] { 2, 2 }, facing = "N" };
                var gridManager = new GameObject("Grid").AddComponent<GridManager>();
                gridManager.LoadRoomFromDataLocal(new RoomData { roomId = "r", grid = new GridDimensions { width = 5, height = 3 },
                    objects = new List<RoomObject> { door } });
                gridManager.CreateRoomContainer();
                var badges = new GridEnterableOccupantBadgeService(gridManager, null, null);
                int Shown()
                {
                    frame.RunPosted();
                    return UnityEngine.Object.FindObjectsOfType<WorldTextBanner>()
                        .Count(b => b.transform.parent == gridManager.CurrentRoomContainer.transform);
                }

                badges.HandleOccupancyChanged("door1", 1);
                badges.ClearAll();
                badges.HandleOccupancyChanged("door1", 1);
                Assert.True(ProgramRun.Until(() => Shown() == 1, 5));
                badges.HandleOccupancyChanged("door1", 0);
                Assert.True(ProgramRun.Until(() => Shown() == 0, 5));
            }
            finally
            {
                System.Threading.SynchronizationContext.SetSynchronizationContext(previousContext);
                EngineLoop.Reset();
            }
        }

        // Job 55: Bo's one-line talk (no reply asked) ends while Ada is still choosing in the beggar's dialogue; it
        // ends Bo's talk, and Ada's dialogue stays open.
        [Fact]
        public void OneLineTalkEndsItsOwnSessionNotAnotherPlayersChoiceDialogue()
        {
            var backend = new FakeFirebaseBackend();
            var room = new RoomService(backend.CreateRoomCommunicator());
            room.Connect("ABCD");
            try
            {
                RunInMainScene(gm =>
                {
                    var dialogues = new GridDialogueManager(gm, gm.uiManager, room);
                    dialogues.RegisterRuntimeDialogue(new DialogueData { dialogueId = "owl_greeting", npcId = "owl", npcName = "Owl",
                        initialLineKey = DialogueData.AiNpcFallbackLineKey });
                    gm.StartCoroutine(dialogues.StartDialogue("beggar_dialogue", "p1", "starting_beggar"));
                    gm.StartCoroutine(dialogues.StartDialogue("owl_greeting", "p2", "owl"));
                    Assert.True(dialogues.IsPlayerInDialogue("p1") && dialogues.IsPlayerInDialogue("p2"));

                    Assert.True(ProgramRun.Until(() => !dialogues.IsPlayerInDialogue("p2"), 10));
                    Assert.True(dialogues.IsPlayerInDialogue("p1"));
                });
            }
            finally
            {
                room.Disconnect();
            }
        }

        // Plays a user's RenraVo.local.json (the game reads it once, at type load).
        internal static void WithLocalSettings(LocalExperimentSettings settings, Action body)
        {
            var field = typeof(LocalExperimentSettings).GetField("current", BindingFlags.NonPublic | BindingFlags.Static);
            object old = field.GetValue(null);
            field.SetValue(null, settings);
            try { body(); }
            finally { field.SetValue(null, old); }
        }

        internal static GameManager BootMainScene()
        {
            EngineLoop.Reset();
            global::Host.Scenes.RegisterAll();
            global::Host.Prefabs.Register();
            SceneManager.LoadScene(RenraVoScene.MainScene.ToString());
            EngineLoop.Tick(0.02f);
            // The boot scene's music player, which the pack preload asks for.
            global::Host.Scenes.Build(new[] { "SoundtrackManager" });
            GameManager.SelectedGamePackId = "LionsLabyrinth";
            var gm = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            Assert.NotNull(gm);
            return gm;
        }

        // Job 57: a grid combat's start banner shows in every game of a sitting: a new game loads the main scene
        // again, which takes the banner's popup with it, and the next combat's banner brings a new one.
        [Fact]
        public void CombatBannerShowsInEachNewGameOfASitting()
        {
            // A new process: no banner load that an earlier test's engine reset cut off (a load finishes in a frame).
            typeof(GridCombatBannerPopup).GetField("loading", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            AddressablePrefabService.Instance.ReleaseAll();
            RunInMainScene(gm =>
            {
                for (int game = 0; game < 3; game++)
                {
                    if (game > 0)
                    {
                        SceneManager.LoadScene(RenraVoScene.MainScene.ToString());
                        EngineLoop.Tick(0.02f);
                    }

                    _ = GridCombatBannerPopup.PresentAsync(GridCombatBannerKind.CombatStart, "Combat has started!", "");
                    Assert.True(ProgramRun.Until(() => GridCombatBannerPopup.IsShowing, 10), "no banner in game " + (game + 1));
                    GridCombatBannerPopup.Hide();
                }
            });
        }

        internal static void RunInMainScene(Action<GameManager> body)
        {
            string root = Path.Combine(Path.GetTempPath(), "lab-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(root, "persistent"));
            // A new folder is a new process's: its save manager (the save root) and storage root read it afresh.
            SaveSystemManager.ResetInstance();
            EngineLoop.RunInitializeOnLoadMethods(RuntimeInitializeLoadType.SubsystemRegistration, typeof(PersistentStorage).Assembly);
            string oldPack = GameManager.SelectedGamePackId;
            try
            {
                DlcSaveSystem.OverrideService(null);
                body(BootMainScene());
            }
            finally
            {
                DlcSaveSystem.Flush();
                DlcSaveSystem.OverrideService(null);
                GameManager.SelectedGamePackId = oldPack;
                EngineLoop.Reset();
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", null);
            }
        }
    }
}
