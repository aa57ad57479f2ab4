using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVik.FirebaseRest.Fakes
{
    /// <summary>
    /// SSE transport backed by the in-memory <see cref="FakeFirebaseDatabase"/>. Rather than
    /// opening a socket, it registers an event listener on the URL's database path and emits
    /// each event as its type plus the RTDB REST <c>{"path","data"}</c> envelope as JSON.
    /// </summary>
    public sealed class FakeSseTransport : ISseTransport
    {
        readonly FakeFirebaseDatabase database;

        public FakeSseTransport(FakeFirebaseDatabase database)
        {
            this.database = database;
        }

        public async Task RunAsync(string url, Action<string, string> onEvent, CancellationToken cancellationToken)
        {
            string databasePath = ExtractDatabasePath(url);
            var handle = database.RegisterEventListener(databasePath, evt =>
            {
                var payload = new Dictionary<string, object> { { "path", evt.Path }, { "data", evt.Data } };
                // Data is the event's deep clone, so serialising cannot race with later tree
                // writes.
                onEvent(evt.EventType, FirebaseRestJson.Serialize(payload));
            });
            try
            {
                // Stay "open" until cancelled, like a live stream.
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
            finally
            {
                // Unregistering in finally drops events still queued for this stream once it is
                // cancelled.
                database.Unregister(handle);
            }
        }

        /// <summary>
        /// "https://host/a/b.json?auth=x" → "a/b" (query and ".json" suffix dropped).
        /// </summary>
        public static string ExtractDatabasePath(string url)
        {
            var uri = new Uri(url);
            string path = uri.AbsolutePath;
            if (path.EndsWith(".json", StringComparison.Ordinal))
                path = path.Substring(0, path.Length - ".json".Length);
            return path.Trim('/');
        }
    }
}
