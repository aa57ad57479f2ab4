using System;
using System.Collections.Generic;
using System.Threading;
using MelsaVik.FirebaseRest.Fakes;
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
    }
}
