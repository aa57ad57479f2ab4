using System.Linq;
using Newtonsoft.Json.Linq;
using Syretec;
using UnityEngine;
using Xunit;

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
    }
}
