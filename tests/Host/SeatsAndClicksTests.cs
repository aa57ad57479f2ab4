using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Syretec;
using Xunit;

namespace Tests.Host
{
    // Seats, the tavern's quest entries and typed clicks in the scenes host/ composes, driven from the program's start.
    public class SeatsAndClicksTests
    {
        // Job 18: a click on Bo's seat opens its panel, whose Kick kicks Bo; Cy's seat's Ban bans Cy; Ada stays.
        [Fact]
        public void KickAndBanFromASeatsPanelReachThatSeat()
        {
            using var run = new ProgramRun();
            ToLobby(run);
            run.Phone("join/p1", new JObject { ["playerName"] = "Ada" });
            run.Phone("join/p2", new JObject { ["playerName"] = "Bo" });
            run.Phone("join/p3", new JObject { ["playerName"] = "Cy" });
            Assert.True(ProgramRun.Until(() => run.Db("players/p3") != null, 10));

            run.Type("Bo");
            run.Frames(20);
            run.Type("Kick");
            Assert.True(ProgramRun.Until(() => run.Db("players/p2") == null, 10));
            Assert.True(run.Db("shared/kickedPlayers/p2").Value<bool>());
            run.Type("Cy");
            run.Frames(20);
            run.Type("Ban");
            Assert.True(ProgramRun.Until(() => run.Db("shared/bannedPlayers/p3") != null, 10));
            Assert.NotNull(run.Db("players/p1"));
        }

        // Job 21: a click on a completed quest's entry in the tavern's quest page favours it, and the save keeps it.
        [Fact]
        public void ClickOnACompletedQuestInTheTavernSetsItsPriorityInTheSave()
        {
            using var run = new ProgramRun();
            run.ToPreGameMenu("RenraVo");
            SaveSystemManager.Instance.AddCompletedQuestEntryAndSave("RescueMission");
            run.Type("UICancel");
            run.Frames(20);
            run.Type("toggleQuestProgression");
            run.Frames(20);
            run.Type(QuestOptions.quests["RescueMission"].Title);
            run.Frames(10);
            // Opening the page again saves the live data to the file.
            run.Type("UICancel");
            run.Frames(10);
            run.Type("toggleQuestProgression");
            run.Frames(10);
            JObject save = JObject.Parse(File.ReadAllText(SaveSystemManager.Instance.GetFinalFullFilePathIncludingExtension()));
            Assert.Equal((int)QuestPriorityPreference.Favorited, save["questPriorityPreferenceDictionary"]?["RescueMission"]?.Value<int>());
        }

        // Job 21: opened a second time, the tavern's quest page moves right from its first entry to its second one
        // (the first opening's entries, destroyed at the frame's end, are not in its navigation).
        [Fact]
        public void ReopenedQuestPageMovesRightFromItsFirstEntryToItsSecond()
        {
            using var run = new ProgramRun();
            run.ToPreGameMenu("RenraVo");
            SaveSystemManager.Instance.AddCompletedQuestEntryAndSave("RescueMission");
            SaveSystemManager.Instance.AddCompletedQuestEntryAndSave("WishingWell");
            run.Type("UICancel");
            run.Frames(20);
            run.Type("toggleQuestProgression");
            run.Frames(20);
            run.Type("UICancel");
            run.Frames(10);
            run.Type("toggleQuestProgression");
            run.Frames(20);
            var entries = UnityEngine.Object.FindFirstObjectByType<TavernViewMenu>().questProgressionMenu.completedQuestProgressionEntryUIList;
            Assert.Equal(2, entries.Count);
            Assert.Same(entries[0].selectableButton.gameObject, UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);
            run.Type("UIHorizontal");
            run.Frames(10);
            Assert.Same(entries[1].selectableButton.gameObject, UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);
        }

        // Typed clicks: the first-launch voice picker, once closed, is not reached by Play typed in the lobby.
        [Fact]
        public void TypedPlayInTheLobbyDoesNotReachTheClosedVoicePicker()
        {
            using var run = new ProgramRun();
            // A first launch as a person has it (not headless): the voice picker is offered.
            Environment.SetEnvironmentVariable("UNITY_BATCH_MODE", null);
            Assert.True(ProgramRun.Until(() => VoiceSelectMenu.IsOpen, 30));
            run.Type("UICancel");
            Assert.True(ProgramRun.Until(() => !VoiceSelectMenu.IsOpen, 5));
            ToLobby(run);

            int before = run.Log.Count;
            run.Type("Play");
            run.Frames(10);
            // No button a pointer could reach is named Play: the line goes on as an input action.
            lock (run.Log) Assert.Contains("[Host] press Play", run.Log.Skip(before));
        }

        static void ToLobby(ProgramRun run)
        {
            run.ToPreGameMenu("RenraVo");
            run.ToLobby();
        }
    }
}
