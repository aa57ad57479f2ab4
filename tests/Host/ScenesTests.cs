using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FirebaseServer;
using Newtonsoft.Json.Linq;
using Syretec;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests.Host
{
    // The jobs the scenes and prefabs host/ composes make reachable, driven as the program is: typed lines.
    public class ScenesTests : IDisposable
    {
        private readonly string persistent = Path.Combine(Path.GetTempPath(), "scenes-" + Guid.NewGuid().ToString("N"));
        private static readonly ConcurrentQueue<string> Typed = new ConcurrentQueue<string>();
        private readonly string pack = GameManager.SelectedGamePackId;

        public ScenesTests()
        {
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", persistent);
            GameSettings.HoldForTests();
            EngineLoop.Reset();
            // Prefabs another test loaded went with its world.
            AddressablePrefabService.Instance.ReleaseAll();
            global::Host.Scenes.RegisterAll();
            global::Host.Prefabs.Register();
            global::Host.Program.ApplyInFrame(Typed);
        }

        public void Dispose()
        {
            AddressablePrefabService.Instance.ReleaseAll();
            EngineLoop.Reset();
            GameManager.SelectedGamePackId = pack;
            GameSettings.ReleaseForTests();
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", null);
            if (Directory.Exists(persistent)) Directory.Delete(persistent, true);
        }

        // Job 21: in the pre-game menu Cancel enters the tavern; its quest progression button opens the completed-quests
        // page, Cancel goes back to the tavern and the tavern's Back button leaves it.
        [Fact]
        public void TavernOpensItsCompletedQuestsPageAndBackLeavesIt()
        {
            GameUIManager ui = StartMainScene();
            TavernViewMenu tavern = ui.tavernViewMenu;

            Type("UICancel");
            Assert.True(ui.TavernViewPresenter.IsShowing);
            Type("toggleQuestProgression");
            Assert.True(tavern.questProgressionMenu.showingMenu);
            Type("UICancel");
            Assert.False(tavern.questProgressionMenu.showingMenu);
            Assert.True(ui.TavernViewPresenter.IsShowing);
            Type(Localization.T("common.back"));
            Assert.False(ui.TavernViewPresenter.IsShowing);
        }

        // Jobs 24 and 26: Start in the pre-game menu opens the settings book on its gameplay tab, each page's rows built once;
        // the audio/video tab's music slider dragged to its end sets the music volume to full.
        [Fact]
        public void SettingsBookSwitchesToItsAudioTabWhoseMusicSliderReachesFullVolume()
        {
            GameUIManager ui = StartMainScene();
            GameSettings.MusicVolume = 0.5f;

            Type("StartButton");
            Run(() => ui.settingsMenu != null && ui.settingsMenu.showingMenu, 5f);
            Assert.Equal(SettingsMenu.Tab.Gameplay, ui.settingsMenu.ActiveTab);
            Type("AudioVideo");
            Assert.Equal(SettingsMenu.Tab.AudioVideo, ui.settingsMenu.ActiveTab);
            Transform[] music = ui.settingsMenu.GetComponentsInChildren<Transform>(true).Where(t => t.name == "settings.musicVolume").ToArray();
            Slider slider = Assert.Single(music).GetComponent<SettingsSliderRow>().Slider;
            Assert.Equal(0.5f, SettingsSliderRow.Fraction(slider.value));

            slider.value = slider.maxValue;
            Assert.Equal(1f, GameSettings.MusicVolume);
        }

        // Job 3: a required update (the server's version node at or above this build) holds the boot on the update menu,
        // whose Update now opens the store link and which offers no No thanks.
        [Fact]
        public void RequiredUpdateHoldsTheBootOnTheUpdateMenuWithoutNoThanks()
        {
            using var server = StandInServer.Start(0);
            server.Put("versions/default", JObject.Parse("{\"requireUpgrade\":99,\"suggestUpgrade\":99,\"link\":\"https://store.example/app\"}"));
            UseServer(server);
            MelsaVik.FirebaseRest.FirebaseRestAuth.SetDefault(null);
            try
            {
                EngineLoop.Start(RenraVoScene.StartingScene.ToString(), typeof(RenraVoScene).Assembly);
                UpdateMenu menu = null;
                RunRealTime(() => (menu = UnityEngine.Object.FindFirstObjectByType<UpdateMenu>()) != null, 30);
                Assert.NotNull(menu);
                Button[] offered = menu.GetComponentsInChildren<Button>();
                Assert.Equal(Localization.T("update.updateNow"), Assert.Single(offered).GetComponentInChildren<TMP_Text>().text);

                string opened = null;
                Application.logMessageReceived += Opened;
                Type(Localization.T("update.updateNow"));
                Application.logMessageReceived -= Opened;
                Assert.Contains("https://store.example/app", opened);
                RunRealTime(() => false, 2);
                Assert.False(SceneManager.GetSceneByName(RenraVoScene.GameSelection.ToString()).isLoaded);

                void Opened(string message, string stack, LogType type) => opened ??= message.Contains("OpenURL") ? message : null;
            }
            finally
            {
                EngineLoop.Reset();
                MelsaVik.FirebaseRest.FirebaseRestAuth.SetDefault(null);
                Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", null);
            }
        }

        // Job 74: from the boot, the main box's Play and the pre-game Play make a room; Start pauses the lobby and the pause
        // menu's Leave room deletes the room on the server and brings back the pre-game menu.
        [Fact]
        public void PauseMenuLeaveRoomDeletesTheRoom()
        {
            using var server = StandInServer.Start(0);
            UseServer(server);
            // A headless run skips the first-launch voice offer.
            Environment.SetEnvironmentVariable("UNITY_BATCH_MODE", "1");
            MelsaVik.FirebaseRest.FirebaseRestAuth.SetDefault(null);
            try
            {
                EngineLoop.Start(RenraVoScene.StartingScene.ToString(), typeof(RenraVoScene).Assembly);
                RunRealTime(() => UnityEngine.Object.FindFirstObjectByType<MainMenuController>() != null
                    && !SceneManager.GetSceneByName(RenraVoScene.StartingScene.ToString()).isLoaded, 60);
                RunRealTime(() => false, 2);
                Type("UISubmit");
                RunRealTime(() => false, 1);
                Type("Play");
                GameUIManager ui = null;
                RunRealTime(() => (ui = UnityEngine.Object.FindFirstObjectByType<GameUIManager>()) != null && ui.LobbyMenuPresenter?.Menu != null, 30);
                GameManager game = ui.gameManager;
                Type("Play");
                RunRealTime(() => game.currentState == GameState.Lobby, 30);
                string code = game.GameCode;
                Assert.NotNull(server.Get("games/" + code + "/shared"));

                Type("StartButton");
                RunRealTime(() => false, 1);
                Type("leaveRoom");
                RunRealTime(() => server.Get("games/" + code) == null && UnityEngine.Object.FindFirstObjectByType<GameManager>() is GameManager next
                    && next != game && next.currentState == GameState.PreGame, 30);
                Assert.Null(server.Get("games/" + code));
                Assert.Equal(GameState.PreGame, UnityEngine.Object.FindFirstObjectByType<GameManager>().currentState);
            }
            finally
            {
                EngineLoop.Reset();
                MelsaVik.FirebaseRest.FirebaseRestAuth.SetDefault(null);
                Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", null);
                Environment.SetEnvironmentVariable("UNITY_BATCH_MODE", null);
            }
        }

        // The shipped data, its Firebase config pointed at the test's server.
        private void UseServer(FirebaseServer.Server server)
        {
            string shipped = Path.Combine(AppContext.BaseDirectory, "Data", "StreamingAssets");
            string assets = Path.Combine(persistent, "StreamingAssets");
            foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(assets, Path.GetRelativePath(shipped, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.WriteAllText(copy, File.ReadAllText(file).Replace("127.0.0.1:9400", "127.0.0.1:" + server.Port));
            }
            Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", assets);
        }

        private static GameUIManager StartMainScene()
        {
            // The start scene's singletons (kept across scenes) are up before the main scene loads for the picked main pack.
            EngineLoop.Start(null, typeof(RenraVoScene).Assembly);
            global::Host.Scenes.Build(global::Host.Scenes.StartingScene.Where(e => e != "GameStart"));
            GameManager.SelectedGamePackId = "RenraVo";
            SceneManager.LoadScene(RenraVoScene.MainScene.ToString());
            var ui = UnityEngine.Object.FindFirstObjectByType<GameUIManager>();
            // GameManager's Start has set up the menus (the tavern's presenter among them).
            Run(() => ui.TavernViewPresenter != null, 5f);
            return ui;
        }

        // A typed line, as the program applies it inside the next frame; then a few frames pass.
        private static void Type(string line)
        {
            Typed.Enqueue(line);
            for (int i = 0; i < 10; i++) EngineLoop.Tick(0.05f);
        }

        private static void Run(Func<bool> until, float seconds)
        {
            for (float t = 0f; !until() && t < seconds; t += 0.05f)
            {
                EngineLoop.Tick(0.05f);
                Thread.Sleep(2);
            }
            Assert.True(until());
        }

        // Frames advance by real time, as host/ runs them, so the game's network waits keep their meaning.
        private static void RunRealTime(Func<bool> until, double seconds)
        {
            var clock = Stopwatch.StartNew();
            double last = 0;
            while (!until() && clock.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(10);
                double now = clock.Elapsed.TotalSeconds;
                EngineLoop.Tick((float)(now - last));
                last = now;
            }
        }
    }
}
