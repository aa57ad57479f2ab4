using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Crosstales.RTVoice;
using Crosstales.RTVoice.Model;
using Syretec;
using Syretec.GameSelection;
using Syretec.Tts;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests.Jobs
{
    // Each test keeps what the game persists (prefs, sessions, crash guards) in a temp folder of its own.
    public class SettingsAndVoiceTests : System.IDisposable
    {
        private readonly string persistent = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jobsDE-" + System.Guid.NewGuid().ToString("N"));

        public SettingsAndVoiceTests()
        {
            System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", persistent);
            EngineLoop.Reset();
        }

        public void Dispose()
        {
            System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", null);
            EngineLoop.Reset();
            if (System.IO.Directory.Exists(persistent))
            {
                System.IO.Directory.Delete(persistent, true);
            }
        }

        // Job 9 through the selection screen: Return picks the focused main box, its back shows the main pack's
        // rule rows with Play selected; Up along the column reaches the turn limit, Right steps it, Down then Right
        // sets a player DM, both stored in GameSettings; Play hands the pack to the game and loads the main scene.
        [Fact]
        public void BoxBackPadStepsStoreTheRulesAndPlayLoadsTheMainScene()
        {
            GameSettings.HoldForTests();
            try
            {
                global::Host.Scenes.RegisterAll();
                global::Host.Prefabs.Register();
                EngineLoop.Start(RenraVoScene.GameSelection.ToString(), typeof(RenraVoScene).Assembly);
                var menu = UnityEngine.Object.FindFirstObjectByType<MainMenuController>();
                var pick = (PackBoxPickFlow)Field(menu, "pick");
                Run(() => menu.cursor.activeSelf && pick.Menu != null, 5f);
                // The row prefabs carry their own caption and reason texts, as the prefab files do.
                foreach (string template in new[] { "stepperRow", "toggleRow" })
                {
                    var row = (SettingsRow)Field(pick.Menu, template);
                    SetField(row, "rowLabel", Text(row, "Label"));
                    SetField(row, "reason", Text(row, "Reason"));
                }

                GameSettings.TurnLimitChoice = 0;
                GameSettings.EnablePlayerGm = false;
                Tap(KeyCode.Return);
                Run(() => pick.ShowingBack, 10f);

                var rows = pick.Menu.Rows;
                Assert.Equal(PackModeSettings.For("RenraVo").Select(s => s.LabelKey), rows.Select(r => r.LocalizationKey));
                var turns = (SettingsStepperRow)rows[0];
                Assert.Same(pick.Menu.Play.gameObject, EventSystem.current.currentSelectedGameObject);
                for (int i = 0; i < rows.Count; i++)
                {
                    EventSystem.current.SendMove(MoveDirection.Up);
                }

                Assert.Same(turns.Stepper.gameObject, EventSystem.current.currentSelectedGameObject);
                EventSystem.current.SendMove(MoveDirection.Right);
                Assert.Equal(1, GameSettings.TurnLimitChoice);
                Assert.Equal(Localization.TPlural(PackModeSettings.TurnsKey, GameSettings.TurnLimitOptions[1]), turns.ValueText);
                EventSystem.current.SendMove(MoveDirection.Down);
                EventSystem.current.SendMove(MoveDirection.Right);
                Assert.True(GameSettings.EnablePlayerGm);

                pick.Menu.Play.onClick.Invoke();
                Assert.Equal("RenraVo", GameManager.SelectedGamePackId);
                Run(() => SceneManager.GetSceneByName(RenraVoScene.MainScene.ToString()).isLoaded, 20f);
            }
            finally
            {
                EngineLoop.Reset();
                GameSettings.ReleaseForTests();
            }
        }

        // Job 9, the labyrinth's box back: its rows are difficulty, friendly fire and content rating; Challenge is stored
        // inverted (no unlimited camps) with the limited-rests note, and each row's choice reads back from GameSettings.
        [Fact]
        public void LabyrinthBoxBackRowsStoreDifficultyInvertedWithFriendlyFireAndRating()
        {
            GameSettings.HoldForTests();
            try
            {
                Dictionary<string, PackSetting> lions = PackModeSettings.For("LionsLabyrinth").ToDictionary(s => s.LabelKey);
                Assert.Equal(new[] { PackModeSettings.DifficultyKey, PackModeSettings.FriendlyFireKey, PackModeSettings.ContentRatingKey }, lions.Keys);
                GameSettings.AllowUnlimitedCamps = true;
                PackSetting difficulty = lions[PackModeSettings.DifficultyKey];
                Assert.Equal(0, difficulty.Current);
                difficulty.Step(1);
                Assert.False(GameSettings.AllowUnlimitedCamps);
                Assert.Equal(1, difficulty.Current);
                Assert.Equal(PackModeSettings.LimitedRestsKey, difficulty.NoteKey(difficulty.Current));
                lions[PackModeSettings.FriendlyFireKey].Choose(1);
                Assert.True(GameSettings.FriendlyFireEnabled);
                ContentRating before = GameSettings.ContentRating;
                lions[PackModeSettings.ContentRatingKey].Step(1);
                Assert.NotEqual(before, GameSettings.ContentRating);
                Assert.Equal(lions[PackModeSettings.ContentRatingKey].Current, System.Array.IndexOf(ContentRatingExtensions.All, GameSettings.ContentRating));
            }
            finally
            {
                GameSettings.ReleaseForTests();
            }
        }

        // Job 10: a box whose pack is not owned, picked on the selection screen, only asks for the purchase: the
        // request carries the pack id, no box back opens, and the pack stays unowned.
        [Fact]
        public void LockedBoxPickRequestsThePurchaseAndGrantsNothing()
        {
            PackPurchaseFlow.ResetForTests();
            GameSettings.HoldForTests();
            try
            {
                global::Host.Scenes.RegisterAll();
                global::Host.Prefabs.Register();
                EngineLoop.Start(RenraVoScene.GameSelection.ToString(), typeof(RenraVoScene).Assembly);
                var menu = UnityEngine.Object.FindFirstObjectByType<MainMenuController>();
                var pick = (PackBoxPickFlow)Field(menu, "pick");
                var box = new GameObject("SomeFuturePack", typeof(RectTransform));
                box.transform.SetParent(menu.expansionPackHolder.transform, false);
                box.AddComponent<GamePack>().id = "SomeFuturePack";
                Run(() => menu.cursor.activeSelf, 5f);
                string asked = null;
                PackPurchaseFlow.OnPurchaseRequested += id => asked = id;

                typeof(MainMenuController).GetMethod("Pick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(menu, new object[] { box });
                Frames(10);

                Assert.Equal("SomeFuturePack", asked);
                Assert.False(pick.Active);
                Assert.False(PackEntitlements.IsOwned("SomeFuturePack"));
            }
            finally
            {
                PackPurchaseFlow.ResetForTests();
                GameSettings.ReleaseForTests();
            }
        }

        // Job 24: in the main scene's pre-game menu, Escape opens the settings book (loaded on first use, its handler
        // the UI manager) and Escape again closes it.
        [Fact]
        public void EscapeInPreGameOpensAndClosesTheSettings()
        {
            GameSettings.HoldForTests();
            try
            {
                global::Host.Scenes.RegisterAll();
                global::Host.Prefabs.Register();
                EngineLoop.Start(RenraVoScene.MainScene.ToString(), typeof(RenraVoScene).Assembly);
                var ui = UnityEngine.Object.FindFirstObjectByType<GameUIManager>();
                Run(() => ui.gameManager != null && ui.gameManager.currentState == GameState.PreGame, 5f);

                Tap(KeyCode.Escape);
                Run(() => ui.settingsMenu != null && ui.settingsMenu.showingMenu, 5f);
                Assert.Same(ui, ui.settingsMenu.settingsMenuHandler);

                Tap(KeyCode.Escape);
                Run(() => !ui.settingsMenu.showingMenu, 5f);
            }
            finally
            {
                GameSettings.ReleaseForTests();
            }
        }

        // Job 25: the settings book's gameplay tab, opened over its menu: its rows show the stored settings; a step
        // on the turn-time row moves it one 15 s notch and a tap on the random-events toggle flips it, both stored
        // in GameSettings and shown on the rows.
        [Fact]
        public void GameplayTabRowsChangeTheStoredSettings()
        {
            GameSettings.HoldForTests();
            try
            {
                GameSettings.TurnTimeLimit = 90;
                GameSettings.EnableRandomEvents = true;
                GameObject[] roots = global::Host.Scenes.Build(new[] { "UnityEngine.EventSystems.EventSystem", "SettingsMenu", "GameplaySettingsMenuTab" }, DressRowPrefabs);
                var tab = roots[2].GetComponent<GameplaySettingsMenuTab>();
                var turnTime = (SettingsStepperRow)Field(tab, "_turnTimeLimitRow");
                var randomEvents = (SettingsToggleRow)Field(tab, "_randomEventsRow");
                Assert.True(randomEvents.Toggle.isOn);
                Assert.Equal(GameplaySettingsMenuTab.FormatSeconds(90), turnTime.ValueText);

                turnTime.Stepper.Step(1);
                randomEvents.Toggle.isOn = false;

                Assert.Equal(105, GameSettings.TurnTimeLimit);
                Assert.Equal(GameplaySettingsMenuTab.FormatSeconds(105), turnTime.ValueText);
                Assert.False(GameSettings.EnableRandomEvents);
            }
            finally
            {
                EngineLoop.Reset();
                GameSettings.ReleaseForTests();
            }
        }

        // Job 26: the audio/video tab: turning vsync on hands frame pacing to the display (the frame-rate stepper goes
        // inert); turned off, a step on the frame-rate row picks the next cap and the engine's target frame rate
        // follows it.
        [Fact]
        public void AudioVideoTabVsyncAndFrameCapDriveTheEnginePacing()
        {
            GameSettings.HoldForTests();
            int vSync = QualitySettings.vSyncCount, frameRate = Application.targetFrameRate;
            try
            {
                GameSettings.VsyncEnabled = false;
                GameSettings.FrameRateLimit = GameSettings.FrameRateLimitOptions[0];
                GameObject[] roots = global::Host.Scenes.Build(new[] { "UnityEngine.EventSystems.EventSystem", "SettingsMenu", "AudioVideoSettingsMenuTab" }, DressRowPrefabs);
                var tab = roots[2].GetComponent<AudioVideoSettingsMenuTab>();
                var vsync = (SettingsToggleRow)Field(tab, "_vsyncRow");
                var frameCap = (SettingsStepperRow)Field(tab, "_frameRateLimitRow");

                vsync.Toggle.isOn = true;
                Assert.True(GameSettings.VsyncEnabled);
                Assert.Equal(1, QualitySettings.vSyncCount);
                Assert.False(frameCap.Stepper.interactable);

                vsync.Toggle.isOn = false;
                frameCap.Stepper.Step(1);
                Assert.Equal(0, QualitySettings.vSyncCount);
                Assert.Equal(GameSettings.FrameRateLimitOptions[1], GameSettings.FrameRateLimit);
                Assert.Equal(GameSettings.FrameRateLimit > 0 ? GameSettings.FrameRateLimit : -1, Application.targetFrameRate);
            }
            finally
            {
                EngineLoop.Reset();
                QualitySettings.vSyncCount = vSync;
                Application.targetFrameRate = frameRate;
                GameSettings.ReleaseForTests();
            }
        }

        // Job 27: the account tab's Sign out, pressed as its button is: the session ends and the packs the
        // server had granted this account are dropped.
        [Fact]
        public void AccountTabSignOutClearsTheGrantedPacks()
        {
            GameSettings.HoldForTests();
            try
            {
                PackEntitlements.Apply("uid-1", new[] { "SomeFuturePack" });
                Assert.True(PackEntitlements.IsOwned("SomeFuturePack"));
                GameObject root = global::Host.Scenes.Build(new[] { "AccountSettingsMenuTab" })[0];
                var tab = root.GetComponent<AccountSettingsMenuTab>();
                var signOut = (Button)typeof(AccountSettingsMenuTab).GetField("signOutButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tab);

                signOut.onClick.Invoke();

                Assert.False(PackEntitlements.IsOwned("SomeFuturePack"));
                Assert.Null(PackEntitlements.AppliedUid);
                Assert.False(MelsaVik.FirebaseRest.FirebaseRestAuth.Default.IsSignedIn);
                Assert.True(PackEntitlements.IsOwned("RenraVo"));
            }
            finally
            {
                PackEntitlements.Clear();
                EngineLoop.Reset();
                GameSettings.ReleaseForTests();
            }
        }

        // Job 28: picking Español in the gameplay tab's language list stores the language, switches the game's
        // locale, and the open tab relabels its rows from the Spanish file; a key the Spanish file lacks falls back to
        // English.
        [Fact]
        public void LanguagePickSwitchesTheLocaleAndRelabelsTheTab()
        {
            GameSettings.HoldForTests();
            try
            {
                GameSettings.Language = LanguageCode.En;
                Localization.SetLocale(LanguageCode.En);
                GameObject[] roots = global::Host.Scenes.Build(new[] { "UnityEngine.EventSystems.EventSystem", "SettingsMenu", "GameplaySettingsMenuTab" }, DressRowPrefabs);
                var tab = roots[2].GetComponent<GameplaySettingsMenuTab>();
                var language = (SettingsDropdownRow)Field(tab, "_languageRow");
                var turnTime = (SettingsStepperRow)Field(tab, "_turnTimeLimitRow");
                var players = (SettingsStepperRow)Field(tab, "_playerLimitRow");
                Assert.Equal("Turn time", turnTime.LabelText);

                language.Dropdown.value = System.Array.IndexOf(Syretec.Language.SupportedLanguages, LanguageCode.Es);

                Assert.Equal(LanguageCode.Es, GameSettings.Language);
                Assert.Equal(LanguageCode.Es, Localization.CurrentLocale);
                Assert.Equal("Tiempo de turno", turnTime.LabelText);
                Assert.Equal("Players", players.LabelText);
            }
            finally
            {
                EngineLoop.Reset();
                Localization.SetLocale(LanguageCode.En);
                GameSettings.ReleaseForTests();
            }
        }

        // Job 28: a Spanish file that drifted from the English one (a section English nests, flattened to a string)
        // does not break a lookup through it: the English text shows.
        [Fact]
        public void DriftedLocaleSectionFallsBackToEnglish()
        {
            string shipped = System.IO.Path.Combine(System.AppContext.BaseDirectory, "Data", "StreamingAssets", "i18n", "en");
            string assets = System.IO.Path.Combine(persistent, "StreamingAssets");
            string old = System.Environment.GetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH");
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(assets, "i18n", "en"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(assets, "i18n", "es"));
            foreach (string file in System.IO.Directory.GetFiles(shipped))
                System.IO.File.Copy(file, System.IO.Path.Combine(assets, "i18n", "en", System.IO.Path.GetFileName(file)));
            System.IO.File.WriteAllText(System.IO.Path.Combine(assets, "i18n", "es", "unity-ui.es.json"), "{\"error\": \"Error\"}");
            System.Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", assets);
            try
            {
                Localization.SetLocale(LanguageCode.En);
                Localization.SetLocale(LanguageCode.Es);
                Assert.Equal("The narrator didn't answer. Check your connection and try again.", Localization.T("error.aiRetryMessage"));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", old);
                Localization.SetLocale(LanguageCode.En);
            }
        }

        // Job 30: with the narrator speaker up (system voices listed by the stand-in), choosing the picker's last
        // voice saves provider and voice together, the picker then shows it as the saved choice, and the live
        // narrator speaks the next line in it.
        [Fact]
        public void ChosenNarratorVoiceIsSavedAndSpeaksTheNextLine()
        {
            GameSettings.HoldForTests();
            try
            {
                global::Host.Scenes.Build(new[] { "TextSpeaker" });
                Frames(5);
                List<NarratorVoiceOption> options = NarratorVoiceSelection.Options();
                Assert.True(options.Count > 1);
                NarratorVoiceOption chosen = options[options.Count - 1];
                Assert.False(NarratorVoiceSelection.IsSaved(chosen));

                NarratorVoiceSelection.Apply(chosen);

                Assert.Equal(chosen.VoiceId, GameSettings.VoiceName);
                Assert.Equal(chosen.Provider, GameSettings.VoiceProvider);
                Assert.True(NarratorVoiceSelection.IsSaved(chosen));
                Assert.Same(chosen, NarratorVoiceSelection.Current(options));
                Assert.Equal(chosen.VoiceId, Speak("The tavern door creaks open.").Voice.Name);
            }
            finally
            {
                EngineLoop.Reset();
                GameSettings.ReleaseForTests();
            }
        }

        // Job 31: the saved voice is no longer offered, so the narrator walks its plan to the catalogue's first voice
        // (a system voice here); a line is spoken in it, the audio-started callback gets the line, and the routine
        // ends once the speech has run.
        [Fact]
        public void NarrationSpeaksALineThroughThePlansFirstVoice()
        {
            GameSettings.HoldForTests();
            try
            {
                GameSettings.SetVoiceSettings("Gone Voice", "Nowhere");
                global::Host.Scenes.Build(new[] { "TextSpeaker" });
                Frames(5);
                NarratorVoiceOption first = NarratorVoiceSelection.Options()[0];
                Assert.Equal(first.VoiceId, NarratorVoiceSelection.Current().VoiceId);

                Wrapper spoken = Speak("Roll for initiative!");

                Assert.Equal(first.VoiceId, spoken.Voice.Name);
                Assert.Contains("Roll for initiative", spoken.Text);
                Assert.False(TextSpeaker.Instance.IsNarrationPlaying);
            }
            finally
            {
                EngineLoop.Reset();
                GameSettings.ReleaseForTests();
            }
        }

        // The settings menu's row prefabs carry their own caption and reason texts, as the prefab files do.

        private static void DressRowPrefabs(GameObject[] roots)
        {
            var menu = roots[1].GetComponent<SettingsMenu>();
            foreach (SettingsRow row in new SettingsRow[] { menu.StepperRowPrefab, menu.ToggleRowPrefab, menu.DropdownRowPrefab, menu.TextRowPrefab, menu.ButtonRowPrefab, menu.LinkRowPrefab })
            {
                SetField(row, "rowLabel", Text(row, "Label"));
                SetField(row, "reason", Text(row, "Reason"));
            }
        }

        private static TMPro.TMP_Text Text(Component owner, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(owner.transform, false);
            return go.AddComponent<TMPro.TextMeshProUGUI>();
        }

        private static object Field(object target, string name)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (info != null)
                {
                    return info.GetValue(target);
                }
            }

            throw new System.MissingFieldException(target.GetType().Name, name);
        }

        private static void SetField(object target, string name, object value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (info != null)
                {
                    info.SetValue(target, value);
                    return;
                }
            }

            throw new System.MissingFieldException(target.GetType().Name, name);
        }

        private static void Tap(KeyCode key)
        {
            EngineLoop.SetKey(key, true);
            EngineLoop.Tick(0.05f);
            EngineLoop.SetKey(key, false);
        }

        // Frames of 50 ms, each after a short real pause so work the game hands to other threads can land.

        private static void Run(System.Func<bool> until, float seconds)
        {
            for (float t = 0f; !until() && t < seconds; t += 0.05f)
            {
                EngineLoop.Tick(0.05f);
                System.Threading.Thread.Sleep(2);
            }

            Assert.True(until());
        }

        // Runs TextSpeaker.SpeakRoutine to its end; returns the speech the system speaker rendered or started for it.

        private static Wrapper Speak(string line)
        {
            Wrapper started = null;
            string heard = null;
            Speaker.Instance.OnSpeakStart += w => started ??= w;
            Speaker.Instance.OnSpeakAudioGenerationComplete += w => started ??= w;
            bool done = false;
            TextSpeaker.Instance.StartCoroutine(Then(TextSpeaker.Instance.SpeakRoutine(line, onAudioStarted: (text, _) => heard = text), () => done = true));
            for (int i = 0; i < 400 && !done; i++)
            {
                EngineLoop.Tick(0.05f);
            }

            Assert.True(done);
            Assert.Equal(line, heard);
            Assert.NotNull(started);
            return started;
        }

        private static System.Collections.IEnumerator Then(System.Collections.IEnumerator routine, System.Action after)
        {
            yield return routine;
            after();
        }

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.Tick(0.05f);
            }
        }

        // Job 30: the voice picker over the settings book is closed and opened again at once, three times: each time
        // the book behind steps back from its own rest, and after the last close it stands there again, unfaded.
        [Fact]
        public void VoicePickerReopenedQuicklyPutsTheBookBackAtRest()
        {
            EngineLoop.Reset();
            try
            {
                var menu = new GameObject("Menu", typeof(RectTransform)).AddComponent<MenuPanelController>();
                var book = new GameObject("Book", typeof(RectTransform));
                book.transform.SetParent(menu.transform, false);
                book.AddComponent<Syretec.HostUi.HostBookLayout>();
                Transform body = new GameObject("Body", typeof(RectTransform)).transform;
                body.SetParent(book.transform, false);
                Transform content = new GameObject("Content", typeof(RectTransform)).transform;
                content.SetParent(body, false);
                body.localPosition = new Vector3(10f, 20f, 0f);
                var backdrop = new GameObject("Backdrop", typeof(RectTransform)).AddComponent<Syretec.VoiceSelect.VoicePickerBackdrop>();
                var behind = new List<MenuPanelController> { menu };
                for (int round = 0; round < 4; round++)
                {
                    backdrop.Show(behind);
                    for (int i = 0; i < 30; i++) EngineLoop.Tick(0.02f);
                    backdrop.Restore();
                    for (int i = 0; i < (round < 3 ? 2 : 30); i++) EngineLoop.Tick(0.02f);
                }
                Assert.Equal(new Vector3(10f, 20f, 0f), body.localPosition);
                Assert.Equal(1f, content.GetComponent<CanvasGroup>().alpha);
            }
            finally
            {
                EngineLoop.Reset();
            }
        }
    }
}
