// Stand-in for the Unity engine: Time (advanced by the engine's frame tick, EngineLoop.Tick).
namespace UnityEngine
{
    public partial class Time
    {
        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static double s_RealTime;
        internal static double s_FixedTime;
        internal static double s_FixedUnscaledTime;
        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static float s_SmoothDeltaTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;
        private static float s_TimeScale = 1f;

        public static float time => (float)(s_InFixedStep ? s_FixedTime : s_Time);
        public static double timeAsDouble => s_InFixedStep ? s_FixedTime : s_Time;
        public static float timeSinceLevelLoad => (float)(s_Time - s_LevelLoadTime);
        public static double timeSinceLevelLoadAsDouble => s_Time - s_LevelLoadTime;
        internal static double s_LevelLoadTime;
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime => s_InFixedStep ? fixedUnscaledDeltaTime : s_UnscaledDeltaTime;
        public static float fixedTime => (float)s_FixedTime;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static float fixedUnscaledTime => (float)s_FixedUnscaledTime;
        public static double fixedUnscaledTimeAsDouble => s_FixedUnscaledTime;
        public static float fixedUnscaledDeltaTime => s_TimeScale > 0f ? fixedDeltaTime / s_TimeScale : fixedDeltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float maximumParticleDeltaTime { get; set; } = 0.03f;
        public static float smoothDeltaTime => s_SmoothDeltaTime;
        public static float realtimeSinceStartup => (float)s_RealTime;
        public static double realtimeSinceStartupAsDouble => s_RealTime;
        public static int frameCount => s_FrameCount;
        /// <summary>
        /// Same as frameCount in this stub; Unity counts only frames actually rendered, which can
        /// be fewer.
        /// </summary>
        public static int renderedFrameCount => s_FrameCount;
        public static bool inFixedTimeStep => s_InFixedStep;
        public static float captureDeltaTime { get; set; }
        public static int captureFramerate
        {
            get => captureDeltaTime > 0f ? (int)System.Math.Round(1f / captureDeltaTime) : 0;
            set => captureDeltaTime = value > 0 ? 1f / value : 0f;
        }

        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = value < 0f ? 0f : value;
        }

        internal static void ResetAll()
        {
            s_Time = s_UnscaledTime = s_RealTime = s_FixedTime = s_FixedUnscaledTime = s_LevelLoadTime = 0;
            s_DeltaTime = s_UnscaledDeltaTime = s_SmoothDeltaTime = 0f;
            s_FrameCount = 0;
            s_InFixedStep = false;
            s_TimeScale = 1f;
            fixedDeltaTime = 0.02f;
            maximumDeltaTime = 0.3333333f;
            captureDeltaTime = 0f;
        }
    }
}
