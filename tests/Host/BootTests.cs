using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FirebaseServer;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests.Host
{
    public class BootTests
    {
        [Fact]
        public void BootThroughSplashVersionCheckAndSteamSignInReachesGameSelection()
        {
            using var server = StandInServer.Start(0);
            // A unique folder per run, so prefs and stored sessions from another run are never
            // read.
            string root = Path.Combine(Path.GetTempPath(), "boot-" + Guid.NewGuid().ToString("N"));
            string assets = Path.Combine(root, "StreamingAssets");
            Directory.CreateDirectory(assets);
            string shipped = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "StreamingAssets", "google-services-desktop.json"));
            File.WriteAllText(Path.Combine(assets, "google-services-desktop.json"), shipped.Replace("127.0.0.1:9400", "127.0.0.1:" + server.Port));
            // Set before the engine starts and cleared in finally, so later tests don't inherit
            // them.
            Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", assets);
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(root, "persistent"));
            // The game skips its first-launch voice offer in batch mode, as a headless run is.
            Environment.SetEnvironmentVariable("UNITY_BATCH_MODE", "1");
            try
            {
                // A fresh process: no sign-in provider made against another test's server.
                MelsaVik.FirebaseRest.FirebaseRestAuth.SetDefault(null);
                // Reset before registering, so nothing an earlier test left in the engine is still
                // loaded.
                EngineLoop.Reset();
                global::Host.Scenes.RegisterAll();
                global::Host.Prefabs.Register();
                EngineLoop.Start(RenraVoScene.StartingScene.ToString(), typeof(RenraVoScene).Assembly);

                // Frames advance by real time, as host/ runs them, so the game's network waits keep their meaning.
                var clock = Stopwatch.StartNew();
                double last = 0;
                // The loop ticks until the splash is gone and game selection is up, or for at most
                // 60 s.
                while (clock.Elapsed < TimeSpan.FromSeconds(60)
                       && (SceneManager.GetSceneByName(RenraVoScene.StartingScene.ToString()).isLoaded
                           || !SceneManager.GetSceneByName(RenraVoScene.GameSelection.ToString()).isLoaded))
                {
                    Thread.Sleep(10);
                    double now = clock.Elapsed.TotalSeconds;
                    // The delta is measured real time, so a slow frame passes more game time. The
                    // 10 ms sleep caps frames at about 100 a second.
                    EngineLoop.Tick((float)(now - last));
                    last = now;
                }

                // After a timeout these checks show which of the two scene conditions failed.
                Assert.True(SceneManager.GetSceneByName(RenraVoScene.GameSelection.ToString()).isLoaded);
                Assert.False(SceneManager.GetSceneByName(RenraVoScene.StartingScene.ToString()).isLoaded);
                Assert.NotNull(UnityEngine.Object.FindFirstObjectByType<MainMenuController>());
                // The Steam sign-in went through the server: the host's account exists there.
                Assert.StartsWith("steam:", MelsaVik.FirebaseRest.FirebaseRestAuth.Default.UserId);
            }
            finally
            {
                EngineLoop.Reset();
                MelsaVik.FirebaseRest.FirebaseRestAuth.SetDefault(null);
                Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", null);
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", null);
                Environment.SetEnvironmentVariable("UNITY_BATCH_MODE", null);
            }
        }
    }
}
