using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FirebaseServer;
using MelsaVik.FirebaseRest.Fakes;
using Newtonsoft.Json.Linq;
using Syretec;
using Syretec.Dungeon;
using Syretec.Dungeon.Save;
using Syretec.GameSelection;
using Syretec.Labyrinth;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>Lion's Labyrinth jobs played as host/ runs the program: typed input, two phones on the server stand-in.</summary>
    public class LabyrinthRunTests
    {
        /// <summary>The program from its start to the first room, with the shipped data pointed at a fresh server.</summary>
        sealed class Run : IDisposable
        {
            public readonly FirebaseServer.Server Server = StandInServer.Start(0);
            public readonly List<string> Log = new List<string>();
            readonly string root = Path.Combine(Path.GetTempPath(), "labrun-" + Guid.NewGuid().ToString("N"));
            readonly Application.LogCallback onLog;
            readonly ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
            public GameManager Game;
            public string Code;
            int pushes;

            public Run()
            {
                string shipped = Path.Combine(AppContext.BaseDirectory, "Data", "StreamingAssets");
                string assets = Path.Combine(root, "StreamingAssets");
                foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
                {
                    string copy = Path.Combine(assets, Path.GetRelativePath(shipped, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy(file, copy);
                }
                string config = Path.Combine(assets, "google-services-desktop.json");
                File.WriteAllText(config, File.ReadAllText(config).Replace("127.0.0.1:9400", "127.0.0.1:" + Server.Port));
                Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", assets);
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(root, "persistent"));
                Environment.SetEnvironmentVariable("UNITY_BATCH_MODE", "1");
                MelsaVik.FirebaseRest.FirebaseRestAuth.SetDefault(null);
                EngineLoop.Reset();
                AddressablePrefabService.Instance.ReleaseAll();
                onLog = (text, stack, type) => { lock (Log) Log.Add(text); };
                Application.logMessageReceived += onLog;
                global::Host.Scenes.RegisterAll();
                global::Host.Prefabs.Register();
                global::Host.Program.ApplyInFrame(typed);
                EngineLoop.Start(RenraVoScene.StartingScene.ToString(), typeof(RenraVoScene).Assembly);
            }

            /// <summary>Boot, the Lion's Labyrinth box, a room, two phones in the lobby, and the first room's opening round answered.</summary>
            public void ToFirstRoom()
            {
                ToPreGameMenu();
                StartRoom();
                // The first room opens with a round for every player (the guide asks the party about themselves).
                Assert.True(Until(() => State == GameState.SubmittingAnswers && Game.GridAnswerRound.IsActive, 120));
                Answer("p1", "I kept a lighthouse");
                Answer("p2", "I sold turnips");
                Assert.True(Until(() => State == GameState.GridExploration && !Game.GridAnswerRound.IsActive, 60));
            }

            /// <summary>Boot, the Lion's Labyrinth box and its Play: the pre-game menu.</summary>
            public void ToPreGameMenu()
            {
                Assert.True(Until(() => !SceneManager.GetSceneByName(RenraVoScene.StartingScene.ToString()).isLoaded, 60));
                var selection = UnityEngine.Object.FindFirstObjectByType<MainMenuController>();
                var pick = (PackBoxPickFlow)typeof(MainMenuController).GetField("pick", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(selection);
                // The boxes take their input once their covers are shown.
                Assert.True(Until(() => !(bool)typeof(MainMenuController).GetField("isAnimating", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(selection), 30));
                Type("UIHorizontal");
                Assert.True(Until(() => selection.focusedTarget.id == "LionsLabyrinth", 5));
                Type("UISubmit");
                Assert.True(Until(() => pick.ShowingBack, 10));
                Type("Play");
                Assert.True(Until(PreGameMenuUp, 30));
            }

            public bool PreGameMenuUp() => (Game = UnityEngine.Object.FindFirstObjectByType<GameManager>()) != null
                && UnityEngine.Object.FindObjectsByType<LobbyMenu>(FindObjectsSortMode.None).Any(menu => menu.PlayButton.activeInHierarchy);

            /// <summary>The pre-game menu's Play creates a room; two phones join, pick their heroes and start it.</summary>
            public void StartRoom()
            {
                Type("Play");
                Assert.True(Until(() => !string.IsNullOrEmpty(Game.GameCode) && State == GameState.Lobby, 30));
                Code = Game.GameCode;
                Phone("join/p1", new JObject { ["playerName"] = "Ada" });
                Phone("join/p2", new JObject { ["playerName"] = "Bo" });
                Assert.True(Until(() => Db("players/p1") != null && Db("players/p2") != null, 10));
                Phone("characterSelection/p1", "Ranger");
                Phone("characterSelection/p2", "Cleric");
                Assert.True(Until(() => Db("characters/Ranger/claimedBy") != null && Db("characters/Cleric/claimedBy") != null, 10));
                Phone("statCustomization/p1", new JObject { ["accepted"] = true });
                Phone("statCustomization/p2", new JObject { ["accepted"] = true });
                Assert.True(Until(() => Db("statCustomization/p1/accepted")?.Value<bool>() == true && Db("statCustomization/p2/accepted")?.Value<bool>() == true, 10));
                // Ada presses Start until the lobby takes it (once both heroes are ready).
                for (int i = 0; i < 20 && State == GameState.Lobby; i++)
                {
                    Phone("lobby/p1", new JObject { ["startGame"] = true });
                    Until(() => State != GameState.Lobby, 2);
                }
            }

            /// <summary>The room as the server holds it.</summary>
            public JToken Db(string path) => Server.Get("games/" + Code + "/" + path);

            public GameState State => ((IGameSessionPort)Game).CurrentState;

            public bool Logged(string text)
            {
                lock (Log) return Log.Any(l => l.Contains(text));
            }

            /// <summary>A line typed on the program's console (host/ applies it inside a frame).</summary>
            public void Type(string line) => typed.Enqueue(line);

            /// <summary>A phone's write under the room's submissions.</summary>
            public void Phone(string path, JToken value)
            {
                Server.Put("games/" + Code + "/submissions/" + path, value);
                Frames(10);
            }

            /// <summary>A phone's answer to the open round, sent again if the round's start cleared it.</summary>
            public void Answer(string playerId, string content)
            {
                for (int i = 0; i < 10 && Db("submissions/answers/" + playerId) == null && State == GameState.SubmittingAnswers; i++)
                {
                    Phone("answers/" + playerId, new JObject { ["content"] = content });
                    Frames(30);
                }
            }

            /// <summary>A phone's intent envelope (kind and data), as the phones push them.</summary>
            public void Intent(string playerId, string kind, JObject data) =>
                Phone("intents/" + playerId + "/-push" + (++pushes), new JObject { ["kind"] = kind, ["data"] = data });

            /// <summary>A phone's move to a cell, sent again until the player stands there (a scene may hold the world).</summary>
            public void StepTo(string playerId, int x, int y)
            {
                bool There() => Db("grid/positions/" + playerId) is JArray at && (int)at[0] == x && (int)at[1] == y;
                for (int i = 0; i < 30 && !There(); i++)
                {
                    Phone("move/" + playerId, new JObject { ["x"] = x, ["y"] = y });
                    Until(There, 2);
                }
                Assert.True(There());
            }

            public void Frames(int count)
            {
                int frame = 0;
                Until(() => ++frame > count, 60);
            }

            /// <summary>Frames advance by real time, as host/ runs them, until done or the limit.</summary>
            public static bool Until(Func<bool> done, double seconds)
            {
                var clock = Stopwatch.StartNew();
                double last = 0;
                while (!done() && clock.Elapsed < TimeSpan.FromSeconds(seconds))
                {
                    Thread.Sleep(10);
                    double now = clock.Elapsed.TotalSeconds;
                    EngineLoop.Tick((float)(now - last));
                    last = now;
                }
                return done();
            }

            public void Dispose()
            {
                Application.logMessageReceived -= onLog;
                // The game deletes its room as it goes (GameManager.OnDestroy): that runs in frames, as in the program.
                if (Game != null) UnityEngine.Object.Destroy(Game.gameObject);
                Until(() => Code == null || Server.Get("games/" + Code) == null, 5);
                EngineLoop.Reset();
                GameManager.SelectedGamePackId = null;
                MelsaVik.FirebaseRest.FirebaseRestAuth.SetDefault(null);
                Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", null);
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", null);
                Environment.SetEnvironmentVariable("UNITY_BATCH_MODE", null);
                Server.Dispose();
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        // Job 53: two heroes leave a hallway by its east exit: the exit pad spans the doorway, so each stands on it
        // and the party's majority takes the exit to the section beyond.
        [Fact]
        public void TwoHeroesLeaveAHallwayByItsEastExit()
        {
            LabyrinthTests.WithLocalSettings(null, () => LabyrinthTests.RunInMainScene(gm =>
            {
                gm.StartLionsLabyrinth();
                var layout = gm.DlcGameManager.DungeonLayout;
                var section = layout.Sections.Values.First(s => s.Exits.TryGetValue(Direction.East, out var exit) && !exit.Hidden);
                var gridManager = new GameObject("Grid").AddComponent<GridManager>();
                gridManager.LoadRoomFromDataLocal(HallwayRoomGenerator.Generate(section, null, false, layout).RoomData);
                var logic = gridManager.Logic;

                Assert.True(logic.TryGetObject("exit_east", out var pad));
                int heroes = 0;
                for (int x = pad.Pos[0]; x < pad.Pos[0] + pad.Size[0]; x++)
                    for (int y = pad.Pos[1]; y < pad.Pos[1] + pad.Size[1]; y++)
                    {
                        Assert.True(logic.IsWalkable(x, y));
                        logic.SetPlayerPosition("p" + ++heroes, x, y, "E");
                    }
                Assert.Equal(2, heroes);

                Assert.True(GridExitResolver.TryResolveMajorityExit(logic.AllPlayerPositions, null, logic.GetObjectsAt,
                    id => logic.TryGetObject(id, out var state) ? state : null, id => gridManager.FindRoomObjectById(id)?.leadsTo,
                    logic.Width, logic.Height, out string target, out Direction direction, out _));
                Assert.Equal(section.Exits[Direction.East].TargetSectionId, target);
                Assert.Equal(Direction.East, direction);
            }));
        }

        // Job 65: a won run ends in the Hall of Heroes (its drawing is armed and Eloil opens the hall) and the game is over.
        [Fact]
        public void WonRunEndsInTheHallOfHeroesAndGameOver()
        {
            LabyrinthTests.WithLocalSettings(null, () => LabyrinthTests.RunInMainScene(gm =>
            {
                // Called from the test, not a frame: the game's awaits come back to this thread, as to the engine's main thread.
                var previous = SynchronizationContext.Current;
                var frame = new FrameContext();
                SynchronizationContext.SetSynchronizationContext(frame);
                try
                {
                    gm.StartLionsLabyrinth();
                    // The host's room, on the game's fake backend.
                    var backend = new FakeFirebaseBackend();
                    var session = ((IGameSessionInitializer)gm).InitializeGameSessionAsync("ABCD", backend.CreateRoomCommunicator(), false);
                    Assert.True(Run.Until(() => { frame.RunPosted(); backend.DrainUntilQuiet(); return session.IsCompleted; }, 10));
                    gm.EndDlcRun(true);
                    Assert.Equal(GameState.GameOver, ((IGameSessionPort)gm).CurrentState);
                    string opening = Localization.T(HallOfHeroesPolicy.Intro1LineKey);
                    Assert.True(Run.Until(() => { frame.RunPosted(); return gm.uiManager.GetPromptText() == opening; }, 10));
                }
                finally { SynchronizationContext.SetSynchronizationContext(previous); }
            }));
        }

        // Job 54: a phone's improvised action goes to gridImprovise; the host shows the narration made from it.
        [Fact]
        public void ImprovisedActionNarrationIsShown()
        {
            using var run = new Run();
            run.ToFirstRoom();
            // The phone retries while the room's opening scene holds the world, as a player would.
            for (int i = 0; i < 90 && !run.Logged("Calling gridImprovise"); i++)
            {
                run.Intent("p1", "improvise", new JObject { ["text"] = "I juggle three torches" });
                Run.Until(() => run.Logged("Calling gridImprovise"), 1);
            }
            Assert.True(Run.Until(() => run.Game.uiManager.GetPromptText()?.Contains("torches") == true, 10));
            Assert.Equal(GameState.GridExploration, run.State);
        }

        // Job 55: Eloil, an AI-voiced NPC, answers Ada's free-text line through npcDialogue (shown as his line), the
        // talk ends, and the game is back in the grid.
        [Fact]
        public void AiVoicedNpcAnswersAFreeTextLineAndTheGameStaysInTheGrid()
        {
            using var run = new Run();
            run.ToFirstRoom();
            var eloil = run.Db("grid/objects/eloil/pos");
            run.StepTo("p1", (int)eloil[0], (int)eloil[1] - 1);
            // Ada's phone retries while the room's opening scene holds the world.
            for (int i = 0; i < 30 && !run.Game.GridAnswerRound.IsActive; i++)
            {
                run.Intent("p1", "interact", new JObject { ["objectId"] = "eloil", ["action"] = "talk" });
                Run.Until(() => run.Game.GridAnswerRound.IsActive, 2);
            }
            Assert.True(run.Logged("Starting dialogue with Eloil"));
            // Only Ada answers him: the round closes when its time is up.
            run.Answer("p1", "Thank you for the warm welcome");
            string shown = null;
            Assert.True(Run.Until(() => run.Logged("NPC response: " + (shown = run.Game.uiManager.GetPromptText()) + " (nextState: EndDialogue)"), 90));
            Assert.True(run.Logged("[Ada]: Thank you for the warm welcome"));
            Assert.True(Run.Until(() => run.Logged("Ending dialogue with eloil") && run.State == GameState.GridExploration, 10));
            Assert.False(run.Game.GridAnswerRound.IsActive);
        }

        // Job 56: Ada picks the first room's locked chest: her phone's throw lands a die on the floor, the check
        // resolves from its face, and the chest opens only on a pass.
        [Fact]
        public void LockpickSkillCheckResolvesFromTheRoll()
        {
            using var run = new Run();
            run.ToFirstRoom();
            var chest = run.Db("grid/objects/starting_chest/pos");
            int x = (int)chest[0], y = (int)chest[1];
            // The chest stands by a side wall: Ada steps beside it, on the room's side.
            run.StepTo("p1", x < (int)run.Db("grid/gridWidth") / 2 ? x + 1 : x - 1, y);
            for (int i = 0; i < 30 && run.Db("shared/diceRollers/players/p1") == null; i++)
            {
                run.Intent("p1", "interact", new JObject { ["objectId"] = "starting_chest", ["action"] = "lockpick" });
                Run.Until(() => run.Db("shared/diceRollers/players/p1") != null, 2);
            }
            run.Phone("rolls/p1", new JObject { ["submitted"] = true, ["velocityX"] = 0.5, ["velocityY"] = 2.0, ["velocityZ"] = 1.0, ["xOffsetNormalized"] = 0.5 });
            Assert.True(Run.Until(() => run.Logged("on 'starting_chest/lockpick'"), 30));
            Assert.False(run.Logged("Dice timeout"));
            bool passed = run.Logged("-> PASS on 'starting_chest/lockpick'");
            Assert.True(Run.Until(() => (run.Db("grid/objects/starting_chest/isOpen")?.Value<bool>() == true) == passed, 10));
        }

        // Job 68: a run saves on entering its first room; back in the pre-game menu, Load and the save row's label load
        // it, and the next room's start resumes the saved run in its saved room.
        [Fact]
        public void SavedRunIsLoadedFromThePreGameMenuAndResumesInItsRoom()
        {
            LabyrinthTests.WithLocalSettings(new LocalExperimentSettings { enableSaveLoad = true, isDemo = false }, () =>
            {
                using var run = new Run();
                // The saves of this run's persistent folder (the service keeps the root it first resolved).
                DlcSaveSystem.OverrideService(null);
                try
                {
                    run.ToPreGameMenu();
                    run.StartRoom();
                    Assert.True(Run.Until(() => DlcSaveSystem.Service.ListSlots("LionsLabyrinth").Count == 1, 60));
                    string slot = DlcSaveSystem.Service.ListSlots("LionsLabyrinth")[0].slotId;
                    int seed = run.Game.DlcGameManager.DungeonLayout.Seed;

                    // The pause menu's Leave room: the pre-game menu again, where Load opens the saves and the row's label loads one.
                    run.Type("StartButton");
                    run.Frames(100);
                    run.Type("leaveRoom");
                    Assert.True(Run.Until(run.PreGameMenuUp, 30));
                    run.Type("Load");
                    Assert.True(Run.Until(() => UnityEngine.Object.FindFirstObjectByType<LoadGameSaveRow>() != null, 10));
                    run.Type(Localization.T("common.load"));
                    Assert.True(Run.Until(() => run.Game.PendingResumeSave != null, 10));
                    Assert.Equal(slot, run.Game.DlcGameManager.ActiveSaveSlotId);

                    // The saved run (not the menu's fresh one) is played, its heroes placed from the save.
                    run.StartRoom();
                    Assert.True(Run.Until(() => run.State == GameState.GridExploration && run.Game.PendingResumeSave == null, 60));
                    Assert.Equal(seed, run.Game.DlcGameManager.DungeonLayout.Seed);
                }
                finally { DlcSaveSystem.OverrideService(null); }
            });
        }
    }
}
