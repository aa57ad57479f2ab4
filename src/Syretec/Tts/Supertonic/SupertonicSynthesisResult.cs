/*
 * Holds the samples, sample rate and per-stage timings of one synthesis call, and derives the
 * audio length and real-time factor from them.
 */
namespace Syretec.Tts.Supertonic
{
    // Output of one synthesis call, with the timings of its inference stages.
    public sealed class SupertonicSynthesisResult
    {
        public float[] Samples { get; set; }
        public int SampleCount { get; set; }
        public int SampleRate { get; set; }
        public float PredictedDurationSeconds { get; set; }
        public string PreprocessedText { get; set; }
        public int TokenCount { get; set; }
        public int LatentFrames { get; set; }
        public int Steps { get; set; }

        public double TextProcessMs { get; set; }
        public double DurationPredictorMs { get; set; }
        public double TextEncoderMs { get; set; }
        public double NoiseSampleMs { get; set; }
        public double VectorEstimatorMs { get; set; }
        public double VocoderMs { get; set; }
        public double CopyOutMs { get; set; }
        public double TotalMs { get; set; }

        /// <summary>
        /// Uses SampleCount rather than Samples.Length, so only the filled part of the buffer
        /// counts. For example, 44100 samples at 44100 Hz gives 1.0 s. A non-positive rate or null
        /// samples gives 0.
        /// </summary>
        public double AudioSeconds => SampleRate <= 0 || Samples == null
            ? 0
            : SampleCount / (double)SampleRate;

        /// <summary>
        /// Wall time divided by audio time. For example, TotalMs 500 for 2 s of audio gives 0.25.
        /// When there is no audio the result is NaN.
        /// </summary>
        public double RealTimeFactor => AudioSeconds <= 0
            ? double.NaN
            : TotalMs / 1000.0 / AudioSeconds;
    }
}
