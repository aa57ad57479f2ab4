// Stand-in for the game's server: the Firebase Realtime Database tree, kept in memory (values, server
// values, null deletes with pruning, push ids, and change events for the paths being listened to).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace FirebaseServer
{
    /// <summary>One change event for a listener: "put" or "patch", a path relative to the listened path, the data.</summary>
    public sealed class TreeEvent
    {
        public string Kind;
        public string Path;
        public JToken Data;
    }

    /// <summary>
    /// The database tree. Objects are JObjects and leaves JValues; arrays are stored as objects keyed
    /// "0", "1", ... and come back as arrays when their keys read as one, as the database does.
    /// Every method takes the one lock, so writes and the events they raise keep their order.
    /// </summary>
    public sealed class DatabaseTree
    {
        private readonly object gate = new object();
        private JObject root = new JObject();
        private readonly List<Listener> listeners = new List<Listener>();

        private sealed class Listener
        {
            public string[] Path;
            public Action<TreeEvent> OnEvent;
        }

        public JToken Get(string path)
        {
            lock (gate) return ToWire(Node(Split(path)));
        }

        /// <summary>Replaces the value at path (null deletes). Returns the stored value.</summary>
        public JToken Put(string path, JToken value)
        {
            lock (gate)
            {
                string[] at = Split(path);
                JToken stored = Store(value, Now());
                var before = Snapshot();
                SetLocked(at, stored);
                Notify(before, at, "put", stored == null ? JValue.CreateNull() : stored.DeepClone(), new List<string[]> { at });
                return ToWire(stored);
            }
        }

        /// <summary>Multi-path update relative to path: each key may be "a/b"; a null value deletes.</summary>
        public JObject Patch(string path, JObject updates)
        {
            lock (gate)
            {
                string[] at = Split(path);
                long now = Now();
                var before = Snapshot();
                var delta = new JObject();
                var written = new List<string[]>();
                foreach (JProperty update in updates.Properties())
                {
                    string[] key = Split(update.Name);
                    if (key.Length == 0) continue;
                    string[] full = at.Concat(key).ToArray();
                    JToken stored = Store(update.Value, now);
                    SetLocked(full, stored);
                    written.Add(full);
                    delta[string.Join("/", key)] = stored == null ? JValue.CreateNull() : stored.DeepClone();
                }
                if (written.Count > 0) Notify(before, at, "patch", delta, written);
                return (JObject)ToWire(delta) ?? new JObject();
            }
        }

        public void Delete(string path) => Put(path, null);

        /// <summary>Adds a child under path with a new chronological push id; returns the id.</summary>
        public string Push(string path, JToken value)
        {
            string id = PushIds.Next();
            string parent = (path ?? string.Empty).Trim('/');
            Put(parent.Length == 0 ? id : parent + "/" + id, value);
            return id;
        }

        /// <summary>
        /// Starts listening on path: the first event (a put of the whole subtree at "/") is raised at
        /// once, then one event per change under or above the path. Dispose the result to stop.
        /// </summary>
        public IDisposable Listen(string path, Action<TreeEvent> onEvent)
        {
            var listener = new Listener { Path = Split(path), OnEvent = onEvent };
            lock (gate)
            {
                listeners.Add(listener);
                onEvent(new TreeEvent { Kind = "put", Path = "/", Data = ToWire(Node(listener.Path)) ?? JValue.CreateNull() });
            }
            return new Unlisten(this, listener);
        }

        private sealed class Unlisten : IDisposable
        {
            private readonly DatabaseTree tree;
            private readonly Listener listener;
            public Unlisten(DatabaseTree tree, Listener listener) { this.tree = tree; this.listener = listener; }
            public void Dispose() { lock (tree.gate) tree.listeners.Remove(listener); }
        }

        /// <summary>Does something atomically against the tree (e.g. claim a free key), under the lock.</summary>
        public T Locked<T>(Func<T> action)
        {
            lock (gate) return action();
        }

        // ---------------- events ----------------

        private Dictionary<Listener, JToken> Snapshot()
        {
            var before = new Dictionary<Listener, JToken>();
            foreach (Listener l in listeners) before[l] = Node(l.Path)?.DeepClone();
            return before;
        }

        private void Notify(Dictionary<Listener, JToken> before, string[] at, string kind, JToken data, List<string[]> written)
        {
            foreach (Listener l in listeners.ToArray())
            {
                if (!written.Any(w => Overlaps(l.Path, w))) continue;
                JToken now = Node(l.Path);
                if (JToken.DeepEquals(before[l], now)) continue;
                TreeEvent e;
                if (IsPrefix(l.Path, at))
                {
                    string rel = "/" + string.Join("/", at.Skip(l.Path.Length));
                    e = new TreeEvent { Kind = kind, Path = rel, Data = ToWire(data.DeepClone()) ?? JValue.CreateNull() };
                }
                else
                {
                    // The write lies above the listened path: its new subtree, whole.
                    e = new TreeEvent { Kind = "put", Path = "/", Data = ToWire(now) ?? JValue.CreateNull() };
                }
                l.OnEvent(e);
            }
        }

        private static bool IsPrefix(string[] prefix, string[] path) =>
            prefix.Length <= path.Length && prefix.Select((s, i) => s == path[i]).All(x => x);

        private static bool Overlaps(string[] a, string[] b) => IsPrefix(a, b) || IsPrefix(b, a);

        // ---------------- tree primitives ----------------

        private JToken Node(string[] path)
        {
            JToken node = root;
            foreach (string segment in path)
            {
                if (!(node is JObject o) || !o.TryGetValue(segment, out node)) return null;
            }
            return node;
        }

        private void SetLocked(string[] path, JToken value)
        {
            if (path.Length == 0)
            {
                root = value as JObject ?? new JObject();
                return;
            }
            if (value == null)
            {
                Remove(path);
                return;
            }
            JObject node = root;
            for (int i = 0; i < path.Length - 1; i++)
            {
                if (!(node[path[i]] is JObject child))
                {
                    child = new JObject();
                    node[path[i]] = child;
                }
                node = child;
            }
            node[path[path.Length - 1]] = value;
        }

        private void Remove(string[] path)
        {
            var trail = new List<JObject> { root };
            JObject node = root;
            for (int i = 0; i < path.Length - 1; i++)
            {
                if (!(node[path[i]] is JObject child)) return;
                trail.Add(child);
                node = child;
            }
            node.Remove(path[path.Length - 1]);
            // Parents left empty go too; the root stays.
            for (int i = trail.Count - 1; i >= 1; i--)
            {
                if (trail[i].Count > 0) break;
                trail[i - 1].Remove(path[i - 1]);
            }
        }

        /// <summary>The stored shape of a written value: arrays as index-keyed objects, nulls and empty objects dropped, server values resolved.</summary>
        private static JToken Store(JToken value, long now)
        {
            if (value == null) return null;
            switch (value.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.Object:
                {
                    var o = (JObject)value;
                    JToken sv = o[".sv"];
                    if (sv != null && o.Count == 1)
                    {
                        // Only the timestamp placeholder is resolved; any other .sv value is kept as written.
                        if (sv.Type == JTokenType.String && (string)sv == "timestamp") return new JValue(now);
                    }
                    var result = new JObject();
                    foreach (JProperty p in o.Properties())
                    {
                        JToken child = Store(p.Value, now);
                        if (child != null) result[p.Name] = child;
                    }
                    return result.Count == 0 ? null : result;
                }
                case JTokenType.Array:
                {
                    var result = new JObject();
                    int i = 0;
                    foreach (JToken item in (JArray)value)
                    {
                        JToken child = Store(item, now);
                        if (child != null) result[i.ToString(CultureInfo.InvariantCulture)] = child;
                        i++;
                    }
                    return result.Count == 0 ? null : result;
                }
                case JTokenType.Float:
                {
                    double d = (double)value;
                    if (Math.Floor(d) == d && Math.Abs(d) < 9e15) return new JValue((long)d);
                    return new JValue(d);
                }
                case JTokenType.Integer:
                case JTokenType.Boolean:
                case JTokenType.String:
                    return value.DeepClone();
                default:
                    return new JValue(value.ToString());
            }
        }

        /// <summary>A stored node as the database sends it: objects with integer keys as arrays when dense enough.</summary>
        public static JToken ToWire(JToken node)
        {
            if (node == null) return null;
            if (!(node is JObject o)) return node.DeepClone();
            var children = new List<(string Key, JToken Value)>();
            foreach (JProperty p in o.Properties()) children.Add((p.Name, ToWire(p.Value)));
            if (children.Count > 0 && children.All(c => IsIndex(c.Key)))
            {
                int max = children.Max(c => int.Parse(c.Key, CultureInfo.InvariantCulture));
                if (max + 1 <= children.Count * 2)
                {
                    var array = new JArray();
                    for (int i = 0; i <= max; i++) array.Add(JValue.CreateNull());
                    foreach (var c in children) array[int.Parse(c.Key, CultureInfo.InvariantCulture)] = c.Value;
                    return array;
                }
            }
            var result = new JObject();
            foreach (var c in children) result[c.Key] = c.Value;
            return result;
        }

        private static bool IsIndex(string key) =>
            key.Length > 0 && key.Length < 9 && key.All(char.IsDigit) && (key == "0" || key[0] != '0');

        public static string[] Split(string path) =>
            string.IsNullOrEmpty(path) ? new string[0] : path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>Firebase-style push ids: 8 characters of time in milliseconds then 12 random ones, in an alphabet in ASCII order.</summary>
    public static class PushIds
    {
        private const string Alphabet = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";
        private static readonly object Gate = new object();
        private static readonly int[] last = new int[12];
        private static long lastTime = -1;

        public static string Next()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var id = new char[20];
            lock (Gate)
            {
                if (now <= lastTime)
                {
                    now = lastTime;
                    // Same millisecond: the random part counts on by one, so ids still sort in order.
                    for (int i = 11; i >= 0; i--)
                    {
                        if (last[i] < 63) { last[i]++; break; }
                        last[i] = 0;
                    }
                }
                else
                {
                    byte[] bytes = RandomNumberGenerator.GetBytes(12);
                    for (int i = 0; i < 12; i++) last[i] = bytes[i] & 63;
                }
                lastTime = now;
                long t = now;
                for (int i = 7; i >= 0; i--) { id[i] = Alphabet[(int)(t & 63)]; t >>= 6; }
                for (int i = 0; i < 12; i++) id[8 + i] = Alphabet[last[i]];
            }
            return new string(id);
        }
    }
}
