using System;

namespace Syretec.Diagnostics
{
    /// <summary>
    /// Frame-time stats over one window: exact max + mean, and fixed-binned percentiles
    /// (0.1 ms bins up to 1 s) — so p99 never means "sorting ten seconds of frames".
    /// </summary>
    public sealed class FrameHistogram
    {
        public const float BinWidthMs = 0.1f;
        public const float MaxMs = 1000f;

        /// <summary>
        /// 1000 / 0.1 = 10000 bins, plus one catch-all: every frame of 1000 ms or more lands in
        /// index 10000.
        /// </summary>
        private readonly int[] bins = new int[10001]; // MaxMs / BinWidthMs + 1; the last bin clamps
        private int count;
        private float worst;
        private double sum;

        public int Count => count;
        public float WorstMs => worst;
        public float MeanMs => count > 0 ? (float)(sum / count) : 0f;

        public void Add(float ms)
        {
            // NaN and negative times are dropped without counting, so they move neither the mean
            // nor the percentiles.
            if (float.IsNaN(ms) || ms < 0f) return;
            int bin = (int)(ms / BinWidthMs);
            if (bin >= bins.Length) bin = bins.Length - 1;
            bins[bin]++;
            count++;
            sum += ms;
            if (ms > worst) worst = ms;
        }

        /// <summary>
        /// Upper edge of the bin holding quantile q (0..1); 0 for an empty window.
        /// </summary>
        public float Percentile(float q)
        {
            if (count == 0) return 0f;
            // Out-of-range q is clamped; q of 0 still targets rank 1, the fastest frame's bin.
            q = Math.Min(1f, Math.Max(0f, q));
            // ceil(q*n) — the rank the quantile means.
            int target = Math.Max(1, (int)Math.Ceiling((double)(q * count)));
            int cumulative = 0;
            for (int i = 0; i < bins.Length; i++)
            {
                cumulative += bins[i];
                // Reports the bin's upper edge: frames of 16.62 ms fall in bin 166 and read as
                // 16.7 ms, so a percentile overstates by up to one bin.
                if (cumulative >= target) return (i + 1) * BinWidthMs;
            }
            // Not reached while count matches the bins, since the cumulative total then always
            // reaches target.
            return MaxMs;
        }

        public void Reset()
        {
            Array.Clear(bins, 0, bins.Length);
            count = 0;
            worst = 0f;
            sum = 0d;
        }
    }
}
