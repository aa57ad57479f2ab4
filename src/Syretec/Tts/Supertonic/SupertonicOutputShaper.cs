using System;
using System.Collections.Generic;

namespace Syretec.Tts.Supertonic
{
    // Cleans the vocoder output and levels it to a target instead of returning raw pipeline
    // samples. Every chunk is conditioned the same way, so speech stays comparable across
    // clips and across speakers.
    public static class SupertonicOutputShaper
    {
        // 40Hz high-pass removes DC and sub-bass rumble the vocoder generates alongside speech.
        public const float HighPassHz = 40f;
        // Synthesis hop (samples per vocoder step). The notch below is tuned to its rate.
        public const int VocoderHopSamples = 256;
        // Narrow notch at the vocoder hop rate (sampleRate / VocoderHopSamples), suppressing
        // the periodic energy pulses the vocoder emits.
        public const float NotchQ = 12f;
        // A soft downward expander below the clip's own level lowers the residual buzz /
        // noise floor between words without a hard gate (which would clip soft consonants).
        public const float ExpanderThresholdDb = -25f;
        public const float ExpanderSlope = 2f;           // reduction = 2 x distance below threshold
        public const float ExpanderMaxReductionDb = 18f; // never nuke a pause to true silence
        public const float ExpanderAttackMs = 40f;       // gain falls slowly so tails are not chopped
        public const float ExpanderReleaseMs = 5f;       // re-open quickly as speech returns
        // Silence kept before the first and after the last audible sample, and the longest
        // pause kept inside a clip.
        public const float KeepLeadingSilenceMs = 60f;
        public const float KeepTrailingSilenceMs = 80f;
        public const float MaxPauseMs = 250f;
        public const float LimiterLookAheadMs = 5f;
        public const float LimiterReleaseMs = 80f;

        public static readonly Loudness Default = new Loudness
        {
            TargetRmsDbfs = -17f,
            PeakCeilingDbfs = -1f,
            MaxGainDb = 14f,
            Limit = true
        };
        // Frames this far below the clip RMS count as pause.
        private const float PauseThresholdDb = -25f;

        private const float CrossfadeMs = 5f;
        // Limiter gain below which a sample counts as limited.
        private const double LimitedShareGain = 0.944;

        // samples is the full vocoder output; count is how much of it holds audio.
        public static float[] Finish(float[] samples, int count, int sampleRate) =>
            Finish(samples, count, sampleRate, Default, out _);

        /// <summary>
        /// Runs in a fixed order: filter, trim start, trim end, tighten pauses, expand, normalize.
        /// Filtering comes first so DC and rumble do not count as sound when silence is measured.
        /// Normalizing comes last so its gain and report describe the finished clip.
        /// </summary>
        public static float[] Finish(
            float[] samples, int count, int sampleRate, Loudness loudness, out Report report)
        {
            report = default;
            // Null input or a non-positive count gives an empty array and a zeroed report.
            if (samples == null || count <= 0)
            {
                return new float[0];
            }

            // Works on a copy of the first count samples, so the caller's buffer is never changed.
            // A count above samples.Length makes Array.Copy throw.
            float[] x = new float[count];
            Array.Copy(samples, x, count);

            Filter(x, sampleRate);
            x = TrimLeadingSilence(x, x.Length, sampleRate);
            x = TrimTrailingSilence(x, x.Length, sampleRate);
            x = TightenPauses(x, sampleRate, MaxPauseMs);
            ExpandPauses(x, sampleRate);
            report = Normalize(x, sampleRate, loudness);
            return x;
        }

        // Soft downward expander over the whole clip: every short-time RMS below a threshold
        // relative to the clip's own level is pulled down smoothly. 20ms window / 5ms hop,
        // interpolated back to a per-sample gain.
        public static void ExpandPauses(float[] x, int sampleRate)
        {
            if (x == null || x.Length == 0)
            {
                return;
            }

            // Integer division: at 44100 Hz the hop is 220 samples (about 4.99 ms) and the window
            // is 880. Math.Max keeps the hop at least 1 for rates under 200.
            int hop = Math.Max(1, sampleRate / 200); // 5 ms
            int win = hop * 4;                       // 20 ms
            // Clips shorter than one window are left unchanged.
            if (x.Length < win)
            {
                return;
            }

            // Only whole windows are measured. For example, 10000 samples with hop 220 and window
            // 880 give 42 frames; samples past the last frame take that frame's gain.
            int frameCount = (x.Length - win) / hop + 1;

            // Clip RMS in dBFS. All the expander decisions are relative to it, so level is
            // deliberately left alone here and handled by Normalize afterwards.
            double total = 0;
            for (int i = 0; i < x.Length; i++)
            {
                total += (double)x[i] * x[i];
            }
            double totalDb = 10.0 * Math.Log10(Math.Max(1e-12, total / x.Length));
            // The threshold sits 25 dB below the clip's mean level, so a clip at -20 dBFS is
            // expanded only where it falls under -45 dBFS.
            double thresholdDb = totalDb + ExpanderThresholdDb;

            // One-pole smoothing coefficients: exp(-hop / (sampleRate * t / 1000)).
            double atkCoef = Math.Exp(-hop / (sampleRate * ExpanderAttackMs / 1000.0));
            double rlsCoef = Math.Exp(-hop / (sampleRate * ExpanderReleaseMs / 1000.0));

            double[] env = new double[frameCount];
            double gState = 1.0;
            for (int f = 0; f < frameCount; f++)
            {
                double s = 0;
                int start = f * hop;
                for (int i = start; i < start + win; i++)
                {
                    s += (double)x[i] * x[i];
                }
                double rmsDb = 10.0 * Math.Log10(Math.Max(1e-12, s / win));

                // gain dB = slope * (threshold - rms), clamped to the maximum reduction.
                double gDb = rmsDb < thresholdDb
                    ? Math.Min(ExpanderMaxReductionDb, (thresholdDb - rmsDb) * ExpanderSlope)
                    : 0.0;
                // A frame 5 dB under the threshold gets 10 dB of reduction (gain 0.316). At 15 dB
                // under it would be 30 dB, but it is clamped to 18 dB (gain 0.126).
                double target = Math.Pow(10.0, -gDb / 20.0);

                // Slow when closing (let tails die away), fast when re-opening for speech.
                double coef = target < gState ? atkCoef : rlsCoef;
                // Each frame moves gState toward target by (1 - coef). With a 5 ms hop the 40 ms
                // attack gives about 0.88, so closing takes many frames. The 5 ms release gives
                // about 0.37 and reopens within a few frames.
                gState = target + (gState - target) * coef;
                env[f] = gState;
            }

            // Linear-interpolate the envelope back to per-sample gain. Frame f is centered at
            // f*hop + win/2, so sample i sits at the fractional frame (i - win/2) / hop.
            int halfWin = win / 2;
            for (int i = 0; i < x.Length; i++)
            {
                double pos = (double)(i - halfWin) / hop;
                int idx = (int)Math.Floor(pos);
                double frac = pos - idx;
                // Indices are clamped, so samples before the first frame centre or after the last
                // one hold that frame's gain.
                double g0 = env[Math.Min(frameCount - 1, Math.Max(0, idx))];
                double g1 = env[Math.Min(frameCount - 1, Math.Max(0, idx + 1))];
                x[i] = (float)(x[i] * (g0 + (g1 - g0) * frac));
            }
        }

        // 40Hz high-pass + notch tuned to the vocoder's hop rate (sampleRate/256).
        public static void Filter(float[] x, int sampleRate)
        {
            // Q 0.7071 gives a Butterworth response with no resonant bump at the cutoff.
            Biquad.HighPass(HighPassHz, 0.7071f, sampleRate).Apply(x);
            // At 44100 Hz the notch lands at 44100/256, about 172.3 Hz. Q 12 makes it about 14 Hz
            // wide.
            Biquad.Notch(sampleRate / (float)VocoderHopSamples, NotchQ, sampleRate).Apply(x);
        }

        // Drops leading silence (measured against a -40dB floor) down to KeepLeadingSilenceMs.
        public static float[] TrimLeadingSilence(float[] samples, int count, int sampleRate)
        {
            if (samples == null || count <= 0)
            {
                return new float[0];
            }
            // Silence length comes from PcmAnalysis, measured against a -40 dB floor.
            PcmAnalysis.Stats stats = PcmAnalysis.Analyse(samples, count, sampleRate, -40f);
            // At 24000 Hz, 500 ms of leading silence drops (500 - 60) * 24 = 10560 samples.
            // Silence shorter than 60 ms drops nothing.
            int offset = (int)Math.Max(0,
                (stats.LeadingSilenceMs - KeepLeadingSilenceMs) * sampleRate / 1000.0);
            // If the whole clip reads as silence, the offset would swallow it, so the clip is kept
            // whole rather than returned empty.
            if (offset >= count)
            {
                offset = 0;
            }
            float[] output = new float[count - offset];
            Array.Copy(samples, offset, output, 0, output.Length);
            return output;
        }

        public static float[] TrimTrailingSilence(float[] samples, int count, int sampleRate)
        {
            if (samples == null || count <= 0)
            {
                return new float[0];
            }
            PcmAnalysis.Stats stats = PcmAnalysis.Analyse(samples, count, sampleRate, -40f);
            // Same rule as the leading trim, cutting from the end and keeping
            // KeepTrailingSilenceMs.
            int end = (int)Math.Max(0,
                (stats.TrailingSilenceMs - KeepTrailingSilenceMs) * sampleRate / 1000.0);
            if (end >= count)
            {
                end = 0;
            }
            float[] output = new float[count - end];
            Array.Copy(samples, 0, output, 0, output.Length);
            return output;
        }

        // Squeeze pauses longer than maxPauseMs down to maxPauseMs (with a small crossfade at
        // the splice) so dead air doesn't dominate the delivered clip.
        public static float[] TightenPauses(float[] x, int sampleRate, float maxPauseMs)
        {
            if (x == null || x.Length == 0)
            {
                return new float[0];
            }

            // A 5 ms hop with 10 ms windows, so neighbouring windows overlap by half.
            int windowSamples = Math.Max(1, sampleRate / 200);
            int rmsSamples = windowSamples * 2;
            int frameCount = Math.Max(0, (x.Length - rmsSamples) / windowSamples);
            // Clips too short for one full window are returned as an unchanged copy.
            if (frameCount == 0)
            {
                return (float[])x.Clone();
            }

            double total = 0;
            for (int i = 0; i < x.Length; i++)
            {
                total += (double)x[i] * x[i];
            }
            double rms = Math.Sqrt(total / x.Length);
            // -25 dB is an amplitude factor of about 0.056 of the clip RMS. Silence is judged
            // against this clip, not against an absolute level.
            double threshold = rms * Math.Pow(10.0, PauseThresholdDb / 20.0);

            bool[] silent = new bool[frameCount];
            for (int f = 0; f < frameCount; f++)
            {
                double s = 0;
                int start = f * windowSamples;
                for (int i = start; i < start + rmsSamples; i++)
                {
                    s += (double)x[i] * x[i];
                }
                double r = Math.Sqrt(s / rmsSamples);
                silent[f] = r < threshold;
            }

            int maxPauseSamples = (int)(sampleRate * maxPauseMs / 1000f);
            int xfadeSamples = Math.Max(1, (int)(sampleRate * CrossfadeMs / 1000f));

            List<float> output = new List<float>(x.Length);
            int writeUpTo = 0;

            int frame = 0;
            while (frame < frameCount)
            {
                if (!silent[frame])
                {
                    frame++;
                    continue;
                }

                int runStart = frame;
                while (frame < frameCount && silent[frame])
                {
                    frame++;
                }
                int runEnd = frame;

                int pauseStart = runStart * windowSamples;
                // A run spans from the start of its first window to the end of its last 10 ms
                // window.
                int pauseEnd = Math.Min(x.Length, (runEnd - 1) * windowSamples + rmsSamples);
                int pauseLen = pauseEnd - pauseStart;

                // Pauses no longer than maxPause plus one crossfade are kept as they are.
                if (pauseLen <= maxPauseSamples + xfadeSamples)
                {
                    continue;
                }

                // Keeps half of maxPause from each side of the pause and drops the middle. At
                // 48000 Hz: 6000 samples are kept per side and the crossfade is 240 samples, so
                // any longer pause shrinks to 11760 samples.
                int headSamples = maxPauseSamples / 2;
                int tailSamples = maxPauseSamples - headSamples;
                int headEnd = pauseStart + headSamples;
                int tailStart = pauseEnd - tailSamples;

                // Carry everything up to and including [pauseStart, headEnd).
                for (int i = writeUpTo; i < headEnd; i++)
                {
                    output.Add(x[i]);
                }

                // Crossfade the last `xfadeSamples` of `output` with x[tailStart .. tailStart+xfadeSamples].
                int outTail = output.Count - xfadeSamples;
                for (int d = 0; d < xfadeSamples; d++)
                {
                    if (tailStart + d >= x.Length)
                    {
                        break;
                    }
                    float a = (float)(d + 1) / (xfadeSamples + 1); // linear; avoids zero-endpoint cliff
                    int outIdx = outTail + d;
                    // Skips positions when fewer than xfadeSamples have been written so far.
                    if (outIdx >= 0 && outIdx < output.Count)
                    {
                        output[outIdx] = output[outIdx] * (1f - a) + x[tailStart + d] * a;
                    }
                }

                // The blended tail samples are already in output, so copying resumes just after
                // them.
                writeUpTo = Math.Min(x.Length, tailStart + xfadeSamples);
            }

            // Append the remainder.
            for (int i = writeUpTo; i < x.Length; i++)
            {
                output.Add(x[i]);
            }

            return output.ToArray();
        }

        // Join per-chunk outputs, then tighten pauses and normalize the result as a whole.
        public static float[] Join(IReadOnlyList<float[]> chunks, int sampleRate) =>
            Join(chunks, sampleRate, Default, out _);

        public static float[] Join(
            IReadOnlyList<float[]> chunks, int sampleRate, Loudness loudness, out Report report)
        {
            report = default;
            if (chunks == null || chunks.Count == 0)
            {
                return new float[0];
            }
            if (chunks.Count == 1)
            {
                // A single chunk comes back as the same array, with no pause pass or normalize.
                // Two or more chunks produce a new array.
                return chunks[0];
            }

            // Plain concatenation without overlap-add.
            int total = 0;
            for (int i = 0; i < chunks.Count; i++)
            {
                total += chunks[i].Length;
            }
            float[] merged = new float[total];
            int pos = 0;
            for (int i = 0; i < chunks.Count; i++)
            {
                Array.Copy(chunks[i], 0, merged, pos, chunks[i].Length);
                pos += chunks[i].Length;
            }

            // Final pause pass: per-chunk pauses can stack across the seam.
            float[] tightened = TightenPauses(merged, sampleRate, MaxPauseMs);
            // Normalize acts on the joined clip, so the report describes the whole result.
            report = Normalize(tightened, sampleRate, loudness);
            return tightened;
        }

        // Level a chunk toward the target RMS, with the gain capped at MaxGainDb. Without the
        // limiter the gain is also capped so peaks stay under the ceiling; with it, peaks that
        // would go over the ceiling are handled by the look-ahead limiter.
        public static Report Normalize(float[] output, int sampleRate, Loudness loudness)
        {
            Report report = default;
            if (output == null || output.Length == 0)
            {
                return report;
            }

            double total = 0;
            float pk = 0f;
            for (int i = 0; i < output.Length; i++)
            {
                float s = output[i];
                total += s * s;
                float a = Math.Abs(s);
                if (a > pk)
                {
                    pk = a;
                }
            }
            // An all-zero clip has no level to measure. It is returned untouched with a zeroed
            // report.
            if (pk <= 0f)
            {
                return report;
            }
            report.InputRmsDbfs = 10.0 * Math.Log10(Math.Max(1e-12, total / output.Length));
            report.InputPeakDbfs = 20.0 * Math.Log10(pk);

            // Gain toward the target, capped; without limiting also capped by the ceiling.
            double gainDb = Math.Min(loudness.TargetRmsDbfs - report.InputRmsDbfs, loudness.MaxGainDb);
            // An input RMS of -26 dBFS asks for +9 dB; -40 dBFS asks for +23 dB, capped at 14.
            // Without the limiter, a -3 dBFS peak further caps the gain at +2 dB. The gain can
            // also be negative for loud clips.
            if (!loudness.Limit)
            {
                gainDb = Math.Min(gainDb, loudness.PeakCeilingDbfs - report.InputPeakDbfs);
            }
            report.GainDb = gainDb;

            // Changes under 0.1 dB leave the samples as they are, but report.GainDb still records
            // the computed value.
            if (Math.Abs(gainDb) >= 0.1)
            {
                float linear = (float)Math.Pow(10.0, gainDb / 20.0);
                for (int i = 0; i < output.Length; i++)
                {
                    output[i] *= linear;
                }
            }

            float ceiling = (float)Math.Pow(10.0, loudness.PeakCeilingDbfs / 20.0);
            // The limiter runs only when the predicted peak would pass the ceiling. The default -1
            // dBFS ceiling is an amplitude of about 0.891.
            if (loudness.Limit && report.InputPeakDbfs + gainDb > loudness.PeakCeilingDbfs)
            {
                report.MaxLimitDb = Limit(output, ceiling, sampleRate, out report.LimitedShare);
            }

            // Output figures are measured again after gain and limiting, not predicted.
            total = 0;
            pk = 0f;
            for (int i = 0; i < output.Length; i++)
            {
                float s = output[i];
                total += s * s;
                float a = Math.Abs(s);
                if (a > pk)
                {
                    pk = a;
                }
            }
            report.OutputRmsDbfs = 10.0 * Math.Log10(Math.Max(1e-12, total / output.Length));
            report.OutputPeakDbfs = 20.0 * Math.Log10(Math.Max(1e-06, pk));
            return report;
        }

        // Look-ahead limiter: the required gain per sample is the minimum over the next
        // `LimiterLookAheadMs` (running minimum via a monotonic deque), averaged over that
        // window and released with a one-pole over `LimiterReleaseMs`. A final hard clamp
        // keeps every sample within the ceiling. Returns the deepest reduction in dB.
        private static double Limit(float[] x, float ceiling, int sampleRate, out double limitedShare)
        {
            int length = x.Length;

            // At 48000 Hz the look-ahead is 240 samples.
            int windowSamples = Math.Max(1, (int)(sampleRate * LimiterLookAheadMs / 1000f));
            float[] mag = new float[length];
            bool over = false;
            for (int i = 0; i < length; i++)
            {
                float a = Math.Abs(x[i]);
                // mag holds the gain each sample needs to sit at the ceiling, or 1 when it is
                // already under it. For example, 0.891 / 1.5 is about 0.594.
                mag[i] = a > ceiling ? ceiling / a : 1f;
                over |= a > ceiling;
            }

            // Already under the ceiling: leave the signal untouched.
            limitedShare = 0;
            if (!over)
            {
                return 0;
            }

            float[] envelope = new float[length];
            int[] deque = new int[length];
            int head = 0, tail = 0, seen = 0;
            // Indices in [head, tail) have increasing mag, so deque[head] is the minimum of mag
            // over [write, write + windowSamples). Each index enters and leaves once, so the pass
            // is linear in length.
            for (int write = 0; write < length; write++)
            {
                while (seen < length && seen < write + windowSamples)
                {
                    while (tail > head && mag[deque[tail - 1]] >= mag[seen])
                    {
                        tail--;
                    }
                    deque[tail++] = seen;
                    seen++;
                }
                envelope[write] = mag[deque[head]];
                // The front index leaves once the window has moved past it.
                if (deque[head] == write)
                {
                    head++;
                }
            }

            // One-pole release coefficient for LimiterReleaseMs.
            double releaseHalfLife = Math.Exp(-1.0 / (sampleRate * LimiterReleaseMs / 1000.0));

            double gainState = 1.0;
            double gainFloor = 1.0;
            // Share of samples whose gain fell below LimitedShareGain, over the whole clip.
            long limitedSamples = 0;
            double windowSum = 0;
            for (int i = 0; i < length; i++)
            {
                windowSum += envelope[i];
                if (i >= windowSamples)
                {
                    windowSum -= envelope[i - windowSamples];
                }
                // Averages the look-ahead minima over the last windowSamples samples, or over
                // fewer at the start of the clip.
                double windowFill = windowSum / Math.Min(i + 1, windowSamples);
                double target = gainState * releaseHalfLife + windowFill * (1 - releaseHalfLife);
                // Taking the minimum lets the gain drop at once to the average but recover only at
                // the release rate. At 48000 Hz the coefficient exp(-1/3840) is about 0.99974.
                gainState = Math.Min(windowFill, target);
                if (gainState < LimitedShareGain)
                {
                    limitedSamples++;
                }
                if (gainState < gainFloor)
                {
                    gainFloor = gainState;
                }
                float sample = (float)(x[i] * gainState);
                // Averaging can leave the gain above what a peak needs, so this clamp keeps every
                // sample within the ceiling.
                if (sample > ceiling)
                {
                    sample = ceiling;
                }
                else if (sample < -ceiling)
                {
                    sample = -ceiling;
                }
                x[i] = sample;
            }
            limitedShare = (double)limitedSamples / length;
            // For example, a gainFloor of 0.5 returns about 6.02 dB.
            return -20.0 * Math.Log10(gainFloor);
        }

        public struct Loudness
        {
            public float TargetRmsDbfs;
            public float PeakCeilingDbfs;
            public float MaxGainDb;
            public bool Limit;
        }

        // What Normalize actually did, for diagnostics.
        public struct Report
        {
            public double InputRmsDbfs;
            public double InputPeakDbfs;
            public double GainDb;
            public double OutputRmsDbfs;
            public double OutputPeakDbfs;
            public double MaxLimitDb;
            public double LimitedShare;
        }

        // RBJ biquad high-pass / notch. Apply starts from zero filter state on every call.
        // Filter applies the high-pass first, then the notch.
        public struct Biquad
        {
            public double B0;
            public double B1;
            public double B2;
            public double A1;
            public double A2;

            /// <summary>
            /// B0 + B1 + B2 is zero, so DC is removed entirely.
            /// </summary>
            public static Biquad HighPass(float hz, float q, int sampleRate)
            {
                double w0 = 2.0 * Math.PI * hz / sampleRate;
                double alpha = Math.Sin(w0) / (2f * q);
                double cosW0 = Math.Cos(w0);
                double a0 = 1.0 + alpha;
                return new Biquad
                {
                    B0 = (1.0 + cosW0) / 2.0 / a0,
                    B1 = -(1.0 + cosW0) / a0,
                    B2 = (1.0 + cosW0) / 2.0 / a0,
                    A1 = -2.0 * cosW0 / a0,
                    A2 = (1.0 - alpha) / a0
                };
            }

            // Notch at hz; near-unity gain outside the notch.
            public static Biquad Notch(float hz, float q, int sampleRate)
            {
                double w0 = 2.0 * Math.PI * hz / sampleRate;
                double alpha = Math.Sin(w0) / (2f * q);
                double cosW0 = Math.Cos(w0);
                double a0 = 1.0 + alpha;
                // B1 equals A1 and B0 equals B2, so the gain is exactly 1 at DC and Nyquist and
                // zero at hz.
                return new Biquad
                {
                    B0 = 1.0 / a0,
                    B1 = -2.0 * cosW0 / a0,
                    B2 = 1.0 / a0,
                    A1 = -2.0 * cosW0 / a0,
                    A2 = (1.0 - alpha) / a0
                };
            }

            public void Apply(float[] x)
            {
                // The delay state is local, so chunks filtered separately carry no state across
                // their boundaries.
                double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
                for (int i = 0; i < x.Length; i++)
                {
                    double input = x[i];
                    double y = B0 * input + B1 * x1 + B2 * x2 - A1 * y1 - A2 * y2;
                    x2 = x1;
                    x1 = input;
                    y2 = y1;
                    y1 = y;
                    x[i] = (float)y;
                }
            }
        }
    }
}
