using System;
using System.Collections.Generic;
using System.Threading;
using MelsaVik.FirebaseRest.Fakes;
using Newtonsoft.Json.Linq;
using Tests;
using Xunit;

namespace Tests.FirebaseRest
{
    public class SeatReclaimTests
    {
        private static void Pump(FakeFirebaseBackend backend, FrameContext frame)
        {
            // A few frames: queued stream events, then the work they posted.
            for (int i = 0; i < 10; i++)
            {
                backend.DrainNotifications();
                frame.RunPosted();
            }
        }

        [Fact]
        public void NewDeviceTakesOverItsSeatWithTheSeatKey()
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            var frame = new FrameContext();
            SynchronizationContext.SetSynchronizationContext(frame);
            try
            {
                var backend = new FakeFirebaseBackend();
                var room = new RoomService(backend.CreateRoomCommunicator());
                room.Connect("ROOM");
                room.SetValue("", RoomSessionReset.Build("ROOM", 6, "pack", "host-uid", null,
                    new Dictionary<string, object> { ["old"] = RoomSessionReset.BuildPlayerEntry("old", "Ada", 1000L) }));
                Pump(backend, frame);

                (string, string) rekeyed = default;
                var resolver = new SubmissionResolver(room);
                resolver.Configure(new MigrationDeps
                {
                    IdentityMigrator = new PlayerIdentityMigrator(room) { RekeyHostMemory = (o, n) => rekeyed = (o, n) },
                });
                resolver.Start();

                // The seated phone registers its key; later it comes back signed in as "new".
                backend.Db.Put("games/ROOM/submissions/seatKey/old", "k-123");
                Pump(backend, frame);
                backend.Db.Put("games/ROOM/submissions/reclaim/new", new Dictionary<string, object> { ["seatKey"] = "k-123" });
                Pump(backend, frame);

                Assert.True(room.Players.ContainsKey("new"));
                Assert.False(room.Players.ContainsKey("old"));
                Assert.Equal("Ada", room.Players["new"].Name);
                Assert.Equal(("old", "new"), rekeyed);
                Assert.Null(backend.Db.Get("games/ROOM/submissions/reclaim/new"));
                Assert.Equal("k-123", backend.Db.Get("games/ROOM/submissions/seatKey/new"));

                // A key no seat holds takes no seat, and the request is consumed.
                backend.Db.Put("games/ROOM/submissions/reclaim/intruder", new Dictionary<string, object> { ["seatKey"] = "guess" });
                Pump(backend, frame);
                Assert.False(room.Players.ContainsKey("intruder"));
                Assert.True(room.Players.ContainsKey("new"));
                Assert.Null(backend.Db.Get("games/ROOM/submissions/reclaim/intruder"));

                resolver.Stop();
                room.Disconnect();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        // Job 20 from the program's start: Ada's phone comes back on a new device once the game is
        // under way and reclaims her seat with its key. The host's own record moves with the seat:
        // the same player under the new id, with her accepted sheet, her gold and her stats.
        [Fact]
        public void ReclaimedSeatKeepsItsAcceptedSheetInventoryAndStatsUnderTheNewId()
        {
            using var run = new ProgramRun();
            run.ToPreGameMenu("RenraVo");
            run.StartRoom();
            // The opening round's votes pay the answers' authors in gold.
            Assert.True(ProgramRun.Until(() => run.State == GameState.SubmittingAnswers, 60));
            run.Answer("p1", "The Lamplighters");
            run.Answer("p2", "The Turnip Guild");
            Assert.True(ProgramRun.Until(() => run.State == GameState.Voting, 60));
            run.Phone("vote/p1", "p2");
            run.Phone("vote/p2", "p1");
            Assert.True(ProgramRun.Until(() => run.Game.PlayerInventory.GetCount("p1", "Gold") > 0, 60));
            Player ada = run.Game.players["p1"];
            int gold = run.Game.PlayerInventory.GetCount("p1", "Gold");

            run.Phone("seatKey/p1", "k-ada");
            run.Phone("reclaim/p9", new JObject { ["seatKey"] = "k-ada" });
            Assert.True(ProgramRun.Until(() => run.Db("players/p9") != null && run.Db("players/p1") == null, 10));
            run.Frames(30);

            Assert.Same(ada, run.Game.players["p9"]);
            Assert.False(run.Game.players.ContainsKey("p1"));
            Assert.Same(ada, run.Game.Stats.Get("p9"));
            Assert.Equal(gold, run.Game.PlayerInventory.GetCount("p9", "Gold"));
            Assert.True(run.Db("statCustomization/p9/accepted").Value<bool>());
        }
    }
}
