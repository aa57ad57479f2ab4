// Stand-in for the Unity engine: MonoBehaviour (script components: coroutines, Invoke, messages).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_Started;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public bool useGUILayout { get; set; } = true;
        public bool runInEditMode { get; set; }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed) return null;
            if (m_GameObject != null && !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine, null);
            m_Coroutines.Add(co);
            CoroutineRunner.Start(co);
            return co;
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = Messages.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            if (m == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            object r = m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
            if (!(r is IEnumerator e)) return null;
            Coroutine co = StartCoroutine(e);
            if (co != null) co.m_MethodName = methodName;
            return co;
        }

        [Obsolete("StartCoroutine_Auto has been deprecated. Use StartCoroutine instead")]
        public Coroutine StartCoroutine_Auto(IEnumerator routine) => StartCoroutine(routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
            m_Coroutines.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine == null) return;
            foreach (Coroutine co in m_Coroutines.ToArray())
                if (ReferenceEquals(co.m_Root, routine)) StopCoroutine(co);
        }

        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine co in m_Coroutines.ToArray())
                if (co.m_MethodName == methodName) StopCoroutine(co);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_Coroutines.ToArray()) co.Stop();
            m_Coroutines.Clear();
        }

        // ---- Invoke ----
        public void Invoke(string methodName, float time) => InvokeScheduler.Add(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (repeatRate <= 0.00001f && repeatRate != 0f) throw new UnityException("Invoke repeat rate has to be larger than 0.00001F");
            InvokeScheduler.Add(this, methodName, time, repeatRate);
        }
        public void CancelInvoke() => InvokeScheduler.Cancel(this, null);
        public void CancelInvoke(string methodName) => InvokeScheduler.Cancel(this, methodName);
        public bool IsInvoking() => InvokeScheduler.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => InvokeScheduler.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);

        internal void StopEverything()
        {
            StopAllCoroutines();
            InvokeScheduler.Cancel(this, null);
        }

        internal override void OnAttached()
        {
            World.AddBehaviour(this);
        }
    }
}
