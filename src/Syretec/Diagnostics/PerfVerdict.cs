using System;

namespace Syretec.Diagnostics
{
    /// <summary>Per-window measurements fed to the verdict; negative ms = counter unavailable.</summary>
    public readonly struct PerfWindowStats
    {
        public readonly float P50Ms;
        public readonly float TargetMs;
        public readonly float HitchPercent;
        public readonly float MainThreadMs;
        public readonly float BusyMs;
        public readonly float GpuMs;
        public readonly float GcPerSecond;
        public readonly float LogsPerSecond;

        public PerfWindowStats(float p50Ms, float targetMs, float hitchPercent, float mainThreadMs,
            float busyMs, float gpuMs, float gcPerSecond, float logsPerSecond)
        {
            P50Ms = p50Ms; TargetMs = targetMs; HitchPercent = hitchPercent;
            MainThreadMs = mainThreadMs; BusyMs = busyMs; GpuMs = gpuMs;
            GcPerSecond = gcPerSecond; LogsPerSecond = logsPerSecond;
        }
    }

    /// <summary>
    /// Turns one window of frame stats into a human-readable cause line — the payoff that
    /// lets a plain log answer "where does the millisecond go" without a Profiler session.
    /// </summary>
    public static class PerfVerdict
    {
        public const float HealthyTargetSlack = 1.1f;
        public const float HealthyHitchPercent = 1f;
        public const float BoundFraction = 0.8f;
        public const float NoisyLogsPerSecond = 20f;

        public static string Classify(in PerfWindowStats s)
        {
            // Logging is a cause of its own, so a noisy log rate is flagged on every cause
            // verdict, named or not.
            string noisyLogs = s.LogsPerSecond > NoisyLogsPerSecond
                ? $" ALSO: {s.LogsPerSecond:F0} log lines/sec — high enough to matter; see docs/unity-performance.md experiment 1."
                : string.Empty;

            // Healthy needs both: p50 within 10% over target (16.7 ms target allows up to 18.37
            // ms) and hitches under 1%.
            if (s.P50Ms <= s.TargetMs * HealthyTargetSlack && s.HitchPercent < HealthyHitchPercent)
                return "Healthy. Sustained rate is at target and hitches are under 1% of frames.";

            // The probe's reading is preferred; BusyMs is the fallback, and both negative leaves
            // cpu negative for the unavailable verdict.
            float cpu = s.MainThreadMs >= 0f ? s.MainThreadMs : s.BusyMs;
            // CPU-bound means the main thread takes at least 80% of the median frame: 13.4 ms of a
            // 16.7 ms p50 qualifies.
            bool cpuBound = cpu >= 0f && cpu >= s.P50Ms * BoundFraction;
            // The GPU naming is gated on cpuBound too: a main thread that fills the frame is
            // the CPU, whatever the GPU counter reads.
            if (s.GpuMs >= 0f && s.GpuMs >= s.P50Ms * BoundFraction && !cpuBound)
                return "GPU bound. The GPU's frame time fills the frame. Look at fill rate: render scale, post-processing, shadow resolution, overdraw." + noisyLogs;

            // Reached only when the GPU check did not already name a cause, so a working GPU
            // counter can still yield a GPU verdict without CPU data.
            if (cpu < 0f)
                return "Counters unavailable: neither profiler counters nor the main-thread probe reported. Re-run in the editor or a development build for a cause.";

            // More than one collection per second counts only alongside a CPU-bound frame;
            // frequent GC on an idle main thread falls through.
            if (s.GcPerSecond > 1f && cpuBound)
                return "GC bound. Collections are frequent and the main thread fills the frame. Hunt per-frame allocations first (the CSV gcAllocBytes column), not rendering." + noisyLogs;

            if (cpuBound)
                return "Main-thread CPU bound. Rendering settings will not help much. Profile Update/coroutine/UI-rebuild cost in the Unity Profiler CPU module." + noisyLogs;

            // With no GPU counter, a main thread under 80% of p50 lands here, so GPU and present
            // stay unseparated.
            return "GPU or present bound. The main thread finishes early and the frame still misses. Look at fill rate: post-processing, overdraw, shadow resolution, opaque/depth copies, render scale." + noisyLogs;
        }
    }
}
