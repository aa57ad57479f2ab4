using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using MelsaVik.FirebaseRest.Fakes;
using MelsaVik.Identity;
using Syretec;
using Syretec.Twitch;
using UnityEngine;
using UnityEngine.LowLevel;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>Jobs 2, 23, 29 and 50: the Steam relaunch, the player Game-Master seat, the Twitch link and the quest reward.</summary>
    public class SteamServerTwitchTests
    {
        // Job 2: launched by Steam under another app id (here the demo's, in the full build), the game relaunches through Steam and quits.
        [Fact]
        public async Task LaunchUnderAnotherAppIdRelaunchesThroughSteamAndQuits()
        {
            Environment.SetEnvironmentVariable("STEAM_STANDIN_APP_ID", MelsaVik.Steam.SteamAppIds.Demo.ToString());
            try
            {
                EngineLoop.Reset();
                typeof(SteamManager).GetMethod("InitOnPlayMode", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                new GameObject("SteamManager").AddComponent<SteamManager>();

                await new SteamHostIdentity().EnsureAvailableAsync();
                Assert.True(EngineLoop.QuitRequested);
            }
            finally
            {
                EngineLoop.Reset();
                Environment.SetEnvironmentVariable("STEAM_STANDIN_APP_ID", null);
            }
        }

        private sealed class Stage : IPlayerGmStage
        {
            public void Handle(string kind, Dictionary<string, object> data) { }
            public bool Busy => false;
            public void Begin() { }
        }

        // Job 23: with the player-GM setting on, a phone picks the GameMaster seat, the run starts with it, and its prompt is queued for the room.
        [Fact]
        public void PhoneTakesTheGameMasterSeatAndItsPromptIsQueued()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            var frame = new FrameContext();
            SynchronizationContext.SetSynchronizationContext(frame);
            var backend = new FakeFirebaseBackend();
            var service = new RoomService(backend.CreateRoomCommunicator());
            var resolver = new SubmissionResolver(service);
            void Pump()
            {
                for (int i = 0; i < 10; i++) { backend.DrainNotifications(); frame.RunPosted(); }
            }
            void Phone(string rest, object value) { backend.Db.Put("games/ROOM/" + rest, value); Pump(); }
            try
            {
                service.Connect("ROOM");
                service.SetValue("", RoomSessionReset.Build("ROOM", 6, "pack", "host-uid", null));
                Pump();
                // As GameManager.WirePlayerGm, with the setting on in the main pack.
                var gm = new PlayerGmController(() => PlayerRosterManager.FindGameMasterId(service.Players), () => true,
                    patch => service.ApplyPatch(patch, WriteDelivery.Durable), new Stage(), entry => { }, () => 0f);
                resolver.Configure(new RosterDeps { PlayerRemoval = new PlayerRosterManager(service), GameMasterSeatOpen = () => gm.SeatOpen });
                resolver.GameMasterIntentHandler = gm.Handle;
                resolver.Start();
                gm.SyncSeatFlag();
                Pump();

                Phone("submissions/join/p1", new Dictionary<string, object> { ["playerName"] = "Ada" });
                Phone("submissions/characterSelection/p1", "GameMaster");
                Assert.Equal("p1", backend.Db.Get("games/ROOM/characters/GameMaster/claimedBy"));

                gm.BeginRun();
                Assert.True(gm.IsActive);
                Phone("submissions/intents/p1/-N001", new Dictionary<string, object>
                {
                    ["kind"] = "gmSetPrompt",
                    ["data"] = new Dictionary<string, object> { ["text"] = "A goblin bursts in." },
                });
                Pump();
                var queue = (List<object>)backend.Db.Get("games/ROOM/gm/queue");
                Assert.Equal("A goblin bursts in.", ((Dictionary<string, object>)Assert.Single(queue))["text"]);
            }
            finally
            {
                resolver.Stop();
                service.Disconnect();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>Engine frames pass, at real pace, until the game's task is done (at most 15 s).</summary>
        private static async Task Frames(Task task)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(15);
            while (!task.IsCompleted)
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                EngineLoop.Tick(0.02f);
                await Task.Delay(10);
            }
            await task;
        }

        /// <summary>The server stand-in, the game's config pointed at it, and the host signed in through Steam as at boot.</summary>
        private sealed class SignedInHost : IDisposable
        {
            public readonly FirebaseServer.Server Server = FirebaseServer.StandInServer.Start(0);
            private readonly string assets = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jobs-host-" + Guid.NewGuid().ToString("N"));
            private readonly string oldAssets = Environment.GetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH");
            private readonly string oldPersistent = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");

            public SignedInHost()
            {
                System.IO.Directory.CreateDirectory(assets);
                System.IO.File.WriteAllText(System.IO.Path.Combine(assets, "google-services-desktop.json"),
                    System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "Data", "StreamingAssets", "google-services-desktop.json"))
                        .Replace("127.0.0.1:9400", "127.0.0.1:" + Server.Port));
                Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", assets);
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", assets);
                GameSettings.HoldForTests();
                EngineLoop.Reset();
                FirebaseRestAuth.SetDefault(null);
            }

            public async Task SignIn()
            {
                typeof(SteamManager).GetMethod("InitOnPlayMode", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                var steam = new GameObject("SteamManager");
                steam.AddComponent<SteamManager>();
                steam.AddComponent<MelsaVik.Steam.SteamAuthHandler>();
                Assert.True(await FramesOf(MelsaVik.Steam.FirebaseSessionRecovery.EnsureHostSignedInAsync()));
            }

            public void Dispose()
            {
                FirebaseRestAuth.Default.SignOut();
                FirebaseRestAuth.SetDefault(null);
                EngineLoop.Reset();
                GameSettings.ReleaseForTests();
                Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", oldAssets);
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", oldPersistent);
                Server.Dispose();
                try { System.IO.Directory.Delete(assets, true); } catch (System.IO.IOException) { }
            }
        }

        // A stored session the server no longer takes, and two token requests at once: both wait for the one Steam
        // sign-in that replaces it.
        [Fact]
        public async Task TokenRequestsAtOnceShareOneSessionRecovery()
        {
            using var host = new SignedInHost();
            new PlayerPrefsRefreshTokenStore(FirebaseRestConfig.CreateDefault().AuthEmulatorHost).Save("revoked-token", "steam:76561190000000001");
            typeof(SteamManager).GetMethod("InitOnPlayMode", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            var steam = new GameObject("SteamManager");
            steam.AddComponent<SteamManager>();
            steam.AddComponent<MelsaVik.Steam.SteamAuthHandler>();

            Task<string> first = null, second = null;
            InFrame(() =>
            {
                first = FirebaseRestAuth.Default.GetIdTokenAsync();
                second = FirebaseRestAuth.Default.GetIdTokenAsync();
            });
            Assert.Equal(await FramesOf(first), await FramesOf(second));
            Assert.StartsWith("steam:", FirebaseRestAuth.Default.UserId);
        }

        // Job 29: the settings book's Twitch row, signed in through Steam, pressed by its label: a device code, the user enters it on
        // Twitch, the link is stored; pressed again, unlinked.
        [Fact]
        public async Task TwitchLinksOnceTheCodeIsEnteredAndUnlinks()
        {
            using var host = new SignedInHost();
            // As host/ points it: Twitch's host goes to the stand-in beside the server.
            Environment.SetEnvironmentVariable("UNITY_WEB_REQUEST_HOSTS", "id.twitch.tv=" + host.Server.BaseUrl + "/twitch");
            AddressablePrefabService.Instance.ReleaseAll();
            try
            {
                await host.SignIn();
                string uid = FirebaseRestAuth.Default.UserId;

                // As TwitchLink.Default, with Twitch's 5 s poll interval shortened.
                var link = new TwitchLinkService(
                    new TwitchDeviceAuth("YOUR_TWITCH_CLIENT_ID", new UnityFormRequester(), delay: (wait, token) => Task.Delay(20, token)),
                    FirebaseFunctionsCommunicator.CreateDefault(), new FirebaseRestSession().RestClient,
                    () => FirebaseRestAuth.Default.UserId, () => null, url => { });
                TwitchLink.SetDefault(link);
                // The settings book as host/ builds its prefab; its gameplay page holds the Twitch row.
                global::Host.Prefabs.Register();
                // Opened and pressed inside a frame, as the game's menus are: the game's awaits come back to the frames.
                Task<GameObject> opening = null;
                InFrame(() => opening = AddressablePrefabService.Instance.GetOrInstantiateAsync("Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/SettingsMenu.prefab"));
                GameObject book = await FramesOf(opening);
                SettingsRow row = book.GetComponentsInChildren<SettingsRow>(true).Single(r => r.name == TwitchLinkLabel.RowKey);
                InFrame(() => book.GetComponent<SettingsMenu>().ShowMenu(0f, 0f));
                InFrame(() => global::Host.ConsoleInput.Apply(row.LabelText));
                Task connect = Task.Run(async () => { while (link.State != TwitchLinkState.Connected) await Task.Delay(10); });
                DateTime deadline = DateTime.UtcNow.AddSeconds(15);
                while (link.State != TwitchLinkState.AwaitingUser)
                {
                    Assert.True(DateTime.UtcNow < deadline, "no device code");
                    EngineLoop.Tick(0.02f);
                    await Task.Delay(10);
                }

                // The user enters the code on Twitch.
                using (var browser = new HttpClient())
                {
                    var entered = await browser.PostAsync(host.Server.BaseUrl + "/twitch/activate", new FormUrlEncodedContent(
                        new Dictionary<string, string> { ["user_code"] = link.UserCode, ["login"] = "ada_streams" }));
                    Assert.True(entered.IsSuccessStatusCode);
                }
                await Frames(connect);
                Assert.Equal("ada_streams", link.Login);
                Assert.Equal("ada_streams", (string)host.Server.Get("twitchLinks/" + uid + "/login"));

                InFrame(() => global::Host.ConsoleInput.Apply(row.LabelText));
                await Frames(Task.Run(async () => { while (link.State != TwitchLinkState.Disconnected) await Task.Delay(10); }));
                Assert.Null(host.Server.Get("twitchLinks/" + uid));
            }
            finally
            {
                TwitchLink.SetDefault(null);
                AddressablePrefabService.Instance.ReleaseAll();
                Environment.SetEnvironmentVariable("UNITY_WEB_REQUEST_HOSTS", null);
            }
        }

        private static System.Collections.IEnumerator Nothing() { yield break; }

        // Job 50: a won quest earns an item drawn from the shipped catalog; the server grants it to the room's players and the phones are told who holds it.
        [Fact]
        public async Task WonQuestRewardIsGrantedToThePlayersAndAnnounced()
        {
            using var host = new SignedInHost();
            await host.SignIn();
            var items = ItemCatalog.ParseItems(System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory,
                "Data", "StreamingAssets", "Crossplatform", "items", "items.json")));
            var players = new Dictionary<string, Player> { ["p1"] = new Player("p1", "Ada"), ["p2"] = new Player("p2", "Bo") };
            var published = new List<Dictionary<string, object>>();
            var grants = new UnlockGrantsClient(FirebaseFunctionsCommunicator.CreateDefault());
            var reward = new QuestRewardBeat(() => grants, published.Add, () => "ROOM", () => players,
                lines => Nothing(), content => Nothing(), () => items);

            Assert.True(QuestRewardBeat.Applies(QuestState.Success, steamDemoLabyrinthRun: false));
            for (var run = reward.Run(null, null, earned: true); run.MoveNext();) { }
            await Frames(Task.Run(async () => { while (published.Count == 0) await Task.Delay(10); }));

            var notice = (Dictionary<string, object>)published[0][QuestRewardBeat.NoticeKey];
            Assert.Contains(items, item => item.id == (string)notice["itemId"]);
            Assert.Equal(new object[] { "p1", "p2" }, (List<object>)notice["playerIds"]);
        }

        /// <summary>One frame that runs the work in its EarlyUpdate, where host/ applies typed input.</summary>
        private static void InFrame(Action work)
        {
            PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
            int early = Array.FindIndex(loop.subSystemList, s => s.type == typeof(UnityEngine.PlayerLoop.EarlyUpdate));
            loop.subSystemList[early].updateDelegate = () => { work?.Invoke(); work = null; };
            PlayerLoop.SetPlayerLoop(loop);
            EngineLoop.Tick(0.02f);
        }

        private static async Task<T> FramesOf<T>(Task<T> task)
        {
            await Frames(task);
            return await task;
        }
    }
}
