using System;
using System.Collections;
using System.Reflection;
using Syretec;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>English text the jobs show or send, read from the shipped files.</summary>
    public class EnglishTextTests
    {
        // Job 45: the guided quest's goal and its two answers reach the narrator's quest brief as the players wrote them.
        [Fact]
        public void GuidedQuestNarratorRequestCarriesTheGoalAndTheAnswers()
        {
            using var run = RoomOfTheMainPack();
            GameManager game = run.Game;
            InFrame(() =>
            {
                game.SetCurrentQuest(QuestOptions.quests["MakeYourOwn"]);
                game.GuidedCustomQuest.ResetAndBeginSetup();
            });
            foreach (string answer in new[] { "Rescue the baker's cat", "A grumpy ogre", "A year of free bread" })
            {
                bool done = false;
                InFrame(() => game.StartCoroutine(Then(game.GuidedCustomQuest.ProcessFinishedVotingCoroutine(new Answer("p1", answer), false), () => done = true)));
                Assert.True(ProgramRun.Until(() => done, 30));
            }

            NarratorQuestContext quest = ((RemoteAIInteractor)game.aiInteractor).QuestContext;
            Assert.Equal("A quest the party made up: Rescue the baker's cat", quest.Description);
            Assert.Contains("1. A grumpy ogre\n2. A year of free bread", quest.Brief);
        }

        // Job 75: when the narrator's server is gone, the AI-failure menu says so in a sentence, and its Retry (labelled so)
        // asks the narrator again.
        [Fact]
        public void NarratorFailureMenuExplainsInASentence()
        {
            using var run = RoomOfTheMainPack();
            run.Server.Dispose();
            InFrame(() => run.Game.aiInteractor.RequestNarration(NarratorTurn.QuestStart));
            Assert.True(ProgramRun.Until(() => ErrorMenu.IsShowing, 30));

            var menu = UnityEngine.Object.FindFirstObjectByType<ErrorMenu>();
            var message = (TMP_Text)typeof(ErrorMenu).GetField("messageText", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu);
            Assert.Equal("The narrator didn't answer. Check your connection and try again.", message.text);
            var retry = (UnityEngine.UI.Button)typeof(ErrorMenu).GetField("retryButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu);
            Assert.Equal("Retry", retry.GetComponentInChildren<TMP_Text>().text);

            int failures = Failures();
            run.Type("Retry");
            Assert.True(ProgramRun.Until(() => !ErrorMenu.IsShowing, 5));
            Assert.True(ProgramRun.Until(() => Failures() > failures && ErrorMenu.IsShowing, 30));

            int Failures() { lock (run.Log) return run.Log.FindAll(l => l.StartsWith("[RemoteAI] Call failed")).Count; }
        }

        // Job 62: the riddle room asks a run's riddles as readable questions, and the answer it reveals on a miss
        // is one it accepts.
        [Fact]
        public void RiddleRoomAsksReadableRiddlesAndAcceptsTheAnswerItReveals()
        {
            Localization.SetLocale(LanguageCode.En);
            const BindingFlags Internal = BindingFlags.Static | BindingFlags.NonPublic;
            var riddles = (RiddleRoomBehavior.RiddleDef[])typeof(RiddleRoomBehavior).GetMethod("SelectRiddles", Internal).Invoke(null, new object[] { "ABCD", 1 });
            foreach (var riddle in riddles)
            {
                string question = Localization.T(riddle.QuestionKey);
                Assert.DoesNotContain("riddleRoom", question);
                Assert.EndsWith("?", question);
                string revealed = Localization.T(riddle.AnswerKey);
                Assert.True((bool)typeof(RiddleRoomBehavior).GetMethod("IsCorrectAnswer", Internal).Invoke(null, new object[] { riddle, revealed }), revealed);
            }
        }

        /// <summary>The program from its start to a room of the main pack, its lobby open and its narrator set up.</summary>
        static ProgramRun RoomOfTheMainPack()
        {
            var run = new ProgramRun();
            run.ToPreGameMenu("RenraVo");
            run.ToLobby();
            return run;
        }

        /// <summary>Runs the game's code inside the next frame, as the engine runs it (its awaits come back to frames).</summary>
        static void InFrame(Action action)
        {
            var host = new GameObject("InFrame").AddComponent<FrameAction>();
            host.Action = action;
            Assert.True(ProgramRun.Until(() => host.Action == null, 5));
            UnityEngine.Object.Destroy(host.gameObject);
        }

        sealed class FrameAction : MonoBehaviour
        {
            public Action Action;

            void Update()
            {
                Action?.Invoke();
                Action = null;
            }
        }

        static IEnumerator Then(IEnumerator routine, Action after)
        {
            yield return routine;
            after();
        }
    }
}
