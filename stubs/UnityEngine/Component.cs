// Stand-in for the Unity engine: Component and Behaviour (parts attached to a GameObject).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_AwakeCalled;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        public override string name
        {
            get => m_GameObject != null ? m_GameObject.name : base.name;
            set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; }
        }

        public string tag
        {
            get => m_GameObject.tag;
            set => m_GameObject.tag = value;
        }

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => m_GameObject.GetComponentInChildren(t);
        public Component GetComponentInChildren(Type t, bool includeInactive) => m_GameObject.GetComponentInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t) => m_GameObject.GetComponentInParent(t);
        public Component GetComponentInParent(Type t, bool includeInactive) => m_GameObject.GetComponentInParent(t, includeInactive);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public void GetComponents(Type type, List<Component> results) => m_GameObject.GetComponents(type, results);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type t) => m_GameObject.GetComponentsInChildren(t);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive) => m_GameObject.GetComponentsInChildren(t, includeInactive);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInParent(includeInactive, results);
        public Component[] GetComponentsInParent(Type t) => m_GameObject.GetComponentsInParent(t);
        public Component[] GetComponentsInParent(Type t, bool includeInactive) => m_GameObject.GetComponentsInParent(t, includeInactive);

        public void SendMessage(string methodName) => m_GameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_GameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, SendMessageOptions options) => m_GameObject.SendMessage(methodName, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GameObject.SendMessage(methodName, value, options);
        public void SendMessageUpwards(string methodName) => m_GameObject.SendMessageUpwards(methodName);
        public void SendMessageUpwards(string methodName, object value) => m_GameObject.SendMessageUpwards(methodName, value);
        public void SendMessageUpwards(string methodName, object value, SendMessageOptions options) => m_GameObject.SendMessageUpwards(methodName, value, options);
        public void BroadcastMessage(string methodName) => m_GameObject.BroadcastMessage(methodName);
        public void BroadcastMessage(string methodName, object parameter) => m_GameObject.BroadcastMessage(methodName, parameter);
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options) => m_GameObject.BroadcastMessage(methodName, parameter, options);

        /// <summary>Whether this component counts as enabled for messages (Behaviours can be switched off).</summary>
        internal virtual bool IsEnabledForMessages => true;

        /// <summary>Called once the component is attached to its GameObject (before Awake).</summary>
        internal virtual void OnAttached() { }

        /// <summary>Awake (+ OnEnable) the first time this component is on an active object.</summary>
        internal void EnsureAwake()
        {
            if (m_AwakeCalled || m_Destroyed) return;
            m_AwakeCalled = true;
            Messages.Send(this, "Awake");
            if (!m_Destroyed && this is Behaviour b && b.enabled && m_GameObject != null && m_GameObject.activeInHierarchy)
                b.DoEnable();
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (this is Transform && m_GameObject != null && !m_GameObject.m_Destroyed)
            {
                Debug.LogError("Destroying the Transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            GameObject go = m_GameObject;
            if (go != null && go.activeInHierarchy && m_AwakeCalled)
            {
                if (this is Behaviour b) b.DoDisable();
            }
            if (m_AwakeCalled) Messages.Send(this, "OnDestroy");
            (this as MonoBehaviour)?.StopEverything();
            if (go != null) go.m_Components.Remove(this);
            World.Behaviours.Remove(this as MonoBehaviour);
            base.DestroyNow();
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public partial class Behaviour : Component
    {
        private bool m_Enabled = true;
        internal bool m_EnabledCalled;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy) return;
                if (!m_AwakeCalled) { if (value) EnsureAwake(); return; }
                if (value) DoEnable(); else DoDisable();
            }
        }

        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        internal override bool IsEnabledForMessages => m_Enabled;

        internal void SetEnabledSilently(bool value) { m_Enabled = value; }

        internal bool DoEnable()
        {
            if (m_EnabledCalled || m_Destroyed) return false;
            m_EnabledCalled = true;
            Messages.Send(this, "OnEnable");
            return true;
        }

        internal void DoDisable()
        {
            if (!m_EnabledCalled || m_Destroyed) return;
            m_EnabledCalled = false;
            Messages.Send(this, "OnDisable");
        }
    }
}
