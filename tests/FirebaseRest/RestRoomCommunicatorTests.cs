using System.Collections.Generic;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using MelsaVik.FirebaseRest.Fakes;
using Xunit;

namespace Tests.FirebaseRest
{
    public class RestRoomCommunicatorTests
    {
        [Fact]
        public async Task HostRoomSeesPhoneWritesThroughTheStream()
        {
            // Every assertion about the room comes after DrainUntilQuiet, so the stream events for
            // the writes before it have been delivered.
            var backend = new FakeFirebaseBackend();
            RestRoomCommunicator host = backend.CreateRoomCommunicator();
            var room = new RoomService(host);
            room.Connect("ABCD");
            try
            {
                // The host opens the room as a session reset writes it.
                var players = new Dictionary<string, object>
                {
                    ["p1"] = RoomSessionReset.BuildPlayerEntry("p1", "Ada", 1000L),
                };
                // The room is opened with a single write of the whole session, the shape
                // RoomSessionReset.Build returns.
                await room.SetValue("", RoomSessionReset.Build("ABCD", 6, "pack", "host-uid", null, players));
                backend.DrainUntilQuiet();

                // Both the room state and the player come back through the stream, not from the
                // write's own arguments.
                Assert.True(room.IsSharedLoaded);
                Assert.Equal("Lobby", room.Shared.State);
                Assert.Equal("Ada", room.Players["p1"].Name);
                // The server resolved the timestamp placeholder.
                Assert.IsType<long>(backend.Db.Get("games/ABCD/lastUpdated"));

                // A phone throws its die: written straight into the database, as the web app does.
                backend.Db.Put("games/ABCD/submissions/rolls/p1", new Dictionary<string, object>
                {
                    ["submitted"] = true,
                    ["velocityX"] = 1.5,
                    ["velocityY"] = -2,
                    ["velocityZ"] = 0.25,
                    ["xOffsetNormalized"] = 0.5,
                });
                backend.DrainUntilQuiet();

                IDiceRollCommunicator dice = room.GenerateDiceRollCommunicator();
                // velocityY was written as the integer -2 and still reads back as -2f; the doubles
                // narrow to floats, so 1.5 gives 1.5f.
                Assert.True(dice.TryGetPlayerRollSubmission("p1", out float vx, out float vy, out float vz, out float x));
                Assert.Equal((1.5f, -2f, 0.25f, 0.5f), (vx, vy, vz, x));
                // p2 never submitted, so there is no roll for it.
                Assert.False(dice.TryGetPlayerRollSubmission("p2", out _, out _, out _, out _));

                // The host's own write comes back as an echo: applied at once, not re-dispatched.
                await room.SetValue("state", "Playing");
                // Checked before any drain: the host's own value changes at once, without waiting
                // for the stream.
                Assert.Equal("Playing", room.Shared.State);
                backend.DrainUntilQuiet();
                // The echo of that write is counted once under the "shared" prefix.
                Assert.Equal(1, host.StreamCountersByPrefix["shared"].EchoEnvelopes);
                Assert.Equal("Playing", backend.Db.Get("games/ABCD/shared/state"));
            }
            finally
            {
                // Disconnect runs even when an assertion fails.
                room.Disconnect();
            }
        }

        [Fact]
        public void PushIdsSortInCreationOrder()
        {
            var ids = new List<string>();
            // The 200 ids are made in quick succession, so their order must hold between ids only
            // moments apart.
            for (int i = 0; i < 200; i++) ids.Add(FirebasePushId.Generate());

            var sorted = new List<string>(ids);
            // An ordinal sort compares character codes, with no culture rules.
            sorted.Sort(System.StringComparer.Ordinal);
            Assert.Equal(ids, sorted);
            Assert.All(ids, id => Assert.Equal(20, id.Length));
            // The set has as many entries as the list, so no id repeats.
            Assert.Equal(ids.Count, new HashSet<string>(ids).Count);
        }
    }
}
