using System;

namespace Syretec.Tts.Supertonic
{
    /// <summary>
    /// Pure-numeric PCM checks for the TTS corpus scan. Kept free of native inference and file I/O so the
    /// threshold logic is testable on synthetic buffers.
    /// </summary>
    public static class PcmAnalysis
    {
        /// <summary>
        /// Level and edge-silence measurements over a mono buffer. The analysis threshold decides what counts
        /// as "silence" for the leading/trailing gap.
        /// </summary>
        public struct Stats
        {
            /// <summary>Milliseconds from the start to the first sample at or above the threshold.</summary>
            public double LeadingSilenceMs;

            /// <summary>Milliseconds from the last sample at or above the threshold to the end.</summary>
            public double TrailingSilenceMs;

            /// <summary>Peak magnitude in dBFS (0 dBFS = full scale).</summary>
            public double PeakDbfs;

            /// <summary>RMS level in dBFS.</summary>
            public double RmsDbfs;

            /// <summary>True when the peak reaches 0.999 of full scale (≈ −0.01 dBFS), i.e. samples are being flattened.</summary>
            public bool Clipped;
        }

        /// <summary>
        /// Analyses <paramref name="count"/> samples of mono float PCM. A buffer with nothing at or above the
        /// threshold counts wholly as leading silence and none as trailing; levels are −Infinity without signal.
        /// </summary>
        public static Stats Analyse(float[] samples, int count, int sampleRate, float thresholdDbfs = -40f)
        {
            Stats stats = default;
            if (samples == null || count <= 0 || sampleRate <= 0)
            {
                // Invalid input leaves both silences at 0, unlike an all-quiet buffer, which
                // counts wholly as leading silence.
                stats.PeakDbfs = double.NegativeInfinity;
                stats.RmsDbfs = double.NegativeInfinity;
                return stats;
            }

            // A count past the buffer is clamped, so a reused, oversized buffer can be analysed by
            // its valid length alone.
            count = Math.Min(count, samples.Length);
            // Converts dBFS to linear amplitude: the default of −40 gives 0.01.
            var threshold = (float)Math.Pow(10.0, thresholdDbfs / 20.0);

            var firstLoud = -1;
            var lastLoud = -1;
            double peak = 0;
            double sumSquares = 0;
            for (var i = 0; i < count; i++)
            {
                var magnitude = Math.Abs(samples[i]);
                if (magnitude > peak)
                {
                    peak = magnitude;
                }

                sumSquares += (double)samples[i] * samples[i];
                // The test is inclusive, so a sample exactly at the threshold counts as sound.
                if (magnitude >= threshold)
                {
                    if (firstLoud < 0)
                    {
                        firstLoud = i;
                    }

                    lastLoud = i;
                }
            }

            // For example, a peak of 0.5 gives about −6.02 dBFS.
            stats.PeakDbfs = peak > 0 ? 20.0 * Math.Log10(peak) : double.NegativeInfinity;
            // RMS averages over every counted sample, silent edges included.
            stats.RmsDbfs = sumSquares > 0 ? 20.0 * Math.Log10(Math.Sqrt(sumSquares / count)) : double.NegativeInfinity;
            stats.Clipped = peak >= 0.999; // ≈ −0.01 dBFS: numerically at the rail

            if (firstLoud < 0)
            {
                stats.LeadingSilenceMs = 1000.0 * count / sampleRate;
                stats.TrailingSilenceMs = 0;
            }
            else
            {
                stats.LeadingSilenceMs = 1000.0 * firstLoud / sampleRate;
                // For example, at 48000 Hz with a count of 48000 and the last loud sample at
                // 47519, 480 samples follow it, which is 10 ms.
                stats.TrailingSilenceMs = 1000.0 * (count - 1 - lastLoud) / sampleRate;
            }

            return stats;
        }
    }
}
