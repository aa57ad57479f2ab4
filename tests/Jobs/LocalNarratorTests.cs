using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using LLMUnity;
using Syretec;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>The local narrator (JOBS.md job 79) and its crash guard (job 78), from MainScene's start.</summary>
    public class LocalNarratorTests
    {
        // Job 79: with enableLocalAI and the model file in place, GameManager's start brings the local model up and
        // sets up its narrator; the readiness check before a room passes, and a turn is narrated from the chat's words.
        [Fact]
        public void MainSceneStartsTheLocalModelAndItNarratesFromTheChat()
        {
            WithLocalAI(() =>
            {
                string model = LLMUnitySetup.GetDownloadAssetPath(GameSettings.LocalAIModelId);
                Directory.CreateDirectory(Path.GetDirectoryName(model));
                File.WriteAllText(model, "");

                GameManager gm = BootMainScene();
                LocalAIInteractor narrator = gm.localAIInteractor;
                Assert.True(narrator.llm.started);
                // SetUpLLM runs off the main thread: its prompt lands in the narrator's history.
                Assert.True(SpinWait.SpinUntil(() => narrator.history.ToArray().Any(m => m?.role == AIRole.System), 5000));
                var ready = SyretecLLMManager.Instance.EnsureLocalLLMReady(CancellationToken.None, null);
                Assert.True(ready.Wait(5000) && ready.Result);

                narrator.SetQuestContext(new NarratorQuestContext("Ada", "Troll bridge", "Cross the bridge", null, 10));
                const string turn = "Bribe the troll with a silver lantern";
                string heard = (string.Join(" ", narrator.history.Select(m => m.narrative)) + " " + turn).ToLowerInvariant();
                narrator.SendMessageToLLM(turn);
                string told = narrator.currentMessage?.narrative;
                Assert.False(string.IsNullOrEmpty(told));
                Assert.All(told.Split(' '), word => Assert.Contains(word.Trim('.').ToLowerInvariant(), heard));
            });
        }

        // Job 78: a breadcrumb left by a crashed local start switches local AI off at the next start, and the stored
        // choice keeps it off at the start after that.
        [Fact]
        public void CrashedLocalStartKeepsLocalAIOffAtLaterStarts()
        {
            WithLocalAI(() =>
            {
                string model = LLMUnitySetup.GetDownloadAssetPath(GameSettings.LocalAIModelId);
                Directory.CreateDirectory(Path.GetDirectoryName(model));
                File.WriteAllText(model, "");
                PlayerPrefs.SetString("NATIVE_STARTUP_GUARD_" + NativeStartupGuard.StageLocalLlm, Application.version);
                PlayerPrefs.Save();

                Assert.False(BootMainScene().localAIInteractor.llm.started);
                Assert.False(NativeStartupGuard.ShouldSkip(NativeStartupGuard.StageLocalLlm));
                Assert.False(GameSettings.UseLocalAI);
                Assert.False(BootMainScene().localAIInteractor.llm.started);
            });
        }

        // The narrator box shown from another object's Start while its recorded lines still load slides to the spot its
        // scene gives it, and back there after a hide.
        [Fact]
        public void NarratorShownWhileItsLinesLoadRestsAtItsSceneSpot()
        {
            EngineLoop.Reset();
            NarratorAudioAddressableService.Instance.ReleaseAll();
            var resting = new Vector2(0f, 40f);
            NarratorManager narrator = global::Host.Scenes.Build(new[] { "NarratorManager" },
                roots => ((RectTransform)roots[0].GetComponent<NarratorManager>().ContainerTransform).anchoredPosition = resting)[0]
                .GetComponent<NarratorManager>();
            var box = (RectTransform)narrator.ContainerTransform;
            try
            {
                narrator.Show();
                Assert.True(ProgramRun.Until(() => NarratorAudioAddressableService.Instance.IsPreloaded, 10));
                ProgramRun.Until(() => false, 1);
                Assert.Equal(resting, box.anchoredPosition);

                narrator.Hide(true);
                narrator.Show();
                ProgramRun.Until(() => false, 1);
                Assert.Equal(resting, box.anchoredPosition);
            }
            finally
            {
                EngineLoop.Reset();
            }
        }

        static GameManager BootMainScene()
        {
            EngineLoop.Reset();
            global::Host.Scenes.RegisterAll();
            global::Host.Prefabs.Register();
            SceneManager.LoadScene(RenraVoScene.MainScene.ToString());
            // The boot scene's music player, which the main pack's preload asks for.
            global::Host.Scenes.Build(new[] { "SoundtrackManager" });
            EngineLoop.Tick(0.02f);
            var gm = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            Assert.NotNull(gm);
            return gm;
        }

        // A user's RenraVo.local.json with enableLocalAI (the game reads it once, at type load), a private
        // persistent-data folder and the settings store.
        static void WithLocalAI(Action body)
        {
            var field = typeof(LocalExperimentSettings).GetField("current", BindingFlags.NonPublic | BindingFlags.Static);
            object oldSettings = field.GetValue(null);
            string oldPersistent = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
            string oldPack = GameManager.SelectedGamePackId;
            field.SetValue(null, new LocalExperimentSettings { enableLocalAI = true, isDemo = false });
            string persistent = Path.Combine(Path.GetTempPath(), "local-ai-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", persistent);
            GameManager.SelectedGamePackId = "RenraVo";
            EngineLoop.Reset();
            GameSettings.HoldForTests();
            try { body(); }
            finally
            {
                EngineLoop.Reset();
                GameSettings.ReleaseForTests();
                GameManager.SelectedGamePackId = oldPack;
                Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", oldPersistent);
                field.SetValue(null, oldSettings);
                try { Directory.Delete(persistent, true); } catch (IOException) { }
            }
        }
    }
}
