using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using MelsaVik.FirebaseRest.Fakes;
using Syretec;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>Jobs of JOBS.md §2 C: the room, phones joining, picking, leaving, being kicked, and phone intents.</summary>
    public class RoomAndPlayersTests
    {
        /// <summary>A room on the game's fake backend, with the resolver and roster manager wired as GameManager.ConnectRoomService wires them.</summary>
        private sealed class Room : IDisposable
        {
            private readonly SynchronizationContext previous = SynchronizationContext.Current;
            private readonly FrameContext frame = new FrameContext();
            public readonly FakeFirebaseBackend Backend = new FakeFirebaseBackend();
            public readonly RoomService Service;
            public readonly SubmissionResolver Resolver;
            public readonly PlayerRosterManager Roster;

            public Room(Action<SubmissionResolver> wire = null)
            {
                SynchronizationContext.SetSynchronizationContext(frame);
                Service = new RoomService(Backend.CreateRoomCommunicator());
                Service.Connect("ROOM");
                Service.SetValue("", RoomSessionReset.Build("ROOM", 6, "pack", "host-uid", null));
                Pump();
                Roster = new PlayerRosterManager(Service);
                Resolver = new SubmissionResolver(Service);
                Resolver.Configure(new RosterDeps { PlayerRemoval = Roster, GameMasterSeatOpen = () => false });
                wire?.Invoke(Resolver);
                Resolver.Start();
            }

            public string Path(string rest) => "games/ROOM/" + rest;

            /// <summary>A phone writes where the host reads; then a few frames pass.</summary>
            public void Phone(string rest, object value)
            {
                Backend.Db.Put(Path(rest), value);
                Pump();
            }

            public void Pump()
            {
                for (int i = 0; i < 10; i++)
                {
                    Backend.DrainNotifications();
                    frame.RunPosted();
                }
            }

            /// <summary>The host's roster step (GameManager.HandleRoomStateChanged): who joined and who left since last time.</summary>
            public (List<Player> joined, List<Player> left) Reconcile(GameState state = GameState.Lobby)
                => Roster.ReconcilePlayers(new Dictionary<string, Player>(Service.Players.ToDictionary(p => p.Key, p => p.Value)), state);

            public void Dispose()
            {
                Resolver.Stop();
                Service.Disconnect();
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>Game data files in a temporary StreamingAssets folder; the catalogs reread them and are reread again on dispose.</summary>
        private sealed class Assets : IDisposable
        {
            private readonly string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jobsC-" + Guid.NewGuid().ToString("N"));
            private readonly string old = Environment.GetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH");

            public Assets(params (string path, string json)[] files)
            {
                foreach (var (path, json) in files)
                {
                    string full = System.IO.Path.Combine(root, path);
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
                    System.IO.File.WriteAllText(full, json);
                }
                Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", root);
                Reload();
            }

            private static void Reload()
            {
                MusicCatalog.Reload();
                CombatantCatalog.Reload();
            }

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", old);
                Reload();
                try { System.IO.Directory.Delete(root, true); } catch (System.IO.IOException) { }
            }
        }

        /// <summary>Engine frames pass, at real pace, until the game's task is done (at most 15 s).</summary>
        private static async Task<T> Frames<T>(Task<T> task)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(15);
            while (!task.IsCompleted)
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                UnityEngine.EngineLoop.Tick(0.02f);
                await Task.Delay(10);
            }
            return await task;
        }

        // Jobs 12 and 17: the host, signed in through Steam as the launcher does, gets a room code from the server and deletes the room on leaving.
        [Fact]
        public async Task HostGetsARoomCodeAndDeletesTheRoomOnLeaving()
        {
            using var server = FirebaseServer.StandInServer.Start(0);
            string shipped = System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "Data", "StreamingAssets", "google-services-desktop.json"));
            using var assets = new Assets(("google-services-desktop.json", shipped.Replace("127.0.0.1:9400", "127.0.0.1:" + server.Port)));
            string persistent = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jobsC-prefs-" + Guid.NewGuid().ToString("N"));
            string oldPersistent = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", persistent);
            Environment.SetEnvironmentVariable("STEAM_STANDIN_USER_ID", "76561190000007777");
            GameSettings.HoldForTests();
            UnityEngine.EngineLoop.Reset();
            FirebaseRestAuth.SetDefault(null);
            try
            {
                typeof(SteamManager).GetMethod("InitOnPlayMode", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
                // As the start scene builds them: SteamManager and SteamAuthHandler on one object.
                var steam = new UnityEngine.GameObject("SteamManager");
                steam.AddComponent<SteamManager>();
                steam.AddComponent<MelsaVik.Steam.SteamAuthHandler>();
                var codes = new UnityEngine.GameObject("GameManager").AddComponent<RoomCodeManager>();

                // GameSessionLauncher's first step: make sure the host is signed in.
                Assert.True(await Frames(MelsaVik.Steam.FirebaseSessionRecovery.EnsureHostSignedInAsync()));
                RoomCodeManager.RoomCodeResult result = await Frames(codes.GenerateRandomCode(6, null));
                Assert.Null(result.ErrorCode);
                Assert.Matches("^[A-Z]{4}$", result.RoomCode);
                Assert.Equal("steam:76561190000007777", (string)server.Get("games/" + result.RoomCode + "/auth_owner"));

                Assert.True(await Frames(codes.DeleteRoom(result.RoomCode)));
                Assert.Null(server.Get("games/" + result.RoomCode));
            }
            finally
            {
                FirebaseRestAuth.Default.SignOut();
                FirebaseRestAuth.SetDefault(null);
                UnityEngine.EngineLoop.Reset();
                GameSettings.ReleaseForTests();
                Environment.SetEnvironmentVariable("STEAM_STANDIN_USER_ID", null);
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", oldPersistent);
                try { System.IO.Directory.Delete(persistent, true); } catch (System.IO.IOException) { }
            }
        }

        // Job 14: two phones join with names and pick characters; the host seats them and its roster sees them.
        [Fact]
        public void PhonesJoinAndPickCharactersAndTheHostSeatsThem()
        {
            using var room = new Room();
            room.Phone("submissions/join/p1", new Dictionary<string, object> { ["playerName"] = "Ada" });
            room.Phone("submissions/join/p2", new Dictionary<string, object> { ["playerName"] = "Bo" });

            Assert.Equal("Ada", room.Service.Players["p1"].Name);
            Assert.Equal("Bo", room.Service.Players["p2"].Name);
            Assert.Null(room.Backend.Db.Get(room.Path("submissions/join/p1")));
            var (joined, left) = room.Reconcile();
            Assert.Equal(new[] { "Ada", "Bo" }, joined.Select(p => p.Name).OrderBy(n => n));
            Assert.Empty(left);

            // Ada picks the Ranger; Bo asks for the same one and is refused, then takes the Cleric.
            room.Phone("submissions/characterSelection/p1", "Ranger");
            room.Phone("submissions/characterSelection/p2", "Ranger");
            Assert.Equal(CharacterId.Ranger, room.Service.Players["p1"].Character);
            Assert.Equal("p1", room.Backend.Db.Get(room.Path("characters/Ranger/claimedBy")));
            Assert.Equal(CharacterId.None, room.Service.Players["p2"].Character);
            Assert.Null(room.Backend.Db.Get(room.Path("submissions/characterSelection/p2")));
            room.Phone("submissions/characterSelection/p2", "Cleric");
            Assert.Equal(CharacterId.Cleric, room.Service.Players["p2"].Character);
            Assert.Equal("p2", room.Backend.Db.Get(room.Path("characters/Cleric/claimedBy")));
        }

        // Jobs 17/19: a phone leaves the room; its seat and character claim are freed and the host sees it leave.
        [Fact]
        public void PhoneLeavesAndItsSeatAndCharacterAreFreed()
        {
            using var room = new Room();
            string cleaned = null;
            room.Roster.OnPlayerRemovalCleanup = id => cleaned = id;
            room.Phone("submissions/join/p1", new Dictionary<string, object> { ["playerName"] = "Ada" });
            room.Phone("submissions/characterSelection/p1", "Ranger");
            room.Reconcile();

            room.Phone("submissions/leave/p1", true);

            Assert.False(room.Service.Players.ContainsKey("p1"));
            Assert.Null(room.Backend.Db.Get(room.Path("characters/Ranger")));
            Assert.Null(room.Backend.Db.Get(room.Path("submissions/leave/p1")));
            Assert.Equal("p1", cleaned);
            var (_, left) = room.Reconcile();
            Assert.Equal("Ada", Assert.Single(left).Name);
        }

        // Job 18: the host kicks a seated player; the seat goes, the kick is flagged, and on rejoining the flag is cleared.
        [Fact]
        public void HostKicksAPlayerWhoMayRejoin()
        {
            using var room = new Room();
            room.Phone("submissions/join/p1", new Dictionary<string, object> { ["playerName"] = "Ada" });
            room.Phone("submissions/characterSelection/p1", "Ranger");
            room.Reconcile();

            room.Roster.KickPlayer("p1");
            room.Pump();

            Assert.False(room.Service.Players.ContainsKey("p1"));
            Assert.Equal(true, room.Backend.Db.Get(room.Path("shared/kickedPlayers/p1")));
            Assert.Null(room.Backend.Db.Get(room.Path("characters/Ranger")));
            Assert.Single(room.Reconcile().left);

            room.Phone("submissions/join/p1", new Dictionary<string, object> { ["playerName"] = "Ada" });
            Assert.True(room.Service.Players.ContainsKey("p1"));
            Assert.Single(room.Reconcile().joined);
            room.Pump();
            Assert.Null(room.Backend.Db.Get(room.Path("shared/kickedPlayers/p1")));

            // A banned player is never seated again.
            room.Roster.BanPlayer("p1");
            room.Pump();
            room.Phone("submissions/join/p1", new Dictionary<string, object> { ["playerName"] = "Ada" });
            Assert.False(room.Service.Players.ContainsKey("p1"));
            Assert.Null(room.Backend.Db.Get(room.Path("submissions/join/p1")));
        }

        // Job 15: every seated phone must have a character and an accepted sheet, and one must press start, before the lobby may count down.
        [Fact]
        public void LobbyStartsOnlyWhenEveryPhoneIsReadyAndOnePressesStart()
        {
            using var room = new Room();
            bool Ready() => LobbyPhaseManager.IsStartThresholdMet(room.Service.Players, room.Service.StatCustomization);
            room.Phone("submissions/join/p1", new Dictionary<string, object> { ["playerName"] = "Ada" });
            room.Phone("submissions/join/p2", new Dictionary<string, object> { ["playerName"] = "Bo" });
            room.Phone("submissions/characterSelection/p1", "Ranger");
            room.Phone("submissions/statCustomization/p1", new Dictionary<string, object> { ["accepted"] = true });
            room.Phone("submissions/lobby/p1", new Dictionary<string, object> { ["startGame"] = true });

            Assert.True(room.Service.Players["p1"].startGame);
            Assert.True(room.Service.StatCustomization["p1"].Accepted);
            Assert.False(Ready()); // Bo has no character yet
            room.Phone("submissions/characterSelection/p2", "Cleric");
            Assert.False(Ready()); // nor an accepted sheet
            room.Phone("submissions/statCustomization/p2", new Dictionary<string, object> { ["accepted"] = true });
            Assert.True(Ready());

            // Ada takes her start back: nobody is pressing start any more.
            room.Phone("submissions/lobby/p1", new Dictionary<string, object> { ["startGame"] = false });
            Assert.False(room.Service.Players["p1"].startGame);
            Assert.False(Ready());
        }

        // Job 19: mid-game a phone drops out and comes back; it gets its own character back from the run's roster, and a newcomer cannot take a character a connected player holds.
        [Fact]
        public void PlayerWhoLeavesMidGameRejoinsWithTheirCharacter()
        {
            using var room = new Room();
            room.Phone("submissions/join/p1", new Dictionary<string, object> { ["playerName"] = "Ada" });
            room.Phone("submissions/join/p2", new Dictionary<string, object> { ["playerName"] = "Bo" });
            room.Phone("submissions/characterSelection/p1", "Ranger");
            room.Phone("submissions/characterSelection/p2", "Cleric");
            room.Reconcile();

            // The lobby ends: the run's character roster is seeded from the seats (GameManager.SeedCharacterRosterFromLobby).
            var characters = new CharacterRosterManager(null);
            characters.SeedFromPlayers(room.Service.Players);
            room.Roster.CharacterRoster = characters;
            room.Resolver.LateJoinCharacterRoster = () => characters;

            room.Phone("submissions/leave/p1", true);
            Assert.Equal("Ada", Assert.Single(room.Reconcile(GameState.SubmittingAnswers).left).Name);

            room.Phone("submissions/join/p1", new Dictionary<string, object> { ["playerName"] = "Ada" });
            Assert.Equal("Ada", Assert.Single(room.Reconcile(GameState.SubmittingAnswers).joined).Name);
            room.Pump();
            Assert.Equal(CharacterId.Ranger, room.Service.Players["p1"].Character);
            Assert.Equal("p1", room.Backend.Db.Get(room.Path("characters/Ranger/claimedBy")));

            room.Phone("submissions/join/p3", new Dictionary<string, object> { ["playerName"] = "Cy" });
            room.Phone("submissions/characterSelection/p3", "Cleric");
            Assert.Equal(CharacterId.None, room.Service.Players["p3"].Character);
            Assert.Equal(CharacterId.Cleric, room.Service.Players["p2"].Character);
        }

        // Job 18: a lone phone asks for CPU players; the host seats two CPUs with their own characters, and can dismiss one.
        [Fact]
        public void LonePhoneAsksForCpuPlayersAndTheHostSeatsThem()
        {
            CombatantCatalog.Reload();
            CpuParty cpus = null;
            using var room = new Room(resolver => resolver.AddCpuPlayersHandler = id => cpus.SeatForSoloStart(id));
            cpus = new CpuParty(room.Service, new CpuPartyDeps
            {
                Removal = room.Roster,
                NameFor = taken => "Cpu" + taken.Count,
            }, new CpuAnswerDeps());
            room.Phone("submissions/join/p1", new Dictionary<string, object> { ["playerName"] = "Ada" });
            room.Phone("submissions/characterSelection/p1", "Ranger");

            room.Phone("submissions/intents/p1/-N001", new Dictionary<string, object> { ["kind"] = "addCpuPlayers" });

            var seatedCpus = room.Service.Players.Where(p => CpuPlayers.IsCpu(p.Key)).Select(p => p.Value).ToList();
            Assert.Equal(2, seatedCpus.Count);
            Assert.All(seatedCpus, p => Assert.NotEqual(CharacterId.None, p.Character));
            Assert.DoesNotContain(seatedCpus, p => p.Character == CharacterId.Ranger);
            Assert.Equal(3, seatedCpus.Select(p => p.Character).Append(CharacterId.Ranger).Distinct().Count());
            Assert.Equal(true, room.Backend.Db.Get(room.Path("intentResults/p1/-N001/ok")));
            Assert.Null(room.Backend.Db.Get(room.Path("submissions/intents/p1/-N001")));
            // The Ranger's phone keeps its pick while the CPUs are seated.
            Assert.Equal(CharacterId.Ranger, room.Service.Players["p1"].Character);

            cpus.Remove(seatedCpus[0].Id);
            room.Pump();
            Assert.Single(room.Service.Players.Keys.Where(CpuPlayers.IsCpu));
            cpus.Stop();
        }

        // Job 22: a performer's phone plays, queues and unqueues songs and plays an effect; a non-performer's requests are dropped.
        [Fact]
        public void PerformerPhoneRunsTheJukeboxThroughIntents()
        {
            MusicCatalog.Reload();
            UnityEngine.EngineLoop.Reset();
            try
            {
                var soundtrack = new UnityEngine.GameObject("Soundtrack").AddComponent<SoundtrackManager>();
                float clock = 100f;
                var sfx = new List<string>();
                MusicJukebox jukebox = null;
                using var room = new Room();
                // As GameManager.WireMusicIntents: the jukebox publishes its queue to shared/musicQueue, where phones read it.
                jukebox = new MusicJukebox(soundtrack,
                    songId => MusicCatalog.TryGetSong(songId, out var song) ? song.Track : (TrackMapping.TrackId?)null,
                    state => room.Service.ApplyPatch(new Dictionary<string, object> { ["shared/musicQueue"] = state.ToWire() }, MelsaVik.FirebaseRest.WriteDelivery.BestEffort));
                room.Resolver.MusicIntentHandler = new MusicIntentController(
                    id => room.Service.Players.TryGetValue(id, out var p) && p != null ? p.Character : CharacterId.None,
                    () => clock, jukebox, sfx.Add).Handle;
                room.Phone("submissions/join/bard", new Dictionary<string, object> { ["playerName"] = "Ada" });
                room.Phone("submissions/characterSelection/bard", "Bard");
                room.Phone("submissions/join/ranger", new Dictionary<string, object> { ["playerName"] = "Bo" });
                room.Phone("submissions/characterSelection/ranger", "Ranger");
                int push = 0;
                void Intent(string who, string kind, string field = null, string id = null) =>
                    room.Phone($"submissions/intents/{who}/-N{push++:D3}", new Dictionary<string, object>
                    {
                        ["kind"] = kind,
                        ["data"] = new Dictionary<string, object> { [field ?? "songId"] = id },
                    });
                string Queue(string slot) => (string)room.Backend.Db.Get(room.Path("shared/musicQueue/" + slot + "/songId"));

                Intent("bard", "playSong", "songId", "tavern");
                Assert.Equal("tavern", Queue("nowPlaying"));
                Assert.Equal("bard", room.Backend.Db.Get(room.Path("shared/musicQueue/nowPlaying/playerId")));
                Intent("bard", "queueSong", "songId", "battle");
                Assert.Equal("battle", Queue("next"));
                Intent("ranger", "queueSong", "songId", "tavern");
                Assert.Equal("battle", Queue("next"));
                Intent("bard", "unqueueSong");
                Assert.Null(Queue("next"));

                // Effects: one plays; a second within the cooldown is dropped, and plays again once it has passed.
                Intent("bard", "playSfx", "sfxId", "horn");
                Intent("bard", "playSfx", "sfxId", "horn");
                Assert.Single(sfx);
                clock += MusicIntentController.MinSecondsBetweenSfxPlays + 1f;
                Intent("bard", "playSfx", "sfxId", "horn");
                Assert.Equal(2, sfx.Count);
                jukebox.Dispose();
            }
            finally
            {
                UnityEngine.EngineLoop.Reset();
            }
        }
    }
}
