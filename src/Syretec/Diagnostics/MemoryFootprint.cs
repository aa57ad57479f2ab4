using UnityEngine;
using UnityEngine.Profiling;
using Syretec.Quality;

namespace Syretec.Diagnostics
{
    /// <summary>
    /// The single line that answers "how much memory is this and how much is left":
    /// allocated and reserved Unity memory, textures, the managed heap, system memory, the OS
    /// resident footprint and headroom (n/a where the platform cannot report them; then
    /// reserved stands in for the footprint), and the device budget. Logged on every
    /// low-memory warning; call Log anywhere to measure a suspect.
    /// </summary>
    public static class MemoryFootprint
    {
        /// <summary>Logs one diagnostics line, a warning when the process is over its device's memory budget.</summary>
        public static void Log(string context)
        {
            long footprint = NativeMemoryBridge.ResidentFootprintBytes();
            long headroom = NativeMemoryBridge.AvailableBytes();
            long reserved = Profiler.GetTotalReservedMemoryLong();
            int budget = BudgetMegabytes();
            // Bytes go to whole megabytes by truncation; -1 stays -1 so Format prints n/a.
            long footprintMegabytes = footprint >= 0 ? ToMegabytes(footprint) : -1;
            string line = Format(
                context,
                Profiler.GetTotalAllocatedMemoryLong(),
                reserved,
                (long)Texture.currentTextureMemory,
                Profiler.GetMonoUsedSizeLong(),
                SystemInfo.systemMemorySize,
                footprintMegabytes,
                headroom >= 0 ? ToMegabytes(headroom) : -1,
                budget);
            // With no OS footprint, reserved memory is compared with the budget instead, the same
            // choice Format makes for its OVER BUDGET tag.
            if (IsOverBudget(footprintMegabytes >= 0 ? footprintMegabytes : ToMegabytes(reserved), budget))
                Debug.LogWarning(line);
            else
                Debug.Log(line);
        }

        /// <summary>The diagnostics line itself; separate so it is testable without the Unity allocator.</summary>
        public static string Format(
            string context,
            long allocatedBytes,
            long reservedBytes,
            long textureBytes,
            long managedBytes,
            int systemMegabytes,
            long footprintMegabytes,
            long headroomMegabytes,
            int budgetMegabytes)
        {
            bool over = IsOverBudget(footprintMegabytes >= 0 ? footprintMegabytes : ToMegabytes(reservedBytes), budgetMegabytes);
            string status = over ? " OVER BUDGET" : string.Empty;
            return $"[Memory] {context}: "
                + $"allocated {ToMegabytes(allocatedBytes)} MB, "
                + $"reserved {ToMegabytes(reservedBytes)} MB, "
                + $"textures {ToMegabytes(textureBytes)} MB, managed {ToMegabytes(managedBytes)} MB, "
                + $"system {systemMegabytes} MB, "
                + $"footprint {Megabytes(footprintMegabytes)}, "
                + $"headroom {Megabytes(headroomMegabytes)}, "
                + $"budget {(budgetMegabytes > 0 ? budgetMegabytes + " MB" : "none")}"
                + status;
        }

        /// <summary>
        /// A budget of 0 means none: never over budget.
        /// </summary>
        public static bool IsOverBudget(long usedMegabytes, int budgetMegabytes)
            => budgetMegabytes > 0 && usedMegabytes > budgetMegabytes;

        /// <summary>
        /// Integer division truncates: 1,572,864 bytes (1.5 MB) reads as 1 MB, and anything under 1
        /// MB reads as 0.
        /// </summary>
        public static long ToMegabytes(long bytes) => bytes / (1024L * 1024);

        private static string Megabytes(long megabytes) => megabytes < 0 ? "n/a" : megabytes + " MB";

        /// <summary>The running device's budget; resolved from hardware when init has not run.</summary>
        private static int BudgetMegabytes()
            => GameQualityService.IsInitialized && GameQualityService.Recommendation != null
                ? GameQualityService.Recommendation.MemoryBudgetMB
                : DeviceQualityPolicy.Resolve(HardwareSnapshot.Capture()).MemoryBudgetMB;
    }
}
