using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FirebaseServer;
using Newtonsoft.Json.Linq;
using Syretec;
using Syretec.GameSelection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>The program from its start to the first room, with the shipped data pointed at a fresh server.</summary>
    internal sealed class ProgramRun : IDisposable
    {
        public readonly FirebaseServer.Server Server = StandInServer.Start(0);
        public readonly List<string> Log = new List<string>();
        readonly string root = Path.Combine(Path.GetTempPath(), "labrun-" + Guid.NewGuid().ToString("N"));
        readonly Application.LogCallback onLog;
        readonly ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
        public GameManager Game;
        public string Code;
        int pushes;

        public ProgramRun()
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
            // A new process: no character figure cached from an earlier run's (destroyed) assets.
            CharacterPrefabAddressableService.Instance.ReleaseAll();
            // Nor a soundtrack load that an earlier run started and never saw finish (loads finish in a frame).
            SoundtrackAddressableService.Instance.ReleaseAll();
            onLog = (text, stack, type) => { lock (Log) Log.Add(text); };
            Application.logMessageReceived += onLog;
            global::Host.Scenes.RegisterAll();
            global::Host.Prefabs.Register();
            global::Host.Program.ApplyInFrame(typed);
            EngineLoop.Start(RenraVoScene.StartingScene.ToString(), typeof(RenraVoScene).Assembly);
        }

        /// <summary>The phones p1, p2, ... in joining order: a player's name, the hero picked and the answer to the first room's round.</summary>
        static readonly (string Name, string Hero, string Answer)[] Party =
        {
            ("Ada", "Ranger", "I kept a lighthouse"), ("Bo", "Cleric", "I sold turnips"),
            ("Cy", "Wizard", "I read the stars"), ("Di", "Rogue", "I picked locks"),
        };

        /// <summary>Boot, the Lion's Labyrinth box, a room, the phones (two unless given) in the lobby, and the first room's opening round answered.</summary>
        public void ToFirstRoom(int phones = 2)
        {
            ToPreGameMenu();
            StartRoom(phones);
            // The first room opens with a round for every player (the guide asks the party about themselves).
            Assert.True(Until(() => State == GameState.SubmittingAnswers && Game.GridAnswerRound.IsActive, 120));
            for (int i = 0; i < phones; i++) Answer("p" + (i + 1), Party[i].Answer);
            Assert.True(Until(() => State == GameState.GridExploration && !Game.GridAnswerRound.IsActive, 60));
        }

        /// <summary>Boot, a pack's box (Lion's Labyrinth unless named) and its Play: the pre-game menu.</summary>
        public void ToPreGameMenu(string pack = "LionsLabyrinth")
        {
            Assert.True(Until(() => !SceneManager.GetSceneByName(RenraVoScene.StartingScene.ToString()).isLoaded, 60));
            var selection = UnityEngine.Object.FindFirstObjectByType<MainMenuController>();
            var pick = (PackBoxPickFlow)typeof(MainMenuController).GetField("pick", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(selection);
            // The boxes take their input once their covers are shown.
            Assert.True(Until(() => !(bool)typeof(MainMenuController).GetField("isAnimating", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(selection), 30));
            if (selection.focusedTarget.id != pack) Type("UIHorizontal");
            Assert.True(Until(() => selection.focusedTarget.id == pack, 5));
            Type("UISubmit");
            Assert.True(Until(() => pick.ShowingBack, 10));
            Type("Play");
            Assert.True(Until(PreGameMenuUp, 30));
        }

        public bool PreGameMenuUp() => (Game = UnityEngine.Object.FindFirstObjectByType<GameManager>()) != null
            && UnityEngine.Object.FindObjectsByType<LobbyMenu>(FindObjectsSortMode.None).Any(menu => menu.PlayButton.activeInHierarchy);

        /// <summary>The pre-game menu's Play creates a room; the phones (two unless given) join, pick their heroes and start it.</summary>
        public void StartRoom(int phones = 2)
        {
            ToLobby();
            var party = Party.Take(phones).Select((p, i) => (Id: "p" + (i + 1), p.Name, p.Hero)).ToList();
            foreach (var p in party) Phone("join/" + p.Id, new JObject { ["playerName"] = p.Name });
            Assert.True(Until(() => party.All(p => Db("players/" + p.Id) != null), 10));
            foreach (var p in party) Phone("characterSelection/" + p.Id, p.Hero);
            Assert.True(Until(() => party.All(p => Db("characters/" + p.Hero + "/claimedBy") != null), 10));
            foreach (var p in party) Phone("statCustomization/" + p.Id, new JObject { ["accepted"] = true });
            Assert.True(Until(() => party.All(p => Db("statCustomization/" + p.Id + "/accepted")?.Value<bool>() == true), 10));
            // Ada presses Start until the lobby takes it (once every hero is ready).
            for (int i = 0; i < 20 && State == GameState.Lobby; i++)
            {
                Phone("lobby/p1", new JObject { ["startGame"] = true });
                Until(() => State != GameState.Lobby, 2);
            }
        }

        /// <summary>The pre-game menu's Play: the room is made and its lobby open.</summary>
        public void ToLobby()
        {
            Type("Play");
            Assert.True(Until(() => !string.IsNullOrEmpty(Game.GameCode) && State == GameState.Lobby, 30));
            Code = Game.GameCode;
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
            // The process ends: the game's statics (cached folders under the root deleted below) start afresh.
            EngineLoop.RunInitializeOnLoadMethods(RuntimeInitializeLoadType.SubsystemRegistration, typeof(GameManager).Assembly);
            GameManager.SelectedGamePackId = null;
            MelsaVik.FirebaseRest.FirebaseRestAuth.SetDefault(null);
            Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", null);
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", null);
            Environment.SetEnvironmentVariable("UNITY_BATCH_MODE", null);
            Server.Dispose();
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
