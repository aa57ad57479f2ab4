// Stand-in for the Unity engine: the engine's registry of live objects, message dispatch by name and the Instantiate copier.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>What the engine keeps of the live world: game objects in creation order, behaviours, loose objects.</summary>
    internal static class World
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> LooseObjects = new List<Object>();

        internal static void AddGameObject(GameObject go) => GameObjects.Add(go);
        internal static void AddBehaviour(MonoBehaviour mb) => Behaviours.Add(mb);
        internal static void AddLoose(Object o) => LooseObjects.Add(o);

        internal static void Clear()
        {
            GameObjects.Clear();
            Behaviours.Clear();
            LooseObjects.Clear();
        }
    }

    /// <summary>Calls engine messages (Awake, Start, Update, ...) by name, private ones too, as the engine does.</summary>
    internal static class Messages
    {
        private static readonly ConcurrentDictionary<(Type, string, int), MethodInfo> s_Cache = new ConcurrentDictionary<(Type, string, int), MethodInfo>();
        private static readonly ConcurrentDictionary<Type, int> s_Order = new ConcurrentDictionary<Type, int>();

        internal static MethodInfo FindMethod(Type type, string name, int paramCount)
        {
            return s_Cache.GetOrAdd((type, name, paramCount), key =>
            {
                for (Type t = key.Item1; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != key.Item2 || m.IsGenericMethodDefinition || m.IsAbstract) continue;
                        if (m.GetParameters().Length == key.Item3) return m;
                    }
                }
                return null;
            });
        }

        internal static bool Has(Object target, string name) => FindMethod(target.GetType(), name, 0) != null;

        internal static int ExecutionOrder(Type t)
            => s_Order.GetOrAdd(t, x => x.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0);

        /// <summary>Sends a parameterless message; an IEnumerator result is started as a coroutine (as the engine does for Start).</summary>
        internal static void Send(Object target, string name)
        {
            if ((object)target == null || target.m_Destroyed) return;
            MethodInfo m = FindMethod(target.GetType(), name, 0);
            if (m == null) return;
            InvokeMethod(target, m, null);
        }

        internal static void Send(Object target, string name, object arg)
        {
            if ((object)target == null || target.m_Destroyed) return;
            MethodInfo m = FindMethod(target.GetType(), name, 1);
            if (m == null) return;
            InvokeMethod(target, m, new[] { arg });
        }

        internal static void InvokeMethod(Object target, MethodInfo m, object[] args)
        {
            try
            {
                object r = m.Invoke(target, args);
                // Any message whose result is an IEnumerator is started as a coroutine here. Unity
                // does this only for messages that may be coroutines, such as Start, and logs an
                // error for Awake or Update.
                if (r is IEnumerator e && target is MonoBehaviour mb && !mb.m_Destroyed && (mb.m_GameObject == null || mb.m_GameObject.activeInHierarchy))
                    mb.StartCoroutine(e);
            }
            catch (TargetInvocationException tie)
            {
                Debug.LogException(tie.InnerException ?? tie, target);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target);
            }
        }

        /// <summary>SendMessage: every MonoBehaviour on the object with a method of that name.</summary>
        internal static bool SendToObject(GameObject go, string name, object value)
        {
            bool any = false;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || c.m_Destroyed) continue;
                MethodInfo m = value != null ? FindMethod(c.GetType(), name, 1) : null;
                if (m == null) m = FindMethod(c.GetType(), name, 0);
                if (m == null && value == null) m = FindMethod(c.GetType(), name, 1);
                if (m == null) continue;
                any = true;
                int n = m.GetParameters().Length;
                InvokeMethod(c, m, n == 0 ? null : new[] { value });
            }
            return any;
        }

        internal static void Clear() { }
    }

    /// <summary>Copies game objects (with components, their serialized field values and children) as Instantiate does.</summary>
    internal static class Cloner
    {
        internal static object MemberwiseCloneWithNewId(Object o)
        {
            Object copy = (Object)Activator.CreateInstance(o.GetType(), true);
            CopyAllFields(o, copy, o.GetType());
            return copy;
        }

        private static void CopyAllFields(object from, object to, Type type)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(to, f.GetValue(from));
        }

        internal static Object CloneLooseObject(Object original)
        {
            Object copy = original.CloneForInstantiate();
            if (copy is ScriptableObject so)
            {
                World.AddLoose(so);
                Messages.Send(so, "Awake");
                Messages.Send(so, "OnEnable");
            }
            return copy;
        }

        internal static GameObject CloneGameObject(GameObject src, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = BuildShell(src, map);
            clone.name = src.name + "(Clone)";
            // copy field values once every clone exists, so references inside the copied hierarchy point at the copies
            foreach (var pair in map.ToArray())
                if (pair.Key is Component sc && !(sc is Transform)) CopySerialized(sc, pair.Value, map);
            Transform t = clone.m_Transform;
            SceneManagement.SceneData scene = parent != null ? parent.root.m_GameObject.m_Scene : SceneManagement.SceneManager.SceneForNewObjects;
            clone.m_Scene = scene;
            if (position.HasValue)
            {
                if (parent != null) t.SetParentSilently(parent);
                t.position = position.Value;
                t.rotation = rotation ?? Quaternion.identity;
            }
            else if (parent != null)
            {
                if (worldPositionStays)
                {
                    Vector3 wp = src.m_Transform.position; Quaternion wr = src.m_Transform.rotation; Vector3 ws = src.m_Transform.lossyScale;
                    t.SetParentSilently(parent);
                    t.rotation = wr;
                    Vector3 ps = parent.lossyScale;
                    t.m_LocalScale = new Vector3(ps.x == 0 ? 0 : ws.x / ps.x, ps.y == 0 ? 0 : ws.y / ps.y, ps.z == 0 ? 0 : ws.z / ps.z);
                    t.position = wp;
                }
                else t.SetParentSilently(parent);
            }
            if (clone.activeInHierarchy) GameObject.Activate(clone);
            return clone;
        }

        private static GameObject BuildShell(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.m_Transform is RectTransform, true);
            go.SetActiveSilently(src.activeSelf);
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            Transform st = src.m_Transform, tt = go.m_Transform;
            map[st] = tt;
            tt.m_LocalRotation = st.m_LocalRotation;
            tt.m_LocalScale = st.m_LocalScale;
            if (st is RectTransform srt && tt is RectTransform trt) trt.CopyRectState(srt);
            else tt.m_LocalPosition = st.m_LocalPosition;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)nc).SetEnabledSilently(b.enabled);
                go.AttachComponent(nc);
                map[c] = nc;
            }
            foreach (Transform child in st.m_Children)
            {
                if (child.m_Destroyed) continue;
                GameObject cc = BuildShell(child.m_GameObject, map);
                cc.m_Transform.m_Parent = tt;
                tt.m_Children.Add(cc.m_Transform);
                cc.m_Transform.CopyLocalPositionFrom(child);
            }
            return go;
        }

        private static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral) return false;
            if (f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (f.IsPublic) return true;
            return f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true);
        }

        private static void CopySerialized(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerializedField(f) && !IsStandInType(t)) continue;
                    if (f.IsInitOnly || f.IsStatic) continue;
                    object v = f.GetValue(from);
                    // Unity serializes no dictionary: the copy keeps the one its own field initializer made.
                    if (v is IDictionary && !IsStandInType(t)) continue;
                    try { f.SetValue(to, CopyValue(v, f.FieldType, map, 0, f.IsDefined(typeof(SerializeReference), true))); }
                    catch (ArgumentException) { }
                }
            }
        }

        // Stand-in base classes (in this assembly) keep their state in private fields: copy them all.
        private static bool IsStandInType(Type t) => t.Assembly == typeof(Object).Assembly;

        /// <summary>A [SerializeReference] field's objects (<paramref name="byReference"/>) are copied whatever their class, as managed references are.</summary>
        private static object CopyValue(object v, Type declared, Dictionary<Object, Object> map, int depth, bool byReference = false)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out Object mapped) ? mapped : uo;
            Type vt = v.GetType();
            if (vt.IsPrimitive || vt.IsEnum || v is string || v is decimal) return v;
            if (depth > 10) return v;
            // The clone shares the original's delegate. Unity serializes no delegate, so there the
            // clone keeps the value its own initializer gives.
            if (v is Delegate) return v;
            if (vt.IsArray)
            {
                var arr = (Array)v;
                var na = Array.CreateInstance(vt.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) na.SetValue(CopyValue(arr.GetValue(i), vt.GetElementType(), map, depth + 1), i);
                return na;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)v;
                var nl = (IList)Activator.CreateInstance(vt);
                Type et = vt.GetGenericArguments()[0];
                foreach (object e in list) nl.Add(CopyValue(e, et, map, depth + 1, byReference));
                return nl;
            }
            if (vt.IsValueType)
            {
                if (vt.IsGenericType || vt.Namespace == "UnityEngine") return v;
                object boxed = v;
                CopyNested(v, boxed, vt, map, depth);
                return boxed;
            }
            if ((byReference || vt.IsDefined(typeof(SerializableAttribute), false)) && !(v is IDictionary) && vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                object n;
                try { n = Activator.CreateInstance(vt, true); }
                catch { return v; }
                CopyNested(v, n, vt, map, depth);
                return n;
            }
            // An object of a class without [Serializable] is handed over as it is, so original and
            // clone share it. Unity does not serialize such a field and leaves the clone's own
            // value.
            return v;
        }

        private static void CopyNested(object from, object to, Type type, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsStatic || f.IsInitOnly) continue;
                    object v = f.GetValue(from);
                    object nv = IsSerializedField(f) ? CopyValue(v, f.FieldType, map, depth + 1) : v;
                    f.SetValue(to, nv);
                }
        }
    }
}
