using System;
using System.Diagnostics;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace Syretec.Diagnostics
{
    /// <summary>
    /// Measures main-thread CPU time per rendered frame — the first half of the CPU/GPU split.
    /// Begin sits at the head of the Initialization phase and End in PostLateUpdate, just
    /// before the present system, both on the main thread; what lies between is what the
    /// frame costs there.
    /// </summary>
    public static partial class MainThreadProbe
    {
        public const string PresentSystemName = "PresentAfterDraw";

        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>
        /// -1 marks no begin seen yet, so an End running before the first Begin after install
        /// records nothing.
        /// </summary>
        private static long beginTicks = -1L;
        public static bool Installed { get; private set; }

        /// <summary>Busy ms of the last measured frame; -1 when nothing was sampled.</summary>
        public static float LastBusyMs { get; private set; } = -1f;

        public static void Install()
        {
            // Guards against inserting a second pair of systems, which would both run and
            // overwrite each other's ticks.
            if (Installed) return;

            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();

            var begin = new PlayerLoopSystem { type = typeof(FrameBegin), updateDelegate = OnFrameBegin };
            var end = new PlayerLoopSystem { type = typeof(FrameEnd), updateDelegate = OnFrameEnd };

            // The null name puts Begin at the end of Initialization, not its head; a missing phase
            // aborts before the loop is changed.
            if (!Insert(ref root, typeof(Initialization), begin, beforeSystemNamed: null)) return;
            // If this fails, Begin was inserted only into the local copy, and SetPlayerLoop is
            // never called, so the live loop stays untouched.
            if (!Insert(ref root, typeof(PostLateUpdate), end, PresentSystemName)) return;

            PlayerLoop.SetPlayerLoop(root);
            Installed = true;
        }

        public static void Uninstall()
        {
            if (!Installed) return;
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            Remove(ref root, typeof(Initialization), typeof(FrameBegin));
            Remove(ref root, typeof(PostLateUpdate), typeof(FrameEnd));
            PlayerLoop.SetPlayerLoop(root);
            Installed = false;
            beginTicks = -1L;
            LastBusyMs = -1f;
        }

        private static void OnFrameBegin()
        {
            beginTicks = Clock.ElapsedTicks;
        }

        private static void OnFrameEnd()
        {
            if (beginTicks < 0L) return;
            // Stopwatch ticks over Frequency, times 1000, gives ms; at 10,000,000 ticks per
            // second, 166,000 ticks is 16.6 ms.
            LastBusyMs = (Clock.ElapsedTicks - beginTicks) * 1000f / Stopwatch.Frequency;
        }

        /// <summary>
        /// Puts <paramref name="system"/> into phase <paramref name="phase"/> of
        /// <paramref name="root"/>, immediately before the subsystem named
        /// <paramref name="beforeSystemNamed"/>, or at the end when that is null or absent.
        /// </summary>
        public static bool Insert(ref PlayerLoopSystem root, Type phase, PlayerLoopSystem system, string beforeSystemNamed)
        {
            if (root.subSystemList == null) return false;
            for (int p = 0; p < root.subSystemList.Length; p++)
            {
                if (root.subSystemList[p].type != phase) continue;
                // A phase with no subsystems is treated as empty, so the new system becomes its
                // only entry.
                PlayerLoopSystem[] systems = root.subSystemList[p].subSystemList ?? Array.Empty<PlayerLoopSystem>();
                int at = systems.Length;
                if (beforeSystemNamed != null)
                {
                    for (int i = 0; i < systems.Length; i++)
                    {
                        // Matched by the type's simple name, so the first system with that name
                        // wins regardless of namespace.
                        if (systems[i].type != null && systems[i].type.Name == beforeSystemNamed) { at = i; break; }
                    }
                }

                // A new array rather than an edit in place; the updated phase takes effect only
                // when the caller passes the root to SetPlayerLoop.
                var updated = new PlayerLoopSystem[systems.Length + 1];
                Array.Copy(systems, 0, updated, 0, at);
                updated[at] = system;
                Array.Copy(systems, at, updated, at + 1, systems.Length - at);
                root.subSystemList[p].subSystemList = updated;
                return true;
            }
            return false;
        }

        public static bool Remove(ref PlayerLoopSystem root, Type phase, Type systemType)
        {
            if (root.subSystemList == null) return false;
            for (int p = 0; p < root.subSystemList.Length; p++)
            {
                if (root.subSystemList[p].type != phase) continue;
                PlayerLoopSystem[] systems = root.subSystemList[p].subSystemList;
                if (systems == null) return false;
                // Removes only the first match; a system inserted twice leaves one copy behind.
                int found = Array.FindIndex(systems, s => s.type == systemType);
                if (found < 0) return false;

                var updated = new PlayerLoopSystem[systems.Length - 1];
                Array.Copy(systems, 0, updated, 0, found);
                Array.Copy(systems, found + 1, updated, found, systems.Length - found - 1);
                root.subSystemList[p].subSystemList = updated;
                return true;
            }
            return false;
        }
    }
}
