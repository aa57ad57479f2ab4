using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace MelsaVik.FirebaseRest
{
    /// <summary>
    /// Streams server events into a tree cache, reconnecting with backoff. Local writes land in the
    /// cache at once and are remembered as pending, so their echoes are suppressed. The cache and
    /// pending set are touched only on the thread that called Start.
    /// </summary>
    public sealed class FirebaseStreamClient
    {
        private readonly ISseTransport transport;
        private readonly Func<Task<string>> urlProvider;
        private readonly Action<Dictionary<string, object>> onSnapshot;
        private readonly Action<StreamEnvelope> onEnvelope;

        private readonly FirebaseTreeCache cache = new FirebaseTreeCache();
        private readonly ConcurrentQueue<PendingEnvelope> pending = new ConcurrentQueue<PendingEnvelope>();

        /// <summary>
        /// Path (normalized, no leading or trailing '/') to the stored shape of a local write not
        /// yet echoed back. Paths here may nest; a write removes pending entries beneath it.
        /// </summary>
        private readonly Dictionary<string, object> pendingLocalEcho = new Dictionary<string, object>();

        private CancellationTokenSource lifetimeCts;
        private CancellationTokenSource connectionCts;
        private Task loopTask;
        private int mainThreadId;
        private int connectionCounter;

        private bool awaitingInitialSnapshot;
        /// <summary>
        /// Bumped by Start and Stop. Events, queued envelopes and notifications tagged with an
        /// older value are dropped, so a stopped loop never reaches callbacks.
        /// </summary>
        private volatile int generation;

        /// <summary>
        /// Reconnect delays by attempt count. Past the last entry the last delay repeats, so the
        /// sixth retry and later wait 10000 ms. A connection that ends without an exception resets
        /// the count.
        /// </summary>
        private static readonly int[] BackoffMs = { 500, 1000, 2000, 5000, 10000 };

        private const double DrainBudgetMs = 2; // keep a large backlog frame-sliced

        public readonly struct StreamEnvelope
        {
            public readonly string Path;
            public readonly bool IsPatch;
            public readonly IReadOnlyList<string> ChangedPaths;
            public readonly bool IsInitialSnapshot;
            public readonly bool IsEcho;
            public readonly int PayloadBytes;
            public readonly Dictionary<string, object> Root;

            public StreamEnvelope(string path, bool isPatch, IReadOnlyList<string> changedPaths,
                                  bool isInitialSnapshot, bool isEcho, int payloadBytes, Dictionary<string, object> root)
            {
                Path = path;
                IsPatch = isPatch;
                ChangedPaths = changedPaths;
                IsInitialSnapshot = isInitialSnapshot;
                IsEcho = isEcho;
                PayloadBytes = payloadBytes;
                Root = root;
            }
        }

        private readonly struct PendingEnvelope
        {
            public readonly int Generation;
            public readonly int Connection;
            public readonly string Path;
            public readonly bool IsPatch;
            public readonly object Data;
            public readonly int PayloadBytes;

            public PendingEnvelope(int generation, int connection, string path, bool isPatch, object data, int payloadBytes)
            {
                Generation = generation;
                Connection = connection;
                Path = path;
                IsPatch = isPatch;
                Data = data;
                PayloadBytes = payloadBytes;
            }
        }

        public FirebaseStreamClient(
            ISseTransport transport,
            Func<Task<string>> urlProvider,
            Action<Dictionary<string, object>> onSnapshot,
            Action<StreamEnvelope> onEnvelope = null)
        {
            this.transport = transport ?? throw new ArgumentNullException(nameof(transport));
            this.urlProvider = urlProvider ?? throw new ArgumentNullException(nameof(urlProvider));
            this.onSnapshot = onSnapshot;
            this.onEnvelope = onEnvelope;
        }

        public bool IsRunning => loopTask != null;

        public void Start()
        {
            if (loopTask != null)
            {
                return;
            }

            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            // The loop captures this value, so a later Stop leaves it stale and silences anything
            // still in flight.
            int gen = ++generation;
            CancellationTokenSource cts = new CancellationTokenSource();
            lifetimeCts = cts;
            SseStreamLifecycle.Register(this);
            loopTask = RunLoop(gen, cts);
        }

        public void Stop()
        {
            generation++;
            SseStreamLifecycle.Unregister(this);
            try { lifetimeCts?.Cancel(); } catch (ObjectDisposedException) { }
            try { connectionCts?.Cancel(); } catch (ObjectDisposedException) { }
            // The task is not awaited here. The loop exits on the cancelled token and disposes its
            // own sources.
            loopTask = null;
        }

        public void RequestReconnect()
        {
            try { connectionCts?.Cancel(); } catch (ObjectDisposedException) { }
        }

        private async Task RunLoop(int gen, CancellationTokenSource lifetimeCts)
        {
            CancellationToken lifetimeToken = lifetimeCts.Token;
            int attempt = 0;
            CancellationTokenSource ownConnectionCts = null;

            try
            {
                while (!lifetimeToken.IsCancellationRequested)
                {
                    // Each connection starts from an empty cache. The server's first put rebuilds
                    // it, and pending local writes are then restored on top.
                    cache.Clear();
                    awaitingInitialSnapshot = true;

                    // Tags this connection's events so queued leftovers from earlier connections
                    // are dropped in DrainPending.
                    int conn = ++connectionCounter;
                    connectionCts?.Dispose();
                    connectionCts = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
                    ownConnectionCts = connectionCts;

                    try
                    {
                        string url = await urlProvider();

                        Task connection = transport.RunAsync(url, (eventType, dataJson) =>
                            OnRawEvent(gen, conn, eventType, dataJson), connectionCts.Token);

                        // Keep applying frame-sliced while the connection is alive so
                        // server-rate events are never discarded.
                        while (!connection.IsCompleted)
                        {
                            // DrainPending is called with a 2 ms budget per pass. Yielding between
                            // passes keeps a big backlog from stalling a frame.
                            DrainPending(conn);
                            await Task.Yield();
                        }

                        // Observe the terminal task, then flush whatever remains.
                        while (!DrainPending(conn))
                        {
                            await Task.Yield();
                        }

                        // Awaited only after the drain, so a faulted or cancelled transport
                        // rethrows here into the catches below.
                        await connection;
                        attempt = 0;
                    }
                    catch (OperationCanceledException)
                    {
                        // cancelled by RequestReconnect or shutdown — reconnect
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.LogWarning("[FirebaseStreamClient] connection ended with error: " + ex.Message);
                    }

                    if (lifetimeToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // For example, attempt 2 waits 2000 ms, and attempt 7 clamps to index 4 and
                    // waits 10000 ms.
                    int delayMs = BackoffMs[Math.Min(attempt, BackoffMs.Length - 1)];
                    attempt++;

                    try
                    {
                        // Awaiting with the lifetime token lets Stop cut the wait short instead of
                        // sleeping out the delay.
                        await Task.Delay(delayMs, lifetimeToken);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Only this loop's own source is released; a newer loop may already own the field.
                if (connectionCts == ownConnectionCts)
                {
                    connectionCts = null;
                }
                ownConnectionCts?.Dispose();
                lifetimeCts.Dispose();
            }
        }

        // May run off the main thread — data events received off it are queued.
        private void OnRawEvent(int gen, int conn, string eventType, string dataJson)
        {
            // Events from a loop whose generation has been superseded by Stop or Start are ignored
            // before parsing.
            if (gen != generation)
            {
                return;
            }

            switch (eventType)
            {
                case "put":
                    HandleDataEvent(gen, conn, dataJson, isPatch: false);
                    break;

                case "patch":
                    HandleDataEvent(gen, conn, dataJson, isPatch: true);
                    break;

                case "keep-alive":
                    // activity is tracked by the transport — nothing to apply
                    break;

                case "auth_revoked":
                case "cancel":
                    // Cancelling only the connection token makes the loop reconnect with a fresh
                    // URL from urlProvider.
                    try { connectionCts?.Cancel(); } catch (ObjectDisposedException) { }
                    break;
            }
        }

        private void HandleDataEvent(int gen, int conn, string dataJson, bool isPatch)
        {
            Dictionary<string, object> payload = FirebaseRestJson.Parse(dataJson) as Dictionary<string, object>;
            if (payload == null)
            {
                return;
            }

            // A payload without "path" is treated as the root; a non-string path becomes null,
            // which NormalizePath maps to the root.
            string path = payload.TryGetValue("path", out object pathObj) ? pathObj as string : "/";
            payload.TryGetValue("data", out object data);
            int payloadBytes = dataJson == null ? 0 : Encoding.UTF8.GetByteCount(dataJson);

            // Direct application only on the thread that called Start; anything else is queued for
            // the loop to apply.
            if (Thread.CurrentThread.ManagedThreadId == mainThreadId)
            {
                Apply(gen, path, isPatch, data, payloadBytes);
            }
            else
            {
                pending.Enqueue(new PendingEnvelope(gen, conn, path, isPatch, data, payloadBytes));
            }
        }

        // Applies queued envelopes within the frame budget. Returns true once the
        // queue is fully drained.
        private bool DrainPending(int conn)
        {
            // A loop superseded by a newer connection leaves the queue to the loop that owns it.
            if (conn != connectionCounter)
            {
                return true;
            }

            if (pending.IsEmpty)
            {
                return true;
            }

            long start = Stopwatch.GetTimestamp();
            int applied = 0;

            while (pending.TryDequeue(out PendingEnvelope item))
            {
                // Compared with the current generation, not the loop's, so anything queued before
                // a Stop is dropped.
                if (item.Generation != generation)
                {
                    continue;
                }

                if (item.Connection != conn)
                {
                    // Leftover from a previous connection; the new initial snapshot
                    // supersedes it.
                    continue;
                }

                Apply(item.Generation, item.Path, item.IsPatch, item.Data, item.PayloadBytes);
                applied++;

                double elapsedMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
                // The budget is checked after each item, so at least one envelope is applied per
                // call. It returns false only when work remains.
                if (elapsedMs >= DrainBudgetMs && !pending.IsEmpty)
                {
                    return false;
                }
            }

            return true;
        }

        private void Apply(int gen, string path, bool isPatch, object data, int payloadBytes)
        {
            // The first envelope of a connection, whatever its kind, counts as the initial
            // snapshot.
            bool wasInitial = awaitingInitialSnapshot;
            awaitingInitialSnapshot = false;

            string normalizedPath = NormalizePath(path);

            // Only a whole-root put refreshes every top-level value — everything else
            // is path-scoped.
            bool changesEverything = !isPatch && normalizedPath.Length == 0;

            IReadOnlyList<string> changed;
            bool isEcho = false;

            if (onEnvelope == null || wasInitial || changesEverything)
            {
                // The initial snapshot and full refreshes are applied as they come, with
                // no echo suppression.
                if (isPatch)
                {
                    // Applied with the raw path; the cache splits on '/' itself, so leading
                    // slashes are harmless.
                    cache.ApplyPatch(path, data as IDictionary<string, object>);
                }
                else
                {
                    cache.ApplyPut(path, data);
                }

                if (wasInitial || changesEverything)
                {
                    // The wire is authoritative again — restore whatever local writes
                    // are still pending on top of it.
                    ReconcilePendingLocalEchoes(scope: string.Empty);
                }

                if (isPatch && data is IDictionary<string, object> patchKeys)
                {
                    var patched = new List<string>(patchKeys.Count);
                    foreach (string key in patchKeys.Keys)
                    {
                        patched.Add(JoinPath(normalizedPath, key));
                    }
                    changed = patched;
                }
                else
                {
                    changed = new List<string>(1) { normalizedPath };
                }

                if (!wasInitial && !changesEverything)
                {
                    // Pending local writes touched by this delivery are retired when the cache
                    // now matches them, or restored otherwise.
                    foreach (string changedPath in changed)
                    {
                        ReconcilePendingLocalEchoes(changedPath);
                    }
                }
            }
            else
            {
                // This client has already applied its own writes to the cache, so any
                // echo matching a still-pending local value is skipped. Values that
                // differ and fresh deltas flow through normally.
                List<string> written = new List<string>();
                int candidates = 0;
                int suppressed = 0;

                if (isPatch)
                {
                    if (data is IDictionary<string, object> patchData)
                    {
                        foreach (KeyValuePair<string, object> entry in patchData)
                        {
                            // Each patch key is checked as its own path, so one patch can mix
                            // suppressed echoes with real changes.
                            string entryPath = JoinPath(normalizedPath, NormalizePath(entry.Key));
                            if (entryPath.Length > 0)
                            {
                                candidates++;
                                if (SuppressAsLocalEcho(entryPath, entry.Value))
                                {
                                    suppressed++;
                                }
                                else
                                {
                                    cache.ApplyPut(entryPath, entry.Value);
                                    // A server value at this path may have overwritten pending
                                    // local writes beneath or above it; these are restored or
                                    // retired.
                                    ReconcilePendingLocalEchoes(entryPath);
                                    written.Add(entryPath);
                                }
                            }
                        }
                    }
                }
                else
                {
                    candidates = 1;
                    if (SuppressAsLocalEcho(normalizedPath, data))
                    {
                        suppressed = 1;
                    }
                    else
                    {
                        cache.ApplyPut(normalizedPath, data);
                        ReconcilePendingLocalEchoes(normalizedPath);
                        written.Add(normalizedPath);
                    }
                }

                changed = written;
                // The envelope counts as an echo only if every candidate was suppressed. An empty
                // patch has zero candidates and is never an echo.
                isEcho = candidates > 0 && suppressed == candidates;
            }

            // An old connection delivered post-Stop() - keep its cache work (harmless)
            // but do not notify anyone.
            if (gen != generation)
            {
                return;
            }

            // Runs only after the cache work, so callbacks always see the updated tree.
            onSnapshot?.Invoke(cache.Snapshot());
            onEnvelope?.Invoke(new StreamEnvelope(
                normalizedPath,
                isPatch,
                changed,
                isInitialSnapshot: wasInitial,
                isEcho: isEcho,
                payloadBytes: payloadBytes,
                root: cache.Snapshot()));
        }

        // An incoming value at a path with a pending local write is suppressed; the
        // pending entry retires once the matching echo arrives. Without a pending
        // write, a value equal to what the cache already holds is a no-op.
        private bool SuppressAsLocalEcho(string entryPath, object value)
        {
            // While a local write is pending, any server value at that path is suppressed, even a
            // different one. Only an exact match retires the pending entry.
            if (pendingLocalEcho.TryGetValue(entryPath, out object expected))
            {
                if (FirebaseTreeCache.DeepEquals(value, expected))
                {
                    pendingLocalEcho.Remove(entryPath);
                }
                return true;
            }

            // With no pending write, a value equal to the cache changes nothing and counts as
            // suppressed.
            return FirebaseTreeCache.DeepEquals(value, cache.GetAt(entryPath));
        }

        public Dictionary<string, object> CurrentSnapshot => cache.Snapshot();

        // False until the first snapshot of the current connection arrives.
        public bool HasSnapshot => !awaitingInitialSnapshot;

        // Applies a locally authored write to the cache immediately, so reads after a
        // write see it at once and the server's echo is a no-op.
        //
        // Server placeholders (`.sv`) are deliberately NOT applied: they resolve on the
        // server, and the resolved value arrives through the stream a moment later.
        public IReadOnlyList<string> ApplyLocalPut(string path, object value)
        {
            var changed = new List<string>(1);
            ApplyLocalEntry(NormalizePath(path), value, changed, recordWhenNoOp: false);
            return changed;
        }

        public IReadOnlyList<string> ApplyLocalPatch(IDictionary<string, object> updates)
        {
            var changed = new List<string>();
            if (updates == null)
            {
                return changed;
            }

            // When any entry of the patch changes the cache, every entry is recorded as
            // pending — including the no-ops — so the echo of the whole patch is
            // recognized as this client's own write.
            bool recordWhenNoOp = false;

            foreach (KeyValuePair<string, object> kv in updates)
            {
                string entryPath = NormalizePath(kv.Key);
                if (entryPath.Length == 0)
                {
                    continue; // the document root is never applied locally
                }

                object stored = FirebaseRestJson.StoredShape(kv.Value);
                if (ContainsServerValue(stored))
                {
                    continue;
                }

                // First pass only decides whether the patch changes anything; root and
                // server-value entries are skipped to match the second pass.
                if (!FirebaseTreeCache.DeepEquals(stored, cache.GetAt(entryPath)))
                {
                    recordWhenNoOp = true;
                    break;
                }
            }

            foreach (KeyValuePair<string, object> kv in updates)
            {
                ApplyLocalEntry(NormalizePath(kv.Key), kv.Value, changed, recordWhenNoOp);
            }

            return changed;
        }

        private void ApplyLocalEntry(string normalizedPath, object value, List<string> changed, bool recordWhenNoOp)
        {
            if (normalizedPath.Length == 0)
            {
                return;
            }

            object stored = FirebaseRestJson.StoredShape(value);
            if (ContainsServerValue(stored))
            {
                return;
            }

            bool unchanged = FirebaseTreeCache.DeepEquals(stored, cache.GetAt(normalizedPath));

            // Whatever was in flight BENEATH this path is now wholly superseded by this
            // write.
            SupersedePendingBeneath(normalizedPath);

            if (unchanged && !recordWhenNoOp)
            {
                // No-ops stay out of the pending set unless the surrounding patch asked
                // for them — see ApplyLocalPatch.
                return;
            }

            // Recorded even when unchanged (when the patch asked for it), so the later echo is
            // matched and retired.
            pendingLocalEcho[normalizedPath] = stored;

            if (unchanged)
            {
                return;
            }

            // A clone is stored so the pending value and the cache never share mutable nodes.
            cache.ApplyPut(normalizedPath, FirebaseTreeCache.DeepClone(stored));
            changed.Add(normalizedPath);
        }

        // Drops pending echoes that sit under `path`. They are moot: the write is
        // about to overwrite that node wholesale.
        private void SupersedePendingBeneath(string path)
        {
            List<string> superseded = null;
            foreach (string other in pendingLocalEcho.Keys)
            {
                // The path itself is excluded; its own entry is overwritten by the caller.
                if (other != path && FirebaseTreeCache.IsAncestorOrEqual(path, other))
                {
                    (superseded ?? (superseded = new List<string>())).Add(other);
                }
            }

            if (superseded == null)
            {
                return;
            }

            foreach (string other in superseded)
            {
                pendingLocalEcho.Remove(other);
            }
        }

        private void ReconcilePendingLocalEchoes(string scope)
        {
            if (pendingLocalEcho.Count == 0)
            {
                return;
            }

            var paths = new List<string>(pendingLocalEcho.Keys);
            // Ordinal sort puts ancestors before descendants, so a restored parent is handled
            // before its children.
            paths.Sort(StringComparer.Ordinal);

            // Starts with the scope. Each restored path widens the set, so writes overlapping a
            // restored path are re-checked too.
            var restored = new List<string> { scope };

            foreach (string path in paths)
            {
                if (!restored.Exists(other => FirebaseTreeCache.PathsOverlap(other, path)))
                {
                    continue;
                }

                object expected = pendingLocalEcho[path];
                // The server already matches the local write, so it counts as delivered and is
                // retired.
                if (FirebaseTreeCache.DeepEquals(cache.GetAt(path), expected))
                {
                    pendingLocalEcho.Remove(path);
                    continue;
                }

                cache.ApplyPut(path, FirebaseTreeCache.DeepClone(expected));
                restored.Add(path);
            }
        }

        // A local write that Firebase rejected will never be echoed, so its pending
        // value must not linger — otherwise a later genuine echo of the same value would
        // be mistaken for that abandoned write and swallowed.
        public void AbandonLocalEcho(string path, object value)
        {
            string normalizedPath = NormalizePath(path);
            if (normalizedPath.Length == 0)
            {
                return;
            }

            if (!pendingLocalEcho.TryGetValue(normalizedPath, out object expected))
            {
                return;
            }

            // Only drop our own value — a newer local write to the same path must survive.
            if (FirebaseTreeCache.DeepEquals(FirebaseRestJson.StoredShape(value), expected))
            {
                pendingLocalEcho.Remove(normalizedPath);
            }
        }

        private static bool ContainsServerValue(object value)
        {
            switch (value)
            {
                case Dictionary<string, object> dictionary:
                    // ".sv" at any depth marks a server-resolved value; the whole write is then
                    // left out of the cache.
                    if (dictionary.ContainsKey(".sv"))
                    {
                        return true;
                    }
                    foreach (object child in dictionary.Values)
                    {
                        if (ContainsServerValue(child))
                        {
                            return true;
                        }
                    }
                    return false;
                case List<object> list:
                    foreach (object child in list)
                    {
                        if (ContainsServerValue(child))
                        {
                            return true;
                        }
                    }
                    return false;
                default:
                    return false;
            }
        }

        private static string NormalizePath(string path)
        {
            // Only outer slashes are trimmed; for example, "/a/b/" becomes "a/b". Inner empty
            // segments stay.
            return string.IsNullOrEmpty(path) ? string.Empty : path.Trim('/');
        }

        private static string JoinPath(string basePath, string key)
        {
            string normalized = NormalizePath(key);
            if (basePath.Length == 0)
            {
                return normalized;
            }
            // For example, "a" with "/b/" gives "a/b", "" with "b" gives "b", and "a" with ""
            // gives "a".
            return normalized.Length == 0 ? basePath : basePath + "/" + normalized;
        }
    }
}
