using System;
using UnityEngine;

namespace Syretec.Diagnostics
{
    /// <summary>
    /// Answers the OS's low-memory signal. The sequence per warning is fixed: record the
    /// fact, notify listeners while their objects are still reachable, then unload unused
    /// assets and collect.
    /// </summary>
    public static class MemoryPressureResponder
    {
        /// <summary>
        /// Fires once per warning, before unused assets are unloaded and the GC collects.
        /// </summary>
        public static event Action LowMemory;

        public static int WarningCount { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            Application.lowMemory -= OnLowMemory;
            Application.lowMemory += OnLowMemory;
#if UNITY_2022_1_OR_NEWER
            // Log each change of the OS-reported memory usage level.
            Application.memoryUsageChanged -= OnMemoryUsageChanged;
            Application.memoryUsageChanged += OnMemoryUsageChanged;
#endif
        }

        private static void OnLowMemory()
        {
            WarningCount++;
            MemoryFootprint.Log($"low-memory warning #{WarningCount}");
            try { LowMemory?.Invoke(); }
            catch (Exception exception) { Debug.LogException(exception); }
            Resources.UnloadUnusedAssets();
            GC.Collect();
        }

#if UNITY_2022_1_OR_NEWER
        private static void OnMemoryUsageChanged(in ApplicationMemoryUsageChange change)
            => Debug.Log($"[Memory] OS memory usage level: {change.memoryUsage}");
#endif

        /// <summary>Runs the low-memory handler by hand, e.g. in the editor, where no OS signal exists.</summary>
        public static void SimulateLowMemory() => OnLowMemory();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            WarningCount = 0;
            LowMemory = null;
        }
    }
}
