using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Syretec;
using UnityEngine;
using Tests.Jobs;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests.Host
{
    public class CharacterFigureTests
    {
        static string Playing(PlayerSlot seat) =>
            seat?.characterRepresentationSlot.Spine()?.spineUIAnimationController.GetCurrentTrackEntry(0)?.Animation.Name;

        // Jobs 14, 32: each seat shows its hero's figure idling; with microphone talking on, Bo's phone's mic level makes
        // only his seat's figure talk.
        [Fact]
        public void SeatsShowTheirFiguresAndAPhonesMicLevelMakesItsSeatTalk()
        {
            using var run = new ProgramRun();
            try
            {
                run.ToPreGameMenu();
                GameSettings.EnableMicrophoneTalking = true;
                run.StartRoom();
                PlayerSlot Seat(string id) => Object.FindObjectsByType<PlayerSlot>(FindObjectsSortMode.None).FirstOrDefault(s => s.PlayerId == id);
                Assert.True(ProgramRun.Until(() => Playing(Seat("p1")) == "idle" && Playing(Seat("p2")) == "idle", 10));
                Assert.Equal("Cleric", Seat("p2").characterRepresentationSlot.Spine().spineUIAnimationController.skeletonGraphic.SkeletonData.Name);
                // The phone sends its level as it goes; the grid takes phones from its start.
                for (int i = 1; i < 60 && Playing(Seat("p2")) != "talk"; i++)
                {
                    run.Phone("micLevel/p2", new JObject { ["level"] = 0.9, ["at"] = i });
                    ProgramRun.Until(() => Playing(Seat("p2")) == "talk", 1);
                }
                Assert.Equal("talk", Playing(Seat("p2")));
                Assert.Equal("idle", Playing(Seat("p1")));
            }
            finally { GameSettings.EnableMicrophoneTalking = false; }
        }

        // Job 62: the demo's second room is the custom-enemy room: the party's drawings become its creatures, each wearing
        // its drawing (on the drawing rig) instead of staying a plain goblin.
        [Fact]
        public void CustomEnemyRoomsCreatureWearsThePlayersDrawing()
        {
            string png = Path.Combine(Path.GetTempPath(), "drawing-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(png, new Texture2D(16, 16).EncodeToPNG());
            Environment.SetEnvironmentVariable("STEAM_STANDIN_APP_ID", MelsaVik.Steam.SteamAppIds.Demo.ToString());
            try
            {
                LabyrinthTests.WithLocalSettings(new LocalExperimentSettings(), () =>
                {
                    using var run = new ProgramRun();
                    run.ToFirstRoom();
                    var exit = run.Db("grid/objects/exit_north/pos");
                    run.StepTo("p1", (int)exit[0], (int)exit[1]);
                    run.StepTo("p2", (int)exit[0] + 1, (int)exit[1]);
                    Assert.True(ProgramRun.Until(() => run.State == GameState.SubmittingAnswers && run.Game.GridAnswerRound.IsActive, 90));
                    // The phones send their drawings again until the round takes them (its start clears the answers).
                    for (int i = 0; i < 20 && run.State == GameState.SubmittingAnswers; i++)
                    {
                        foreach (string p in new[] { "p1", "p2" })
                            run.Phone("answers/" + p, new JObject { ["content"] = "Glorp", ["itemName"] = "Glorp", ["containsDrawing"] = true, ["drawingUrl"] = new Uri(png).AbsoluteUri });
                        ProgramRun.Until(() => run.State != GameState.SubmittingAnswers, 3);
                    }
                    GridCharacterVisual creature = null;
                    Assert.True(ProgramRun.Until(() => Object.FindFirstObjectByType<GridManager>()?.CharacterVisuals
                        .TryGetRoomCharacterVisual("custom_enemy_creature_0", out creature) == true && creature.AppliedDrawingSprite != null, 90));
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("STEAM_STANDIN_APP_ID", null);
                File.Delete(png);
            }
        }
    }
}
