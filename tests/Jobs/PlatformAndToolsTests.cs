using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;
using FirebaseServer;
using LLMUnity;
using MelsaVik.FirebaseRest;
using MelsaVik.FirebaseRest.Fakes;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Syretec;
using Syretec.Achievements;
using Syretec.Diagnostics;
using UnityEngine;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>Boot gates, creator tools and runtime jobs (JOBS.md A 3-5, I, J, K and the §3 checks).</summary>
    public class PlatformAndToolsTests
    {
        // ---- Job 3 and §3 "Version / maintenance": the version node decides whether boot may go on ----
        [Fact]
        public void VersionGateRequiresOrSuggestsUpdateAndMaintenanceBlocks()
        {
            // Version 1.2 is below requireUpgrade 1.5, so the update is required and the store
            // link comes back.
            var required = VersionChecker.EvaluateVersionData(new Dictionary<string, object>
            {
                ["default"] = new Dictionary<string, object> { ["requireUpgrade"] = 1.5, ["suggestUpgrade"] = 2.0, ["link"] = "store" },
            }, "linuxplayer", 1.2f);
            Assert.True(required.RequiresUpdate && required.ShowUpdateMenu && required.UpdateIsRequired);
            Assert.Equal("store", required.StoreLink);

            // 1.0 ≤ 1.2 < 1.5: the update is only suggested, with no error.
            var suggested = VersionChecker.EvaluateVersionData(new Dictionary<string, object>
            {
                ["default"] = new Dictionary<string, object> { ["requireUpgrade"] = 1.0, ["suggestUpgrade"] = 1.5 },
            }, "linuxplayer", 1.2f);
            Assert.True(suggested.ShowUpdateMenu);
            Assert.False(suggested.UpdateIsRequired);
            Assert.Null(suggested.ErrorMessage);

            // The thresholds are -1, so serverDown alone blocks the boot and gives an error
            // message.
            var down = VersionChecker.EvaluateVersionData(new Dictionary<string, object>
            {
                ["serverDown"] = true,
                ["default"] = new Dictionary<string, object> { ["requireUpgrade"] = -1, ["suggestUpgrade"] = -1 },
            }, "linuxplayer", 1.2f);
            Assert.True(down.RequiresUpdate);
            Assert.False(string.IsNullOrEmpty(down.ErrorMessage));

            // 1.2 is past both 1.0 and 1.1; the extra aiTTSEnabled key does not change the
            // outcome.
            var current = VersionChecker.EvaluateVersionData(new Dictionary<string, object>
            {
                ["aiTTSEnabled"] = true,
                ["default"] = new Dictionary<string, object> { ["requireUpgrade"] = 1.0, ["suggestUpgrade"] = 1.1 },
            }, "linuxplayer", 1.2f);
            Assert.False(current.RequiresUpdate);
        }

        // ---- §3 "Pack entitlements" and "Demo flavour": nothing paid is owned, the full build is no demo ----
        [Fact]
        public void OnlyFreePacksAreOwnedAndTheBuildIsNotADemo()
        {
            // Nothing persisted, so Owned is exactly the always-owned set.
            PackEntitlements.LoadPersisted(null);
            Assert.True(PackEntitlements.IsOwned("RenraVo"));
            Assert.True(PackEntitlements.IsOwned("LionsLabyrinth"));
            Assert.False(PackEntitlements.IsOwned("SomePaidPack"));
            Assert.Equal(PackEntitlements.AlwaysOwned, PackEntitlements.Owned);
            Assert.False(BuildFlavors.IsCompiledDemo);
        }

        // ---- Job 76: achievements stay off, so an unlock never reaches Steam ----
        [Fact]
        public void AchievementUnlocksNeverReachAPlatform()
        {
            EngineLoop.Reset();
            try
            {
                // SubsystemRegistration runs before AfterSceneLoad, as in a real start.
                EngineLoop.RunInitializeOnLoadMethods(RuntimeInitializeLoadType.SubsystemRegistration, typeof(AchievementBootstrap).Assembly);
                EngineLoop.RunInitializeOnLoadMethods(RuntimeInitializeLoadType.AfterSceneLoad, typeof(AchievementBootstrap).Assembly);
                // The unlock comes before the checks, so reaching a platform would show in
                // HasPlatform.
                AchievementService.Unlock(AchievementId.FirstQuestWon);
                Assert.False(AchievementBootstrap.AchievementsEnabled);
                Assert.False(AchievementService.HasPlatform);
            }
            finally
            {
                // Static achievement state is reset, so no other test sees this one's.
                AchievementService.Reset();
                EngineLoop.Reset();
            }
        }

        /// <summary>A private persistent-data folder (prefs, saves, models) for one test.</summary>
        static readonly string[] EnvVars = { "UNITY_PERSISTENT_DATA_PATH", "UNITY_STREAMING_ASSETS_PATH", "UNITY_BATCH_MODE" };
        static readonly string[] EnvBefore;

        // Read as the class is first used, before any test sets them (a field initializer alone may run only at its first read).
        static PlatformAndToolsTests() => EnvBefore = Array.ConvertAll(EnvVars, Environment.GetEnvironmentVariable);

        static void RestoreEnv()
        {
            // Restoring a null value removes the variable again.
            for (int i = 0; i < EnvVars.Length; i++) Environment.SetEnvironmentVariable(EnvVars[i], EnvBefore[i]);
        }

        static string UsePrivateDataFolder()
        {
            // A new folder on every call, so no two tests share prefs, saves or models.
            string root = Path.Combine(Path.GetTempPath(), "jobsIJK-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", root);
            // Reset comes after the variable is set, so the next engine state uses the new folder.
            EngineLoop.Reset();
            return root;
        }

        static void ReleaseDataFolder()
        {
            EngineLoop.Reset();
            RestoreEnv();
        }

        /// <summary>A scene holding the local model server and the game's LLM manager, with the selected model on disk.</summary>
        static (SyretecLLMManager manager, LLM llm) LocalLlmScene()
        {
            // The file only has to exist. The crash test below never gets as far as loading it
            // (llm.model stays empty).
            string model = LLMUnitySetup.GetDownloadAssetPath(GameSettings.LocalAIModelId);
            Directory.CreateDirectory(Path.GetDirectoryName(model));
            File.WriteAllText(model, "gguf");
            var go = new GameObject("LLM");
            LLM llm = go.AddComponent<LLM>();
            SyretecLLMManager manager = go.AddComponent<SyretecLLMManager>();
            return (manager, llm);
        }

        // ---- Job 78: a crash breadcrumb left by this version skips the native start; a new version tries again ----
        [Fact]
        public void CrashBreadcrumbSkipsTheLocalLlmStartOnlyOnTheSameVersion()
        {
            UsePrivateDataFolder();
            GameSettings.HoldForTests();
            try
            {
                // What a session that died inside llama.cpp leaves in the prefs.
                PlayerPrefs.SetString("NATIVE_STARTUP_GUARD_" + NativeStartupGuard.StageLocalLlm, Application.version);
                var (manager, llm) = LocalLlmScene();

                var ready = manager.EnsureLocalLLMReady(CancellationToken.None, null);
                Assert.True(ready.Wait(5000));
                Assert.False(ready.Result);
                Assert.Equal("", llm.model); // the risky start was not entered with the model

                // The same key with another version no longer skips.
                PlayerPrefs.SetString("NATIVE_STARTUP_GUARD_" + NativeStartupGuard.StageLocalLlm, "0.0-old");
                Assert.False(NativeStartupGuard.ShouldSkip(NativeStartupGuard.StageLocalLlm));
                // With an older version in the prefs, the guarded action runs again.
                Assert.True(NativeStartupGuard.RunGuarded(NativeStartupGuard.StageLocalLlm, () => { }));
            }
            finally
            {
                GameSettings.ReleaseForTests();
                ReleaseDataFolder();
            }
        }

        // ---- Job 69: a phone creates a quest and saves an edit; the draft is on disk and the phone sees the result ----
        [Fact]
        public void QuestEditorFromPhoneCreatesAndSavesADraft()
        {
            UsePrivateDataFolder();
            QuestAuthoringService.ResetInstance();
            var published = new List<(string path, object value)>();
            var bridge = new QuestEditorHostBridge(QuestAuthoringService.Instance,
                (path, value) => { published.Add((path, value)); return System.Threading.Tasks.Task.CompletedTask; });
            try
            {
                bridge.Refresh(true);
                // Each command carries its own nonce, and the result sends it back so the phone
                // can match the answer.
                bridge.HandleCommand("phone1", new Dictionary<string, object> { ["action"] = "create", ["nonce"] = "n1", ["title"] = "Cellar" });
                string questId = bridge.SessionQuestId;
                Assert.False(string.IsNullOrEmpty(questId));

                QuestData quest = QuestAuthoringService.Instance.LoadDraft(questId).Quest;
                quest.Title = "Deep Cellar";
                bridge.HandleCommand("phone1", new Dictionary<string, object>
                {
                    ["action"] = "saveDraft", ["nonce"] = "n2", ["questId"] = questId, ["questJson"] = QuestJson.SerializeQuest(quest),
                });

                // The last published value is the bridge's whole state, under its wire node.
                var state = (Dictionary<string, object>)published[published.Count - 1].value;
                Assert.Equal(QuestEditorHostBridge.WireNodeName, published[published.Count - 1].path);
                var result = (Dictionary<string, object>)state["lastResult"];
                Assert.Equal("n2", result["nonce"]);
                Assert.Equal(true, result["ok"]);

                // Another player cannot take over the open session.
                bridge.HandleCommand("phone2", new Dictionary<string, object> { ["action"] = "deleteDraft", ["nonce"] = "n3", ["questId"] = questId });
                Assert.Equal(false, ((Dictionary<string, object>)((Dictionary<string, object>)published[published.Count - 1].value)["lastResult"])["ok"]);

                // Reset drops what is held in memory, so the title below comes from disk.
                QuestAuthoringService.ResetInstance(); // a later run reads the draft back from disk
                Assert.Equal("Deep Cellar", QuestAuthoringService.Instance.LoadDraft(questId).Quest.Title);
            }
            finally
            {
                bridge.Dispose();
                QuestAuthoringService.ResetInstance();
                ReleaseDataFolder();
            }
        }
            // ---- Job 70: a phone creates a room and saves an edit; the draft is on disk and listed with its validity ----
        [Fact]
        public void RoomEditorFromPhoneCreatesAndSavesADraft()
        {
            UsePrivateDataFolder();
            RoomAuthoringService.ResetInstance();
            var published = new List<(string path, object value)>();
            var bridge = new RoomEditorHostBridge(RoomAuthoringService.Instance,
                (path, value) => { published.Add((path, value)); return System.Threading.Tasks.Task.CompletedTask; });
            try
            {
                bridge.Refresh(true);
                bridge.HandleCommand("phone1", new Dictionary<string, object> { ["action"] = "create", ["nonce"] = "n1", ["title"] = "Vault" });
                string roomId = bridge.SessionRoomId;
                Assert.False(string.IsNullOrEmpty(roomId));

                UserRoomDocument document = RoomAuthoringService.Instance.LoadDraft(roomId).Document;
                document.def.title = "Old Vault";
                bridge.HandleCommand("phone1", new Dictionary<string, object>
                {
                    ["action"] = "saveDraft", ["nonce"] = "n2", ["roomId"] = roomId, ["roomJson"] = RoomJson.SerializeDocument(document),
                });

                var state = (Dictionary<string, object>)published[published.Count - 1].value;
                Assert.Equal(RoomEditorHostBridge.WireNodeName, published[published.Count - 1].path);
                Assert.Equal(true, ((Dictionary<string, object>)state["lastResult"])["ok"]);
                // The folder is fresh, so this is the only draft listed.
                var draft = (Dictionary<string, object>)Assert.Single((List<object>)state["drafts"]);
                Assert.Equal("Old Vault", draft["title"]);
                Assert.Equal(true, draft["valid"]); // a new blank room passes RoomValidator

                RoomAuthoringService.ResetInstance();
                Assert.Equal("Old Vault", RoomAuthoringService.Instance.LoadDraft(roomId).Title);
            }
            finally
            {
                bridge.Dispose();
                RoomAuthoringService.ResetInstance();
                ReleaseDataFolder();
            }
        }

        // ---- Job 70: a room file of the drafts folder whose formatVersion is text is skipped; the other drafts are still listed ----
        [Fact]
        public void RoomEditorListsTheDraftsBesideAnUnreadableRoomFile()
        {
            UsePrivateDataFolder();
            RoomAuthoringService.ResetInstance();
            var published = new List<(string path, object value)>();
            var bridge = new RoomEditorHostBridge(RoomAuthoringService.Instance,
                (path, value) => { published.Add((path, value)); return System.Threading.Tasks.Task.CompletedTask; });
            try
            {
                bridge.Refresh(true);
                bridge.HandleCommand("phone1", new Dictionary<string, object> { ["action"] = "create", ["nonce"] = "n1", ["title"] = "Vault" });
                // A folder laid out like a draft, with a room file in it.
                string broken = Path.Combine(RoomAuthoringService.Instance.Store.RootDirectory, "user.broken");
                Directory.CreateDirectory(broken);
                File.WriteAllText(Path.Combine(broken, UserRoomFile.FileName),
                    "{\"type\":\"renravo-room\",\"formatVersion\":\"two\",\"room\":{\"grid\":{\"width\":10,\"height\":7}}}");

                bridge.Refresh(true);
                var state = (Dictionary<string, object>)published[published.Count - 1].value;
                var drafts = (List<object>)state["drafts"];
                Assert.Contains(drafts, d => (string)((Dictionary<string, object>)d)["title"] == "Vault");
                // The unreadable file is left out without stopping the listing.
                Assert.DoesNotContain(drafts, d => (string)((Dictionary<string, object>)d)["roomId"] == "user.broken");
            }
            finally
            {
                bridge.Dispose();
                RoomAuthoringService.ResetInstance();
                ReleaseDataFolder();
            }
        }

        // ---- Job 72: the host mirrors a round's answers to the public audience feed and reads the spectators' votes ----
        [Fact]
        public void AudienceFeedCarriesTheRoundsAnswersAndVotesComeBack()
        {
            var backend = new FakeFirebaseBackend();
            var room = new RoomService(backend.CreateRoomCommunicator());
            room.Connect("ABCD");
            // The audience id is in the room before the manager loads it.
            backend.Db.Put("games/ABCD/audienceId", "aud1");
            var audience = new AudienceManager(room);
            try
            {
                Assert.True(audience.LoadAudienceId().Wait(5000));
                Assert.Equal("aud1", audience.AudienceId);
                Assert.True(audience.StartSession().Wait(5000));
                // Votes are keyed by the round number returned here.
                long round = audience.OpenRound("Name the beast", 2);
                var answers = new[] { new Answer("a1", "Lion"), new Answer("a2", "Gryphon") };
                Assert.True(audience.MirrorAnswersToAudience("Name the beast", answers).Wait(5000));
                // The database is read only after Flush completes.
                Assert.True(audience.Flush().Wait(5000));

                Assert.Equal(true, backend.Db.Get("audience/aud1/sessionActive"));
                Assert.Equal("Name the beast", backend.Db.Get("audience/aud1/data/prompt"));
                Assert.Equal("Gryphon", backend.Db.Get("audience/aud1/data/answers/a2/content"));
                // Converted, since the stored number need not be a long.
                Assert.Equal(round, Convert.ToInt64(backend.Db.Get("audience/aud1/data/round")));

                // A spectator votes where the feed's page writes.
                backend.Db.Put($"audience/aud1/votes/{round}/viewer1", "a1");
                var votes = audience.ReadVoteCounts();
                Assert.True(votes.Wait(5000));
                Assert.Equal("a1", votes.Result["viewer1"]);
            }
            finally
            {
                audience.StopHeartbeat();
                room.Disconnect();
            }
        }

        // ---- The boot as host/ runs it, against the server stand-in ----

        sealed class Boot : IDisposable
        {
            /// <summary>
            /// The field initializer runs before the constructor body, so Server.Port is ready
            /// there.
            /// </summary>
            public readonly FirebaseServer.Server Server = StandInServer.Start(0);
            public readonly List<string> Log = new List<string>();
            readonly string root = Path.Combine(Path.GetTempPath(), "jobsIJK-boot-" + Guid.NewGuid().ToString("N"));

            public Boot()
            {
                string assets = Path.Combine(root, "StreamingAssets");
                Directory.CreateDirectory(assets);
                string shipped = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "StreamingAssets", "google-services-desktop.json"));
                File.WriteAllText(Path.Combine(assets, "google-services-desktop.json"), shipped.Replace("127.0.0.1:9400", "127.0.0.1:" + Server.Port));
                Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", assets);
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", Path.Combine(root, "persistent"));
                Environment.SetEnvironmentVariable("UNITY_BATCH_MODE", "1");
                FirebaseRestAuth.SetDefault(null);
            }

            /// <summary>Starts the game process afresh (same disk, same server).</summary>
            public void Start()
            {
                EngineLoop.Reset();
                FirebaseRestAuth.SetDefault(null);
                // Each Start adds one more handler and none is removed. After two Starts every
                // message is logged twice, and the tests only ask whether a line is present.
                Application.logMessageReceived += (text, stack, type) => { lock (Log) Log.Add(text); };
                global::Host.Scenes.RegisterAll();
                global::Host.Prefabs.Register();
                EngineLoop.Start(RenraVoScene.StartingScene.ToString(), typeof(RenraVoScene).Assembly);
            }

            /// <summary>Frames advance by real time, as host/ runs them, until done or the limit.</summary>
            public static bool RunUntil(Func<bool> done, double seconds = 30, Action input = null)
            {
                var clock = Stopwatch.StartNew();
                double last = 0, nextInput = 0;
                // Each RunUntil call has its own clock, so time spent between calls is not passed
                // to the game.
                while (!done() && clock.Elapsed < TimeSpan.FromSeconds(seconds))
                {
                    Thread.Sleep(10);
                    double now = clock.Elapsed.TotalSeconds;
                    EngineLoop.Tick((float)(now - last));
                    last = now;
                    // Input is given on the first tick and then at most every 0.5 s.
                    if (input != null && now >= nextInput) { input(); nextInput = now + 0.5; }
                }
                return done();
            }

            public static bool Loaded(RenraVoScene scene) => SceneManager.GetSceneByName(scene.ToString()).isLoaded;

            public void Dispose()
            {
                EngineLoop.Reset();
                FirebaseRestAuth.SetDefault(null);
                RestoreEnv();
                // The server is disposed last, after the engine that talks to it is reset.
                Server.Dispose();
            }
        }

        /// <summary>The control a scene object's serialized reference points at (host/ may share one between menus).</summary>
        static T Part<T>(Component owner, string fieldName) where T : Component =>
            (T)owner.GetType().GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(owner);

        // ---- Job 77: last run's session log is uploaded at the next launch; the phone-readable code comes back ----
        [Fact]
        public void PreviousSessionLogIsUploadedAndMarked()
        {
            using var boot = new Boot();
            // The game is never started; Reset only lets persistentDataPath follow the folder Boot
            // set.
            EngineLoop.Reset();
            string logs = Path.Combine(Application.persistentDataPath, "Logs");
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, "session-previous.log"), "narrator stalled at scene 3\n");

            var upload = DiagnosticAutoUpload.RunAsync(logs, new DiagnosticLogUploader());
            // Frames are ticked while the upload runs, for at most 10 s.
            Assert.True(Boot.RunUntil(() => upload.IsCompleted, 10));

            string code = upload.Result;
            Assert.False(string.IsNullOrEmpty(code));
            Assert.Contains("narrator stalled at scene 3", (string)boot.Server.Get("diagnosticLogs/" + code + "/log"));
            // After the upload the marker file holds the code, nothing waits in PendingUploads,
            // and the old log is gone.
            Assert.Equal(code, File.ReadAllText(Path.Combine(logs, "session-previous.uploaded")));
            Assert.Empty(Directory.GetFiles(Path.Combine(logs, "PendingUploads")));
            Assert.False(File.Exists(Path.Combine(logs, "session-previous.log")));
        }

        // ---- Jobs 3 and 5: maintenance (serverDown) stops the boot with the error and Retry; Retry once it is up goes on ----
        [Fact]
        public void MaintenanceBlocksBootUntilRetryAfterServerIsBack()
        {
            using var boot = new Boot();
            // Patched before Start, so the first version check already sees maintenance.
            boot.Server.Patch("versions", new JObject { ["serverDown"] = true });
            boot.Start();
            GameStart start = null;
            Assert.True(Boot.RunUntil(() => (start = UnityEngine.Object.FindFirstObjectByType<GameStart>()) != null));
            Button retry = Part<Button>(start, "retryButton");
            Assert.True(Boot.RunUntil(() => retry.gameObject.activeInHierarchy));

            TMP_Text message = Part<TMP_Text>(start, "messageText");
            // StartsWith, since the message may carry more after the localized text.
            Assert.StartsWith(Localization.T("versionCheck.serverDown"), message.text);
            Assert.False(Boot.Loaded(RenraVoScene.GameSelection));

            // The server is back up before Retry, so the second check passes.
            boot.Server.Patch("versions", new JObject { ["serverDown"] = false });
            retry.onClick.Invoke();
            Assert.True(Boot.RunUntil(() => Boot.Loaded(RenraVoScene.GameSelection)));
            // Once the boot goes on, Retry is hidden again.
            Assert.False(retry.gameObject.activeInHierarchy);
        }

        // ---- Job 7 and QuestValidator: drafts from one session load at the next boot; one without a description is kept off ----
        [Fact]
        public void PlayableQuestDraftsAreLoadedAtTheNextBoot()
        {
            using var boot = new Boot();
            try
            {
                boot.Start();
                Assert.True(Boot.RunUntil(() => Boot.Loaded(RenraVoScene.GameSelection)));
                QuestAuthoringService.ResetInstance();
                QuestAuthoringService authoring = QuestAuthoringService.Instance;
                UserQuestRecord described = authoring.CreateNewDraft("Attic", null);
                described.Quest.Description = "Something scratches above the inn.";
                authoring.SaveDraft(described.Quest, described.Manifest);
                // This draft has no description, so it fails validation at the next boot.
                string blankId = authoring.CreateNewDraft("Cellar", null).QuestId;

                // The catalog and service are cleared, so the second boot has to read the drafts
                // back from disk.
                UserQuestCatalog.Clear();
                QuestAuthoringService.ResetInstance();
                boot.Start();
                Assert.True(Boot.RunUntil(() => Boot.Loaded(RenraVoScene.GameSelection)));
                Assert.Equal("Attic", UserQuestCatalog.Quests[described.QuestId].Title);
                Assert.False(UserQuestCatalog.Quests.ContainsKey(blankId));
                // The rejected draft is not deleted, only kept out of the catalog.
                Assert.NotNull(QuestAuthoringService.Instance.LoadDraft(blankId)); // left on disk
            }
            finally
            {
                QuestAuthoringService.ResetInstance();
                UserQuestCatalog.Clear();
            }
        }

        /// <summary>A key press of one frame, as the player's keyboard gives it.</summary>
        static void Press(KeyCode key)
        {
            EngineLoop.SetKey(key, true);
            // The key is held for exactly one 0.02 s tick.
            EngineLoop.Tick(0.02f);
            EngineLoop.SetKey(key, false);
        }

        /// <summary>Clicks the newest active button of that name.</summary>
        static void Click(string name)
        {
            Button button = null;
            foreach (Button b in UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None))
                if (b.isActiveAndEnabled && b.interactable && b.name == name && (button == null || b.GetInstanceID() < button.GetInstanceID())) button = b;
            button?.onClick.Invoke();
        }

        // ---- Job 4: the first boot signs in through Steam; the next boot reuses the stored session ----
        [Fact]
        public void SecondBootReusesTheStoredSessionInsteadOfSteam()
        {
            using var boot = new Boot();
            boot.Start();
            Assert.True(Boot.RunUntil(() => Boot.Loaded(RenraVoScene.GameSelection)));
            string uid = FirebaseRestAuth.Default.UserId;
            Assert.StartsWith("steam:", uid);
            // The first boot has no stored session, so nothing is restored.
            Assert.DoesNotContain(boot.Log, l => l.StartsWith("Firebase session restored"));

            // Same disk and server, so the second boot finds the session the first one stored and
            // keeps the same uid.
            boot.Start();
            Assert.True(Boot.RunUntil(() => Boot.Loaded(RenraVoScene.GameSelection)));
            Assert.Equal(uid, FirebaseRestAuth.Default.UserId);
            Assert.Contains(boot.Log, l => l.StartsWith("Firebase session restored for " + uid));
        }
    }
}
