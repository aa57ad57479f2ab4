using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// One connection to the database: the config, an ID-token source, a REST client whose
    /// writes go through a per-session <see cref="OrderingRestClient"/>, and the SSE transport
    /// that <see cref="OpenStream"/> uses. Every part is optional; a missing part is built for the
    /// live backend (UnityWebRequest client and transport, the default config, the process-wide
    /// Firebase auth).
    /// </summary>
    public sealed class FirebaseRestSession
    {
        public FirebaseRestConfig Config { get; }
        public Func<Task<string>> IdTokenProvider { get; }
        public ISseTransport SseTransport { get; }

        /// <summary>The ordered REST client every write of this session goes through.</summary>
        public IFirebaseDatabaseRestClient RestClient { get; }

        public FirebaseRestSession(
            IFirebaseDatabaseRestClient restClient = null,
            ISseTransport sseTransport = null,
            Func<Task<string>> idTokenProvider = null,
            FirebaseRestConfig config = null,
            WriteRetryPolicy retryPolicy = null)
        {
            IdTokenProvider = idTokenProvider ?? (Func<Task<string>>)(() => FirebaseRestAuth.Default.GetIdTokenAsync(false));
            // The config is only needed to build live parts, so a fully injected session never
            // reads the config file.
            Config = config ?? (restClient == null || sseTransport == null ? FirebaseRestConfig.CreateDefault() : null);
            SseTransport = sseTransport ?? new UnityWebRequestSseTransport();

            IFirebaseDatabaseRestClient inner = restClient
                ?? new UnityWebRequestDatabaseRestClient(Config, IdTokenProvider);
            RestClient = new OrderingRestClient(
                inner,
                ex => Debug.LogWarning("[FirebaseRestSession] write failed: " + ex.Message),
                retryPolicy,
                message => Debug.LogWarning("[FirebaseRestSession] write attempt timed out: " + message));
        }

        /// <summary>
        /// Opens and starts an event stream on a database path. The URL (with a fresh ID token) is
        /// rebuilt on every (re)connect. The caller stops the returned client.
        /// </summary>
        public FirebaseStreamClient OpenStream(
            string path,
            Action<Dictionary<string, object>> onSnapshot,
            Action<FirebaseStreamClient.StreamEnvelope> onEnvelope = null)
        {
            var stream = new FirebaseStreamClient(SseTransport, () => BuildStreamUrl(path), onSnapshot, onEnvelope);
            stream.Start();
            return stream;
        }

        private async Task<string> BuildStreamUrl(string path)
        {
            string token = await IdTokenProvider();
            if (Config != null)
                return Config.BuildDatabaseUrl(path, token);
            // Injected transport without a config: only the path matters to it.
            return "http://localhost/" + (path ?? string.Empty).Trim('/') + ".json";
        }
    }
}
