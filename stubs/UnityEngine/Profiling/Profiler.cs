// Stand-in for the Unity engine: Profiler (no profiling; memory figures come from the .NET runtime).
using System;

namespace UnityEngine.Profiling
{
    public sealed partial class Profiler
    {
        public static bool enabled { get; set; }
        public static bool supported => false;
        public static string logFile { get; set; }
        public static bool enableBinaryLog { get; set; }
        public static int maxUsedMemory { get; set; }
        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object targetObject) { }
        public static void EndSample() { }
        public static void BeginThreadProfiling(string threadGroupName, string threadName) { }
        public static void EndThreadProfiling() { }
        /// <summary>
        /// Reports the .NET GC heap here, whereas Unity reports the memory allocated by its own
        /// native allocators.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().HeapSizeBytes > 0 ? GC.GetGCMemoryInfo().HeapSizeBytes : GC.GetTotalMemory(false);
        public static long GetTotalUnusedReservedMemoryLong() => Math.Max(0, GetTotalReservedMemoryLong() - GetTotalAllocatedMemoryLong());
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
        public static long GetRuntimeMemorySizeLong(Object o) => 0;
        public static long GetTempAllocatorSize() => 0;
    }

    public sealed partial class CustomSampler
    {
        private CustomSampler(string name) { this.name = name; }
        public string name { get; }
        public static CustomSampler Create(string name, bool collectGpuData = false) => new CustomSampler(name);
        public void Begin() { }
        public void Begin(Object targetObject) { }
        public void End() { }
    }
}
