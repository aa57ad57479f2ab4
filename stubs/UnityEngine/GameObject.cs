// Stand-in for the Unity engine: GameObject (components, activity, tags, Find).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        private bool m_ActiveSelf = true;
        private string m_Tag = "Untagged";
        internal SceneData m_Scene;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            base.name = name ?? "";
            bool rect = components != null && components.Contains(typeof(RectTransform));
            m_Transform = rect ? new RectTransform() : new Transform();
            AttachComponent(m_Transform);
            m_Scene = SceneManager.SceneForNewObjects;
            World.AddGameObject(this);
            if (components != null)
                foreach (Type t in components)
                    if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        // Used by the cloner: builds the shell without registering messages yet.
        internal GameObject(string name, bool rectTransform, bool _)
        {
            base.name = name ?? "";
            m_Transform = rectTransform ? new RectTransform() : new Transform();
            AttachComponent(m_Transform);
            m_Scene = SceneManager.SceneForNewObjects;
            World.AddGameObject(this);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public ulong sceneCullingMask => ulong.MaxValue;

        public string tag
        {
            get => m_Tag;
            // This stub accepts any tag string, unlike Unity, which throws for a tag that is not
            // defined in the project's tag list.
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        public Scene scene
        {
            get
            {
                Transform root = m_Transform.root;
                SceneData d = root.m_GameObject.m_Scene;
                return d != null ? d.AsScene() : default;
            }
        }

        internal void MoveToScene(SceneData data)
        {
            Transform root = m_Transform.root;
            root.m_GameObject.m_Scene = data;
        }

        // ---- activity ----
        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        [Obsolete("gameObject.active is obsolete. Use GameObject.SetActive(), GameObject.activeSelf or GameObject.activeInHierarchy.")]
        public bool active { get => activeInHierarchy; set => SetActive(value); }

        internal void SetActiveSilently(bool value) { m_ActiveSelf = value; }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool parentActive = m_Transform.m_Parent == null || m_Transform.m_Parent.m_GameObject.activeInHierarchy;
            m_ActiveSelf = value;
            if (!parentActive) return;
            if (value) Activate(this);
            else Deactivate(this);
        }

        /// <summary>Sends Awake/OnEnable to every component that just became active in the hierarchy.</summary>
        internal static void Activate(GameObject go)
        {
            if (go.m_Destroyed || !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed || !go.activeInHierarchy) continue;
                if (!c.m_AwakeCalled) c.EnsureAwake();
                else if (c is Behaviour b && b.enabled) b.DoEnable();
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) Activate(child.m_GameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            if (go.m_Destroyed) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                if (c is Behaviour b) b.DoDisable();
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) Deactivate(child.m_GameObject);
        }

        // ---- components ----
        internal void AttachComponent(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            c.OnAttached();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null) throw new ArgumentNullException(nameof(componentType));
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType.Name);
                return null;
            }
            if (componentType == typeof(Transform)) return m_Transform;
            if (componentType == typeof(RectTransform))
            {
                if (m_Transform is RectTransform rt) return rt;
                ReplaceTransformWithRect();
                return m_Transform;
            }
            if (componentType.GetCustomAttribute<DisallowMultipleComponent>(true) != null && GetComponent(componentType) != null)
            {
                Debug.LogWarning("Can't add component '" + componentType.Name + "' to " + name + " because such a component is already added to the game object!");
                return null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes<RequireComponent>(true))
                foreach (Type rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null && !rt.IsAbstract) AddComponent(rt);
            Component c = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(c);
            if (activeInHierarchy) c.EnsureAwake();
            return c;
        }

        private void ReplaceTransformWithRect()
        {
            Transform old = m_Transform;
            var rt = new RectTransform();
            rt.m_GameObject = this;
            rt.CopyFrom(old);
            int idx = m_Components.IndexOf(old);
            m_Components[idx] = rt;
            m_Transform = rt;
            old.m_Destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_Components.Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents(Type type, List<Component> results) { results.Clear(); results.AddRange(GetComponents(type)); }

        private IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in m_Transform.m_Children.ToArray())
                foreach (GameObject g in child.m_GameObject.SelfAndDescendants(includeInactive))
                    yield return g;
        }

        private IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) yield return t.m_GameObject;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject g in SelfAndDescendants(includeInactive))
            {
                T c = g.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (GameObject g in SelfAndDescendants(includeInactive))
            {
                Component c = g.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (GameObject g in SelfAndAncestors(includeInactive))
            {
                T c = g.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            foreach (GameObject g in SelfAndAncestors(includeInactive))
            {
                Component c = g.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => SelfAndAncestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }
        public Component[] GetComponentsInParent(Type type) => GetComponentsInParent(type, false);
        public Component[] GetComponentsInParent(Type type, bool includeInactive) => SelfAndAncestors(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();

        // ---- messages ----
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = Messages.SendToObject(this, methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        public void SendMessageUpwards(string methodName) => SendMessageUpwards(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessageUpwards(string methodName, object value) => SendMessageUpwards(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessageUpwards(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            foreach (GameObject g in SelfAndAncestors(false).ToArray()) any |= Messages.SendToObject(g, methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        public void BroadcastMessage(string methodName) => BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void BroadcastMessage(string methodName, object parameter) => BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver);
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
        {
            bool any = false;
            foreach (GameObject g in SelfAndDescendants(false).ToArray()) any |= Messages.SendToObject(g, methodName, parameter);
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
        }

        // ---- find ----
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                bool rooted = name.StartsWith("/");
                string path = name.TrimStart('/');
                foreach (GameObject go in World.GameObjects.ToArray())
                {
                    if (go.m_Destroyed || go.m_Transform.m_Parent != null) continue;
                    string first = path.Split('/')[0];
                    if (go.name != first) continue;
                    string rest = path.Length > first.Length ? path.Substring(first.Length + 1) : "";
                    Transform t = rest.Length == 0 ? go.m_Transform : go.m_Transform.Find(rest);
                    if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
                }
                if (rooted) return null;
                foreach (GameObject go in World.GameObjects.ToArray())
                {
                    if (go.m_Destroyed || !go.activeInHierarchy) continue;
                    Transform t = go.m_Transform.Find(path);
                    if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
                }
                return null;
            }
            foreach (GameObject go in World.GameObjects.ToArray())
                if (!go.m_Destroyed && go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// A tag that is not defined finds nothing and gives null (or an empty array below) in this
        /// stub, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in World.GameObjects.ToArray())
                if (!go.m_Destroyed && go.m_Tag == tag && go.activeInHierarchy) return go;
            return null;
        }
        public static GameObject[] FindGameObjectsWithTag(string tag)
            => World.GameObjects.Where(go => !go.m_Destroyed && go.m_Tag == tag && go.activeInHierarchy).ToArray();

        // ---- destruction ----
        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            bool wasActive = activeInHierarchy;
            Transform parentBefore = m_Transform.m_Parent;
            // children first are deactivated with the parent; Unity sends OnDisable then OnDestroy to every component.
            if (wasActive) Deactivate(this);
            DestroyHierarchySilently(this);
            if (parentBefore != null) Transform.SendToBehaviours(parentBefore, "OnTransformChildrenChanged", false);
        }

        private static void DestroyHierarchySilently(GameObject go)
        {
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                DestroyHierarchySilently(child.m_GameObject);
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                if (c.m_AwakeCalled) Messages.Send(c, "OnDestroy");
                (c as MonoBehaviour)?.StopEverything();
                World.Behaviours.Remove(c as MonoBehaviour);
                c.OnDestroyedByEngine();
                c.m_Destroyed = true;
            }
            if (go.m_Transform.m_Parent != null)
            {
                go.m_Transform.m_Parent.m_Children.Remove(go.m_Transform);
                go.m_Transform.m_Parent = null;
            }
            World.GameObjects.Remove(go);
            go.m_Destroyed = true;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            PrimitiveShapes.Populate(go, type);
            return go;
        }
    }
}
