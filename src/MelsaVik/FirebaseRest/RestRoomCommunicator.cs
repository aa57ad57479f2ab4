using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Syretec;
namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// Room mirror fed by a single SSE stream on games/{roomId}; subscriptions share that stream
    /// and it opens on the first Subscribe and stops when the last path is unsubscribed.
    /// </summary>
    public class RestRoomCommunicator : IRoomCommunicator, IDisposable
    {
        private readonly FirebaseRestSession session;
        private readonly IFirebaseDatabaseRestClient restClient;

        private FirebaseStreamClient rootStream;
        private bool rootSnapshotReceived;
        /// <summary>
        /// Counts handlers currently on the stack; while above zero, local echoes stay queued so a
        /// handler never sees the cache change underneath it.
        /// </summary>
        private int handlerDepth;

        private readonly Dictionary<string, PathSubscription> subscriptions = new Dictionary<string, PathSubscription>();

        /// <summary>
        /// Replaced wholesale, never mutated here: every envelope or drained echo swaps in the
        /// stream's current view.
        /// </summary>
        private Dictionary<string, object> roomMirror = new Dictionary<string, object>();

        public IReadOnlyDictionary<string, StreamPrefixCounter> StreamCountersByPrefix => streamCounters;

        private readonly Dictionary<string, StreamPrefixCounter> streamCounters = new Dictionary<string, StreamPrefixCounter>();

        /// <summary>
        /// Per top-level key traffic tally, reset on each Connect; echo fields are a subset of the
        /// totals above them.
        /// </summary>
        public sealed class StreamPrefixCounter
        {
            public long Envelopes;
            public long PayloadBytes;

            public long EchoEnvelopes;
            public long EchoPayloadBytes;
        }

        public bool IsConnected { get; private set; }
        public string RoomId { get; private set; }

        public bool UsesLiveBackend { get; }

        /// <summary>
        /// Builds its own session from the given parts; every parameter is optional.
        /// </summary>
        public RestRoomCommunicator(
            IFirebaseDatabaseRestClient restClient = null,
            ISseTransport sseTransport = null,
            Func<Task<string>> idTokenProvider = null,
            FirebaseRestConfig config = null)
            : this(new FirebaseRestSession(restClient, sseTransport, idTokenProvider, config))
        {
        }

        public RestRoomCommunicator(FirebaseRestSession session, bool usesLiveBackend = true)
        {
            // A null session falls back to a default one, so restClient is always taken from a
            // non-null session.
            this.session = session ?? new FirebaseRestSession();
            restClient = this.session.RestClient;
            UsesLiveBackend = usesLiveBackend;
        }

        public void Connect(string roomId)
        {
            // A second Connect while connected is ignored, even with a different roomId;
            // Disconnect first to switch rooms.
            if (IsConnected) return;
            if (string.IsNullOrEmpty(roomId))
                throw new InvalidOperationException("RestRoomCommunicator: roomId not configured.");
            RoomId = roomId;
            streamCounters.Clear();
            IsConnected = true;
        }

        public void Disconnect()
        {
            if (!IsConnected) return;
            // Stopping the stream before clearing state keeps a late envelope from reviving the
            // mirror; OnRootEnvelope also checks IsConnected for the same reason.
            rootStream?.Stop(); rootStream = null;
            rootSnapshotReceived = false;
            roomMirror = new Dictionary<string, object>();
            subscriptions.Clear();
            deferredLocalEcho.Clear();
            IsConnected = false;
        }

        // One-shot read of the whole /games/{roomId} subtree.
        public async Task<System.Collections.Generic.Dictionary<string, object>> RetrieveSnapshot(CancellationToken cancellationToken = default)
        {
            EnsureConnected();
            // A missing room or a non-object value at the root yields an empty dictionary rather
            // than null.
            return await restClient.GetAsync(RoomPath(null), cancellationToken)
                as System.Collections.Generic.Dictionary<string, object>
                ?? new Dictionary<string, object>();
        }

        // ---------------- subscriptions (per path, reference-counted) ----------------

        public void Subscribe(Action<Dictionary<string, object>> onRoomChanged) => Subscribe(string.Empty, onRoomChanged);

        public void Unsubscribe(Action<Dictionary<string, object>> onRoomChanged) => Unsubscribe(string.Empty, onRoomChanged);

        public void Subscribe(string subPath, Action<Dictionary<string, object>> onChanged)
        {
            if (onChanged == null) return;
            EnsureConnected();

            string key = NormalizeKey(subPath);
            // Keys are trimmed of slashes, so "players/", "/players" and "players" share one
            // subscription.
            bool firstForPath = !subscriptions.TryGetValue(key, out PathSubscription sub);
            if (firstForPath)
            {
                sub = new PathSubscription();
                subscriptions[key] = sub;
            }
            // Adding the same delegate twice is a no-op; one Unsubscribe then removes it fully.
            if (sub.Handlers.Contains(onChanged))
            {
                return;
            }

            sub.Handlers.Add(onChanged);

            // If opening the stream already delivered to this path, the new handler
            // was served by that delivery and must not be handed the slice again.
            int firstDeliveryMark = sub.Deliveries;
            // Opening the stream may deliver synchronously through OnRootEnvelope, which would
            // bump sub.Deliveries past the mark taken above.
            if (rootStream == null)
            {
                var path = RoomPath(null);
                rootStream = session.OpenStream(path, null, OnRootEnvelope);
            }

            // Snapshot already latched → dispatch the initial render from the cache now
            if (rootSnapshotReceived && sub.Deliveries == firstDeliveryMark)
            {
                var slice = SliceFor(key);
                sub.Last = slice;
                sub.Deliveries++;
                handlerDepth++;
                try { InvokeHandler(key, onChanged, slice); }
                finally { handlerDepth--; }
                // Writes queued by this handler run only after handlerDepth is back to zero.
                DrainDeferredLocalEcho();
            }
        }

        public void Unsubscribe(string subPath, Action<Dictionary<string, object>> onChanged)
        {
            if (onChanged == null) return;
            string key = NormalizeKey(subPath);
            if (!subscriptions.TryGetValue(key, out PathSubscription sub)) return;
            sub.Handlers.Remove(onChanged);
            // The last handler for a path drops the path; the last path overall tears down the
            // stream and cache so the next Subscribe starts from a fresh snapshot.
            if (sub.Handlers.Count == 0)
            {
                subscriptions.Remove(key);
                if (subscriptions.Count == 0)
                {
                    rootStream?.Stop();
                    rootStream = null;
                    rootSnapshotReceived = false;
                    roomMirror = new Dictionary<string, object>();
                }
            }
        }

        // ---------------- room-local SSE-driven mirror ----------------

        private void OnRootEnvelope(FirebaseStreamClient.StreamEnvelope envelope)
        {
            // A stale callback arriving after disconnect must not publish old data.
            if (!IsConnected) return;
            // The stream client owns the cache; we just adopt its current view and dispatch.
            roomMirror = envelope.Root ?? new Dictionary<string, object>();

            // Counting happens before echoes are skipped, so echoes are counted too.
            CountEnvelope(envelope);

            // Set before the echo check, so an echo can latch the snapshot too.
            rootSnapshotReceived = true;

            // A put at the room root can replace anything, so changed paths are not used; instead
            // each subscription compares its slice with what it last received.
            bool rootLevelPatch = !envelope.IsPatch
                && envelope.Path.Length == 0;

            // Own writes arrive as echo envelopes. They are applied to the cache
            // like any other envelope (above) but no handler fires for them.
            if (envelope.IsEcho) return;

            handlerDepth++;
            try
            {
                // Iterates a copy because handlers may Subscribe or Unsubscribe and change the
                // dictionary.
                foreach (var pair in new List<KeyValuePair<string, PathSubscription>>(subscriptions))
                {
                    string key = pair.Key;
                    var sub = pair.Value;

                    if (!envelope.IsInitialSnapshot)
                    {
                        // Root-level put: compare the sub's last-delivered slice — notify only on change.
                        if (rootLevelPatch)
                        {
                            // Before any delivery Last means nothing, so an undelivered sub is
                            // always notified.
                            if (sub.Delivered && ValueEquals(sub.Last, SliceFor(key))) continue;
                        }
                        else if (!IsAffected(key, envelope.ChangedPaths))
                        {
                            continue;   // change that does not touch this subtree
                        }
                    }
                    // else: initial snapshot → dispatch unconditionally (first render)

                    var slice = SliceFor(key);
                    sub.Last = slice;
                    sub.Deliveries++;
                    // Copy first: a handler may Subscribe/Unsubscribe during delivery.
                    foreach (var handler in sub.Handlers.ToArray()) InvokeHandler(key, handler, slice);
                }
            }
            finally { handlerDepth--; }
            // Writes made by handlers during this dispatch are applied now, after the outermost
            // dispatch has finished.
            DrainDeferredLocalEcho();
        }

        // ---------------- deferred local echo ----------------
        // Own writes are applied to the stream's cache right away, so subscribers
        // see them without waiting for the server. The apply is queued and only
        // runs once no handler is executing; each drain is bounded to 1000 steps.
        // Without a live stream snapshot nothing is queued.

        private readonly Queue<Func<FirebaseStreamClient, IReadOnlyList<string>>>
            deferredLocalEcho = new Queue<Func<FirebaseStreamClient, IReadOnlyList<string>>>();

        private void CompensateLocalEcho(Func<FirebaseStreamClient, IReadOnlyList<string>> applyLocal)
        {
            // With no cached snapshot there is nothing to patch locally; the write shows up only
            // when the server's envelope arrives.
            if (rootStream == null || !rootSnapshotReceived || !rootStream.HasSnapshot) return;
            deferredLocalEcho.Enqueue(applyLocal);
            DrainDeferredLocalEcho();
        }

        private void DrainDeferredLocalEcho()
        {
            if (handlerDepth > 0) return;   // the outermost handler exit drains; a nested one must not
            int budget = 1000;
            while (deferredLocalEcho.Count > 0)
            {
                // With the budget at 1000, the 1001st dequeue in one drain drops the whole
                // remaining queue.
                if (--budget < 0)
                {
                    // A handler that keeps writing its own path can ping-pong;
                    // the budget bounds it, with a visible alarm.
                    UnityEngine.Debug.LogError($"[RestRoomCommunicator] deferred local-echo drain exceeded its budget with {deferredLocalEcho.Count} writes still queued — dropping them (handlers are ping-ponging writes)");
                    deferredLocalEcho.Clear();
                    return;
                }
                var applyLocal = deferredLocalEcho.Dequeue();
                // Dequeued echoes are discarded once the stream is gone rather than kept for a
                // later stream.
                if (rootStream == null) continue;             // torn down — the echo is meaningless
                IReadOnlyList<string> changedPaths;
                try { changedPaths = applyLocal(rootStream); }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogError($"[RestRoomCommunicator] local-echo apply threw: {ex}");
                    continue;
                }
                // Drained echoes notify only paths that overlap the changed ones, unlike the
                // root-put comparison in OnRootEnvelope.
                if (changedPaths.Count == 0) continue;        // nothing changed in the cache
                roomMirror = rootStream.CurrentSnapshot;      // the same locally-advanced view OnRootEnvelope adopts
                handlerDepth++;
                try
                {
                    foreach (var pair in new List<KeyValuePair<string, PathSubscription>>(subscriptions))
                    {
                        if (!IsAffected(pair.Key, changedPaths)) continue;
                        var slice = SliceFor(pair.Key);
                        var sub = pair.Value;
                        sub.Last = slice;
                        sub.Deliveries++;
                        foreach (var handler in sub.Handlers.ToArray()) InvokeHandler(pair.Key, handler, slice);
                    }
                }
                finally { handlerDepth--; }
            }
        }

        // An exception in one subscriber must not abort delivery to the sub's other
        // handlers nor to the room's remaining paths: the catch is per handler.
        private static void InvokeHandler(string key, Action<Dictionary<string, object>> handler, Dictionary<string, object> slice)
        {
            try
            {
                handler?.Invoke(slice);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[RestRoomCommunicator] subscriber for '{key}' threw: {ex}");
            }
        }

        /// <summary>
        /// Walks the slash-separated key through nested dictionaries; a missing segment or a
        /// non-object leaf (a scalar) gives an empty dictionary, so handlers never get null.
        /// </summary>
        private Dictionary<string, object> SliceFor(string key)
        {
            object node = roomMirror;
            if (key.Length > 0)
            {
                foreach (var seg in key.Split('/'))
                {
                    if (seg.Length == 0) continue;
                    if (node is Dictionary<string, object> d && d.TryGetValue(seg, out var next))
                        node = next;
                    else
                        return new Dictionary<string, object>();
                }
            }
            return node as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static bool IsAffected(string key, IReadOnlyList<string> changedPaths)
        {
            // The room-root subscription overlaps every change.
            if (key.Length == 0) return true;
            for (int i = 0; i < changedPaths.Count; i++)
            {
                if (FirebaseTreeCache.PathsOverlap(key, changedPaths[i])) return true;
            }
            return false;
        }

        // Structural equality for SSE JSON values.
        internal static bool ValueEquals(object a, object b) => FirebaseTreeCache.DeepEquals(a, b);

        // ---------------- data ----------------

        private void CountEnvelope(FirebaseStreamClient.StreamEnvelope envelope)
        {
            string topPrefix = TopLevelPrefix(envelope.Path);
            var counter = CounterFor(topPrefix);
            counter.Envelopes++;
            counter.PayloadBytes += envelope.PayloadBytes;

            if (envelope.IsEcho)
            {
                counter.EchoEnvelopes++;
                counter.EchoPayloadBytes += envelope.PayloadBytes;
            }

            if (envelope.IsPatch)
            {
                // A PATCH could span multiple top-level prefixes: register each changed path's own
                // prefix as well, not just the request path's.
                var seen = new HashSet<string>(StringComparer.Ordinal) { topPrefix };
                for (int i = 0; i < envelope.ChangedPaths.Count; i++)
                {
                    string changedPrefix = TopLevelPrefix(envelope.ChangedPaths[i]);
                    // The request path's prefix was already counted above, so each prefix is
                    // counted at most once per envelope; payload bytes go only to the request
                    // path's prefix.
                    if (seen.Add(changedPrefix)) CounterFor(changedPrefix).Envelopes++;
                }
            }
        }

        private StreamPrefixCounter CounterFor(string prefix)
        {
            if (!streamCounters.TryGetValue(prefix, out var counter))
            {
                counter = new StreamPrefixCounter();
                streamCounters[prefix] = counter;
            }
            return counter;
        }

        private static string TopLevelPrefix(string path)
        {
            if (path.Length == 0) return "(root)";
            int slash = path.IndexOf('/');
            return slash < 0 ? path : path.Substring(0, slash);
        }

        private static string NormalizeKey(string subPath) =>
            string.IsNullOrEmpty(subPath) ? string.Empty : subPath.Trim('/');

        private sealed class PathSubscription
        {
            public readonly List<Action<Dictionary<string, object>>> Handlers = new List<Action<Dictionary<string, object>>>();
            /// <summary>Last delivered value (for scalar compare). Ambiguous before the first delivery — gate with <see cref="Delivered"/>.</summary>
            public Dictionary<string, object> Last;
            public int Deliveries;
            public bool Delivered => Deliveries > 0;
        }

        // ---------------- writes ----------------

        public Task ApplyPatch(Dictionary<string, object> updates, WriteDelivery delivery = WriteDelivery.BestEffort, CancellationToken cancellationToken = default)
        {
            EnsureConnected();
            // An empty or null patch sends nothing and queues no echo.
            if (updates == null || updates.Count == 0) return Task.CompletedTask;
            var task = restClient.PatchAsync(RoomPath(null), updates, delivery, cancellationToken);
            // Echoes are not delivered to handlers, so the cache advances itself
            // through a deferred local echo.
            CompensateLocalEcho(stream => stream.ApplyLocalPatch(updates));
            return task;
        }

        public Task SetValue(string path, object value, CancellationToken cancellationToken = default)
        {
            EnsureConnected();
            string p = RoomPath(path);
            // A null value is written as a DELETE, matching Realtime Database where null removes a
            // node.
            Task task = value == null
                ? restClient.DeleteAsync(p, WriteDelivery.BestEffort, cancellationToken)
                : restClient.PutAsync(p, value, WriteDelivery.BestEffort, cancellationToken);
            string key = NormalizeKey(path);
            // Same deferred-local-echo arrangement as ApplyPatch.
            CompensateLocalEcho(stream => stream.ApplyLocalPut(key, value));
            return task;
        }

        public async Task<object> GetValue(string path, CancellationToken cancellationToken = default)
        {
            EnsureConnected();
            return await restClient.GetAsync(RoomPath(path), cancellationToken);
        }

        // ---------------- audience-channel primitive ----------------

        public Task ApplyAudiencePatch(Dictionary<string, object> updates, CancellationToken cancellationToken = default)
        {
            EnsureConnected();
            if (updates == null || updates.Count == 0) return Task.CompletedTask;
            // Audience writes go to a path outside the room and are not on the room stream, so no
            // local echo is queued.
            return restClient.PatchAsync(AudiencePath(null), updates, WriteDelivery.BestEffort, cancellationToken);
        }

        public Task<object> GetAudienceValue(string path, CancellationToken cancellationToken = default)
        {
            EnsureConnected();
            return restClient.GetAsync(AudiencePath(path), cancellationToken);
        }

        // ---------------- consumer behavior graph ----------------

        public IPlayerStatsPersistence GeneratePlayerStatsPersistence(string roomCode)
        {
            var persistence = new RestPlayerStatsPersistence(restClient);
            persistence.Connect(roomCode);
            return persistence;
        }

        public IDiceRollCommunicator GenerateDiceRollCommunicator(RoomService roomService)
        {
            return new FirebaseDiceRollCommunicator(roomService);
        }

        public void Dispose() => Disconnect();

        // ---------------- helpers ----------------

        private string RoomPath(string subPath)
        {
            string sub = string.IsNullOrEmpty(subPath) ? string.Empty : subPath.Trim('/');
            // An empty or slash-only subPath addresses the room root, e.g. "games/ABC"; otherwise
            // "/x/" becomes "games/ABC/x".
            return sub.Length == 0 ? $"games/{RoomId}" : $"games/{RoomId}/{sub}";
        }

        private static string AudiencePath(string subPath)
        {
            string sub = string.IsNullOrEmpty(subPath) ? string.Empty : subPath.Trim('/');
            return sub.Length == 0 ? "audience" : $"audience/{sub}";
        }

        private void EnsureConnected()
        {
            if (!IsConnected) throw new InvalidOperationException("RestRoomCommunicator: not connected.");
        }
    }
}
