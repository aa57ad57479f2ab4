// Stand-in for the Unity engine: the player loop the engine keeps inside itself, opened for host/ and tests.
// EngineLoop.Tick(dt) runs one frame; EngineLoop.Reset() clears the world; EngineLoop.QuitRequested tells host/ to stop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        private static readonly object s_PostLock = new object();
        private static List<Action> s_Posted = new List<Action>();
        private static readonly List<Object> s_DestroyQueue = new List<Object>();
        private static readonly List<KeyValuePair<double, Object>> s_TimedDestroys = new List<KeyValuePair<double, Object>>();
        private static bool s_QuitPending;

        /// <summary>True while a frame is running.</summary>
        public static bool InFrame { get; private set; }

        /// <summary>Set once Application.Quit went through (OnApplicationQuit was sent); host/ stops its loop when it sees it.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>The exit code passed to Application.Quit.</summary>
        public static int ExitCode { get; private set; }

        /// <summary>For other stand-ins that advance with the frames (audio, animation...): raised once a frame, before Update.</summary>
        internal static event Action Frame;

        /// <summary>The thread that runs the frames (the engine's main thread).</summary>
        internal static int MainThreadId = -1;

        internal static bool OnMainThread => MainThreadId == -1 || MainThreadId == Environment.CurrentManagedThreadId;

        internal static bool QuietLog = Environment.GetEnvironmentVariable("UNITY_QUIET_LOG") == "1";

        /// <summary>Runs one frame: advances Time by deltaTime (real seconds; scaled by Time.timeScale), then
        /// FixedUpdate steps, Start for new behaviours, Update, Invoke, coroutines, LateUpdate, end-of-frame coroutines and deferred Destroy.</summary>
        public static void Tick(float deltaTime)
        {
            if (InFrame) throw new InvalidOperationException("EngineLoop.Tick called from inside a frame.");
            InFrame = true;
            MainThreadId = Environment.CurrentManagedThreadId;
            var syncScope = EngineSynchronizationContext.Enter();
            try
            {
                if (Time.captureDeltaTime > 0f) deltaTime = Time.captureDeltaTime;
                if (deltaTime < 0f) deltaTime = 0f;
                float scaled = Math.Min(deltaTime, Time.maximumDeltaTime) * Time.timeScale;
                Time.s_FrameCount++;
                Time.s_UnscaledDeltaTime = deltaTime;
                Time.s_DeltaTime = scaled;
                Time.s_SmoothDeltaTime = Time.s_FrameCount == 1 ? scaled : Time.s_SmoothDeltaTime * 0.8f + scaled * 0.2f;
                Time.s_UnscaledTime += deltaTime;
                Time.s_RealTime += deltaTime;
                Time.s_Time += scaled;
                Input.BeginFrame();

                FlushDestroyQueue();
                RunPosted();
                SceneManagement.SceneManager.ProcessPending();
                LowLevel.PlayerLoop.RunPhase(typeof(PlayerLoop.TimeUpdate));
                LowLevel.PlayerLoop.RunPhase(typeof(PlayerLoop.Initialization));
                LowLevel.PlayerLoop.RunPhase(typeof(PlayerLoop.EarlyUpdate));

                // fixed steps
                int steps = 0;
                float fdt = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 0.02f;
                while (Time.s_FixedTime + fdt <= Time.s_Time + 1e-7 && steps < 50)
                {
                    steps++;
                    Time.s_FixedTime += fdt;
                    Time.s_FixedUnscaledTime += Time.timeScale > 0f ? fdt / Time.timeScale : fdt;
                    Time.s_InFixedStep = true;
                    try
                    {
                        LowLevel.PlayerLoop.RunPhase(typeof(PlayerLoop.FixedUpdate));
                        SendToBehaviours("FixedUpdate");
                        if (Physics.simulationMode == SimulationMode.FixedUpdate) Physics.Step(fdt);
                        CoroutineRunner.Run(3);
                    }
                    finally { Time.s_InFixedStep = false; }
                }
                if (steps == 50) Time.s_FixedTime = Time.s_Time;

                LowLevel.PlayerLoop.RunPhase(typeof(PlayerLoop.PreUpdate));
                RunStarts();
                LowLevel.PlayerLoop.RunPhase(typeof(PlayerLoop.Update));
                if (Frame != null)
                {
                    foreach (Action a in Frame.GetInvocationList())
                    {
                        try { ((Action)a)(); } catch (Exception e) { Debug.LogException(e); }
                    }
                }
                SendToBehaviours("Update");
                InvokeScheduler.Run();
                CoroutineRunner.Run(0);
                RunTimedDestroys();
                LowLevel.PlayerLoop.RunPhase(typeof(PlayerLoop.PreLateUpdate));
                SendToBehaviours("LateUpdate");
                RunPosted();
                LowLevel.PlayerLoop.RunPhase(typeof(PlayerLoop.PostLateUpdate));
                CoroutineRunner.Run(2);
                FlushDestroyQueue();
                SceneManagement.SceneManager.ProcessPending();
            }
            finally
            {
                InFrame = false;
                syncScope.Dispose();
            }
            if (s_QuitPending) { s_QuitPending = false; DoQuit(); }
        }

        /// <summary>Destroys every object (OnDisable/OnDestroy are sent), stops coroutines and invokes,
        /// resets Time, scenes (registered scene builders are kept), input and the quit flag: a fresh world for the next test.</summary>
        public static void Reset()
        {
            DestroyEverything();
            World.Clear();
            CoroutineRunner.Clear();
            InvokeScheduler.Clear();
            s_DestroyQueue.Clear();
            s_TimedDestroys.Clear();
            lock (s_PostLock) s_Posted.Clear();
            Time.ResetAll();
            SceneManagement.SceneManager.ResetAll();
            Input.ResetAll();
            LowLevel.PlayerLoop.ResetAll();
            Screen.ResetAll();
            Application.ResetEvents();
            PlayerPrefs.ResetCache();
            QuitRequested = false;
            s_QuitPending = false;
            MainThreadId = -1;
            ExitCode = 0;
        }

        /// <summary>Runs the static [RuntimeInitializeOnLoadMethod] methods of this load type found in the given
        /// assemblies (every loaded assembly when none is given), as the engine does at start-up.</summary>
        public static void RunInitializeOnLoadMethods(RuntimeInitializeLoadType loadType, params Assembly[] assemblies)
        {
            if (assemblies == null || assemblies.Length == 0) assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type t in types)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(false);
                        if (attr == null || attr.loadType != loadType || m.GetParameters().Length != 0 || m.IsGenericMethodDefinition) continue;
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    }
                }
            }
        }

        /// <summary>The engine's start: runs the SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen and
        /// BeforeSceneLoad start-up methods, loads the first scene (its registered builder), then the AfterSceneLoad methods.</summary>
        public static void Start(string firstScene, params Assembly[] assemblies)
        {
            MainThreadId = Environment.CurrentManagedThreadId;
            using var syncScope = EngineSynchronizationContext.Enter();
            RunInitializeOnLoadMethods(RuntimeInitializeLoadType.SubsystemRegistration, assemblies);
            RunInitializeOnLoadMethods(RuntimeInitializeLoadType.AfterAssembliesLoaded, assemblies);
            RunInitializeOnLoadMethods(RuntimeInitializeLoadType.BeforeSplashScreen, assemblies);
            RunInitializeOnLoadMethods(RuntimeInitializeLoadType.BeforeSceneLoad, assemblies);
            if (!string.IsNullOrEmpty(firstScene)) SceneManagement.SceneManager.LoadScene(firstScene);
            RunInitializeOnLoadMethods(RuntimeInitializeLoadType.AfterSceneLoad, assemblies);
        }

        /// <summary>Simulates a key being held (true) or released (false); GetKeyDown/GetKeyUp report it on the next frame.</summary>
        public static void SetKey(KeyCode key, bool down) => Input.SetKey(key, down);

        /// <summary>Simulates a mouse button (0 left, 1 right, 2 middle) held or released.</summary>
        public static void SetMouseButton(int button, bool down) => Input.SetKey(KeyCode.Mouse0 + button, down);

        /// <summary>Sets the simulated mouse position in screen pixels.</summary>
        public static void SetMousePosition(Vector3 position) => Input.s_MousePosition = position;

        // ---- used by the other stand-ins ----

        /// <summary>Queues work to run on the main loop at the next frame (thread-safe).</summary>
        internal static void Post(Action action)
        {
            if (action == null) return;
            lock (s_PostLock) s_Posted.Add(action);
        }

        private static void RunPosted()
        {
            List<Action> list;
            lock (s_PostLock)
            {
                if (s_Posted.Count == 0) return;
                list = s_Posted;
                s_Posted = new List<Action>();
            }
            foreach (Action a in list)
            {
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void QueueDestroy(Object o)
        {
            s_DestroyQueue.Add(o);
        }

        internal static void ScheduleDestroy(Object o, double when)
        {
            s_TimedDestroys.Add(new KeyValuePair<double, Object>(when, o));
        }

        private static void RunTimedDestroys()
        {
            if (s_TimedDestroys.Count == 0) return;
            foreach (var kv in s_TimedDestroys.ToArray())
            {
                if (Time.timeAsDouble + 1e-6 >= kv.Key)
                {
                    s_TimedDestroys.Remove(kv);
                    Object.Destroy(kv.Value);
                }
            }
        }

        internal static void FlushDestroyQueue()
        {
            int guard = 0;
            while (s_DestroyQueue.Count > 0 && guard++ < 100)
            {
                Object[] list = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object o in list)
                {
                    if (o.m_Destroyed) continue;
                    try { o.DestroyNow(); } catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        private static List<MonoBehaviour> Snapshot()
        {
            var list = World.Behaviours.ToList();
            // stable sort by [DefaultExecutionOrder]
            bool any = false;
            foreach (var b in list) if (Messages.ExecutionOrder(b.GetType()) != 0) { any = true; break; }
            if (any) list = list.OrderBy(b => Messages.ExecutionOrder(b.GetType())).ToList();
            return list;
        }

        private static void RunStarts()
        {
            for (int round = 0; round < 20; round++)
            {
                bool any = false;
                foreach (MonoBehaviour mb in Snapshot())
                {
                    if (mb.m_Started || mb.m_Destroyed || !mb.m_AwakeCalled || !mb.isActiveAndEnabled) continue;
                    mb.m_Started = true;
                    any = true;
                    Messages.Send(mb, "Start");
                }
                if (!any) break;
            }
        }

        private static void SendToBehaviours(string message)
        {
            foreach (MonoBehaviour mb in Snapshot())
            {
                if (mb.m_Destroyed || !mb.m_Started || !mb.isActiveAndEnabled) continue;
                Messages.Send(mb, message);
            }
        }

        internal static void RequestQuit(int exitCode)
        {
            if (QuitRequested) return;
            if (!Application.AskWantsToQuit()) return;
            QuitRequested = true;
            ExitCode = exitCode;
            if (InFrame) s_QuitPending = true;
            else DoQuit();
        }

        private static void DoQuit()
        {
            Application.RaiseQuitting();
            foreach (MonoBehaviour mb in World.Behaviours.ToArray())
                if (!mb.m_Destroyed && mb.m_AwakeCalled) Messages.Send(mb, "OnApplicationQuit");
            foreach (Object o in World.LooseObjects.ToArray())
                if (!o.m_Destroyed) Messages.Send(o, "OnApplicationQuit");
            PlayerPrefs.Save();
            DestroyEverything();
            Application.RaiseUnloading();
        }

        private static void DestroyEverything()
        {
            foreach (GameObject go in World.GameObjects.ToArray())
            {
                if (go.m_Destroyed || go.transform.parent != null) continue;
                try { go.DestroyNow(); } catch (Exception e) { Debug.LogException(e); }
            }
            foreach (Object o in World.LooseObjects.ToArray())
            {
                try { o.DestroyNow(); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
