using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FirebaseServer;
using Newtonsoft.Json.Linq;
using Syretec;
using Syretec.Dungeon.Save;
using Syretec.GameSelection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests.Host
{
    /// <summary>Job 68 as host/ runs the program: typed lines, two phones on the server stand-in.</summary>
    public class LoadGameTests
    {
        private static readonly ConcurrentQueue<string> Typed = new ConcurrentQueue<string>();

        // Job 68: a Lion's Labyrinth run saves on entering its first room; back in the pre-game menu, Load and the save row's
        // label load it, and the next room's start resumes the saved run in its saved room.
        [Fact]
        public void SavedRunIsLoadedFromThePreGameMenuAndResumesInItsRoom()
        {
            Tests.Jobs.LabyrinthTests.WithLocalSettings(new LocalExperimentSettings { enableSaveLoad = true, isDemo = false }, () =>
            {
                using var server = StandInServer.Start(0);
                string root = Path.Combine(Path.GetTempPath(), "loadgame-" + Guid.NewGuid().ToString("N"));
                string shipped = Path.Combine(AppContext.BaseDirectory, "Data", "StreamingAssets");
                foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
                {
                    string copy = Path.Combine(root, "StreamingAssets", Path.GetRelativePath(shipped, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.WriteAllText(copy, File.ReadAllText(file).Replace("127.0.0.1:9400", "127.0.0.1:" + server.Port));
                }
                Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", Path.Combine(root, "StreamingAssets"));
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(root, "persistent"));
                Environment.SetEnvironmentVariable("UNITY_BATCH_MODE", "1");
                MelsaVik.FirebaseRest.FirebaseRestAuth.SetDefault(null);
                EngineLoop.Reset();
                AddressablePrefabService.Instance.ReleaseAll();
                // The saves of this run's persistent folder (the service keeps the root it first resolved).
                DlcSaveSystem.OverrideService(null);
                try
                {
                    global::Host.Scenes.RegisterAll();
                    global::Host.Prefabs.Register();
                    global::Host.Program.ApplyInFrame(Typed);
                    EngineLoop.Start(RenraVoScene.StartingScene.ToString(), typeof(RenraVoScene).Assembly);

                    // The Lion's Labyrinth box, its Play, and the pre-game menu's Play: a room, two heroes, the first room.
                    Assert.True(Until(() => !SceneManager.GetSceneByName(RenraVoScene.StartingScene.ToString()).isLoaded, 60));
                    var selection = UnityEngine.Object.FindFirstObjectByType<MainMenuController>();
                    var pick = (PackBoxPickFlow)typeof(MainMenuController).GetField("pick", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(selection);
                    Assert.True(Until(() => !(bool)typeof(MainMenuController).GetField("isAnimating", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(selection), 30));
                    Type("UIHorizontal");
                    Assert.True(Until(() => selection.focusedTarget.id == "LionsLabyrinth", 5));
                    Type("UISubmit");
                    Assert.True(Until(() => pick.ShowingBack, 10));
                    Type("Play");
                    Assert.True(Until(() => PreGameMenuUp(), 30));
                    Start(server);
                    Assert.True(Until(() => DlcSaveSystem.Service.ListSlots("LionsLabyrinth").Count == 1, 60));
                    string slot = DlcSaveSystem.Service.ListSlots("LionsLabyrinth")[0].slotId;
                    int seed = Game.DlcGameManager.DungeonLayout.Seed;

                    // The pause menu's Leave room: the pre-game menu again, where Load opens the saves and the row's label loads one.
                    Type("StartButton");
                    Type("leaveRoom");
                    Assert.True(Until(() => PreGameMenuUp(), 30));
                    Type("Load");
                    Assert.True(Until(() => UnityEngine.Object.FindFirstObjectByType<LoadGameSaveRow>() != null, 10));
                    Type(Localization.T("common.load"));
                    Assert.True(Until(() => Game.PendingResumeSave != null, 10));
                    Assert.Equal(slot, Game.DlcGameManager.ActiveSaveSlotId);

                    // The saved run (not the menu's fresh one) is played, its heroes placed from the save.
                    Start(server);
                    Assert.True(Until(() => State == GameState.GridExploration && Game.PendingResumeSave == null, 60));
                    Assert.Equal(seed, Game.DlcGameManager.DungeonLayout.Seed);
                }
                finally
                {
                    // The game deletes its room as it goes (GameManager.OnDestroy): that runs in frames, as in the program.
                    string code = Game?.GameCode;
                    if (Game != null) UnityEngine.Object.Destroy(Game.gameObject);
                    Until(() => string.IsNullOrEmpty(code) || server.Get("games/" + code) == null, 5);
                    EngineLoop.Reset();
                    GameManager.SelectedGamePackId = null;
                    AddressablePrefabService.Instance.ReleaseAll();
                    DlcSaveSystem.OverrideService(null);
                    MelsaVik.FirebaseRest.FirebaseRestAuth.SetDefault(null);
                    Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", null);
                    Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", null);
                    Environment.SetEnvironmentVariable("UNITY_BATCH_MODE", null);
                    try { Directory.Delete(root, true); } catch (IOException) { }
                }
            });
        }

        private static GameManager Game => UnityEngine.Object.FindFirstObjectByType<GameManager>();

        private static GameState State => ((IGameSessionPort)Game).CurrentState;

        private static bool PreGameMenuUp() => Game != null && UnityEngine.Object.FindObjectsByType<LobbyMenu>(FindObjectsSortMode.None).Any(menu => menu.PlayButton.activeInHierarchy);

        // The pre-game menu's Play makes a room; two phones join, pick their heroes and start it.
        private static void Start(FirebaseServer.Server server)
        {
            Type("Play");
            Assert.True(Until(() => !string.IsNullOrEmpty(Game.GameCode) && State == GameState.Lobby, 30));
            string room = "games/" + Game.GameCode + "/";
            void Phone(string path, JToken value) { server.Put(room + "submissions/" + path, value); Until(() => false, 0.2); }
            Phone("join/p1", new JObject { ["playerName"] = "Ada" });
            Phone("join/p2", new JObject { ["playerName"] = "Bo" });
            Assert.True(Until(() => server.Get(room + "players/p1") != null && server.Get(room + "players/p2") != null, 10));
            Phone("characterSelection/p1", "Ranger");
            Phone("characterSelection/p2", "Cleric");
            Assert.True(Until(() => server.Get(room + "characters/Ranger/claimedBy") != null && server.Get(room + "characters/Cleric/claimedBy") != null, 10));
            Phone("statCustomization/p1", new JObject { ["accepted"] = true });
            Phone("statCustomization/p2", new JObject { ["accepted"] = true });
            // Ada presses Start until the lobby takes it (once both heroes are ready).
            for (int i = 0; i < 20 && State == GameState.Lobby; i++)
            {
                Phone("lobby/p1", new JObject { ["startGame"] = true });
                Until(() => State != GameState.Lobby, 2);
            }
        }

        // A typed line, applied inside a frame as host/ does; then a second of frames.
        private static void Type(string line)
        {
            Typed.Enqueue(line);
            Until(() => false, 1);
        }

        // Frames advance by real time, as host/ runs them, until done or the limit.
        private static bool Until(Func<bool> done, double seconds)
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
    }
}
