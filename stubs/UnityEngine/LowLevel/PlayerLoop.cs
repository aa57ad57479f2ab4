// Stand-in for the Unity engine: PlayerLoop / PlayerLoopSystem (the loop's phases; custom systems' delegates run in their phase each frame).
using System;
using System.Collections.Generic;

namespace UnityEngine.LowLevel
{
    public partial struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        /// <summary>
        /// Only updateDelegate ever runs in this stub. The updateFunction and loopConditionFunction
        /// pointers are ignored, unlike Unity, which calls native functions through them.
        /// </summary>
        public IntPtr updateFunction;
        public IntPtr loopConditionFunction;
        public override string ToString() => type?.Name ?? "";
    }

    public partial class PlayerLoop
    {
        private static PlayerLoopSystem s_Current = GetDefaultPlayerLoop();

        /// <summary>
        /// Each phase here lists only a few named subsystems, and they do nothing. Unity's default
        /// loop has many more, and each does engine work.
        /// </summary>
        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            PlayerLoopSystem Phase(Type t, params Type[] subs)
            {
                var list = new PlayerLoopSystem[subs.Length];
                for (int i = 0; i < subs.Length; i++) list[i] = new PlayerLoopSystem { type = subs[i] };
                return new PlayerLoopSystem { type = t, subSystemList = list };
            }
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Phase(typeof(UnityEngine.PlayerLoop.TimeUpdate), typeof(UnityEngine.PlayerLoop.TimeUpdate.WaitForLastPresentationAndUpdateTime)),
                    Phase(typeof(UnityEngine.PlayerLoop.Initialization), typeof(UnityEngine.PlayerLoop.Initialization.ProfilerStartFrame), typeof(UnityEngine.PlayerLoop.Initialization.UpdateCameraMotionVectors)),
                    Phase(typeof(UnityEngine.PlayerLoop.EarlyUpdate), typeof(UnityEngine.PlayerLoop.EarlyUpdate.UpdateInputManager), typeof(UnityEngine.PlayerLoop.EarlyUpdate.ScriptRunDelayedStartupFrame)),
                    Phase(typeof(UnityEngine.PlayerLoop.FixedUpdate), typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate)),
                    Phase(typeof(UnityEngine.PlayerLoop.PreUpdate), typeof(UnityEngine.PlayerLoop.PreUpdate.CheckTexFieldInput)),
                    Phase(typeof(UnityEngine.PlayerLoop.Update), typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)),
                    Phase(typeof(UnityEngine.PlayerLoop.PreLateUpdate), typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)),
                    Phase(typeof(UnityEngine.PlayerLoop.PostLateUpdate), typeof(UnityEngine.PlayerLoop.PostLateUpdate.PlayerUpdateCanvases), typeof(UnityEngine.PlayerLoop.PostLateUpdate.PresentAfterDraw), typeof(UnityEngine.PlayerLoop.PostLateUpdate.ProfilerEndFrame)),
                }
            };
        }

        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(s_Current);

        public static void SetPlayerLoop(PlayerLoopSystem loop) { s_Current = Copy(loop); }

        private static PlayerLoopSystem Copy(PlayerLoopSystem s)
        {
            var c = s;
            if (s.subSystemList != null)
            {
                c.subSystemList = new PlayerLoopSystem[s.subSystemList.Length];
                for (int i = 0; i < s.subSystemList.Length; i++) c.subSystemList[i] = Copy(s.subSystemList[i]);
            }
            return c;
        }

        /// <summary>Runs the update delegates of the custom systems placed in the given phase.</summary>
        internal static void RunPhase(Type phase)
        {
            PlayerLoopSystem[] top = s_Current.subSystemList;
            if (top == null) return;
            foreach (PlayerLoopSystem p in top)
                if (p.type == phase) RunTree(p);
        }

        private static void RunTree(PlayerLoopSystem s)
        {
            if (s.updateDelegate != null)
            {
                try { s.updateDelegate(); } catch (Exception e) { Debug.LogException(e); }
            }
            if (s.subSystemList != null)
                foreach (PlayerLoopSystem c in s.subSystemList) RunTree(c);
        }

        internal static void ResetAll() { s_Current = GetDefaultPlayerLoop(); }
    }
}

namespace UnityEngine.PlayerLoop
{
    public partial struct TimeUpdate { public partial struct WaitForLastPresentationAndUpdateTime { } }
    public partial struct Initialization
    {
        public partial struct ProfilerStartFrame { }
        public partial struct UpdateCameraMotionVectors { }
    }
    public partial struct EarlyUpdate
    {
        public partial struct UpdateInputManager { }
        public partial struct ScriptRunDelayedStartupFrame { }
    }
    public partial struct FixedUpdate { public partial struct ScriptRunBehaviourFixedUpdate { } }
    public partial struct PreUpdate { public partial struct CheckTexFieldInput { } }
    public partial struct Update
    {
        public partial struct ScriptRunBehaviourUpdate { }
        public partial struct ScriptRunDelayedDynamicFrameRate { }
    }
    public partial struct PreLateUpdate { public partial struct ScriptRunBehaviourLateUpdate { } }
    public partial struct PostLateUpdate
    {
        public partial struct PlayerUpdateCanvases { }
        public partial struct PresentAfterDraw { }
        public partial struct ProfilerEndFrame { }
    }
}
