using System;

namespace Syretec.Diagnostics
{
    /// <summary>
    /// Frame-time monitor: reports each measured window (percentiles from a
    /// <see cref="FrameHistogram"/>, hitches, GC, the CPU/GPU split and the
    /// <see cref="PerfVerdict"/>) and, at the end, a written summary. Listeners such as
    /// PlaySessionLog subscribe to the two events.
    /// </summary>
    public static class PerfMonitor
    {
        /// <summary>Raised once per measured window.</summary>
        public static event Action<WindowReport> WindowFlushed;

        /// <summary>Raised with the summary text and the path it was written to.</summary>
        public static event Action<string, string> SummaryWritten;

        /// <summary>One window of frame measurements and its verdict.</summary>
        public sealed class WindowReport
        {
            /// <summary>0-based window number since the monitor started.</summary>
            public int Index { get; }
            public float ElapsedSeconds { get; }
            public int Frames { get; }
            public float P50Ms { get; }
            public float P95Ms { get; }
            public float P99Ms { get; }
            public float WorstMs { get; }
            /// <summary>Frames over the hitch threshold.</summary>
            public int Hitches { get; }
            public float HitchPercent { get; }
            public int GcCollections { get; }
            /// <summary>The measurements the verdict was made from.</summary>
            public PerfWindowStats Stats { get; }
            public string Verdict { get; }
            /// <summary>The window as one log line.</summary>
            public string Line { get; }

            public WindowReport(int index, float elapsedSeconds, FrameHistogram frames, int hitches,
                int gcCollections, in PerfWindowStats stats)
            {
                Index = index;
                ElapsedSeconds = elapsedSeconds;
                Frames = frames?.Count ?? 0;
                P50Ms = frames?.Percentile(0.50f) ?? 0f;
                P95Ms = frames?.Percentile(0.95f) ?? 0f;
                P99Ms = frames?.Percentile(0.99f) ?? 0f;
                WorstMs = frames?.WorstMs ?? 0f;
                Hitches = hitches;
                HitchPercent = Frames > 0 ? hitches * 100f / Frames : 0f;
                GcCollections = gcCollections;
                Stats = stats;
                Verdict = PerfVerdict.Classify(stats);
                Line = $"[Perf] window {Index} ({ElapsedSeconds:F1}s, {Frames} frames): p50 {P50Ms:F1} ms, " +
                       $"p95 {P95Ms:F1} ms, p99 {P99Ms:F1} ms, worst {WorstMs:F1} ms, hitches {Hitches} " +
                       $"({HitchPercent:F1}%), gc {GcCollections}. {Verdict}";
            }
        }
    }
}
