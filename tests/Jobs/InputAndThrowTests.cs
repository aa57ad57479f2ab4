using System.Reflection;
using Syretec;
using Syretec.GameSelection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests.Jobs
{
    // Jobs played through input and the engine's stand-ins: the selection cursor, the pause menu, the reading
    // prompt's banner and the dart throw at the quest flyers, in scenes host/ builds as the program does.
    public class InputAndThrowTests : System.IDisposable
    {
        private readonly string persistent = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jobsIT-" + System.Guid.NewGuid().ToString("N"));

        public InputAndThrowTests()
        {
            System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", persistent);
            EngineLoop.Reset();
            // Menus load fresh: a reset destroyed the prefabs an earlier test loaded.
            AddressablePrefabService.Instance.ReleaseAll();
            global::Host.Scenes.RegisterAll();
            global::Host.Prefabs.Register();
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            AddressablePrefabService.Instance.ReleaseAll();
            Time.timeScale = 1f;
            GameManager.SelectedGamePackId = null;
            System.Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", null);
            if (System.IO.Directory.Exists(persistent)) System.IO.Directory.Delete(persistent, true);
        }

        // Job 8: the Rewired horizontal axis moves the selection cursor from the main box to the labyrinth's box and
        // back; the labyrinth's box picked, its Play starts the Lion's Labyrinth in the main scene.
        [Fact]
        public void AxisMovesTheCursorBoxToBoxAndPlayStartsTheLabyrinth()
        {
            GameSettings.HoldForTests();
            try
            {
                EngineLoop.Start(RenraVoScene.GameSelection.ToString(), typeof(RenraVoScene).Assembly);
                // The input handler, kept from the start scene.
                Object.DontDestroyOnLoad(new GameObject("RewiredInputHandler").AddComponent<RewiredInputHandler>().gameObject);
                var menu = Object.FindFirstObjectByType<MainMenuController>();
                var pick = (PackBoxPickFlow)Field(menu, "pick");
                Run(() => !(bool)Field(menu, "isAnimating"), 5f);
                Assert.Equal("RenraVo", menu.focusedTarget.id);

                // One step a press, once the menu's cooldown since the last step has run out.
                foreach (var (action, box) in new[] { ("UIHorizontal", "LionsLabyrinth"), ("-UIHorizontal", "RenraVo"), ("UIHorizontal", "LionsLabyrinth") })
                {
                    for (float t = 0f; t < menu.inputCooldown; t += 0.02f) EngineLoop.Tick(0.02f);
                    Rewired.ReInput.Press(action);
                    Run(() => menu.focusedTarget.id == box, 1f);
                }

                Rewired.ReInput.Press("UISubmit");
                Run(() => pick.ShowingBack, 10f);
                pick.Menu.Play.onClick.Invoke();
                Assert.Equal("LionsLabyrinth", GameManager.SelectedGamePackId);
                Run(() => SceneManager.GetSceneByName(RenraVoScene.MainScene.ToString()).isLoaded, 20f);
                Run(() => Object.FindFirstObjectByType<GameManager>()?.IsDlcPack == true, 5f);
            }
            finally
            {
                GameSettings.ReleaseForTests();
            }
        }

        // Job 74: in a phase, Escape opens the pause menu (game time stops) and Escape again closes it.
        [Fact]
        public void EscapeOpensAndClosesThePauseMenuInAPhase()
        {
            EngineLoop.Start(RenraVoScene.MainScene.ToString(), typeof(RenraVoScene).Assembly);
            var gm = Object.FindFirstObjectByType<GameManager>();
            var ui = Object.FindFirstObjectByType<GameUIManager>();
            Run(() => Time.frameCount > 2, 1f); // the scene has started (GameManager.Start)
            typeof(GameManager).GetProperty(nameof(GameManager.currentState)).SetValue(gm, GameState.Voting);

            Tap(KeyCode.Escape);
            Run(() => ui.pauseMenu != null && ui.pauseMenu.showingMenu, 5f);
            Assert.Equal(0f, Time.timeScale);
            Tap(KeyCode.Escape);
            Run(() => !ui.pauseMenu.showingMenu, 5f);
            Assert.Equal(1f, Time.timeScale);
        }

        // Job 36: the reading prompt's banner shows the narration (its fonts carry their materials).
        [Fact]
        public void ReadingPromptBannerShowsTheNarration()
        {
            EngineLoop.Start(RenraVoScene.MainScene.ToString(), typeof(RenraVoScene).Assembly);
            var prompt = Object.FindFirstObjectByType<PromptUIHandler>(FindObjectsInactive.Include);
            Run(() => true, 0.2f);

            prompt.Show("The miller begs you to find his son.", false);
            Run(() => prompt.IsVisible, 2f);
            Assert.Equal("The miller begs you to find his son.", prompt.GetText());
        }

        // Job 35: darts flicked left, straight or right in one moment (as all phones flick) fly under gravity to the
        // flyer each is aimed at and report that flyer's index; a harder flick flies faster.
        [Fact]
        public void ThrownDartHitsTheFlyerItIsAimedAt()
        {
            EngineLoop.Start(RenraVoScene.MainScene.ToString(), typeof(RenraVoScene).Assembly);
            var launcher = DartLauncher.FindInLoadedScene();
            launcher.PreSpawnDarts(3);
            int[] hits = { -1, -1, -1 };
            float[] angles = { -60f, 0f, 60f }, speeds = new float[3];
            for (int i = 0; i < angles.Length; i++)
            {
                int dart = i;
                speeds[i] = launcher.LaunchDart(default, angles[i], 3000f - 1400f * i, "p" + i, (d, flyer) => hits[dart] = flyer.FlyerIndex).MyRigidbody.linearVelocity.magnitude;
            }
            Run(() => System.Array.TrueForAll(hits, h => h >= 0), 3f);

            Assert.Equal(new[] { 0, 1, 2 }, hits);
            Assert.True(speeds[0] > speeds[1] && speeds[1] > speeds[2]);
        }

        // Job 41: a skill-check die, thrown as the skill check throws it, falls, rolls to rest on the floor and reports
        // the face on top; throws of different strength come to rest on different faces.
        [Fact]
        public void ThrownDieRestsAndReportsTheFaceOnTop()
        {
            EngineLoop.Start(RenraVoScene.MainScene.ToString(), typeof(RenraVoScene).Assembly);
            Random.InitState(41);
            var faces = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i < 4; i++)
            {
                int face = 0;
                var dice = ObjectLauncherManager.LaunchDiceNonDeterministic(new[] { DiceType.D20 }, requestedThrowVelocity: new Vector3(i, 0f, 10f + 5f * i),
                    onDiceCameToRest: (die, value) => face = value);
                Run(() => face > 0, 5f);
                Assert.Equal(dice[0].ReadTopFace(), face);
                Assert.True(dice[0].transform.position.y < 0f);
                faces.Add(face);
                ObjectLauncherManager.FadeOutAndClearAllDice(0f);
            }

            Assert.True(faces.Count > 1);
        }

        // Job 41: dice cleared twice within one fade (a phase's clear right after the skill check's) go back to the
        // pool once each, so no die is handed out for two throws at once.
        [Fact]
        public void DiceClearedTwiceWithinTheFadeAreEachPooledOnce()
        {
            EngineLoop.Start(RenraVoScene.MainScene.ToString(), typeof(RenraVoScene).Assembly);
            ObjectLauncherManager.LaunchDiceNonDeterministic(new[] { DiceType.D20 }, requestedThrowVelocity: new Vector3(0f, 0f, 10f));
            ObjectLauncherManager.FadeOutAndClearAllDice(0.3f);
            ObjectLauncherManager.FadeOutAndClearAllDice(0.1f);
            for (int frame = 0; frame < 30; frame++) EngineLoop.Tick(0.02f);

            // A full throw of eight, then one more while they still lie there: nine dice on the table.
            var dice = ObjectLauncherManager.LaunchDiceNonDeterministic(new[] { DiceType.D20, DiceType.D20, DiceType.D20, DiceType.D20, DiceType.D20, DiceType.D20, DiceType.D20, DiceType.D20 }, requestedThrowVelocity: new Vector3(0f, 0f, 10f));
            dice.AddRange(ObjectLauncherManager.LaunchDiceNonDeterministic(new[] { DiceType.D20 }, requestedThrowVelocity: new Vector3(0f, 0f, 10f)));
            Assert.Equal(9, dice.Count);
            Assert.Equal(9, new System.Collections.Generic.HashSet<DeterministicDice>(dice).Count);
        }

        private static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        // A key tapped as the console does: down and up within one frame.
        private static void Tap(KeyCode key)
        {
            EngineLoop.SetKey(key, true);
            EngineLoop.SetKey(key, false);
            EngineLoop.Tick(0.02f);
        }

        // Frames of 20 ms (the fixed step), each after a short real pause so work handed to other threads can land.
        private static void Run(System.Func<bool> until, float seconds)
        {
            for (float t = 0f; !until() && t < seconds; t += 0.02f)
            {
                EngineLoop.Tick(0.02f);
                System.Threading.Thread.Sleep(1);
            }

            Assert.True(until());
        }
    }
}
