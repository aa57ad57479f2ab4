using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FirebaseServer;
using MelsaVik.FirebaseRest.Fakes;
using Newtonsoft.Json.Linq;
using Syretec;
using Syretec.Dungeon;
using Syretec.Dungeon.Save;
using Syretec.GameSelection;
using Syretec.Labyrinth;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests.Jobs
{
    /// <summary>Lion's Labyrinth jobs played as host/ runs the program: typed input, phones on the server stand-in.</summary>
    public class LabyrinthRunTests
    {
        // Job 53 (issue 33): from the program's start, four heroes leave the start hallway by walking onto one exit
        // pad: the pad spans the doorway, wide enough for a strict majority of the largest party, so three of them
        // stand on it (a hero keeps the others off his cell) and the party takes the exit to the section beyond.
        [Fact]
        public void FourHeroesLeaveTheStartHallwayByWalkingOntoOneExitPad()
        {
            using var run = new ProgramRun();
            run.ToFirstRoom(4);
            var layout = run.Game.DlcGameManager.DungeonLayout;
            var (side, exit) = layout.GetSection(layout.StartSectionId).Exits.First(e => !e.Value.Hidden && e.Value.DoorType == DoorType.Open);
            var pad = run.Db("grid/objects/" + HallwayRoomGenerator.ExitIdPrefix + side.ToString().ToLowerInvariant());
            int x = (int)pad["pos"][0], y = (int)pad["pos"][1];
            bool across = (int)pad["size"][0] > 1;
            // Each phone sends its hero to a cell of its own on the pad, again while a scene holds the world.
            bool Left() => (string)run.Db("grid/roomId") != layout.StartSectionId;
            for (int i = 0; i < 30 && !Left(); i++)
            {
                for (int p = 0; p < 4; p++)
                    run.Phone("move/p" + (p + 1), new JObject { ["x"] = across ? x + p : x, ["y"] = across ? y : y + p });
                ProgramRun.Until(Left, 2);
            }
            Assert.Equal(exit.TargetSectionId, (string)run.Db("grid/roomId"));
        }

        // Job 65: a won run ends in the Hall of Heroes (its drawing is armed and Eloil opens the hall) and the game is over.
        [Fact]
        public void WonRunEndsInTheHallOfHeroesAndGameOver()
        {
            LabyrinthTests.WithLocalSettings(null, () => LabyrinthTests.RunInMainScene(gm =>
            {
                // Called from the test, not a frame: the game's awaits come back to this thread, as to the engine's main thread.
                var previous = SynchronizationContext.Current;
                var frame = new FrameContext();
                SynchronizationContext.SetSynchronizationContext(frame);
                try
                {
                    gm.StartLionsLabyrinth();
                    // The host's room, on the game's fake backend.
                    var backend = new FakeFirebaseBackend();
                    var session = ((IGameSessionInitializer)gm).InitializeGameSessionAsync("ABCD", backend.CreateRoomCommunicator(), false);
                    Assert.True(ProgramRun.Until(() => { frame.RunPosted(); backend.DrainUntilQuiet(); return session.IsCompleted; }, 10));
                    gm.EndDlcRun(true);
                    Assert.Equal(GameState.GameOver, ((IGameSessionPort)gm).CurrentState);
                    string opening = Localization.T(HallOfHeroesPolicy.Intro1LineKey);
                    Assert.True(ProgramRun.Until(() => { frame.RunPosted(); return gm.uiManager.GetPromptText() == opening; }, 10));
                }
                finally { SynchronizationContext.SetSynchronizationContext(previous); }
            }));
        }

        // Job 54: a phone's improvised action goes to gridImprovise; the host shows the narration made from it.
        [Fact]
        public void ImprovisedActionNarrationIsShown()
        {
            using var run = new ProgramRun();
            run.ToFirstRoom();
            // The phone retries while the room's opening scene holds the world, as a player would.
            for (int i = 0; i < 90 && !run.Logged("Calling gridImprovise"); i++)
            {
                run.Intent("p1", "improvise", new JObject { ["text"] = "I juggle three torches" });
                ProgramRun.Until(() => run.Logged("Calling gridImprovise"), 1);
            }
            Assert.True(ProgramRun.Until(() => run.Game.uiManager.GetPromptText()?.Contains("torches") == true, 10));
            Assert.Equal(GameState.GridExploration, run.State);
        }

        // Job 55: Eloil, an AI-voiced NPC, answers Ada's free-text line through npcDialogue (shown as his line), the
        // talk ends, and the game is back in the grid.
        [Fact]
        public void AiVoicedNpcAnswersAFreeTextLineAndTheGameStaysInTheGrid()
        {
            using var run = new ProgramRun();
            run.ToFirstRoom();
            var eloil = run.Db("grid/objects/eloil/pos");
            run.StepTo("p1", (int)eloil[0], (int)eloil[1] - 1);
            // Ada's phone retries while the room's opening scene holds the world.
            for (int i = 0; i < 30 && !run.Game.GridAnswerRound.IsActive; i++)
            {
                run.Intent("p1", "interact", new JObject { ["objectId"] = "eloil", ["action"] = "talk" });
                ProgramRun.Until(() => run.Game.GridAnswerRound.IsActive, 2);
            }
            Assert.True(run.Logged("Starting dialogue with Eloil"));
            // Only Ada answers him: the round closes when its time is up.
            run.Answer("p1", "Thank you for the warm welcome");
            string shown = null;
            Assert.True(ProgramRun.Until(() => run.Logged("NPC response: " + (shown = run.Game.uiManager.GetPromptText()) + " (nextState: EndDialogue)"), 90));
            Assert.True(run.Logged("[Ada]: Thank you for the warm welcome"));
            Assert.True(ProgramRun.Until(() => run.Logged("Ending dialogue with eloil") && run.State == GameState.GridExploration, 10));
            Assert.False(run.Game.GridAnswerRound.IsActive);
        }

        // Job 56: Ada picks the first room's locked chest: her phone's throw lands a die on the floor, the check
        // resolves from its face, and the chest opens only on a pass.
        [Fact]
        public void LockpickSkillCheckResolvesFromTheRoll()
        {
            using var run = new ProgramRun();
            run.ToFirstRoom();
            var chest = run.Db("grid/objects/starting_chest/pos");
            int x = (int)chest[0], y = (int)chest[1];
            // The chest stands by a side wall: Ada steps beside it, on the room's side.
            run.StepTo("p1", x < (int)run.Db("grid/gridWidth") / 2 ? x + 1 : x - 1, y);
            for (int i = 0; i < 30 && run.Db("shared/diceRollers/players/p1") == null; i++)
            {
                run.Intent("p1", "interact", new JObject { ["objectId"] = "starting_chest", ["action"] = "lockpick" });
                ProgramRun.Until(() => run.Db("shared/diceRollers/players/p1") != null, 2);
            }
            run.Phone("rolls/p1", new JObject { ["submitted"] = true, ["velocityX"] = 0.5, ["velocityY"] = 2.0, ["velocityZ"] = 1.0, ["xOffsetNormalized"] = 0.5 });
            Assert.True(ProgramRun.Until(() => run.Logged("on 'starting_chest/lockpick'"), 30));
            Assert.False(run.Logged("Dice timeout"));
            bool passed = run.Logged("-> PASS on 'starting_chest/lockpick'");
            Assert.True(ProgramRun.Until(() => (run.Db("grid/objects/starting_chest/isOpen")?.Value<bool>() == true) == passed, 10));
        }

        // Job 68: a run saves on entering its first room; back in the pre-game menu, Load and the save row's label load
        // it, and the next room's start resumes the saved run in its saved room.
        [Fact]
        public void SavedRunIsLoadedFromThePreGameMenuAndResumesInItsRoom()
        {
            LabyrinthTests.WithLocalSettings(new LocalExperimentSettings { enableSaveLoad = true, isDemo = false }, () =>
            {
                using var run = new ProgramRun();
                // The saves of this run's persistent folder (the service keeps the root it first resolved).
                DlcSaveSystem.OverrideService(null);
                try
                {
                    run.ToPreGameMenu();
                    run.StartRoom();
                    Assert.True(ProgramRun.Until(() => DlcSaveSystem.Service.ListSlots("LionsLabyrinth").Count == 1, 60));
                    string slot = DlcSaveSystem.Service.ListSlots("LionsLabyrinth")[0].slotId;
                    int seed = run.Game.DlcGameManager.DungeonLayout.Seed;

                    // The pause menu's Leave room: the pre-game menu again, where Load opens the saves and the row's label loads one.
                    run.Type("StartButton");
                    run.Frames(100);
                    run.Type("leaveRoom");
                    Assert.True(ProgramRun.Until(run.PreGameMenuUp, 30));
                    run.Type("Load");
                    Assert.True(ProgramRun.Until(() => UnityEngine.Object.FindFirstObjectByType<LoadGameSaveRow>() != null, 10));
                    run.Type(Localization.T("common.load"));
                    Assert.True(ProgramRun.Until(() => run.Game.PendingResumeSave != null, 10));
                    Assert.Equal(slot, run.Game.DlcGameManager.ActiveSaveSlotId);

                    // The saved run (not the menu's fresh one) is played, its heroes placed from the save.
                    run.StartRoom();
                    Assert.True(ProgramRun.Until(() => run.State == GameState.GridExploration && run.Game.PendingResumeSave == null, 60));
                    Assert.Equal(seed, run.Game.DlcGameManager.DungeonLayout.Seed);
                }
                finally { DlcSaveSystem.OverrideService(null); }
            });
        }
    }
}
