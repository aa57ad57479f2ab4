using System;
using System.Collections;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text;
using System.IO;
using MelsaVik.FirebaseRest;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using Syretec.Tts;

/// <summary>
/// Handles remote text-to-speech service calls.
/// Starts fetching TTS audio as soon as prompt text is available,
/// so the audio is ready to play when the prompt is triggered.
/// </summary>
public class RemoteTTSService : MonoBehaviour
{
    // Singleton instance
    public static RemoteTTSService Instance { get; private set; }

    /// <summary>
    /// Indicates whether Remote TTS is enabled (player preference AND remote config).
    /// </summary>
    public static bool IsEnabled => GameSettings.UseAITTS && VersionChecker.IsAITTSEnabled;

    public enum TTSProvider
    {
        OpenAI = 0,
        Inworld = 1,
    }

    [SerializeField]
    private TTSProvider provider = TTSProvider.Inworld;

    // Inworld's v2 TTS emits 24 kHz mono PCM.
    private const int TtsV2SampleRate = 24000;
    // Must cover the longest VO line. Inworld V2 caps a single
    // synthesization at 5 minutes of *generated* audio.
    private const int MaxStreamedClipSeconds = 300;

    // Long enough for the longest generation; if no bytes arrive for this long
    // the request counts as stalled instead of buffering forever.
    private const int StreamRequestTimeoutSeconds = 120;

    // Rough English TTS rate, used to estimate how long a streamed line plays.
    private const float EstimatedTtsCharsPerSecond = 13f;

    // Heard entries are dropped once this many entries are held.
    private const int MaxTaskCache = 8;
    // Ceiling for prefetched lines that have not been heard yet.
    internal const int MaxUnheardTasks = 32;

    // Test seam: replaces the network fetch when set.
    internal Func<string, InworldVoiceSettings, Task<AudioClip>> FetchOverride;

    // Insertion-ordered, so the oldest entry comes first.
    private readonly OrderedDictionary pendingTasks = new OrderedDictionary();

    private IAIInteractor _registeredAIInteractor;

    private void Awake()
    {
        // Implement singleton pattern
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
    }

    private void OnDestroy()
    {
        UnregisterAIInteractorCallbacks();
    }

    // Keyed on the resolved voice (with its language), the speaking rate, the
    // temperature and the text: the clip is fetched in the language the line is
    // written in, so one fetch per language serves it whenever that game speaks.
    // A language-less key would let a game started in another language reuse
    // English audio - or the wrong-language fallback.
    private static string GetCacheKey(string text, InworldVoiceSettings voiceSettings)
    {
        // The try result is ignored here: the key is built from whatever voice and language come
        // back, so a failed lookup still yields a stable key.
        voiceSettings.TryResolveVoiceFor(Syretec.Localization.CurrentLocale, out string voiceId, out string languageTag);
        // A null language keeps the plain voice id, so keys without a language keep one form, e.g.
        // "voice|1|0.8|Hello" against "voice@fr|1|0.8|Hello".
        string voiceKey = languageTag == null ? voiceId : voiceId + "@" + languageTag;
        return $"{voiceKey}|{voiceSettings.ResolvedSpeakingRate}|{voiceSettings.ResolvedTemperature}|{text}";
    }

    /// <summary>
    /// Starts fetching TTS audio for the given text asynchronously.
    /// This call returns immediately without waiting for the fetch to complete.
    /// </summary>
    /// <param name="text">The text to convert to speech</param>
    public void StartFetch(string text, InworldVoiceSettings voiceSettings = null)
    {
        // Default to the shared defaults so existing call sites without a voice override keep working.
        if (voiceSettings == null)
        {
            voiceSettings = InworldVoiceSettings.Defaults;
        }

        if (string.IsNullOrEmpty(text))
        {
            Debug.LogWarning("[RemoteTTSService] Empty text provided, not starting fetch");
            return;
        }

        string cacheKey = GetCacheKey(text, voiceSettings);

        // Check if we already have a task for this text
        if (pendingTasks[cacheKey] is PendingTtsTask existingTask)
        {
            // Fetched ahead again - it is in play again, and eviction must still be able to cancel it if idle
            existingTask.Heard = false;
            return;
        }

        // Lines in a language no Inworld voice speaks are never fetched:
        // they are spoken with the local voice.
        string voiceToUse = voiceSettings.ResolvedVoiceId;
        string voiceLanguage = null;
        // The OpenAI path ignores locale and always uses the resolved voice id; only the Inworld
        // path falls back to the local voice.
        if (provider == TTSProvider.Inworld
            && !voiceSettings.TryResolveVoiceFor(Syretec.Localization.CurrentLocale, out voiceToUse, out voiceLanguage))
        {
            Debug.Log($"[RemoteTTSService] No Inworld voice speaks {Syretec.Localization.CurrentLocale}; the local voice reads this line.");
            TextSpeaker.Instance?.PrepareAudio(text);
            return;
        }

        // Room is made before the new entry is added, so the new fetch is never the one evicted.
        MakeRoomForFetch();

        string langLabel = voiceLanguage != null ? $", language: {voiceLanguage}" : "";
        Debug.Log($"[RemoteTTSService] Starting TTS fetch in background (voice: {voiceToUse}{langLabel})");

        // Start the fetch and store the task
        var cancellationSource = new CancellationTokenSource();
        if (FetchOverride != null)
        {
            // Test seam - no live streaming, the buffered clip is played once complete
            pendingTasks.Add(cacheKey, new PendingTtsTask(FetchOverride(text, voiceSettings), cancellationSource));
        }
        else if (provider == TTSProvider.Inworld)
        {
            var session = new StreamingTtsSession();
            var fetchTask = FetchStreamingClipInternal(text, voiceSettings, voiceToUse, voiceLanguage, session, cancellationSource.Token);
            pendingTasks.Add(cacheKey, new PendingTtsTask(fetchTask, cancellationSource, session));
        }
        else
        {
            var fetchTask = FetchBufferedClipInternal(text, voiceSettings, cancellationSource.Token);
            pendingTasks.Add(cacheKey, new PendingTtsTask(fetchTask, cancellationSource));
        }
    }

    /// <summary>
    /// Gets the AudioClip for the specified text, waiting for the fetch to complete if necessary.
    /// This is useful if you want to play the audio immediately after the prompt text is shown.
    /// </summary>
    /// <param name="text">The text to convert to speech</param>
    /// <returns>The AudioClip, or null if not available</returns>
    public async Task<AudioClip> WaitForClip(string text, InworldVoiceSettings voiceSettings = null)
    {
        if (voiceSettings == null)
        {
            voiceSettings = InworldVoiceSettings.Defaults;
        }

        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        string cacheKey = GetCacheKey(text, voiceSettings);

        if (!pendingTasks.Contains(cacheKey))
        {
            return null;
        }

        var taskToWait = (pendingTasks[cacheKey] as PendingTtsTask)?.Task;
        if (taskToWait == null)
        {
            return null;
        }

        try
        {
            return await taskToWait;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[RemoteTTSService] Error waiting for TTS: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Checks if a fetch task exists for the given text.
    /// </summary>
    /// <param name="text">The text to check</param>
    /// <returns>True if a fetch task exists for this text</returns>
    public bool HasPendingForText(string text, InworldVoiceSettings voiceSettings = null)
    {
        if (voiceSettings == null)
        {
            voiceSettings = InworldVoiceSettings.Defaults;
        }

        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        return pendingTasks.Contains(GetCacheKey(text, voiceSettings));
    }

    /// <summary>
    /// Plays the cached TTS clip for the given text through the provided AudioSource,
    /// giving up after <paramref name="timeoutSeconds"/> if the fetch has not completed.
    /// </summary>
    /// <remarks>
    /// On timeout the pending fetch is cancelled and nothing is played.
    /// </remarks>
    public IEnumerator SpeakRoutineWithTimeout(string text, AudioSource audioSource, float timeoutSeconds, InworldVoiceSettings voiceSettings = null, bool useUnscaledTime = false, Action<string, float> onAudioStarted = null)
    {
        // Pass the voice once so the fetch below hits the same cache entry.
        if (voiceSettings == null)
        {
            voiceSettings = InworldVoiceSettings.Defaults;
        }

        if (string.IsNullOrEmpty(text))
        {
            yield break;
        }
        if (audioSource == null)
        {
            Debug.LogWarning("[RemoteTTSService] AudioSource is null; cannot play TTS audio.");
            yield break;
        }

        string cacheKey = GetCacheKey(text, voiceSettings);

        if (!pendingTasks.Contains(cacheKey))
        {
            Debug.LogWarning($"[RemoteTTSService] No pending TTS task found for text: {text}");
            yield break;
        }

        var pending = pendingTasks[cacheKey] as PendingTtsTask;
        Task<AudioClip> taskToPlay = pending?.Task;
        if (taskToPlay == null)
        {
            Debug.LogWarning($"[RemoteTTSService] Pending TTS task entry was had null value for text: {text}");
            yield break;
        }

        var session = pending.Session;

        // Same condition the plain path waits on: a complete clip, or enough
        // streamed audio to start playing.
        bool IsReadyToPlay() => taskToPlay.IsCompleted || (session != null && session.ReadyToPlay);

        float elapsed = 0f;
        // elapsed counts unscaled time, so a paused timeScale does not stretch the timeout.
        while (!IsReadyToPlay() && elapsed < timeoutSeconds)
        {
            // Wait but do not extend beyond timeoutSeconds total, measured in real time.
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        if (!IsReadyToPlay())
        {
            Debug.LogWarning($"[RemoteTTSService] TTS timed out after {timeoutSeconds:0.0}s; cancelling.");
            // A timeout cancels and removes the entry, so a later StartFetch for the same line
            // fetches again.
            CancelPending(text, voiceSettings);
            yield break;
        }

        // Now play using the standard routine
        yield return SpeakRoutine(text, audioSource, voiceSettings, useUnscaledTime, onAudioStarted);
    }

    /// <summary>
    /// Cancels the in-flight fetch for the given text + voice, if any. Later
    /// lookups find no entry, and a new StartFetch fetches again, so this is safe
    /// to call when a UI opens that may compete for the same rate-limit budget
    /// as the preceding prompt's fetch.
    /// </summary>
    public void CancelPending(string text, InworldVoiceSettings voiceSettings = null)
    {
        if (voiceSettings == null)
        {
            voiceSettings = InworldVoiceSettings.Defaults;
        }

        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        CancelPending(GetCacheKey(text, voiceSettings));
    }

    /// <summary>
    /// Releases everything held for a line that has been fully heard: the cached
    /// clip (or its streaming playback clip) and the in-flight task. Losing the
    /// entry only costs a new fetch if that line is heard again.
    ///
    /// Call it after the line has played.
    /// </summary>
    public void Release(string text, InworldVoiceSettings voiceSettings = null)
    {
        if (voiceSettings == null)
        {
            voiceSettings = InworldVoiceSettings.Defaults;
        }

        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        ReleaseEntry(GetCacheKey(text, voiceSettings));
    }

    private void ReleaseEntry(string cacheKey)
    {
        // Clips are destroyed before CancelPending removes the entry, because the entry is the
        // only reference kept here.
        if (pendingTasks[cacheKey] is PendingTtsTask pending)
        {
            if (pending.Session?.PlaybackClip != null)
            {
                Destroy(pending.Session.PlaybackClip);
                pending.Session.PlaybackClip = null;
            }

            // A completed task holds its AudioClip; destroy it with the entry.
            if (pending.Task.Status == TaskStatus.RanToCompletion && pending.Task.Result != null)
            {
                Destroy(pending.Task.Result);
            }
        }

        CancelPending(cacheKey);
    }

    private void CancelPending(string cacheKey)
    {
        if (string.IsNullOrEmpty(cacheKey) || !pendingTasks.Contains(cacheKey))
        {
            return;
        }

        if (pendingTasks[cacheKey] is PendingTtsTask pending)
        {
            // Cancelling only signals the fetch loop, which aborts at its next yield; the entry is
            // removed right away either way.
            pending.Cancellation?.Cancel();
        }
        pendingTasks.Remove(cacheKey);
    }

    /// <summary>
    /// Coroutine that plays the cached TTS clip for the given text through the provided AudioSource.
    /// If the fetch is not finished yet it waits for it. Call StartFetch() early to give it a head start.
    /// </summary>
    /// <param name="text">The text that was used to start the TTS fetch</param>
    /// <param name="audioSource">The AudioSource to play the audio through</param>
    public IEnumerator SpeakRoutine(string text, AudioSource audioSource, InworldVoiceSettings voiceSettings = null, bool useUnscaledTime = false, Action<string, float> onAudioStarted = null)
    {
        if (voiceSettings == null)
        {
            voiceSettings = InworldVoiceSettings.Defaults;
        }

        if (string.IsNullOrEmpty(text))
        {
            yield break;
        }
        if (audioSource == null)
        {
            Debug.LogWarning("[RemoteTTSService] AudioSource is null; cannot play TTS audio.");
            yield break;
        }

        string cacheKey = GetCacheKey(text, voiceSettings);

        if (!pendingTasks.Contains(cacheKey))
        {
            Debug.LogWarning($"[RemoteTTSService] No pending TTS task found for text: {text}");
            yield break;
        }

        var pending = pendingTasks[cacheKey] as PendingTtsTask;
        Task<AudioClip> taskToPlay = pending?.Task;
        if (taskToPlay == null)
        {
            Debug.LogWarning($"[RemoteTTSService] Pending TTS task entry was had null value for text: {text}");
            yield break;
        }

        // This line is being spoken - VO for menu lines is not optional, so it is exempt from eviction until it is heard
        pending.Heard = false;

        // Wait until the fetch finished OR enough audio has streamed to start
        // playing. ReadyToPlay flips while the download is still running -
        // without it streamed lines would wait out the whole download here.
        var session = pending.Session;
        while (!taskToPlay.IsCompleted && !(session?.ReadyToPlay ?? false))
        {
            yield return null;
        }

        // Still downloading but ready to play: the streamed path plays while the rest arrives. A
        // completed task, even one that failed, falls through to the static path, where a null
        // clip plays nothing.
        if (!taskToPlay.IsCompleted)
        {
            // Heard is set only after the streamed playback returns; if the coroutine is stopped
            // first, the entry stays unheard.
            yield return PlayStreamingClipRoutine(text, audioSource, session, voiceSettings, useUnscaledTime, onAudioStarted);
            pending.Heard = true;
            yield break;
        }

        AudioClip clip = taskToPlay.Result;
        if (clip != null)
        {
            var previousPitch = audioSource.pitch;
            var playbackPitch = voiceSettings.ResolvedPlaybackPitch;
            audioSource.clip = clip;
            audioSource.pitch = playbackPitch;
            audioSource.Play();

            if (onAudioStarted != null)
            {
                // A higher pitch plays the clip faster: a 6 s clip at pitch 1.5 lasts 4 s. A
                // non-positive pitch falls back to the clip's own length.
                float estimatedDuration = playbackPitch > 0f
                    ? clip.length / playbackPitch
                    : clip.length;
                onAudioStarted(text, estimatedDuration);
            }

            // Only honour Time.timeScale pauses when the caller did NOT ask for
            // unscaled playback - that is the UIManager's mode, where VO lines
            // keep playing while the scene runs at timeScale 0.
            bool isPaused = false;
            while (audioSource != null)
            {
                // Under scaled time, a timeScale of 0 pauses the voice together with the game.
                if (!useUnscaledTime && Mathf.Approximately(Time.timeScale, 0f))
                {
                    if (audioSource.isPlaying)
                    {
                        audioSource.Pause();
                        isPaused = true;
                    }
                }
                else
                {
                    // Resume only a clip this routine paused and that has moved past its start; a
                    // clip that ended on its own stays stopped and ends the loop below.
                    if (isPaused && !audioSource.isPlaying && audioSource.time > 0f)
                    {
                        audioSource.UnPause();
                        isPaused = false;
                    }

                    // Reached when the clip has finished, or when something else stopped the
                    // source; either way this line is over.
                    if (!isPaused && !audioSource.isPlaying)
                    {
                        break;
                    }
                }

                yield return null;
            }

            // Restore the caller's pitch so the next clip on this shared AudioSource plays at its
            // own rate.
            audioSource.pitch = previousPitch;
        }
        else
        {
            Debug.LogWarning("[RemoteTTSService] TTS audio not available; continuing without playback.");
        }

        // The line was spoken in full - its entry is eligible for eviction from now on
        pending.Heard = true;
    }

    // Plays a clip that is still downloading. The reader outputs silence for samples not yet
    // written. The pause machinery matches SpeakRoutine's static clip path; if the coroutine is
    // stopped, the fetch keeps filling a clip nobody reads.
    private IEnumerator PlayStreamingClipRoutine(string text, AudioSource audioSource, StreamingTtsSession session,
        InworldVoiceSettings voiceSettings, bool useUnscaledTime, Action<string, float> onAudioStarted)
    {
        var previousPitch = audioSource.pitch;
        var playbackPitch = voiceSettings.ResolvedPlaybackPitch;
        var streamClip = CreateStreamingClip(session);
        session.PlaybackClip = streamClip;
        audioSource.clip = streamClip;
        audioSource.pitch = playbackPitch;
        audioSource.Play();
        // Always start this clip from its first sample.
        audioSource.timeSamples = 0;

        onAudioStarted?.Invoke(text, EstimatePlaybackSeconds(text, voiceSettings));

        bool isPaused = false;
        while (audioSource != null)
        {
            if (!useUnscaledTime && Mathf.Approximately(Time.timeScale, 0f))
            {
                if (audioSource.isPlaying)
                {
                    audioSource.Pause();
                    isPaused = true;
                }
            }
            else
            {
                if (isPaused && !audioSource.isPlaying && audioSource.time > 0f)
                {
                    audioSource.UnPause();
                    isPaused = false;
                }

                // Finished means the download ended and playback reached what was written.
                if (!isPaused && (!audioSource.isPlaying || (session.Assembler.IsComplete && audioSource.timeSamples >= session.Assembler.WrittenSamples)))
                {
                    break;
                }
            }

            yield return null;
        }

        if (audioSource != null)
        {
            audioSource.Stop();
            audioSource.clip = null;
            audioSource.pitch = previousPitch;
        }
        // ReleaseEntry may already have destroyed and cleared this clip while it played; only
        // clear the session's reference when it still points at the clip created here.
        if (session.PlaybackClip == streamClip)
        {
            session.PlaybackClip = null;
        }
        if (streamClip != null)
        {
            Destroy(streamClip);
        }
    }

    // A clip whose length is reported up front but whose data fills in while it plays. The read
    // head is tracked through the reader and set-position callbacks. The length is a ceiling
    // given by the TTS service's 5-minute generation cap; the reader outputs silence for
    // anything not yet written, so an early end is inaudible.
    private static AudioClip CreateStreamingClip(StreamingTtsSession session)
    {
        int position = 0;
        return AudioClip.Create(
            "tts_v2_stream",
            MaxStreamedClipSeconds * TtsV2SampleRate,
            1,
            TtsV2SampleRate,
            true,
            data =>
            {
                // The reader is fed from the tracked read head, not from the clip's own position;
                // set-position callbacks (such as assigning timeSamples) move it, so seeking
                // restarts reading at the right sample.
                session.Assembler.ReadSamples(position, data);
                position += data.Length;
            },
            newPosition => position = newPosition);
    }

    // Estimated wall-clock playback length for a streamed line, from the spoken length of the
    // text and the speaking rate, divided by the playback pitch that speeds the audio up.
    private static float EstimatePlaybackSeconds(string text, InworldVoiceSettings voiceSettings)
    {
        // The speaking rate is floored at 0.1 so a zero or negative rate cannot divide by zero. At
        // 13 chars/s and rate 1.0, a 65-character line estimates 5 s, clamped to 0.5-180 s.
        float charsPerSecond = EstimatedTtsCharsPerSecond * Mathf.Max(voiceSettings.ResolvedSpeakingRate, 0.1f);
        float seconds = Mathf.Clamp(SpeechText.SpokenLength(text) / charsPerSecond, 0.5f, 180f);
        // Pitch is floored at 0.01 for the same reason; with pitch 1.25 the 5 s estimate becomes 4
        // s of wall-clock time.
        return seconds / Mathf.Max(voiceSettings.ResolvedPlaybackPitch, 0.01f);
    }

    /// <summary>
    /// Registers TTS preparation for prompt text from the shared AI interactor layer.
    /// </summary>
    public void RegisterAIInteractorCallbacks(IAIInteractor aiInteractor)
    {
        // Unregistering first means re-registering, even with the same interactor, never
        // subscribes the handler twice.
        UnregisterAIInteractorCallbacks();

        _registeredAIInteractor = aiInteractor;
        if (aiInteractor != null)
        {
            aiInteractor.NotifyTTSToPrepareAudio += OnNotifyTTSToPrepareAudio;
        }
    }

    private void UnregisterAIInteractorCallbacks()
    {
        if (_registeredAIInteractor != null)
        {
            _registeredAIInteractor.NotifyTTSToPrepareAudio -= OnNotifyTTSToPrepareAudio;
            _registeredAIInteractor = null;
        }
    }

    private void OnNotifyTTSToPrepareAudio(string promptText, InworldVoiceSettings voiceSettings)
    {
        // Only fetch TTS if the NPC is going to speak this prompt
        if (GameSettings.NarratePrompts && !string.IsNullOrEmpty(promptText))
        {
            StartFetch(promptText, voiceSettings);
        }
    }

    /// <summary>
    /// Clears all pending fetch tasks.
    /// </summary>
    public void ClearAll()
    {
        // Cancelling before clearing lets in-flight fetches see the token and abort; running
        // fetches still finish into clips nobody holds.
        foreach (DictionaryEntry entry in pendingTasks)
        {
            if (entry.Value is PendingTtsTask pending)
            {
                pending.Cancellation?.Cancel();
                var t = pending.Task;
                // Destroy clip if task completed
                if (t != null && t.Status == TaskStatus.RanToCompletion && t.Result != null)
                {
                    Destroy(t.Result);
                }
            }
        }
        pendingTasks.Clear();
    }

    // Keeps the number of held entries bounded before a new fetch is added. Cancellation backs
    // the prefetch ceiling below: cancelling the request stops a line that nobody will ever hear
    // from getting billed.
    private void MakeRoomForFetch()
    {
        // 1) Entries already held are heard lines Release has not reached yet
        //    (a playback that ended without it running: skip, interruption, stall).
        //    Drop those first, oldest first, for as long as room is needed.
        while (pendingTasks.Count >= MaxTaskCache)
        {
            var staleKey = OldestKey(heard: true);
            if (staleKey == null)
            {
                break;
            }

            ReleaseEntry(staleKey);
            Debug.Log($"[RemoteTTSService] Dropped a line already heard: {staleKey}");
        }

        // 2) Past the ceiling, the oldest unheard line is cancelled rather than leaked;
        //    its text is still on screen and the local voice reads it if its turn comes.
        if (pendingTasks.Count >= MaxUnheardTasks)
        {
            var unheardKey = OldestKey(heard: false);
            if (unheardKey != null)
            {
                // CancelPending drops the entry without destroying a finished clip, unlike
                // ReleaseEntry.
                CancelPending(unheardKey);
                Debug.LogWarning($"[RemoteTTSService] {MaxUnheardTasks} lines prefetched and not yet read; dropped the oldest, which the local voice reads if it ever comes: {unheardKey}");
            }
        }
    }

    private string OldestKey(bool heard)
    {
        return pendingTasks.Cast<DictionaryEntry>()
            .FirstOrDefault(entry => entry.Value is PendingTtsTask pending && pending.Heard == heard).Key as string;
    }

    /// <summary>
    /// Streams PCM audio from the TTS Cloud Function into the session's assembler,
    /// so playback can begin before the download ends, and returns the complete clip.
    /// </summary>
    private async Task<AudioClip> FetchStreamingClipInternal(string text, InworldVoiceSettings voiceSettings, string voiceId, string languageTag, StreamingTtsSession session, CancellationToken cancellationToken)
    {
        // Every failure path marks the session and the assembler failed, so a reader waiting on
        // the stream stops instead of waiting for samples that will never arrive.
        AudioClip Fail()
        {
            session.Failed = true;
            session.Assembler.MarkFailed();
            return null;
        }

        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Fail();
            }

            IFirebaseAuthProvider auth = FirebaseRestAuth.Default;
            if (!auth.IsSignedIn)
            {
                Debug.LogWarning("[RemoteTTSService] No signed-in user; cannot call TTS.");
                return Fail();
            }

            string idToken = await auth.GetIdTokenAsync(false);
            string url = GetHttpFunctionUrl(GetFunctionName());
            if (string.IsNullOrEmpty(url))
            {
                Debug.LogError("[RemoteTTSService] Could not determine function URL");
                return Fail();
            }

            string json = BuildRequestJson(text, voiceSettings, voiceId, languageTag);
            byte[] payload = Encoding.UTF8.GetBytes(json);

            using (var req = new UnityWebRequest(url, "POST"))
            {
                var streamHandler = new PcmStreamDownloadHandler(session);
                streamHandler.AttachRequest(req);
                req.uploadHandler = new UploadHandlerRaw(payload);
                req.downloadHandler = streamHandler;
                // UnityWebRequest.timeout bounds the whole request, so a generation longer than
                // 120 s counts as failed.
                req.timeout = StreamRequestTimeoutSeconds;
                req.SetRequestHeader("Authorization", "Bearer " + idToken);
                req.SetRequestHeader("Content-Type", "application/json");

                DateTime requestStartedAt = DateTime.Now;
                var requestStopwatch = System.Diagnostics.Stopwatch.StartNew();
                var operation = req.SendWebRequest();
                while (!operation.isDone)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // Aborting is recorded as a cancelled call before returning, so logs also
                        // count calls that were cut short.
                        req.Abort();
                        RecordFunctionCall(req, url, payload.Length, requestStartedAt, requestStopwatch.ElapsedMilliseconds, true);
                        return Fail();
                    }
                    await Task.Yield();
                }
                RecordFunctionCall(req, url, payload.Length, requestStartedAt, requestStopwatch.ElapsedMilliseconds, false);

                // A 200 status is required as well as Success, matching the download handler,
                // which kept non-200 bodies as error text.
                if (req.result != UnityWebRequest.Result.Success || req.responseCode != 200)
                {
                    Debug.LogError($"[RemoteTTSService] ttsV2 HTTP error: {req.responseCode} {req.error} {streamHandler.ErrorBody}");
                    return Fail();
                }

                // Marking the assembler complete before copying lets playback know that
                // WrittenSamples is final.
                session.Assembler.MarkComplete();
                float[] samples = session.Assembler.ToArray();
                // An empty stream is marked failed without MarkFailed; the assembler is already
                // complete with nothing to play.
                if (samples.Length == 0)
                {
                    Debug.LogError("[RemoteTTSService] ttsV2 returned no audio");
                    session.Failed = true;
                    return null;
                }

                // The full clip is built separately from the streaming clip, so a cached entry
                // replays at its real length without the 300-second tail.
                var clip = AudioClip.Create("tts_v2_clip", samples.Length, 1, TtsV2SampleRate, false);
                clip.SetData(samples, 0);
                Debug.Log($"[RemoteTTSService] TTS stream complete ({samples.Length / (float)TtsV2SampleRate:0.0}s)");
                return clip;
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"[RemoteTTSService] Exception: {ex.Message}");
            return Fail();
        }
    }

    /// <summary>
    /// Performs the TTS fetch via the Cloud Function, which validates auth and returns
    /// the whole encoded audio, then decodes it into a clip.
    /// </summary>
    private async Task<AudioClip> FetchBufferedClipInternal(string text, InworldVoiceSettings voiceSettings, CancellationToken cancellationToken)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            IFirebaseAuthProvider auth = FirebaseRestAuth.Default;
            if (!auth.IsSignedIn)
            {
                Debug.LogWarning("[RemoteTTSService] No signed-in user; cannot call TTS.");
                return null;
            }

            string idToken = await auth.GetIdTokenAsync(false);
            string url = GetHttpFunctionUrl(GetFunctionName());
            if (string.IsNullOrEmpty(url))
            {
                Debug.LogError("[RemoteTTSService] Could not determine function URL");
                return null;
            }

            string json = BuildRequestJson(text, voiceSettings, voiceSettings.ResolvedVoiceId, null);
            byte[] payload = Encoding.UTF8.GetBytes(json);

            using (var req = new UnityWebRequest(url, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(payload);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Authorization", "Bearer " + idToken);
                req.SetRequestHeader("Content-Type", "application/json");

                DateTime requestStartedAt = DateTime.Now;
                var requestStopwatch = System.Diagnostics.Stopwatch.StartNew();
                var operation = req.SendWebRequest();
                while (!operation.isDone)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        req.Abort();
                        RecordFunctionCall(req, url, payload.Length, requestStartedAt, requestStopwatch.ElapsedMilliseconds, true);
                        return null;
                    }
                    await Task.Yield();
                }
                RecordFunctionCall(req, url, payload.Length, requestStartedAt, requestStopwatch.ElapsedMilliseconds, false);

                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"[RemoteTTSService] HTTP error: {req.responseCode} {req.error}");
                    return null;
                }

                byte[] body = req.downloadHandler.data;
                if (body == null || body.Length == 0)
                {
                    Debug.LogError("[RemoteTTSService] Empty response body");
                    return null;
                }

                // The audio loader reads from a URL, so the MP3 is written to the temporary cache first.
                string tempPath = Path.Combine(Application.temporaryCachePath, $"tts_{DateTime.UtcNow.Ticks}.mp3");
                File.WriteAllBytes(tempPath, body);

                using (var www = UnityWebRequestMultimedia.GetAudioClip("file://" + tempPath, AudioType.MPEG))
                {
                    var loadOperation = www.SendWebRequest();
                    while (!loadOperation.isDone)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            www.Abort();
                            return null;
                        }
                        await Task.Yield();
                    }

                    if (www.result == UnityWebRequest.Result.Success)
                    {
                        AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                        Debug.Log("[RemoteTTSService] TTS clip ready");
                        return clip;
                    }

                    Debug.LogError($"[RemoteTTSService] Audio load error: {www.error}");
                    return null;
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"[RemoteTTSService] Exception: {ex.Message}");
            return null;
        }
    }

    private string GetFunctionName()
    {
        switch (provider)
        {
            case TTSProvider.OpenAI:
                return "textToSpeechStream";
            case TTSProvider.Inworld:
                return "ttsV2";
            default:
                // Any other provider value uses the Inworld function, matching BuildRequestJson,
                // which sends the Inworld body for every non-OpenAI provider.
                return "ttsV2";
        }
    }

    private void RecordFunctionCall(UnityWebRequest req, string url, long requestBytes, DateTime startedAt, long durationMs, bool cancelled)
    {
        bool succeeded = !cancelled && req.result == UnityWebRequest.Result.Success && req.responseCode == 200;
        Syretec.Diagnostics.PlaySessionLog.RecordFunctionCall(
            GetFunctionName(),
            url,
            startedAt,
            durationMs,
            succeeded,
            req.responseCode,
            cancelled ? "cancelled" : req.error,
            requestBytes,
            (long)req.downloadedBytes);
    }

    private string BuildRequestJson(string text, InworldVoiceSettings voiceSettings, string voiceId, string languageTag)
    {
        if (provider != TTSProvider.OpenAI)
        {
            return BuildInworldRequestJson(text, voiceSettings, voiceId, languageTag);
        }

        // The OpenAI body sends only the text; model, voice and speed come from the request class
        // defaults, so voice settings have no effect on this path.
        return JsonUtility.ToJson(new OpenAITTSRequest { input = text });
    }

    internal static string BuildInworldRequestJson(string text, InworldVoiceSettings voiceSettings, string voiceId, string languageTag)
    {
        // Without a language tag, the base type is serialized, so no language field appears in the
        // JSON.
        if (string.IsNullOrEmpty(languageTag))
        {
            return JsonUtility.ToJson(new InworldTTSRequest
            {
                text = text,
                voiceId = voiceId,
                speakingRate = voiceSettings.ResolvedSpeakingRate,
                temperature = voiceSettings.ResolvedTemperature
            });
        }

        return JsonUtility.ToJson(new LocalizedInworldTTSRequest
        {
            text = text,
            voiceId = voiceId,
            speakingRate = voiceSettings.ResolvedSpeakingRate,
            temperature = voiceSettings.ResolvedTemperature,
            language = languageTag
        });
    }

    private static string GetHttpFunctionUrl(string functionName)
    {
        return FirebaseRestConfig.CreateDefault().FunctionsBaseUrl + "/" + functionName;
    }

    private class PendingTtsTask
    {
        /// <summary>
        /// The task is never replaced once set; eviction and release act on the entry as a whole.
        /// </summary>
        public Task<AudioClip> Task { get; }
        public CancellationTokenSource Cancellation { get; }
        public StreamingTtsSession Session { get; }

        // True once the line has been spoken in full; heard entries are dropped first when room is needed.
        public bool Heard { get; set; }

        public PendingTtsTask(Task<AudioClip> task, CancellationTokenSource cancellation, StreamingTtsSession session = null)
        {
            Task = task;
            Cancellation = cancellation;
            Session = session;
        }
    }

    /// <summary>
    /// Per-request state shared between the fetch and the playback coroutine.
    /// Only the Inworld path streams; the OpenAI path has no session, so
    /// SpeakRoutine waits for the completed clip.
    /// </summary>
    private sealed class StreamingTtsSession
    {
        /// <summary>
        /// Volatile because the download handler sets these flags outside the coroutine that reads
        /// them.
        /// </summary>
        public volatile bool ReadyToPlay;
        public volatile bool Failed;
        public readonly StreamingPcmAssembler Assembler = new StreamingPcmAssembler();
        public AudioClip PlaybackClip;
    }

    /// <summary>
    /// The streaming download handler. It feeds received PCM bytes into the session's
    /// assembler; for non-200 responses it keeps the body text for the error log instead.
    /// </summary>
    private sealed class PcmStreamDownloadHandler : DownloadHandlerScript
    {
        private const int ReceiveBufferBytes = 16384;
        private const int MaxErrorBodyChars = 2048;

        private readonly StreamingTtsSession session;
        private UnityWebRequest request;
        private readonly StringBuilder errorBody = new StringBuilder();

        public PcmStreamDownloadHandler(StreamingTtsSession session) : base(new byte[ReceiveBufferBytes])
        {
            this.session = session;
        }

        public string ErrorBody => errorBody.ToString();

        public void AttachRequest(UnityWebRequest owner)
        {
            request = owner;
        }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            if (data == null || dataLength <= 0)
            {
                return true;
            }

            // The response code is known before the body arrives, so each chunk is sorted as audio
            // or error text.
            if (request != null && request.responseCode != 200)
            {
                // Non-200 responses stream their error text instead of audio; keep the first
                // bytes so the failure log can say what the server rejected.
                if (errorBody.Length < MaxErrorBodyChars)
                {
                    errorBody.Append(Encoding.UTF8.GetString(data, 0, dataLength));
                }
                return true;
            }

            // Only 200 responses reach here, so the assembler never sees error text as audio.
            // ReadyToPlay is set at most once per session and never cleared, so playback cannot
            // start before the first sample exists.
            session.Assembler.AppendBytes(data, dataLength);

            // Begin playback as soon as a little audio exists; the reader outputs silence
            // until samples are actually written, so it cannot overrun the decode position.
            if (!session.ReadyToPlay && session.Assembler.WrittenSamples > 0)
            {
                session.ReadyToPlay = true;
            }
            return true;
        }
    }

    [System.Serializable]
    private class OpenAITTSRequest
    {
        public string input;
        public string model = "tts-1";
        public string voice = "ash";
        public float speed = 1.3f;
    }

    [System.Serializable]
    private class InworldTTSRequest
    {
        public string text;
        public string voiceId;
        public float speakingRate;
        public float temperature;
    }

    // Adds the language field. The base request keeps its JSON shape exactly,
    // so requests without a language see no change.
    [System.Serializable]
    private class LocalizedInworldTTSRequest : InworldTTSRequest
    {
        public string language;
    }
}
