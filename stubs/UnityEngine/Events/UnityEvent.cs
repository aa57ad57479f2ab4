// Stand-in for the Unity engine: UnityEvent / UnityAction (listeners added in code and invoked in order).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public enum PersistentListenerMode { EventDefined, Void, Object, Int, Float, String, Bool }
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    [Serializable]
    public abstract partial class UnityEventBase : ISerializationCallbackReceiver
    {
        internal readonly List<Delegate> m_Calls = new List<Delegate>();

        protected void AddCall(Delegate d) { if (d != null) m_Calls.Add(d); }
        protected void RemoveCall(Delegate d)
        {
            if (d == null) return;
            for (int i = m_Calls.Count - 1; i >= 0; i--)
                if (Equals(m_Calls[i], d)) m_Calls.RemoveAt(i);
        }
        protected Delegate[] Calls() => m_Calls.ToArray();

        public void RemoveAllListeners() => m_Calls.Clear();
        /// <summary>
        /// This stub keeps no listeners set in the Inspector, so the count is always 0 and the
        /// persistent accessors return empty values, while Unity counts and serializes those
        /// listeners.
        /// </summary>
        public int GetPersistentEventCount() => 0;
        public string GetPersistentMethodName(int index) => "";
        public Object GetPersistentTarget(int index) => null;
        public void SetPersistentListenerState(int index, UnityEventCallState state) { }
        public UnityEventCallState GetPersistentListenerState(int index) => UnityEventCallState.RuntimeOnly;
        public static MethodInfo GetValidMethodInfo(object obj, string functionName, Type[] argumentTypes)
            => obj?.GetType().GetMethod(functionName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, argumentTypes, null);
        void ISerializationCallbackReceiver.OnBeforeSerialize() { }
        void ISerializationCallbackReceiver.OnAfterDeserialize() { }
        public override string ToString() => base.ToString() + " " + GetType().FullName;

        internal static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke()
        {
            foreach (Delegate d in Calls()) ((UnityAction)d)();
        }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Calls()) ((UnityAction<T0>)d)(arg0);
        }
    }

    [Serializable]
    public partial class UnityEvent<T0, T1> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (Delegate d in Calls()) ((UnityAction<T0, T1>)d)(arg0, arg1);
        }
    }

    [Serializable]
    public partial class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1, T2> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2)
        {
            foreach (Delegate d in Calls()) ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2);
        }
    }

    [Serializable]
    public partial class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3)
        {
            foreach (Delegate d in Calls()) ((UnityAction<T0, T1, T2, T3>)d)(arg0, arg1, arg2, arg3);
        }
    }
}
