using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Crosstales.RTVoice;
using Crosstales.RTVoice.Model;
using Syretec.Tts;

public sealed class RTSpeakerService : ITextSpeakerService
{
    // Room left for speech jobs that do not go through this service when deciding whether
    // the speaker is crowded.
    private const int RenderLimitHeadroom = 16;

    // Padding applied to the estimated length of a natively spoken line.
    private const float NativeLengthEstimateMargin = 1.15f;

    private readonly MonoBehaviour host;
    private readonly string voiceName;

    // Where pre-rendered lines play from, its playback pipeline, and the cache it fills.
    private readonly LocalEngineSpeech speech;

    private AudioSource renderSource;
    private bool initialized;
    private bool rendersClips;

    // Render jobs handed to the speaker since the last release, and how many of them were given up on.
    private int rendersCounted;
    private int rendersGivenUp;

    // Set when cleanup happens while renders are still in flight: the handlers stay until they are done.
    private bool draining;

    // The native speech request in flight.
    private string nativeUid;
    private bool nativeStarted;

    // Render jobs handed to the speaker that have not come back yet, by the uid it returned.
    private readonly Dictionary<string, RenderingLine> rendering = new Dictionary<string, RenderingLine>(StringComparer.Ordinal);

    public RTSpeakerService(MonoBehaviour host, AudioSource speakerAudioSource, float audioStartTimeoutSeconds = 5f, float playbackBufferSeconds = 1.5f, float unknownLengthFallbackSeconds = 5f, string voiceName = null)
    {
        this.host = host;
        this.voiceName = voiceName;
        speech = new LocalEngineSpeech(speakerAudioSource, audioStartTimeoutSeconds, playbackBufferSeconds, unknownLengthFallbackSeconds, SilenceNativeLine);
    }

    public bool IsInitialized => initialized;

    /// <summary>
    /// Pre-rendered lines report through the playback pipeline; a native line counts only once the
    /// speaker has reported it started.
    /// </summary>
    public bool IsSpeaking => rendersClips ? speech.IsSpeaking : nativeUid != null && nativeStarted;

    public bool Initialize()
    {
        try
        {
            Speaker speaker = Crosstales.Common.Util.Singleton<Speaker>.Instance;
            if (speaker == null)
            {
                Debug.LogError("RTSpeakerService: Speaker.Instance is null. Ensure RTVoice Speaker is in the scene.");
                return false;
            }

            // Caching stays off in the speaker because rendered clips are kept in this service's
            // own prepared cache instead.
            speaker.Caching = false;
            speaker.OnSpeakAudioGenerationComplete += OnRendered;
            speaker.OnErrorInfo += OnRenderFailed;
            // Joining the shared list lets AnyRenderInFlight see this instance's renders when any
            // instance decides whether to silence the speaker.
            Listening.Add(this);

            speaker.OnSpeakStart += OnNativeStart;
            speaker.OnSpeakComplete += OnNativeComplete;

            // Read once at startup; every later branch between rendering clips and native speech
            // follows this flag.
            rendersClips = speaker.isSpeakSupported;
            if (rendersClips)
            {
                // Renders go into an audio source of our own, owned by the host and destroyed with it.
                renderSource = host.gameObject.AddComponent<AudioSource>();
                renderSource.playOnAwake = false;
            }

            initialized = true;
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"RTSpeakerService: Failed to initialize RTVoice: {ex.Message}");
            return false;
        }
    }

    public bool InitializeVoicePreset() => true;

    public bool ApplyVoicePresetByName(string presetDisplayName)
    {
        if (Crosstales.Common.Util.Singleton<Speaker>.Instance == null)
        {
            Debug.LogWarning("RTSpeakerService: Speaker.Instance is null.");
            return false;
        }

        if (Crosstales.Common.Util.Singleton<Speaker>.Instance.VoiceForName(presetDisplayName) == null)
        {
            Debug.LogWarning($"RTSpeakerService: Could not find voice with name: {presetDisplayName}");
            return false;
        }

        return true;
    }

    private Voice CurrentVoice
    {
        get
        {
            // A character can name its own voice; otherwise the narrator voice applies.
            string wanted = !string.IsNullOrEmpty(voiceName) ? voiceName : GameSettings.VoiceName;
            // Returns null when no name is set, and a null voice is passed straight to the
            // speaker.
            return string.IsNullOrEmpty(wanted) ? null : Crosstales.Common.Util.Singleton<Speaker>.Instance.VoiceForName(wanted);
        }
    }

    // Renders one line into memory, ahead of time, and keeps it there until the game
    // decides whether the line is worth playing.
    public IEnumerator PrepareAudio(string text)
    {
        string clean = SpeechText.Sanitize(text);
        if (clean == null) yield break;

        // Nothing to render with: the line still shows, after its estimated duration.
        if (!initialized || !rendersClips) yield break;

        // Reserve is true only for a line not yet reserved, so a second caller waits on the first
        // render instead of starting another.
        if (speech.Prepared.Reserve(clean))
        {
            // A line already reserved is not rendered a second time.
            Render(clean);
        }

        // At most this long; a render that finishes later still lands in the cache.
        float started = Time.realtimeSinceStartup;
        while (speech.Prepared.IsInFlight(clean))
        {
            if (Time.realtimeSinceStartup - started > 30f)
            {
                Debug.LogWarning($"RTSpeakerService: render timed out: {Truncate(clean)}");
                // Every render of this text is given up on, including a retry, so the counts used
                // to release the speaker stay balanced.
                foreach (string uid in RendersWhere(line => line.Text == clean)) GiveUp(uid);
                break;
            }

            yield return null;
        }

        // Runs whether the wait ended or timed out, so a finished line can free the speaker right
        // away.
        ReleaseRendersOrDrain();
    }

    private void Render(string text)
    {
        Render(text, speech.Prepared.Generation, isRetry: false);
    }

    private void Render(string text, int generation, bool isRetry)
    {
        // Rendered into our own audio source without playing it.
        string uid = Crosstales.Common.Util.Singleton<Speaker>.Instance.Speak(
            text, renderSource, CurrentVoice, false,
            rate: NarratorTuning.SystemVoiceRate, forceSSML: true);

        // "" or the speaker's own "disabled" answers an invalid request rather than queueing one.
        if (string.IsNullOrEmpty(uid) || uid == "disabled")
        {
            Debug.LogWarning($"RTSpeakerService: could not render \"{Truncate(text)}\" (Speak returned {uid ?? "null"}).");
            speech.Prepared.Remove(text);
            return;
        }

        // Keyed by the returned uid, because the completion and error events identify the job only
        // by its uid.
        rendering[uid] = new RenderingLine(text, generation, Time.realtimeSinceStartup, isRetry);
        rendersCounted++;
    }

    private void OnRendered(Wrapper wrapper)
    {
        // Events for uids not in the table belong to other speech jobs or to lines already
        // forgotten, and are ignored.
        if (wrapper == null || !rendering.TryGetValue(wrapper.Uid, out RenderingLine line)) return;
        AudioClip clip = wrapper.Source != null ? wrapper.Source.clip : null;

        if (clip != null)
        {
            rendering.Remove(wrapper.Uid);
            // The generation recorded at request time goes along, so the cache can tell a render
            // that is still wanted from one made before a flush.
            speech.Prepared.Store(line.Text, clip, line.Generation, speech.Playing);
        }
        else
        {
            // No clip to play: never remember the line, or IsReady vouches for audio that
            // does not exist and the game waits for it.
            Forget(wrapper.Uid);
        }

        ReleaseRendersOrDrain();
    }

    private void OnRenderFailed(Wrapper wrapper, string errorInfo)
    {
        // An error arrives instead of a clip; without handling it the line would stall
        // its caller until the deadline.
        if (wrapper == null || !rendering.TryGetValue(wrapper.Uid, out RenderingLine line)) return;

        // One more try, and only once; after a second failure the line is given up on.
        if (!line.IsRetry && !draining && speech.Prepared.IsWanted(line.Text, line.Generation))
        {
            // The old uid is dropped before the retry so that only the new uid is waited on.
            rendering.Remove(wrapper.Uid);
            Debug.LogWarning($"RTSpeakerService: render failed, trying once more: {Truncate(line.Text)}");
            Render(line.Text, line.Generation, isRetry: true);
        }
        else
        {
            Forget(wrapper.Uid);
        }

        ReleaseRendersOrDrain();
    }

    private void ReleaseRendersOrDrain()
    {
        if (draining) Drain();
        else ReleaseRendersWhenIdle();
    }

    // Stops waiting for a render the speaker has not handed back.
    private void Forget(string uid)
    {
        if (!rendering.TryGetValue(uid, out RenderingLine line)) return;

        rendering.Remove(uid);
        // Only a reservation still wanted is dropped; a flush may already have handed the text to
        // a newer generation.
        if (speech.Prepared.IsWanted(line.Text, line.Generation)) speech.Prepared.Remove(line.Text);
    }

    // Stops waiting and counts the render as done, for one the speaker never reports on.
    private void GiveUp(string uid)
    {
        if (!rendering.ContainsKey(uid)) return;

        Forget(uid);
        // Given-up renders still count in rendersCounted, so they are subtracted when the
        // speaker's busy count is compared.
        rendersGivenUp++;
    }

    // Scans every listening instance, not just this one.
    private static bool AnyRenderInFlight()
    {
        float now = Time.realtimeSinceStartup;
        foreach (RTSpeakerService instance in Listening)
            foreach (RenderingLine line in instance.rendering.Values)
                if (now - line.AskedAt <= 30f) return true;

        return false;
    }

    private List<string> RendersWhere(Func<RenderingLine, bool> match)
    {
        List<string> matching = new List<string>();
        foreach (KeyValuePair<string, RenderingLine> pair in rendering)
            if (match(pair.Value)) matching.Add(pair.Key);
        return matching;
    }

    // Silences the speaker once our renders are done and it is no longer busy with them.
    private void ReleaseRendersWhenIdle()
    {
        // A render not answered for 30 seconds never will be.
        float now = Time.realtimeSinceStartup;
        foreach (string uid in RendersWhere(line => now - line.AskedAt > 30f)) GiveUp(uid);

        if (rendersCounted == 0) return;

        if (AnyRenderInFlight()) return;

        Speaker speaker = Crosstales.Common.Util.Singleton<Speaker>.Instance;
        if (speaker == null) return;

        // The speaker is busy beyond our own renders while its busy count exceeds our live jobs;
        // for example 5 counted, 1 given up, busy 6 means other speech is playing.
        bool busy = speaker.BusyCount > rendersCounted - rendersGivenUp;
        bool crowded = speaker.MaxSimultaneousSpeeches > 0
            && speaker.BusyCount + RenderLimitHeadroom >= speaker.MaxSimultaneousSpeeches;

        // Silence waits for other speech to finish, unless the speaker is within
        // RenderLimitHeadroom of its limit, in which case it is silenced anyway.
        if (busy && !crowded) return;

        speaker.Silence();
        // Counts restart from zero because Silence ends every job the counts covered.
        rendersCounted = 0;
        rendersGivenUp = 0;
    }

    public bool IsReady(string text)
    {
        if (!initialized) return false;

        // Nothing to render with: every line is ready to be spoken as written.
        if (!rendersClips) return SpeechText.Sanitize(text) != null;

        return speech.IsReady(text);
    }

    public IEnumerator SpeakRoutine(string text, bool useUnscaledTime = false, Action<string, float> onAudioStarted = null, bool preserveClip = false)
    {
        string clean = SpeechText.Sanitize(text);
        if (clean == null) yield break;

        if (!initialized || Crosstales.Common.Util.Singleton<Speaker>.Instance == null)
        {
            Debug.LogWarning("RTSpeakerService: TTS not initialized; skipping speech.");
            yield break;
        }

        // Nothing to play the audio through: the speaker speaks the line natively.
        if (!rendersClips)
        {
            // InterruptForNewLine returns the check that ends the wait once another line takes
            // over.
            yield return SpeakNatively(clean, speech.InterruptForNewLine(),
                useUnscaledTime: useUnscaledTime, onAudioStarted: onAudioStarted);
            yield break;
        }

        // Lines still missing are rendered through PrepareAudio on the host, so the render
        // outlives this coroutine.
        yield return speech.Speak(clean, line => host.StartCoroutine(PrepareAudio(line)),
            useUnscaledTime: useUnscaledTime, preserveClip: preserveClip,
            onAudioStarted: onAudioStarted,
            onTimeout: () => Debug.LogWarning(
                $"RTSpeakerService: no audio within {speech.AudioStartTimeoutSeconds:F1}s for \"{Truncate(clean)}\"; skipping it (its render still finishes into the cache)."));
    }

    // Speaks one line natively and waits until it ends, until it is no longer wanted,
    // or until the start budget or the playback deadline runs out. ours ends the wait early
    // when the line stops being wanted.
    private IEnumerator SpeakNatively(string text, Func<bool> ours, bool useUnscaledTime, Action<string, float> onAudioStarted)
    {
        Speaker speaker = Crosstales.Common.Util.Singleton<Speaker>.Instance;
        string uid = speaker.SpeakNative(text, CurrentVoice,
            rate: NarratorTuning.SystemVoiceRate,
            forceSSML: true);

        // The speaker answers an invalid request with "" or with its own "disabled".
        if (string.IsNullOrEmpty(uid) || uid == "disabled") yield break;

        // A fresh uid replaces any earlier one, so late start or complete events from an older
        // line are ignored.
        nativeUid = uid;
        nativeStarted = false;

        // There is no clip here, so the line's length is estimated.
        float length = NativeLineLength(
            speaker.ApproximateSpeechLength(text, Mathf.Min(1f, NarratorTuning.SystemVoiceRate)));

        float deadline = speech.PlaybackDeadline(length);
        float waitStarted = Time.realtimeSinceStartup;
        float played = 0f;
        bool reported = false;

        while (ours() && nativeUid == uid)
        {
            if (nativeStarted)
            {
                if (!reported)
                {
                    reported = true;
                    onAudioStarted?.Invoke(text, length);
                }

                // The deadline is the cut-out for a line that runs on past its own length.
                if (played >= deadline)
                {
                    Debug.LogWarning(
                        $"RTSpeakerService: \"{Truncate(text)}\" is still speaking {played:F1}s after it started; silencing it.");
                    InterruptCurrentSpeech();
                    yield break;
                }

                // Time counts only after speech starts and follows the chosen clock, so a paused
                // game does not use up the deadline.
                played += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            }
            else if (!useUnscaledTime && Mathf.Approximately(Time.timeScale, 0f))
            {
                // The speaker is held paused with the game clock, so that time does not count
                // against the start budget.
                waitStarted += Time.unscaledDeltaTime;
            }
            else if (Time.realtimeSinceStartup - waitStarted > speech.AudioStartTimeoutSeconds)
            {
                Debug.LogWarning(
                    $"RTSpeakerService: no audio within {speech.AudioStartTimeoutSeconds:F1}s for \"{Truncate(text)}\"; skipping it.");
                InterruptCurrentSpeech();
                yield break;
            }

            // Hold the speaker paused for exactly as long as the game clock is stopped.
            bool gameClockStopped = !useUnscaledTime && Mathf.Approximately(Time.timeScale, 0f);

            // Pause and UnPause are called only on a change, never every frame.
            if (gameClockStopped && !speaker.isPaused) speaker.Pause();
            else if (!gameClockStopped && speaker.isPaused) speaker.UnPause();

            yield return null;
        }
    }

    // The line's length is the estimate itself, padded a little so a line that takes
    // longer than estimated still finishes inside its deadline.
    internal static float NativeLineLength(float estimatedSeconds) =>
        estimatedSeconds * NativeLengthEstimateMargin;

    private void OnNativeStart(Wrapper wrapper)
    {
        if (wrapper != null && wrapper.Uid == nativeUid) nativeStarted = true;
    }

    private void OnNativeComplete(Wrapper wrapper)
    {
        if (wrapper != null && wrapper.Uid == nativeUid) nativeUid = null;
    }

    private void SilenceNativeLine()
    {
        // Silence stops every speaker job, so it is called only while a native line is in flight.
        if (nativeUid != null && Crosstales.Common.Util.Singleton<Speaker>.Instance != null)
            Crosstales.Common.Util.Singleton<Speaker>.Instance.Silence();
        nativeUid = null;
    }

    public void FlushPreparedAudio() => speech.FlushPreparedAudio();

    public void FlushPreparedAudioExcept(string preserveText) => speech.FlushPreparedAudioExcept(preserveText);

    public void InterruptCurrentSpeech() => speech.InterruptCurrentSpeech();

    public void InvalidateCurrentSession() => speech.InvalidateCurrentSession();

    public void Cleanup()
    {
        InterruptCurrentSpeech();
        // Dropped before unhooking, so renders that finish during draining find no reservation to
        // fill.
        speech.Prepared.Clear();

        if (initialized && Crosstales.Common.Util.Singleton<Speaker>.Instance != null)
        {
            Crosstales.Common.Util.Singleton<Speaker>.Instance.OnSpeakStart -= OnNativeStart;
            Crosstales.Common.Util.Singleton<Speaker>.Instance.OnSpeakComplete -= OnNativeComplete;

            if (rendering.Count == 0)
            {
                StopListening();
                // The speaker is shared, so it is silenced only when no listening instance still
                // has a live render.
                if (!AnyRenderInFlight()) Crosstales.Common.Util.Singleton<Speaker>.Instance.Silence();
            }
            else
            {
                // Jobs are still in flight: the handlers stay until they are done.
                draining = true;
            }
        }
        else if (!draining)
        {
            // Without a speaker there are no events to wait on, so outstanding jobs are dropped at
            // once.
            rendering.Clear();
            StopListening();
        }

        rendersCounted = 0;
        rendersGivenUp = 0;
        initialized = false;
    }

    // Waits for the outstanding renders to come back or time out, then stops listening.
    private void Drain()
    {
        float now = Time.realtimeSinceStartup;
        // Renders stuck for 30 seconds are dropped without counting, since the counts were already
        // reset in Cleanup.
        foreach (string uid in RendersWhere(line => now - line.AskedAt > 30f)) rendering.Remove(uid);

        if (rendering.Count > 0) return;

        draining = false;
        StopListening();
    }

    private void StopListening()
    {
        Listening.Remove(this);

        if (Crosstales.Common.Util.Singleton<Speaker>.Instance != null)
        {
            Crosstales.Common.Util.Singleton<Speaker>.Instance.OnSpeakAudioGenerationComplete -= OnRendered;
            Crosstales.Common.Util.Singleton<Speaker>.Instance.OnErrorInfo -= OnRenderFailed;
        }

        // Destroying the render source ends it along with the handlers, so a render is never
        // written into a destroyed source.
        if (renderSource != null) UnityEngine.Object.Destroy(renderSource);
        renderSource = null;
    }

    private static string Truncate(string s) => s.Length <= 50 ? s : s.Substring(0, 50) + "...";

    private readonly struct RenderingLine
    {
        public readonly string Text;
        public readonly int Generation;
        public readonly float AskedAt;
        public readonly bool IsRetry;

        public RenderingLine(string text, int generation, float askedAt, bool isRetry)
        {
            Text = text;
            Generation = generation;
            AskedAt = askedAt;
            IsRetry = isRetry;
        }
    }

    // Every instance listening to the shared speaker.
    private static readonly List<RTSpeakerService> Listening = new List<RTSpeakerService>();
}
