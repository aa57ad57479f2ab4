// Stand-in for the Unity engine: Object (base of every engine object): names, ids, Destroy, Instantiate, Find*, the null rules.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        private static int s_NextInstanceId = 0;
        private readonly int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_PendingDestroy;

        public Object()
        {
            m_InstanceID = System.Threading.Interlocked.Decrement(ref s_NextInstanceId);
        }

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;


        public static implicit operator bool(Object exists) => !IsNullOrDestroyed(exists);

        private static bool IsNullOrDestroyed(Object o) => (object)o == null || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null, yNull = (object)y == null;
            if (xNull && yNull) return true;
            if (yNull) return x.m_Destroyed;
            if (xNull) return y.m_Destroyed;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            if (other == null) return m_Destroyed;
            return false;
        }

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNullOrDestroyed(obj)) return;
            if (t > 0f) { EngineLoop.ScheduleDestroy(obj, Time.time + t); return; }
            if (obj.m_PendingDestroy) return;
            obj.m_PendingDestroy = true;
            EngineLoop.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// This stub ignores allowDestroyingAssets and destroys whatever it is given. Unity refuses
        /// to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNullOrDestroyed(obj)) return;
            obj.DestroyNow();
        }

        public static void DestroyObject(Object obj) => Destroy(obj);
        public static void DestroyObject(Object obj, float t) => Destroy(obj, t);

        /// <summary>Runs the destruction of this object at once (messages, removal from the world).</summary>
        internal virtual void DestroyNow()
        {
            if (m_Destroyed) return;
            OnDestroyedByEngine();
            m_Destroyed = true;
        }

        /// <summary>Hook for subclasses (other stand-ins) to release what they hold when destroyed.</summary>
        internal virtual void OnDestroyedByEngine() { }

        // ---- DontDestroyOnLoad ----
        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNullOrDestroyed(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.MoveToScene(SceneManagement.SceneManager.DontDestroyOnLoadSceneData);
        }

        // ---- Instantiate ----
        public static Object Instantiate(Object original) => CloneObject(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => CloneObject(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => CloneObject(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => CloneObject(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => CloneObject(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, true, position, rotation);

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNullOrDestroyed(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                GameObject srcGo = original as GameObject ?? ((Component)original).gameObject;
                GameObject clone = Cloner.CloneGameObject(srcGo, parent, worldPositionStays, position, rotation);
                if (original is GameObject) return clone;
                int idx = srcGo.m_Components.IndexOf((Component)original);
                return clone.m_Components[idx];
            }
            Object copy = Cloner.CloneLooseObject(original);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>Makes a plain copy of a non-GameObject object; stand-ins may override for their own state.</summary>
        internal virtual Object CloneForInstantiate()
        {
            return (Object)Cloner.MemberwiseCloneWithNewId(this);
        }

        internal Object MemberwiseCloneRaw() => (Object)MemberwiseClone();

        // ---- Find ----
        public static T FindObjectOfType<T>() where T : Object => (T)FindFirst(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindFirst(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => FindFirst(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindFirst(type, includeInactive);
        public static T FindFirstObjectByType<T>() where T : Object => (T)FindFirst(typeof(T), false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)FindFirst(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        public static Object FindFirstObjectByType(Type type) => FindFirst(type, false);
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive) => FindFirst(type, findObjectsInactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => (T)FindFirst(typeof(T), false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)FindFirst(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        public static Object FindAnyObjectByType(Type type) => FindFirst(type, false);
        public static Object FindAnyObjectByType(Type type, FindObjectsInactive findObjectsInactive) => FindFirst(type, findObjectsInactive == FindObjectsInactive.Include);

        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindAll(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => FindAll(type, includeInactive).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Sort(FindAll(typeof(T), false), sortMode).Cast<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Sort(FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include), sortMode).Cast<T>().ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Sort(FindAll(type, false), sortMode).ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => Sort(FindAll(type, findObjectsInactive == FindObjectsInactive.Include), sortMode).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindAll(typeof(T), true).Cast<T>().ToArray();

        private static IEnumerable<Object> Sort(List<Object> list, FindObjectsSortMode mode)
            => mode == FindObjectsSortMode.InstanceID ? list.OrderBy(o => o.GetInstanceID()) : (IEnumerable<Object>)list;

        private static Object FindFirst(Type type, bool includeInactive)
        {
            foreach (Object o in EnumerateLive(type, includeInactive)) return o;
            return null;
        }

        internal static List<Object> FindAll(Type type, bool includeInactive) => EnumerateLive(type, includeInactive).ToList();

        internal static IEnumerable<Object> EnumerateLive(Type type, bool includeInactive)
        {
            if (type == typeof(GameObject))
            {
                foreach (GameObject go in World.GameObjects.ToArray())
                    if (!go.m_Destroyed && (includeInactive || go.activeInHierarchy)) yield return go;
                yield break;
            }
            bool componentish = typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(Object);
            if (componentish)
            {
                foreach (GameObject go in World.GameObjects.ToArray())
                {
                    if (go.m_Destroyed || !(includeInactive || go.activeInHierarchy)) continue;
                    if (type == typeof(Object)) yield return go;
                    foreach (Component c in go.m_Components.ToArray())
                        if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            }
            if (!typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject))
            {
                foreach (Object o in World.LooseObjects.ToArray())
                    if (!o.m_Destroyed && type.IsInstanceOfType(o)) yield return o;
            }
        }
    }

    public partial class UnityException : Exception
    {
        public UnityException() : base("A Unity Runtime error occurred!") { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception innerException) : base(message, innerException) { }
    }

    public partial class MissingReferenceException : Exception
    {
        public MissingReferenceException() : base("A Unity Runtime error occurred!") { }
        public MissingReferenceException(string message) : base(message) { }
        public MissingReferenceException(string message, Exception innerException) : base(message, innerException) { }
    }

    public partial class MissingComponentException : Exception
    {
        public MissingComponentException() : base("A Unity Runtime error occurred!") { }
        public MissingComponentException(string message) : base(message) { }
        public MissingComponentException(string message, Exception innerException) : base(message, innerException) { }
    }

    public partial class UnassignedReferenceException : Exception
    {
        public UnassignedReferenceException() : base("A Unity Runtime error occurred!") { }
        public UnassignedReferenceException(string message) : base(message) { }
        public UnassignedReferenceException(string message, Exception innerException) : base(message, innerException) { }
    }
}
