// Stand-in for the Unity engine: yield instructions, Coroutine, AsyncOperation and the coroutine/Invoke schedulers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntilTime = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) Reset();
                return wait;
            }
        }
        public override void Reset() { m_WaitUntilTime = -1f; }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal string m_MethodName;
        internal bool m_Done;
        // what it waits for
        internal int m_Kind; // 0 = next frame, 1 = seconds, 2 = end of frame, 3 = fixed update, 4 = coroutine, 5 = async op
        internal int m_YieldFrame;
        internal double m_ResumeTime;
        internal object m_WaitOn;
        internal bool m_YieldedInEndOfFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator root, string methodName)
        {
            m_Owner = owner;
            m_Root = root;
            m_MethodName = methodName;
            m_Stack.Push(root);
        }

        internal void Stop()
        {
            m_Done = true;
            m_Stack.Clear();
        }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        private bool m_IsDone;
        private float m_Progress;
        private Action<AsyncOperation> m_Completed;

        public bool isDone => m_IsDone;
        public float progress { get => m_IsDone ? 1f : m_Progress; internal set => m_Progress = value; }
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_IsDone) value?.Invoke(this);
                else m_Completed += value;
            }
            remove { m_Completed -= value; }
        }

        /// <summary>Marks the operation done and fires <see cref="completed"/> on the engine's main loop.</summary>
        internal void MarkDone()
        {
            if (m_IsDone) return;
            m_Progress = 1f;
            EngineLoop.Post(() =>
            {
                if (m_IsDone) return;
                m_IsDone = true;
                Action<AsyncOperation> c = m_Completed;
                m_Completed = null;
                c?.Invoke(this);
            });
        }

        /// <summary>Marks the operation done at once (caller is on the main loop).</summary>
        internal void MarkDoneNow()
        {
            if (m_IsDone) return;
            m_Progress = 1f;
            m_IsDone = true;
            Action<AsyncOperation> c = m_Completed;
            m_Completed = null;
            c?.Invoke(this);
        }
    }

    internal static class CoroutineRunner
    {
        internal static readonly List<Coroutine> Active = new List<Coroutine>();
        internal static bool InEndOfFrame;

        internal static void Start(Coroutine co)
        {
            Active.Add(co);
            Step(co);
        }

        internal static void Clear() { foreach (var c in Active) c.Stop(); Active.Clear(); }

        private static bool OwnerGone(Coroutine co)
            => co.m_Owner == null ? false : (co.m_Owner.m_Destroyed || (co.m_Owner.m_GameObject != null && !co.m_Owner.m_GameObject.activeInHierarchy));

        /// <summary>Runs the coroutine until its next wait.</summary>
        internal static void Step(Coroutine co)
        {
            int guard = 0;
            while (!co.m_Done)
            {
                if (OwnerGone(co)) { Finish(co); return; }
                if (co.m_Stack.Count == 0) { Finish(co); return; }
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, co.m_Owner);
                    Finish(co);
                    return;
                }
                if (co.m_Done) return; // stopped from inside
                if (!moved) { co.m_Stack.Pop(); continue; }
                object y = top.Current;
                // After 100000 resumptions in one call, this stub parks the coroutine until the
                // next frame so an endless chain of finished or nested yields cannot stall the
                // loop, whereas Unity has no such cap.
                if (++guard > 100000) { co.m_Kind = 0; co.m_YieldFrame = Time.frameCount; return; }
                switch (y)
                {
                    case null:
                        co.m_Kind = 0; co.m_YieldFrame = Time.frameCount; return;
                    case IEnumerator nested:
                        co.m_Stack.Push(nested); continue;
                    case Coroutine other:
                        if (other.m_Done) continue;
                        co.m_Kind = 4; co.m_WaitOn = other; return;
                    case WaitForSeconds w:
                        co.m_Kind = 1; co.m_ResumeTime = Time.timeAsDouble + w.m_Seconds; co.m_YieldFrame = Time.frameCount; return;
                    case WaitForEndOfFrame _:
                        co.m_Kind = 2; co.m_YieldFrame = Time.frameCount; co.m_YieldedInEndOfFrame = InEndOfFrame; return;
                    case WaitForFixedUpdate _:
                        co.m_Kind = 3; co.m_YieldFrame = Time.frameCount; return;
                    case AsyncOperation op:
                        if (op.isDone) continue;
                        co.m_Kind = 5; co.m_WaitOn = op; return;
                    default:
                        co.m_Kind = 0; co.m_YieldFrame = Time.frameCount; return;
                }
            }
        }

        private static void Finish(Coroutine co)
        {
            co.Stop();
            Active.Remove(co);
            co.m_Owner?.m_Coroutines.Remove(co);
        }

        /// <summary>Resumes coroutines waiting in the given phase (0 = after Update, 2 = end of frame, 3 = after FixedUpdate).</summary>
        internal static void Run(int phase)
        {
            InEndOfFrame = phase == 2;
            foreach (Coroutine co in Active.ToArray())
            {
                if (co.m_Done) { Active.Remove(co); continue; }
                if (OwnerGone(co)) { Finish(co); continue; }
                bool resume = false;
                switch (co.m_Kind)
                {
                    case 0: resume = phase == 0 && Time.frameCount > co.m_YieldFrame; break;
                    case 1: resume = phase == 0 && Time.frameCount > co.m_YieldFrame && Time.timeAsDouble >= co.m_ResumeTime - 1e-6; break;
                    case 2: resume = phase == 2 && (Time.frameCount > co.m_YieldFrame || !co.m_YieldedInEndOfFrame); break;
                    case 3: resume = phase == 3 && Time.frameCount >= co.m_YieldFrame; break;
                    case 4: resume = phase == 0 && ((Coroutine)co.m_WaitOn).m_Done; break;
                    case 5: resume = phase == 0 && ((AsyncOperation)co.m_WaitOn).isDone; break;
                }
                if (resume)
                {
                    co.m_WaitOn = null;
                    Step(co);
                    if (co.m_Done) Finish(co);
                }
            }
            InEndOfFrame = false;
        }
    }

    internal static class InvokeScheduler
    {
        private sealed class Entry
        {
            public MonoBehaviour Owner;
            public string Method;
            public double Time;
            public float Repeat;
            public bool Cancelled;
        }

        private static readonly List<Entry> s_Entries = new List<Entry>();

        internal static void Add(MonoBehaviour owner, string method, float time, float repeat)
        {
            if (owner.m_Destroyed) return;
            s_Entries.Add(new Entry { Owner = owner, Method = method, Time = UnityEngine.Time.timeAsDouble + Math.Max(0f, time), Repeat = repeat });
        }

        internal static void Cancel(MonoBehaviour owner, string method)
        {
            foreach (Entry e in s_Entries.ToArray())
                if (ReferenceEquals(e.Owner, owner) && (method == null || e.Method == method)) { e.Cancelled = true; s_Entries.Remove(e); }
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method)
        {
            foreach (Entry e in s_Entries)
                if (ReferenceEquals(e.Owner, owner) && (method == null || e.Method == method)) return true;
            return false;
        }

        internal static void Clear() => s_Entries.Clear();

        internal static void Run()
        {
            double now = UnityEngine.Time.timeAsDouble;
            foreach (Entry e in s_Entries.ToArray())
            {
                if (e.Cancelled) continue;
                if (e.Owner.m_Destroyed) { s_Entries.Remove(e); continue; }
                if (now + 1e-6 < e.Time) continue;
                if (e.Owner.m_GameObject != null && !e.Owner.m_GameObject.activeInHierarchy) continue;
                if (e.Repeat > 0f) e.Time += e.Repeat; else s_Entries.Remove(e);
                MethodInfo m = Messages.FindMethod(e.Owner.GetType(), e.Method, 0);
                if (m == null)
                {
                    Debug.LogError("Trying to Invoke method: " + e.Owner.GetType().Name + "." + e.Method + " couldn't be called.");
                    continue;
                }
                Messages.InvokeMethod(e.Owner, m, null);
            }
        }
    }
}
