using System;
using System.Collections.Generic;

namespace MelsaVik.FirebaseRest.Fakes
{
    /// <summary>
    /// An in-memory Firebase RTDB tree plus listeners, beneath the REST client seam.
    ///
    /// It reproduces write/patch/delete/listen value semantics: a written value is brought to
    /// its stored shape, null patch keys are pruned, and listeners receive path-relative
    /// events. Notifications are queued and delivered in a separate drain round from the write
    /// that caused them (the PlayMode pump calls <see cref="DrainNotifications"/> each frame),
    /// so a test can observe the state a write left before any listener reacts.
    /// </summary>
    public sealed class FakeFirebaseDatabase
    {
        public readonly struct StreamEvent
        {
            public readonly string EventType;
            public readonly string Path;
            public readonly object Data;

            public StreamEvent(string eventType, string path, object data)
            {
                EventType = eventType;
                Path = path;
                Data = data;
            }
        }

        readonly object gate = new object();
        readonly Dictionary<string, object> root = new Dictionary<string, object>();
        readonly List<Listener> listeners = new List<Listener>();
        /// <summary>
        /// Each entry pairs an event with its listener so removal after queuing can be detected at
        /// drain time.
        /// </summary>
        readonly Queue<(Listener listener, StreamEvent evt)> pendingNotifications =
            new Queue<(Listener, StreamEvent)>();

        /// <summary>
        /// Lets a test hold a write before it is applied: the client waits for the returned task
        /// (or for cancellation) before writing to the tree.
        /// Null by default, and a null task lets the write proceed immediately.
        /// </summary>
        public Func<string, System.Threading.Tasks.Task> WriteGate { get; set; }

        public object Get(string path)
        {
            // Returns a clone, so callers cannot change the stored tree through the result.
            lock (gate) return FirebaseTreeCache.DeepClone(GetNode(root, SplitPath(path)));
        }

        public Dictionary<string, object> GetDict(string path) => Get(path) as Dictionary<string, object>;

        public bool Exists(string path) => Get(path) != null;

        public void Put(string path, object value)
        {
            lock (gate)
            {
                var sanitized = Sanitize(value);
                // detect real writes only — no spurious listener events
                if (FirebaseTreeCache.DeepEquals(sanitized, Get(path))) return;
                var segments = SplitPath(path);
                // Writing null removes the node, and empty parents go with it, matching delete.
                if (sanitized == null) RemoveNode(root, segments);
                else SetNode(root, segments, sanitized);
                EnqueueNotificationsLocked(path, isPatch: false, payload: sanitized);
            }
        }

        /// <summary>Path-relative multi-key update; null values prune their key.</summary>
        public void Patch(string path, IDictionary<string, object> updates)
        {
            if (updates == null || updates.Count == 0) return;
            lock (gate)
            {
                var baseSegments = SplitPath(path);
                var delta = new Dictionary<string, object>(updates.Count);
                var patchAbsPaths = new List<string>(updates.Count);
                bool changed = false;
                foreach (var entry in updates)
                {
                    // Each key is resolved relative to the base path, so a key such as "a/b"
                    // writes two levels down.
                    var keySegments = new List<string>(baseSegments);
                    keySegments.AddRange(SplitPath(entry.Key));
                    // A key that resolves to the root with an empty base path is skipped rather
                    // than clearing the whole tree.
                    if (keySegments.Count == 0) continue;
                    patchAbsPaths.Add(string.Join("/", keySegments));
                    object sanitized = Sanitize(entry.Value);
                    if (!changed && !FirebaseTreeCache.DeepEquals(
                        sanitized, Get(string.Join("/", keySegments))))
                        changed = true;
                    if (sanitized == null) RemoveNode(root, keySegments);
                    else SetNode(root, keySegments, sanitized);
                    // The delta is keyed by the original key, so patch events carry the caller's
                    // relative keys and not absolute paths.
                    delta[entry.Key] = sanitized;
                }
                // A patch whose keys all match current values queues no notification, but equal
                // values are still rewritten.
                if (!changed) return;
                EnqueueNotificationsLocked(path, isPatch: true, payload: delta,
                    patchKeyPaths: patchAbsPaths);
            }
        }

        public void Delete(string path)
        {
            lock (gate)
            {
                // Deleting an absent path is a no-op and raises no event.
                if (Get(path) == null) return;
                RemoveNode(root, SplitPath(path));
                EnqueueNotificationsLocked(path, isPatch: false, payload: null);
            }
        }

        public string Push(string path, object value)
        {
            // Push goes through Put, so it takes the same sanitising and notification path.
            var id = FirebasePushId.Generate();
            Put(path + "/" + id, value);
            return id;
        }

        /// <summary>Snapshot the subtree immediately, then queue only later changes.</summary>
        public object RegisterListener(string path, Action<object> onSubtreeChanged)
            => AddListener(new Listener { Path = NormalizePath(path), OnSubtreeChanged = onSubtreeChanged });

        /// <summary>
        /// Event listener in the RTDB REST stream shape: delivers put/patch events with a path
        /// relative to the listener.
        /// </summary>
        public object RegisterEventListener(string path, Action<StreamEvent> onEvent)
            => AddListener(new Listener { Path = NormalizePath(path), OnEvent = onEvent });

        private object AddListener(Listener listener)
        {
            lock (gate)
            {
                listeners.Add(listener);
                // The initial snapshot is queued, not delivered, so the listener first hears of it
                // on the next drain.
                pendingNotifications.Enqueue(
                    (listener, new StreamEvent("put", "/", FirebaseTreeCache.DeepClone(GetNode(root,
                        SplitPath(listener.Path))))));
            }
            return listener;
        }

        public void Unregister(object handle)
        {
            if (!(handle is Listener listener)) return;
            lock (gate)
            {
                // The flag lets a drain skip events already queued for this listener, since the
                // queue still holds references to it.
                listener.Removed = true;
                listeners.Remove(listener);
            }
        }

        /// <summary>Deliver everything currently queued; listeners removed since queuing are skipped.</summary>
        public int DrainNotifications()
        {
            // The queue is copied out under the lock and delivered outside it, so a callback that
            // writes back enqueues for the next round and does not deadlock.
            var drained = new List<(Listener, StreamEvent)>();
            lock (gate)
            {
                while (pendingNotifications.Count > 0) drained.Add(pendingNotifications.Dequeue());
            }
            int delivered = 0;
            foreach (var (listener, evt) in drained)
            {
                if (listener.Removed) continue;
                if (listener.OnEvent != null) listener.OnEvent(evt);
                else listener.OnSubtreeChanged?.Invoke(evt.Data);
                delivered++;
            }
            return delivered;
        }

        /// <summary>
        /// Drain rounds until quiescent. The cap guarantees termination even if a listener
        /// keeps writing back changed values.
        /// </summary>
        public int DrainUntilQuiet(int maxRounds = 32)
        {
            int total = 0;
            for (int i = 0; i < maxRounds; i++)
            {
                int n = DrainNotifications();
                // A round delivering nothing means quiescence; events skipped for removed
                // listeners do not count.
                if (n == 0) return total;
                total += n;
            }
            return total;
        }

        public bool HasPendingNotifications { get { lock (gate) return pendingNotifications.Count > 0; } }

        void EnqueueNotificationsLocked(string writtenPath, bool isPatch, object payload,
            IReadOnlyList<string> patchKeyPaths = null)
        {
            string normalizedPath = NormalizePath(writtenPath);
            foreach (var listener in listeners)
            {
                // Overlap covers both a listener at or above the written path and a listener below
                // it.
                if (!FirebaseTreeCache.PathsOverlap(listener.Path, normalizedPath)) continue;

                bool directHit = TryGetPathRelativeToListener(listener.Path, normalizedPath,
                    out string eventPath);
                // A patch reaches a listener below its path only when one of the patched keys
                // overlaps that listener.
                if (isPatch && !directHit && patchKeyPaths != null
                    && !AnyIntersects(listener.Path, patchKeyPaths)) continue;

                // A listener at or above the write gets the put or patch at its relative path; a
                // listener below it gets a full put of its own subtree, since the event path
                // cannot be expressed relative to it.
                if (listener.OnEvent != null && directHit)
                    pendingNotifications.Enqueue((listener, new StreamEvent(
                        isPatch ? "patch" : "put", eventPath, FirebaseTreeCache.DeepClone(payload))));
                else
                    pendingNotifications.Enqueue((listener, new StreamEvent(
                        "put", "/", FirebaseTreeCache.DeepClone(GetNode(root, SplitPath(listener.Path))))));
            }
        }

        static bool AnyIntersects(string listenerPath, IReadOnlyList<string> paths)
        {
            foreach (var p in paths)
            {
                if (FirebaseTreeCache.PathsOverlap(listenerPath, p)) return true;
            }
            return false;
        }

        static bool TryGetPathRelativeToListener(string listenerPath, string writtenPath,
            out string relative)
        {
            if (!FirebaseTreeCache.IsAncestorOrEqual(listenerPath, writtenPath))
            {
                relative = null;
                return false;
            }
            // Examples: listener "" and write "a/b" give "/a/b"; listener "a" and write "a/b" give
            // "/b"; listener "a" and write "a" give "/".
            relative = "/" + (listenerPath.Length == 0 || writtenPath.Length == listenerPath.Length
                ? writtenPath.Substring(listenerPath.Length)
                : writtenPath.Substring(listenerPath.Length + 1));
            return true;
        }

        static string NormalizePath(string path) =>
            string.IsNullOrEmpty(path) ? string.Empty : path.Trim('/');

        static List<string> SplitPath(string path)
        {
            var segments = new List<string>();
            if (string.IsNullOrEmpty(path)) return segments;
            foreach (var seg in path.Split('/'))
                if (!string.IsNullOrEmpty(seg)) segments.Add(seg);
            return segments;
        }

        /// <summary>
        /// Bring a written value to its stored shape and resolve a <c>.sv</c> timestamp
        /// placeholder to the current time in milliseconds.
        /// </summary>
        static object Sanitize(object value) =>
            ResolveServerValues(FirebaseRestJson.StoredShape(value));

        static object ResolveServerValues(object value)
        {
            if (value is Dictionary<string, object> dict)
            {
                // Only a dictionary whose single entry is {".sv":"timestamp"} is replaced; other
                // .sv values stay stored as dictionaries.
                if (dict.Count == 1 && dict.TryGetValue(".sv", out object sv)
                    && sv as string == "timestamp")
                    return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Keys are copied first because assigning to the dictionary during enumeration
                // would throw.
                foreach (var key in new List<string>(dict.Keys))
                    dict[key] = ResolveServerValues(dict[key]);
                return dict;
            }
            if (value is List<object> list)
            {
                for (int i = 0; i < list.Count; i++) list[i] = ResolveServerValues(list[i]);
                return list;
            }
            return value;
        }

        // ---------------------------------------------------------------------------
        // Tree primitives over nested Dictionary<string, object>, keyed by path segment.
        // ---------------------------------------------------------------------------

        static object GetNode(Dictionary<string, object> root, List<string> segments)
        {
            object node = root;
            foreach (var segment in segments)
            {
                if (!(node is Dictionary<string, object> dict) || !dict.TryGetValue(segment, out node))
                    return null;
            }
            return node;
        }

        static void SetNode(Dictionary<string, object> root, List<string> segments, object value)
        {
            if (segments.Count == 0)
            {
                root.Clear();
                if (value is Dictionary<string, object> whole)
                    foreach (var entry in whole) root[entry.Key] = entry.Value;
                return;
            }
            var node = root;
            for (int i = 0; i < segments.Count - 1; i++)
            {
                // A non-dictionary value on the way is overwritten with a new dictionary, so a
                // deep write replaces a scalar parent.
                if (!node.TryGetValue(segments[i], out var child) || !(child is Dictionary<string, object> dict))
                {
                    dict = new Dictionary<string, object>();
                    node[segments[i]] = dict;
                }
                node = dict;
            }
            node[segments[segments.Count - 1]] = value;
        }

        static void RemoveNode(Dictionary<string, object> root, List<string> segments)
        {
            if (segments.Count == 0) { root.Clear(); return; }
            var trail = new List<Dictionary<string, object>> { root };
            var node = root;
            for (int i = 0; i < segments.Count - 1; i++)
            {
                // A missing or scalar intermediate node means nothing is stored there, so there is
                // nothing to remove.
                if (!node.TryGetValue(segments[i], out var child) || !(child is Dictionary<string, object> dict))
                    return;
                trail.Add(dict);
                node = dict;
            }
            node.Remove(segments[segments.Count - 1]);
            // Removing the last child drops the now-empty parents, so Exists() reports paths
            // with no value rather than hollow {} shells.
            for (int i = trail.Count - 1; i >= 1; i--)
            {
                // Pruning stops at the first ancestor that still has children; the root itself is
                // never removed.
                if (trail[i].Count > 0) break;
                trail[i - 1].Remove(segments[i - 1]);
            }
        }

        sealed class Listener
        {
            public string Path;
            public Action<object> OnSubtreeChanged;
            public Action<StreamEvent> OnEvent;
            public bool Removed;
        }
    }
}
