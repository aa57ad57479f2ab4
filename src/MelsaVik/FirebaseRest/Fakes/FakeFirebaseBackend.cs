using System.Threading.Tasks;
using UnityEngine;

namespace MelsaVik.FirebaseRest.Fakes
{
    /// <summary>
    /// A <see cref="FirebaseRestSession"/> wired to in-memory fakes instead of the network: the
    /// REST client and the SSE transport are substituted, everything above them runs as is.
    /// </summary>
    public sealed class FakeFirebaseBackend
    {
        /// <summary>
        /// Minimal config holding only the project id and database URL that
        /// FirebaseRestConfig.Parse is given here; nothing reaches that host, because the client
        /// and transport are fakes.
        /// </summary>
        const string FakeGoogleServicesJson =
            "{\"project_info\":{\"project_id\":\"fake-project\",\"firebase_url\":\"https://fake-db.local\"}}";

        public FakeFirebaseDatabase Db { get; }
        public FirebaseRestSession Session { get; }

        public FakeFirebaseBackend()
        {
            Db = new FakeFirebaseDatabase();
            var config = FirebaseRestConfig.Parse(FakeGoogleServicesJson);
            // The token provider returns a constant, since the fakes never check auth.
            Session = new FirebaseRestSession(
                new FakeFirebaseRestClient(Db),
                new FakeSseTransport(Db),
                () => Task.FromResult("fake-token"),
                config,
                null);
        }

        /// <summary>
        /// The grid communicator gets its own fake client and transport, but they share Db, so both
        /// communicators see the same tree.
        /// </summary>
        public RestRoomCommunicator CreateRoomCommunicator() => new RestRoomCommunicator(Session, false);

        public RestGridCommunicator CreateGridCommunicator()
        {
            var config = FirebaseRestConfig.Parse(FakeGoogleServicesJson);
            return new RestGridCommunicator(
                new FakeFirebaseRestClient(Db),
                new FakeSseTransport(Db),
                () => Task.FromResult("fake-token"),
                config);
        }

        /// <summary>Deliver queued notifications one round — the normal frame-driven path.</summary>
        public int DrainNotifications() => Db.DrainNotifications();

        /// <summary>
        /// Drain rounds until quiescent, bounded by <paramref name="maxRounds"/> so a test
        /// cannot hang.
        /// </summary>
        public int DrainUntilQuiet(int maxRounds = 32) => Db.DrainUntilQuiet(maxRounds);
    }

    /// <summary>
    /// PlayMode pump: drains the fake database's queued notifications once per frame from
    /// Unity's update loop.
    /// </summary>
    public sealed class FakeFirebaseBackendPump : MonoBehaviour
    {
        FakeFirebaseDatabase database;

        public static FakeFirebaseBackendPump Create(
            FakeFirebaseDatabase database,
            string name = "FakeFirebaseBackendPump")
        {
            var go = new GameObject(name);
            var pump = go.AddComponent<FakeFirebaseBackendPump>();
            pump.database = database;
            // Kept across scene loads so notifications keep flowing when a test changes scenes.
            DontDestroyOnLoad(go);
            return pump;
        }

        /// <summary>
        /// Safe before database is set; Update does nothing until Create assigns it.
        /// </summary>
        void Update() => database?.DrainNotifications();
    }
}
