/*
 * Narrates game text with a local speech engine whose loading and synthesis run on worker threads.
 * A line passes through PrepareAudio or SpeakRoutine into Enqueue, which reserves it in the
 * prepared-clip cache and stamps it with the cache's current generation. A worker synthesizes it,
 * splitting long text into chunks, and the Pump coroutine turns each finished result into an
 * AudioClip on the main thread and stores it. Changing speed or voice flushes the cache, so queued
 * or finished work for earlier lines is no longer wanted and gets dropped. Initialize must run
 * before anything is spoken, and Cleanup stops both the workers and the pump.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Syretec;
using Syretec.Tts;
using Syretec.Tts.Supertonic;
using UnityEngine;
using Debug = UnityEngine.Debug;

public sealed class SupertonicSpeakerService : ITextSpeakerService
{
    /// <summary>
    /// Base intra-op thread count for the engine; LoadEngine adds one more for each extra worker.
    /// </summary>
    public const int IntraOpThreads = 2;

    /// <summary>Past this the pack is not coming; a line goes out silent rather than waiting forever.</summary>
    public const float LoadTimeoutSeconds = 60f;

    /// <summary>
    /// Roughly the length of one spoken sentence — the language's own sentence chunker decides the
    /// boundaries, this is the ceiling when a single "sentence" runs on.
    /// </summary>
    public const int ChunkMaxChars = 300;

    /// <summary>
    /// Hosts the Pump coroutine.
    /// </summary>
    private readonly MonoBehaviour host;
    private readonly AudioSource source;
    private readonly SupertonicModel model;
    private readonly string languageTag;
    private readonly int steps;
    // Volatile because the game thread writes them while a worker reads, and a line baked at the old
    // rate must not be served.
    private volatile float speed;
    private volatile string voiceName;
    private readonly LocalEngineSpeech speech;
    /// <summary>
    /// Loads the engine on the first worker thread, skips stale jobs when they are taken, and
    /// unloads the engine on the last worker to exit.
    /// </summary>
    private readonly SynthesisWorkers<Job, Result> workers;

    // Main-thread state. The engine lives on a worker thread; the clip pool belongs to Unity, which is
    // why finished clips are handed over with their samples and only instantiated here.
    private SupertonicEngine engine;
    /// <summary>
    /// Kept so Cleanup can stop the coroutine.
    /// </summary>
    private Coroutine pump;
    /// <summary>
    /// Set by Cleanup so the Pump loop ends at its next frame.
    /// </summary>
    private bool stop;

    public void SetSpeed(float value)
    {
        // Only values strictly between 0.5 and 2 are accepted. A change under 0.001, such as 1.15
        // to 1.1505, counts as no change, so the cache is not flushed.
        if (value <= 0.5f || value >= 2f || Math.Abs(value - speed) < 0.001f)
        {
            return;
        }
        speed = value;
        // Workers read speed on every synthesis call, so the flush is what drops lines already
        // made at the old rate.
        FlushPreparedAudio();
    }

    public void SetVoice(string styleName)
    {
        // Names compare case-insensitively, so "m1" against "M1" keeps the cache.
        if (string.IsNullOrEmpty(styleName) || string.Equals(styleName, voiceName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        voiceName = styleName;
        // Synthesize looks the voice up by name on every job, so the next line uses it; the flush
        // discards lines made in the old voice.
        FlushPreparedAudio();
    }

    public SupertonicSpeakerService(
        MonoBehaviour host,
        AudioSource speakerAudioSource,
        SupertonicModel model,
        string languageTag,
        float audioStartTimeoutSeconds = 5f,
        float playbackBufferSeconds = 1.5f,
        float unknownLengthFallbackSeconds = 5f,
        int steps = 8,
        float speed = 1.15f,
        string voiceName = "M1",
        int workers = 1)
    {
        this.host = host;
        this.source = speakerAudioSource;
        this.speech = new LocalEngineSpeech(speakerAudioSource, audioStartTimeoutSeconds, playbackBufferSeconds, unknownLengthFallbackSeconds);
        this.model = model;
        // An empty or null tag falls back to "en".
        this.languageTag = string.IsNullOrEmpty(languageTag) ? "en" : languageTag;
        this.steps = steps;
        // A job is stale once the cache no longer wants its text at its generation, as after a
        // flush, and the worker skips it without synthesizing. SynthesisWorkers raises a worker
        // count below one to one.
        this.workers = new SynthesisWorkers<Job, Result>(
            workers: workers,
            threadName: "SupertonicNarrator",
            load: LoadEngine,
            isStale: job => !speech.Prepared.IsWanted(job.Text, job.Generation),
            synthesize: Synthesize,
            unload: UnloadEngine);
        this.speed = speed;
        this.voiceName = string.IsNullOrEmpty(voiceName) ? "M1" : voiceName;
    }

    public SupertonicModel Model => model;
    public bool IsLoaded => workers.Loaded;
    public string LoadError => workers.LoadError;
    public bool LoadFailed => workers.LoadError != null;
    public int PreparedClipCount => speech.Prepared.Count;
    /// <summary>
    /// True from Start onward, including while the engine is still loading; only a recorded load
    /// failure makes it false.
    /// </summary>
    public bool IsInitialized => workers.Started && workers.LoadError == null;

    public bool IsSpeaking => speech.IsSpeaking;

    // ----- start-up ----------------------------------------------------------

    public bool Initialize()
    {
        // Repeat calls restart nothing and only report whether loading has not failed.
        if (workers.Started)
        {
            return workers.LoadError == null;
        }
        if (!SupertonicPaths.PackExists(model))
        {
            Debug.LogWarning($"[Supertonic] pack for {model} is missing at {SupertonicPaths.PackDirectory(model)}; not starting.");
            return false;
        }
        // The guard stage is per voice id. It stays pending until CompleteGuard runs, either from
        // the pump once loading resolves or from Cleanup.
        guardStage = NativeStartupGuard.TtsEngineStage(SupertonicLanguages.VoiceIdOf(model));
        // A refused attempt means an earlier load under this stage never completed, so the engine
        // is not tried again.
        if (!NativeStartupGuard.TryBeginAttempt(guardStage))
        {
            Debug.LogWarning($"[Supertonic] {model} skipped: the last load on this version did not complete (startup guard).");
            guardStage = null;
            return false;
        }
        workers.Start();
        // The pump is the only place results become clips.
        pump = host.StartCoroutine(Pump());
        return true;
    }

    public bool InitializeVoicePreset() => true;

    /// <summary>
    /// Changes nothing; it only reports whether the name matches this model's voice id.
    /// </summary>
    public bool ApplyVoicePresetByName(string presetDisplayName) =>
        string.Equals(presetDisplayName, SupertonicLanguages.VoiceIdOf(model), StringComparison.OrdinalIgnoreCase);

    private void LoadEngine()
    {
        try
        {
            // One engine serves all workers, so its thread count grows with them: 3 workers give 2
            // + 3 - 1 = 4 intra-op threads.
            int intraOpThreads = IntraOpThreads + workers.Workers - 1;
            var options = new SupertonicEngineOptions { IntraOpThreads = intraOpThreads, AllowSpinning = false };

            var stopwatch = Stopwatch.StartNew();
            engine = new SupertonicEngine(SupertonicPaths.PackDirectory(model), options);
            // Touch the chosen voice on this thread so a wrong name fails here rather than on the first
            // line, and so the style load is counted into the load time it belongs to.
            engine.Voices.Get(voiceName);
            Debug.Log($"[Supertonic] {model} loaded in {stopwatch.Elapsed.TotalMilliseconds:F0} ms (lang {languageTag}, voice {voiceName}, {workers.Workers} lines at once, {intraOpThreads} threads, {steps} steps, speed {speed:F2}).");
        }
        catch (Exception e)
        {
            Debug.LogWarning("[Supertonic] load failed (the narrator moves to its next option): " + e);
            // Rethrown so the worker records the message as LoadError and starts no synthesis.
            throw;
        }
    }

    // ----- synthesis (worker thread) ---------------------------------------

    private Result Synthesize(Job job)
    {
        // QueuedMs converts Stopwatch ticks to milliseconds. With a frequency of 10,000,000,
        // 25,000,000 ticks gives 2500 ms between Enqueue and a worker picking up the job.
        var result = new Result
        {
            Text = job.Text,
            Generation = job.Generation,
            QueuedMs = (Stopwatch.GetTimestamp() - job.RequestedAt) * 1000.0 / Stopwatch.Frequency
        };
        try
        {
            // The voice is read per job, so a SetVoice made while lines wait in the queue applies
            // to the next line synthesized.
            var voice = engine.Voices.Get(voiceName);
            result.Samples = SynthesizeShaped(job.Text, voice, out result.SampleRate, out result.SynthMs);
        }
        catch (Exception e)
        {
            // Errors travel as text in the result instead of escaping, so the worker keeps running
            // and the pump can release the reservation.
            result.Error = e.Message;
        }
        return result;
    }

    private void UnloadEngine()
    {
        // Runs on the last worker to exit; the reference is cleared after disposal.
        engine?.Dispose();
        engine = null;
    }

    private float[] SynthesizeShaped(string text, SupertonicVoiceStyle voice, out int sampleRate, out double synthMs)
    {
        // Only text over 300 characters is split. A 700-character paragraph comes back as
        // sentence-based chunks of at most 300 characters each.
        var chunks = text.Length > ChunkMaxChars
            ? SupertonicTextChunker.Split(text, SupertonicTextChunker.Mode.Sentence, ChunkMaxChars)
            : null;
        // A split that yields one chunk or none is synthesized as the whole text.
        if (chunks == null || chunks.Count <= 1)
        {
            var single = engine.Synthesize(text, voice, steps, speed, languageTag);
            sampleRate = single.SampleRate;
            synthMs = single.TotalMs;
            return SupertonicOutputShaper.Finish(single.Samples, single.SampleCount, single.SampleRate);
        }
        var pieces = new System.Collections.Generic.List<float[]>(chunks.Count);
        sampleRate = 0;
        synthMs = 0;
        foreach (string chunk in chunks)
        {
            var result = engine.Synthesize(chunk, voice, steps, speed, languageTag);
            // The join uses the sample rate of the last chunk, and synthesis times add up across
            // chunks.
            sampleRate = result.SampleRate;
            synthMs += result.TotalMs;
            pieces.Add(SupertonicOutputShaper.Finish(result.Samples, result.SampleCount, result.SampleRate));
        }
        return SupertonicOutputShaper.Join(pieces, sampleRate);
    }

    private IEnumerator Pump()
    {
        while (!stop)
        {
            // Checked every frame. Once loading succeeds or fails, the guard is completed, and
            // CompleteGuard makes later calls do nothing.
            if (workers.Loaded || workers.LoadError != null)
            {
                CompleteGuard();
            }

            // Every finished result is drained within one frame before yielding.
            while (workers.TryTakeResult(out var result))
            {
                // Results for text that was flushed after queueing are discarded without touching
                // the cache.
                if (!speech.Prepared.IsWanted(result.Text, result.Generation))
                {
                    continue;
                }
                if (result.Error != null || result.Samples == null || result.Samples.Length == 0)
                {
                    Debug.LogWarning("[Supertonic] synthesis failed: " + (result.Error ?? "no audio") + " — " + Truncate(result.Text));
                    // Removing the reservation lets a later request queue the line again.
                    speech.Prepared.Remove(result.Text);
                    continue;
                }

                AudioClip clip;
                try
                {
                    // Clips are mono and not streamed; the name carries only the text's hash as
                    // eight hex digits.
                    clip = AudioClip.Create("supertonic_" + result.Text.GetHashCode().ToString("x8"),
                        result.Samples.Length, 1, result.SampleRate, false);
                    clip.SetData(result.Samples, 0);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Supertonic] could not create a clip: " + e.Message);
                    speech.Prepared.Remove(result.Text);
                    continue;
                }

                if (!speech.Prepared.Store(result.Text, clip, result.Generation, speech.Playing))
                {
                    continue;
                }
            }
            yield return null;
        }
    }

    // ----- public surface ---------------------------------------------------

    private void Enqueue(string text)
    {
        // When the cache refuses the reservation, no job is queued.
        if (!speech.Prepared.Reserve(text))
        {
            return;
        }
        // The job carries the generation current at enqueue time, which both the stale check and
        // the pump compare against.
        workers.Add(new Job { Text = text, Generation = speech.Prepared.Generation, RequestedAt = Stopwatch.GetTimestamp() });
    }

    public IEnumerator PrepareAudio(string text)
    {
        var clean = SpeechText.Sanitize(text);
        // Sanitize can return null. Nothing is prepared before Initialize or after a load failure.
        if (clean == null || !workers.Started || workers.LoadError != null)
        {
            yield break;
        }
        // The line is queued before waiting, so it is ready for a worker as soon as loading ends.
        Enqueue(clean);
        yield return WaitForLoad();
        // If WaitForLoad gives up, the line stays queued but this routine stops waiting.
        if (!workers.Loaded)
        {
            yield break;
        }

        var started = Time.realtimeSinceStartup;
        while (speech.Prepared.IsInFlight(clean))
        {
            if (workers.LoadError != null)
            {
                yield break;
            }
            // After 30 s in flight, the reservation is removed so the line can be requested again.
            if (Time.realtimeSinceStartup - started > 30f)
            {
                Debug.LogWarning("[Supertonic] prepare timed out: " + Truncate(clean));
                speech.Prepared.Remove(clean);
                yield break;
            }
            yield return null;
        }
    }

    public IEnumerator SpeakRoutine(string text, bool useUnscaledTime = false, Action<string, float> onAudioStarted = null, bool preserveClip = false)
    {
        var clean = SpeechText.Sanitize(text);
        if (clean == null || !workers.Started || source == null || workers.LoadError != null)
        {
            yield break;
        }

        // Speak handles waiting and playback. Enqueue is how it requests audio, and engineUp with
        // WaitForLoad lets it hold a line until the engine is loaded.
        yield return speech.Speak(clean, Enqueue, useUnscaledTime, preserveClip, onAudioStarted,
            onTimeout: () => Debug.LogWarning($"[Supertonic] no audio within {speech.AudioStartTimeoutSeconds:F1}s ({workers.Waiting} lines still waiting): " + Truncate(clean)),
            engineUp: () => workers.Loaded, waitForEngine: WaitForLoad);
    }

    private IEnumerator WaitForLoad()
    {
        if (workers.Loaded)
        {
            yield break;
        }
        var started = Time.realtimeSinceStartup;
        // Ends on load, on load failure, or after 60 s; callers check Loaded afterwards.
        while (!workers.Loaded && workers.LoadError == null)
        {
            if (Time.realtimeSinceStartup - started > LoadTimeoutSeconds)
            {
                Debug.LogWarning($"[Supertonic] {model} still loading after {LoadTimeoutSeconds:F0}s; not waiting for this line.");
                yield break;
            }
            yield return null;
        }
    }

    public bool IsReady(string text) => speech.IsReady(text);

    public void FlushPreparedAudio() => speech.FlushPreparedAudio();

    public void FlushPreparedAudioExcept(string preserveText) => speech.FlushPreparedAudioExcept(preserveText);

    public void InterruptCurrentSpeech() => speech.InterruptCurrentSpeech();

    public void InvalidateCurrentSession()
    {
        // The current line is stopped first, then everything prepared is dropped.
        InterruptCurrentSpeech();
        FlushPreparedAudio();
    }

    public void Cleanup()
    {
        InterruptCurrentSpeech();
        // stop ends the pump loop even when StopCoroutine is skipped because the host is gone.
        // workers.Stop closes the queue so the last worker unloads the engine.
        stop = true;
        workers.Stop();
        if (pump != null && host != null)
        {
            host.StopCoroutine(pump);
        }
        speech.Prepared.Clear();
        // Also completed here in case Cleanup comes before loading resolved, so the attempt begun
        // in Initialize is closed.
        CompleteGuard();
    }

    /// <summary>
    /// Stage opened in Initialize; null when no attempt is pending.
    /// </summary>
    private string guardStage;

    private void CompleteGuard()
    {
        if (guardStage == null)
        {
            return;
        }
        NativeStartupGuard.CompleteAttempt(guardStage);
        guardStage = null;
    }

    /// <summary>
    /// Log text is cut to 60 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string s) => s.Length <= 60 ? s : s.Substring(0, 60) + "…";

    /// <summary>
    /// Queued per line; RequestedAt is a Stopwatch timestamp.
    /// </summary>
    private sealed class Job
    {
        public string Text;
        public int Generation;
        public long RequestedAt;
    }

    /// <summary>
    /// When Error is set, Samples may be null.
    /// </summary>
    private sealed class Result
    {
        public string Text;
        public int Generation;
        public float[] Samples;
        public int SampleRate;
        public double SynthMs;
        public double QueuedMs;
        public string Error;
    }
}
