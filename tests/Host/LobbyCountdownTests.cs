using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FirebaseServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests.Host
{
    public class LobbyCountdownTests
    {
        // Job 15, from the program's start: typed input creates the room, two phones join, pick, accept and press start;
        // the 3 s countdown stops when the start is taken back, and runs on to Intro when it is pressed again.
        [Fact]
        public void PhonesStartTheCountdownTakeItBackAndStartAgain()
        {
            using var server = StandInServer.Start(0);
            string root = Path.Combine(Path.GetTempPath(), "lobby-" + Guid.NewGuid().ToString("N"));
            string assets = Path.Combine(root, "StreamingAssets");
            string shipped = Path.Combine(AppContext.BaseDirectory, "Data", "StreamingAssets");
            // Every shipped file is copied, with each mention of the default address rewritten to
            // this server's port.
            foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(assets, Path.GetRelativePath(shipped, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.WriteAllText(copy, File.ReadAllText(file).Replace("127.0.0.1:9400", "127.0.0.1:" + server.Port));
            }
            Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", assets);
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(root, "persistent"));
            Environment.SetEnvironmentVariable("UNITY_BATCH_MODE", "1");
            // Names queued here reach the game as typed input through ApplyInFrame below.
            var typed = new ConcurrentQueue<string>();
            var clock = Stopwatch.StartNew();
            // The clock and last are shared by every Frames call. The first tick of a call
            // therefore also covers the time spent between calls, such as the server writes.
            double last = 0;
            // Frames pass at real pace, as host/ runs them, until the condition holds (at most 30 s).
            bool Frames(Func<bool> until, double seconds = 30)
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
                while (!until() && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(10);
                    double now = clock.Elapsed.TotalSeconds;
                    EngineLoop.Tick((float)(now - last));
                    last = now;
                }
                // Asked once more after the loop, so a condition met on the last tick still
                // counts.
                return until();
            }
            GameManager game = null;
            try
            {
                MelsaVik.FirebaseRest.FirebaseRestAuth.SetDefault(null);
                EngineLoop.Reset();
                // Drops prefabs cached by an earlier test before scenes and prefabs are registered
                // again.
                Syretec.AddressablePrefabService.Instance.ReleaseAll();
                global::Host.Scenes.RegisterAll();
                global::Host.Prefabs.Register();
                // Hooked before Start, so input queued later is picked up from the first frames.
                global::Host.Program.ApplyInFrame(typed);
                EngineLoop.Start(RenraVoScene.StartingScene.ToString(), typeof(RenraVoScene).Assembly);

                Assert.True(Frames(() => !SceneManager.GetSceneByName(RenraVoScene.StartingScene.ToString()).isLoaded, 60));
                var selection = UnityEngine.Object.FindFirstObjectByType<MainMenuController>();
                // The menu is read through private fields by reflection. Renaming isAnimating or
                // pick breaks this test at run time, not at compile time.
                object Field(string name) => typeof(MainMenuController).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(selection);
                Assert.True(Frames(() => !(bool)Field("isAnimating")));
                typed.Enqueue("UISubmit");
                Assert.True(Frames(() => ((Syretec.GameSelection.PackBoxPickFlow)Field("pick")).ShowingBack));
                typed.Enqueue("Play");
                // The pre-game menu is up: its Play creates the room.
                Assert.True(Frames(() => (game = UnityEngine.Object.FindFirstObjectByType<GameManager>()) != null
                    && UnityEngine.Object.FindObjectsByType<LobbyMenu>(FindObjectsSortMode.None).Any(menu => menu.PlayButton.activeInHierarchy)));
                typed.Enqueue("Play");
                Assert.True(Frames(() => game.currentState == GameState.Lobby && !string.IsNullOrEmpty(game.GameCode)));

                // Phones write under games/<code>/submissions/, as the web app does.
                string phones = "games/" + game.GameCode + "/submissions/";
                server.Put(phones + "join/p1", JObject.Parse("{\"playerName\":\"Ada\"}"));
                server.Put(phones + "join/p2", JObject.Parse("{\"playerName\":\"Bo\"}"));
                // The condition is always false, so a full second passes and both joins land
                // before the character picks.
                Frames(() => false, 1);
                server.Put(phones + "characterSelection/p1", "Ranger");
                server.Put(phones + "characterSelection/p2", "Cleric");
                server.Put(phones + "statCustomization/p1", JObject.Parse("{\"accepted\":true}"));
                server.Put(phones + "statCustomization/p2", JObject.Parse("{\"accepted\":true}"));
                Frames(() => false, 1);

                // phaseManagersByState is reached by reflection and indexed by state.
                var lobby = (LobbyPhaseManager)((System.Collections.IDictionary)typeof(GameManager)
                    .GetField("phaseManagersByState", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game))[GameState.Lobby];
                FieldInfo countingDown = typeof(LobbyPhaseManager).GetField("isCountingDown", BindingFlags.Instance | BindingFlags.NonPublic);
                server.Put(phones + "lobby/p1", JObject.Parse("{\"startGame\":true}"));
                Assert.True(Frames(() => (bool)countingDown.GetValue(lobby), 10));
                server.Put(phones + "lobby/p1", JObject.Parse("{\"startGame\":false}"));
                // The countdown is 3 s, so seeing it stop within 2 s means the take-back stopped
                // it, not its end.
                Assert.True(Frames(() => !(bool)countingDown.GetValue(lobby), 2));
                // 4 s is longer than the 3 s countdown. Had it gone on, the state would have left
                // Lobby by now.
                Frames(() => false, 4);
                Assert.Equal(GameState.Lobby, game.currentState);

                // The start now comes from the other phone.
                server.Put(phones + "lobby/p2", JObject.Parse("{\"startGame\":true}"));
                // 10 s is room for the 3 s countdown and the switch to Intro.
                Assert.True(Frames(() => game.currentState == GameState.Intro, 10));
            }
            finally
            {
                // The game deletes its room as it goes (GameManager.OnDestroy): that runs in frames, as in the program.
                string room = game != null ? "games/" + game.GameCode : null;
                if (game != null) UnityEngine.Object.Destroy(game.gameObject);
                // Waits at most 5 s for the room node to go. With no game there is nothing to wait
                // for.
                Frames(() => room == null || server.Get(room) == null, 5);
                EngineLoop.Reset();
                MelsaVik.FirebaseRest.FirebaseRestAuth.SetDefault(null);
                Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", null);
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", null);
                Environment.SetEnvironmentVariable("UNITY_BATCH_MODE", null);
                // A failed delete leaves only a temp folder and does not fail the test.
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }
    }
}
