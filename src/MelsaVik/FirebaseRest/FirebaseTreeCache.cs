using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelsaVik.FirebaseRest
{
    // Materialized Firebase tree mirroring what SSE events deliver.
    // Plain objects/dictionaries only: nested Dictionary<string, object>, List<object>
    // for sequential arrays, primitives. No ordering guarantees.
    // Main thread only.
    // IMPORTANT: Do not edit from SSE callbacks directly.
    public sealed class FirebaseTreeCache
    {
        private object root;

        public void Clear()
        {
            root = null;
        }

        // Replaces the value at path; an empty path replaces the document root.
        // Null data removes that path. Missing intermediate nodes are created as needed.
        public void ApplyPut(string path, object data)
        {
            List<string> segments = SplitPath(path);
            if (segments.Count == 0)
            {
                root = data;
                return;
            }

            if (data == null)
            {
                RemoveAt(segments);
                return;
            }

            SetAt(segments, data);
        }

        // Multi-location update relative to path: each key joins path by "/".
        // Null data is ignored.
        public void ApplyPatch(string path, IDictionary<string, object> data)
        {
            if (data == null)
            {
                return;
            }

            List<string> basePath = SplitPath(path);
            foreach (KeyValuePair<string, object> item in data)
            {
                var combined = new List<string>(basePath);
                combined.AddRange(SplitPath(item.Key));
                if (combined.Count == 0)
                {
                    continue;
                }

                if (item.Value == null)
                {
                    RemoveAt(combined);
                }
                else
                {
                    SetAt(combined, item.Value);
                }
            }
        }

        // Dictionary root; an empty or non-dictionary tree snapshots as {}.
        public Dictionary<string, object> Snapshot()
        {
            return root as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        // The root node itself, uncopied and of any type. Main thread only; the caller
        // must not mutate the result.
        public object RawRoot => root;

        // Value at a '/'-separated relative path, or null if any segment is missing.
        public object GetAt(string path)
        {
            object current = root;
            foreach (string segment in SplitPath(path))
            {
                if (current is List<object> list)
                {
                    current = IndexKeyed(list);
                }
                if (!(current is Dictionary<string, object> map) || !map.TryGetValue(segment, out current))
                {
                    return null;
                }
            }
            return current;
        }

        // Structural equality over the JSON-shaped values this cache stores.
        public static bool DeepEquals(object a, object b)
        {
            if (a == b)
            {
                return true;
            }
            if (a == null || b == null)
            {
                return false;
            }

            if (a is Dictionary<string, object> da)
            {
                if (!(b is Dictionary<string, object> db) || da.Count != db.Count)
                {
                    return false;
                }
                foreach (KeyValuePair<string, object> kv in da)
                {
                    if (!db.TryGetValue(kv.Key, out object other) || !DeepEquals(kv.Value, other))
                    {
                        return false;
                    }
                }
                return true;
            }

            if (a is List<object> la)
            {
                if (!(b is List<object> lb) || la.Count != lb.Count)
                {
                    return false;
                }
                for (int i = 0; i < la.Count; i++)
                {
                    if (!DeepEquals(la[i], lb[i]))
                    {
                        return false;
                    }
                }
                return true;
            }

            return a.Equals(b);
        }

        // Independent copy of a JSON-shaped value (the same shape Snapshot produces).
        public static object DeepClone(object value)
        {
            switch (value)
            {
                case Dictionary<string, object> dict:
                    var clonedDict = new Dictionary<string, object>(dict.Count);
                    foreach (KeyValuePair<string, object> kv in dict)
                    {
                        clonedDict[kv.Key] = DeepClone(kv.Value);
                    }
                    return clonedDict;
                case List<object> list:
                    var clonedList = new List<object>(list.Count);
                    foreach (object item in list)
                    {
                        clonedList.Add(DeepClone(item));
                    }
                    return clonedList;
                default:
                    return value;
            }
        }

        // True when `ancestor` is at, or an ancestor of, `descendant` in the path tree
        // ("" is the document root — an ancestor of everything).
        internal static bool IsAncestorOrEqual(string ancestor, string descendant)
        {
            if (ancestor.Length == 0 || ancestor == descendant)
            {
                return true;
            }
            return descendant.Length > ancestor.Length
                && descendant.StartsWith(ancestor, StringComparison.Ordinal)
                && descendant[ancestor.Length] == '/';
        }

        // True when either path is at or under the other.
        internal static bool PathsOverlap(string a, string b)
        {
            return IsAncestorOrEqual(a, b) || IsAncestorOrEqual(b, a);
        }

        private static List<string> SplitPath(string path)
        {
            var segments = new List<string>();
            if (string.IsNullOrEmpty(path))
            {
                return segments;
            }

            foreach (string raw in path.Split('/'))
            {
                if (!string.IsNullOrEmpty(raw))
                {
                    segments.Add(raw);
                }
            }
            return segments;
        }

        private void SetAt(List<string> segments, object value)
        {
            Dictionary<string, object> parent = EnsureParentDict(segments);
            parent[segments[segments.Count - 1]] = value;
        }

        private void RemoveAt(List<string> segments)
        {
            var trail = new List<Dictionary<string, object>>(segments.Count);
            if (root is List<object> rootList)
            {
                root = IndexKeyed(rootList);
            }
            Dictionary<string, object> map = root as Dictionary<string, object>;

            // Descend to the final key's parent, collapsing any list hit along the way
            // to its keyed dictionary.
            for (int i = 0; i < segments.Count - 1; i++)
            {
                if (map == null)
                {
                    return;
                }
                trail.Add(map);
                map.TryGetValue(segments[i], out object child);
                if (child is List<object> childList)
                {
                    child = IndexKeyed(childList);
                    map[segments[i]] = child;
                }
                map = child as Dictionary<string, object>;
            }

            if (map == null)
            {
                return;
            }

            map.Remove(segments[segments.Count - 1]);

            // Prune parents that became empty.
            for (int i = trail.Count - 1; i >= 0; i--)
            {
                if (map.Count > 0)
                {
                    return;
                }
                map = trail[i];
                map.Remove(segments[i]);
            }

            // Cleanup may have collapsed the document root itself.
            if (map.Count == 0)
            {
                root = null;
            }
        }

        private Dictionary<string, object> EnsureParentDict(List<string> segments)
        {
            Dictionary<string, object> map = EnsureRootDict();
            for (int i = 0; i < segments.Count - 1; i++)
            {
                map = DescendOrCreate(map, segments[i]);
            }
            return map;
        }

        private static Dictionary<string, object> DescendOrCreate(Dictionary<string, object> node, string key)
        {
            node.TryGetValue(key, out object existing);

            if (existing is Dictionary<string, object> dict)
            {
                return dict;
            }

            // Firebase sends sequential (integer-keyed) children as arrays. Collapse them
            // into string-keyed dictionaries so descending into the array mutates real
            // cache state instead of a detached copy.
            Dictionary<string, object> created = existing is List<object> list
                ? IndexKeyed(list)
                : new Dictionary<string, object>();

            node[key] = created; // overwrite scalar (or missing) parent with dictionary
            return created;
        }

        // Re-keys a sequential Firebase array as a dictionary: index -> string key,
        // nulls (holes) dropped.
        private static Dictionary<string, object> IndexKeyed(List<object> list)
        {
            var map = new Dictionary<string, object>(list.Count);
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null)
                {
                    map[i.ToString(CultureInfo.InvariantCulture)] = list[i];
                }
            }
            return map;
        }

        private Dictionary<string, object> EnsureRootDict()
        {
            if (root is Dictionary<string, object> existing)
            {
                return existing;
            }
            var created = root is List<object> list
                ? IndexKeyed(list)
                : new Dictionary<string, object>();
            root = created;
            return created;
        }
    }
}
