/*
 * Turns text into mono float PCM with Supertonic's four ONNX graphs. The constructor loads
 * tts.json, the text indexer and the voice bank, then opens one inference session per graph.
 * Synthesize runs them in a fixed order: encode the text, predict a duration, encode the text
 * again with the voice style, denoise seeded Gaussian noise over several vector-estimator steps,
 * and vocode the final latent into samples, timing each stage in the result. Every engine draws
 * noise from its own fixed-seed Random behind a lock. Scratch buffers are shared per thread, and
 * Dispose releases the sessions and run options.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.ML.OnnxRuntime;

namespace Syretec.Tts.Supertonic
{
    public sealed class SupertonicEngine : IDisposable
    {
        /// <summary>
        /// Each Run call pairs these names by position with its tensor array, so the order of the
        /// names must match the order of the tensors passed at each call site.
        /// </summary>
        static readonly string[] DpInputNames = { "text_ids", "style_dp", "text_mask" };
        static readonly string[] DpOutputNames = { "duration" };
        static readonly string[] TeInputNames = { "text_ids", "style_ttl", "text_mask" };
        static readonly string[] TeOutputNames = { "text_emb" };
        static readonly string[] VeInputNames = { "noisy_latent", "text_emb", "style_ttl", "text_mask", "latent_mask", "total_step", "current_step" };
        static readonly string[] VeOutputNames = { "denoised_latent" };
        static readonly string[] VoInputNames = { "latent" };
        static readonly string[] VoOutputNames = { "wav_tts" };

        /// <summary>
        /// Created once in the constructor and reused by every Synthesize call; released only in
        /// Dispose.
        /// </summary>
        readonly InferenceSession durationPredictor;
        readonly InferenceSession textEncoder;
        readonly InferenceSession vectorEstimator;
        readonly InferenceSession vocoder;
        readonly RunOptions runOptions = new();
        readonly SupertonicEngineOptions options;
        readonly object seedLock = new();
        /// <summary>
        /// Seeded with a fixed value, so one engine given the same sequence of calls produces the
        /// same noise, and so the same audio. Each call consumes one draw from it.
        /// </summary>
        readonly Random seededRandom = new(NoiseSeed);
        const int NoiseSeed = 1234;

        // Reused per-call scratch for the flow-matching noise. Thread-static so engines on different threads
        // never share a buffer.
        [ThreadStatic] static float[] scratchNoise;
        /// <summary>
        /// Together with scratchNoise, only ever grown, never shrunk, so it can be longer than the
        /// current call needs.
        /// </summary>
        [ThreadStatic] static float[] scratchLatentMask;

        public SupertonicConfig Config { get; }
        public SupertonicTextProcessor TextProcessor { get; }
        public SupertonicVoiceBank Voices { get; }
        public double ModelLoadMs { get; }
        public string ModelDirectory { get; }

        /// <param name="modelDirectory">Folder holding the ONNX graphs, tts.json, unicode_indexer.bin and voice.bin.</param>
        public SupertonicEngine(string modelDirectory, SupertonicEngineOptions options = null)
        {
            // A null argument gets the defaults: ORT's own thread count, spinning on, and the
            // ".int8.onnx" graphs.
            this.options = options ?? new SupertonicEngineOptions();
            ModelDirectory = modelDirectory;
            var stopwatch = Stopwatch.StartNew();

            // The metadata files load before any session. A missing or bad file therefore throws
            // before any graph is opened.
            Config = SupertonicConfig.Load(Path.Combine(modelDirectory, "tts.json"));
            TextProcessor = SupertonicTextProcessor.LoadBinary(Path.Combine(modelDirectory, "unicode_indexer.bin"));
            Voices = SupertonicVoiceBank.LoadBinary(Path.Combine(modelDirectory, "voice.bin"), null);

            // The graphs are picked by file suffix (see SupertonicEngineOptions.ModelFileSuffix).
            var suffix = this.options.ModelFileSuffix;
            // One options object configures all four sessions and is disposed once they have been
            // created.
            using (var sessionOptions = CreateSessionOptions())
            {
                durationPredictor = new InferenceSession(Path.Combine(modelDirectory, "duration_predictor" + suffix), sessionOptions);
                textEncoder = new InferenceSession(Path.Combine(modelDirectory, "text_encoder" + suffix), sessionOptions);
                vectorEstimator = new InferenceSession(Path.Combine(modelDirectory, "vector_estimator" + suffix), sessionOptions);
                vocoder = new InferenceSession(Path.Combine(modelDirectory, "vocoder" + suffix), sessionOptions);
            }

            // Covers the file reads and the creation of all four sessions, not just the graphs.
            ModelLoadMs = stopwatch.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// The OnnxRuntime version actually loaded, surfaced so a measurement records what it measured on.
        /// </summary>
        public static string OnnxRuntimeVersion
        {
            get
            {
                try
                {
                    // Any failure is turned into a string, so code that logs the version never
                    // throws from this getter.
                    return OrtEnv.Instance().GetVersionString();
                }
                catch (Exception ex)
                {
                    return "unavailable: " + ex.GetType().Name;
                }
            }
        }

        SessionOptions CreateSessionOptions()
        {
            // Operators run one after another. Threading comes only from the intra-op setting
            // below.
            var sessionOptions = new SessionOptions
            {
                ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            };

            // 0 leaves ORT on its default.
            if (options.IntraOpThreads > 0)
            {
                sessionOptions.IntraOpNumThreads = options.IntraOpThreads;
            }

            // Written explicitly either way, so the session follows the option rather than ORT's
            // default.
            sessionOptions.AddSessionConfigEntry("session.intra_op.allow_spinning", options.AllowSpinning ? "1" : "0");
            return sessionOptions;
        }

        public SupertonicSynthesisResult Synthesize(
            string text,
            SupertonicVoiceStyle voice,
            int steps = 8,
            float speed = 1.05f,
            string lang = "en",
            float[] outputBuffer = null)
        {
            // steps below 1 would skip denoising entirely and hand raw noise to the vocoder.
            if (voice == null) throw new ArgumentNullException(nameof(voice));
            if (steps < 1) throw new ArgumentOutOfRangeException(nameof(steps));

            var total = Stopwatch.StartNew();
            var result = new SupertonicSynthesisResult
            {
                SampleRate = Config.SampleRate,
                Steps = steps,
            };

            // Text processing
            var textStart = Stopwatch.StartNew();
            // The mask is all ones because the batch is one unpadded sequence, so every token is
            // real.
            var preprocessed = TextProcessor.Preprocess(text, lang);
            var tokens = TextProcessor.Encode(preprocessed);
            var tokenCount = tokens.Length;
            var mask = new float[tokenCount];
            for (var i = 0; i < tokenCount; i++) mask[i] = 1f;

            result.PreprocessedText = preprocessed;
            result.TokenCount = tokenCount;
            result.TextProcessMs = textStart.Elapsed.TotalMilliseconds;

            // Text ids are [1, N] and the text mask is [1, 1, N], where N is the token count.
            var textIdsShape = new long[] { 1, tokenCount };
            var maskShape = new long[] { 1, 1, tokenCount };

            using var textIdsTensor = OrtValue.CreateTensorValueFromMemory<long>(tokens, textIdsShape);
            using var textMaskTensor = OrtValue.CreateTensorValueFromMemory<float>(mask, maskShape);
            // The style tensors wrap the voice's own arrays with the voice's own shapes, and these
            // are shared by the text encoder and every denoising step.
            using var styleTtlTensor = OrtValue.CreateTensorValueFromMemory<float>(voice.Ttl, voice.TtlShape);
            using var styleDpTensor = OrtValue.CreateTensorValueFromMemory<float>(voice.Dp, voice.DpShape);

            // Duration prediction
            var dpStart = Stopwatch.StartNew();
            float predictedSeconds;
            using (var dpOutputs = durationPredictor.Run(
                       runOptions,
                       DpInputNames,
                       new[] { textIdsTensor, styleDpTensor, textMaskTensor },
                       DpOutputNames))
            {
                // Speed divides the predicted length: 2.1 s at speed 1.05 becomes 2.0 s, so values
                // above 1 give shorter audio.
                predictedSeconds = dpOutputs[0].GetTensorDataAsSpan<float>()[0] / speed;
            }
            result.DurationPredictorMs = dpStart.Elapsed.TotalMilliseconds;
            result.PredictedDurationSeconds = predictedSeconds;

            // Text encoding (text_emb)
            var teStart = Stopwatch.StartNew();
            // Not in a using block, because its output is read throughout the denoising loop. The
            // finally below disposes it.
            var textEncOutputs = textEncoder.Run(
                runOptions,
                TeInputNames,
                new[] { textIdsTensor, styleTtlTensor, textMaskTensor },
                TeOutputNames);
            result.TextEncoderMs = teStart.Elapsed.TotalMilliseconds;

            try
            {
                var textEmbTensor = textEncOutputs[0];

                // Sampling noisy latent
                var noiseStart = Stopwatch.StartNew();
                // With a 44100 Hz rate and a hop of 3072 samples, 2.0 s gives 88200 samples and
                // (88200 + 3071) / 3072 = 29 latent frames. The rounding up means the frames cover
                // at least the predicted length.
                var samples = (int)(predictedSeconds * Config.SampleRate); // truncation toward zero
                var hop = Config.SamplesPerLatentFrame;
                var latentFrames = (samples + hop - 1) / hop; // ceil
                var latentChannels = Config.LatentChannels;

                result.LatentFrames = latentFrames;

                // Noise buffers are reused across calls and grown with headroom, so repeated synthesis does
                // not allocate them per call.
                if (scratchNoise == null || scratchNoise.Length < latentChannels * latentFrames)
                {
                    // Growing with 50% headroom lets slightly longer later calls on this thread
                    // reuse the buffer. A need of 1000 allocates 1500.
                    scratchNoise = new float[latentChannels * latentFrames * 3 / 2];
                }
                if (scratchLatentMask == null || scratchLatentMask.Length < latentFrames)
                {
                    scratchLatentMask = new float[latentFrames * 3 / 2];
                }
                var noise = scratchNoise;
                var latentMask = scratchLatentMask;
                FillGaussian(noise, latentChannels * latentFrames);
                // Only the first latentFrames entries are set, which is the part the mask shape
                // below covers.
                for (var i = 0; i < latentFrames; i++) latentMask[i] = 1f;

                var latentShape = new long[] { 1, latentChannels, latentFrames };
                var latentMaskShape = new long[] { 1, 1, latentFrames };
                var scalarShape = new long[] { 1 }; // total_step / current_step are rank-1

                // The boxes back the step tensors. currentStepBox is overwritten before each
                // step's tensor is created over it.
                var totalStepBox = new[] { (float)steps };
                var currentStepBox = new[] { 0f };
                result.NoiseSampleMs = noiseStart.Elapsed.TotalMilliseconds;

                // Vector estimation (iterative denoising)
                var veStart = Stopwatch.StartNew();

                // Starts as the noise. After the first step it is replaced by the estimator's
                // output.
                var currentTensor = OrtValue.CreateTensorValueFromMemory<float>(noise, latentShape);
                IDisposableReadOnlyCollection<OrtValue> latest = null;
                using (var latentMaskTensor = OrtValue.CreateTensorValueFromMemory<float>(latentMask, latentMaskShape))
                using (var totalStepTensor = OrtValue.CreateTensorValueFromMemory<float>(totalStepBox, scalarShape))
                {
                    // Each step feeds the previous denoised latent back in, with current_step
                    // counting 0 to steps - 1 against total_step.
                    for (var step = 0; step < steps; step++)
                    {
                        currentStepBox[0] = step;
                        using var currentStepTensor = OrtValue.CreateTensorValueFromMemory<float>(currentStepBox, scalarShape);

                        var next = vectorEstimator.Run(
                            runOptions,
                            VeInputNames,
                            new[] { currentTensor, textEmbTensor, styleTtlTensor, textMaskTensor, latentMaskTensor, totalStepTensor, currentStepTensor },
                            VeOutputNames);

                        // The previous step's output (on the first step, the noise tensor) is no longer needed.
                        if (latest != null)
                        {
                            latest.Dispose();
                        }
                        else
                        {
                            currentTensor.Dispose();
                        }

                        latest = next;
                        // currentTensor lives inside latest, so latest must stay undisposed until
                        // the vocoder has read it.
                        currentTensor = latest[0];
                    }
                }

                result.VectorEstimatorMs = veStart.Elapsed.TotalMilliseconds;

                // Vocoder
                var vocoderStart = Stopwatch.StartNew();
                float[] pcmOut;
                using (var voOutputs = vocoder.Run(
                           runOptions,
                           VoInputNames,
                           new[] { currentTensor },
                           VoOutputNames))
                {
                    result.VocoderMs = vocoderStart.Elapsed.TotalMilliseconds;

                    var copyStart = Stopwatch.StartNew();
                    var wav = voOutputs[0].GetTensorDataAsSpan<float>();
                    // Trims to the predicted sample count, which drops the padding from rounding
                    // frames up. If the vocoder returns fewer samples, its length is used instead.
                    var sampleCount = Math.Min(samples, wav.Length);

                    // A large enough caller-supplied buffer is filled in place; otherwise one of exactly
                    // sampleCount is allocated. SampleCount says how many samples are valid.
                    pcmOut = outputBuffer != null && outputBuffer.Length >= sampleCount ? outputBuffer : new float[sampleCount];
                    wav.Slice(0, sampleCount).CopyTo(pcmOut);
                    result.SampleCount = sampleCount;
                    result.CopyOutMs = copyStart.Elapsed.TotalMilliseconds;
                }

                // Releases the final latent only after the vocoder's outputs have been copied out.
                if (latest != null)
                {
                    latest.Dispose();
                }
                else
                {
                    currentTensor.Dispose();
                }

                result.Samples = pcmOut;
            }
            finally
            {
                // Runs even when a denoising or vocoder step throws, so the text embedding is
                // always released.
                textEncOutputs.Dispose();
            }

            result.TotalMs = total.Elapsed.TotalMilliseconds;
            return result;
        }

        /// <summary>
        /// Box-Muller transform. 1 - NextDouble lies in (0, 1], so Math.Log never receives zero.
        /// Each call gets its own Random seeded under the lock, so concurrent calls share no
        /// generator state.
        /// </summary>
        void FillGaussian(float[] buffer, int count)
        {
            Random localRand;
            lock (seedLock)
            {
                localRand = new Random(seededRandom.Next());
            }

            for (var i = 0; i < count; i++)
            {
                var u1 = 1.0 - localRand.NextDouble();
                var u2 = 1.0 - localRand.NextDouble();
                buffer[i] = (float)(Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2));
            }
        }

        /// <summary>
        /// Releases the four sessions and the run options; callers must not call Synthesize
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            durationPredictor.Dispose();
            textEncoder.Dispose();
            vectorEstimator.Dispose();
            vocoder.Dispose();
            runOptions.Dispose();
        }
    }

    // Per-engine ONNX Runtime settings.
    public sealed class SupertonicEngineOptions
    {
        /// <summary>ORT intra-op threads; 0 = ORT's default.</summary>
        public int IntraOpThreads { get; set; }

        /// <summary>
        /// ORT intra-op spin. On leaves idle threads busy-waiting between operators, which trades battery
        /// for latency.
        /// </summary>
        public bool AllowSpinning { get; set; } = true;

        /// <summary>The graph file suffix to load, e.g. ".int8.onnx" or ".fp32.onnx".</summary>
        public string ModelFileSuffix { get; set; } = ".int8.onnx";
    }
}
