using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The playback half of the local voice: one <c>AudioSource</c>, the line currently
/// sounding, and an ownership token. Once another line has taken the voice, the previous
/// one must go quiet even though its coroutine is still running.
/// </summary>
public sealed class LocalEngineSpeech
{
    public const int MaxPreparedClips = 16;

    readonly AudioSource       source;
    readonly LocalTtsPlayback  playback;
    readonly System.Action     alsoInterrupt;

    // Incremented by InterruptCurrentSpeech() so older coroutines observe their own
    // session id and go silent, even if they are still alive and waiting.
    int session;

    public LocalEngineSpeech(AudioSource source, float audioStartTimeoutSeconds, float playbackBufferSeconds, float unknownLengthFallbackSeconds, System.Action alsoInterrupt = null)
    {
        this.source = source;
        this.alsoInterrupt = alsoInterrupt;
        Prepared = new PreparedClipCache(MaxPreparedClips, clip => Object.Destroy(clip));
        playback = new LocalTtsPlayback(Prepared, source, audioStartTimeoutSeconds, playbackBufferSeconds, unknownLengthFallbackSeconds);
    }

    public PreparedClipCache Prepared { get; }

    /// <summary>
    /// The clip that is actually sounding right now, or null. Exposed so a caller that
    /// destroys clips can treat the playing clip as one still in use.
    /// </summary>
    public AudioClip Playing { get; private set; }

    /// <summary>
    /// The audible run: wait this long for the requested clip to be prepared.
    /// A timeout skips the line.
    /// </summary>
    public float AudioStartTimeoutSeconds => playback.AudioStartTimeoutSeconds;

    public bool IsSpeaking => source != null && source.isPlaying && Playing != null;

    /// <summary>How long playback of a clip of this length may run before it is judged stuck.</summary>
    public float PlaybackDeadline(float lengthSeconds)
    {
        return playback.PlaybackDeadline(lengthSeconds);
    }

    /// <summary>Whether this exact line is already sounding-ready, without disrupting the current one.</summary>
    public bool IsReady(string text)
    {
        string clean = SpeechText.Sanitize(text);
        return clean != null && Prepared.IsReady(clean);
    }

    /// <summary>
    /// Ensure and play a line. This is the single place that decides whether to use a
    /// cached clip, start synthesis, wait for the backend, or skip after bounded playback
    /// time. Playback itself is <see cref="LocalTtsPlayback.Speak"/>.
    /// </summary>
    public IEnumerator Speak(string clean, System.Action<string> startSynthesis, bool useUnscaledTime, bool preserveClip, System.Action<string, float> onAudioStarted, System.Action onTimeout, System.Func<bool> engineUp = null, System.Func<IEnumerator> waitForEngine = null)
    {
        // The token is taken before any waiting, so a newer call to Speak or InterruptForNewLine
        // retires this one even while synthesis is still running.
        System.Func<bool> ours = InterruptForNewLine();
        if (!Prepared.IsReady(clean))
        {
            // Contains is true for a reserved, in-flight entry too, so synthesis is only started
            // when the text has no entry at all.
            if (!Prepared.Contains(clean))
                startSynthesis(clean);

            if (waitForEngine != null)
            {
                // A missing clip is not yet a missing engine: synthesis may still be queued,
                // so wait for the backend before deciding the line cannot be voiced.
                yield return waitForEngine();
                // Both checks run after the wait: the voice may have passed to another line, or
                // the backend may have gone down, while this line was waiting.
                if (!(ours() && (engineUp == null || engineUp())))
                    yield break;
            }
        }

        // Ownership and engine health are checked together on every frame of playback. Playing is
        // set through the callback, so it follows exactly the clip this coroutine put on the
        // source.
        yield return playback.Speak(clean, () => ours() && (engineUp == null || engineUp()), useUnscaledTime, preserveClip, onAudioStarted, onTimeout, clip => Playing = clip);
    }

    /// <summary>
    /// Silence the previous line, hand the voice to the caller, and return its ownership
    /// token. Other engines chain in through <c>alsoInterrupt</c>.
    /// </summary>
    public System.Func<bool> InterruptForNewLine()
    {
        InterruptCurrentSpeech();
        // The token captures the session value after the increment, so every token handed out
        // earlier already compares unequal and its coroutine stops at its next check.
        int line = session;
        return () => line == session;
    }

    /// <summary>Stop whatever is sounding and retire every in-flight line.</summary>
    public void InterruptCurrentSpeech()
    {
        session++;

        // The source is stopped only while one of this voice's clips is marked as playing, which
        // leaves alone a source that is sounding something else.
        if (Playing != null && source != null && source.isPlaying)
            source.Stop();

        Playing = null;

        // This runs after the local stop, so any chained engine is interrupted even when nothing
        // was sounding here.
        alsoInterrupt?.Invoke();
    }

    /// <summary>Retire in-flight work without stopping a line that is already ours.</summary>
    public void InvalidateCurrentSession()
    {
        // Unlike InterruptCurrentSpeech, this leaves the source and Playing untouched. Any
        // existing token still goes stale, so its coroutine exits at its next check without
        // stopping the audio.
        session++;
    }

    /// <summary>
    /// Voice settings changed. Flushing starts a new cache generation so an in-flight
    /// synthesis finishes, notices it is stale, and cannot publish old-voice audio into the new cache.
    /// </summary>
    public void FlushPreparedAudio()
    {
        // The playing clip is passed so the flush does not destroy audio the source is still
        // using.
        Prepared.Flush(Playing);
    }

    public void FlushPreparedAudioExcept(string preserveText)
    {
        // A null or empty preserve text becomes a null key, so FlushExcept keeps nothing.
        string clean = string.IsNullOrEmpty(preserveText) ? null : SpeechText.Sanitize(preserveText);
        Prepared.FlushExcept(clean, Playing);
    }
}

/// <summary>
/// Plays one clip on one <see cref="AudioSource"/>, bounded and ownership-checked.
///
/// Holds no reference to an engine: it sees a backend through its prepared clips and its source.
/// </summary>
public sealed class LocalTtsPlayback
{
    readonly PreparedClipCache prepared;
    readonly AudioSource       source;
    readonly float             playbackBufferSeconds;
    readonly float             unknownLengthFallbackSeconds;

    public LocalTtsPlayback(PreparedClipCache prepared, AudioSource source, float audioStartTimeoutSeconds, float playbackBufferSeconds, float unknownLengthFallbackSeconds)
    {
        this.prepared = prepared;
        this.source = source;
        AudioStartTimeoutSeconds = audioStartTimeoutSeconds;
        this.playbackBufferSeconds = playbackBufferSeconds;
        this.unknownLengthFallbackSeconds = unknownLengthFallbackSeconds;
    }

    /// <summary>The audible run: wait this long for the requested clip to exist before skipping.</summary>
    public float AudioStartTimeoutSeconds { get; }

    /// <summary>How long playback of a clip of this length may run before it is judged stuck.</summary>
    public float PlaybackDeadline(float lengthSeconds)
    {
        return LocalTtsTimingDefaults.ComputePlaybackDeadline(lengthSeconds, playbackBufferSeconds, unknownLengthFallbackSeconds);
    }

    /// <summary>
    /// Play a prepared clip through this source.
    /// The source is shared, so the caller's token checks stop an older consumer from
    /// continuing after another line has taken the voice.
    /// </summary>
    public IEnumerator Speak(string text, System.Func<bool> owned, bool useUnscaledTime, bool preserveClip, System.Action<string, float> onAudioStarted, System.Action onTimeout = null, System.Action<AudioClip> onPlaying = null)
    {
        float waitStarted = Time.realtimeSinceStartup;
        // This loop only waits on a reserved entry. A missing entry ends the loop at once and is
        // then skipped by the TryGetValue check below.
        while (prepared.IsInFlight(text))
        {
            // Ownership is checked before the timeout, so a retired line exits quietly without
            // calling onTimeout.
            if (!owned()) yield break;

            // The reveal waits for audio only up to the bound.
            if (Time.realtimeSinceStartup - waitStarted > AudioStartTimeoutSeconds)
            {
                onTimeout?.Invoke();
                yield break;
            }

            yield return null;
        }

        AudioClip clip;
        // This covers an entry that was flushed or released while waiting, and a source that has
        // been destroyed.
        if (!owned() || source == null || !prepared.TryGetValue(text, out clip) || clip == null)
            yield break;

        // Report the clip as playing so it is not destroyed out from under the source.
        onPlaying?.Invoke(clip);

        source.clip = clip;
        source.Play();
        onAudioStarted?.Invoke(text, clip.length);

        // Example: a 3.2 s clip with a 1.5 s buffer gets 4.7 s. A clip with no reported length
        // gets the fallback instead.
        float deadline = PlaybackDeadline(clip.length);
        float elapsed = 0f;

        // A paused AudioSource keeps isPlaying == true, which would loop here past the
        // ownership check and freeze the reveal. Pause on pause, resume on resume.
        bool paused = false;
        while (source != null && elapsed < deadline)
        {
            if (!owned()) yield break;

            // This applies only to scaled-time lines. An unscaled line keeps playing through
            // timeScale 0.
            if (!useUnscaledTime && Mathf.Approximately(Time.timeScale, 0f))
            {
                if (source.isPlaying)
                {
                    source.Pause();
                    paused = true;
                }
            }
            else
            {
                // The source.time > 0 check makes sure only a clip that was actually paused
                // mid-play is resumed, not one that has ended.
                if (paused && !source.isPlaying && source.time > 0f)
                {
                    source.UnPause();
                    paused = false;
                }

                // Playback finished on its own.
                if (!paused && !source.isPlaying)
                    break;
            }

            // Paused frames add nothing under scaled time, because deltaTime is 0 while timeScale
            // is 0, so the deadline does not run out during a pause.
            elapsed += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            yield return null;
        }

        if (source != null && source.isPlaying)
            source.Stop();

        // Cleared before the cache releases the clip.
        onPlaying?.Invoke(null);

        prepared.Release(text, clip, preserveClip);
    }
}

/// <summary>Timing defaults used when callers do not provide their own durations.</summary>
public static class LocalTtsTimingDefaults
{
    /// <summary>Startup guard that skips a dialogue line if audio does not begin.</summary>
    public const float AudioStartTimeoutSeconds = 5f;

    /// <summary>Background synthesis timeout before preparation falls back.</summary>
    public const float ConversionTimeoutSeconds = 30f;

    /// <summary>Padding added after a known clip length to let audio finish.</summary>
    public const float PlaybackBufferSeconds = 1.5f;

    /// <summary>Playback bound used when clip length is unavailable.</summary>
    public const float UnknownLengthFallbackSeconds = 5f;

    /// <summary>Maximum delay before a stuck immersive name reveal is cleared.</summary>
    public const float AnswerRevealHardCeilingSeconds = 20f;

    /// <summary>
    /// Playback bound derived from a clip's length.
    /// A non-positive length means the clip did not report one; it still gets the fallback
    /// bound so a stuck reveal always ends.
    /// </summary>
    public static float ComputePlaybackDeadline(float clipLengthSeconds, float playbackBufferSeconds, float unknownLengthFallbackSeconds)
    {
        // The negated test also sends NaN to the fallback, because NaN > 0 is false.
        if (!(clipLengthSeconds > 0f))
            return unknownLengthFallbackSeconds;

        return clipLengthSeconds + playbackBufferSeconds;
    }
}

/// <summary>
/// Upcoming-line preparation for narrator dialogue.
///
/// Holds the current line and the next one prepared, and releases every other line
/// it prepared earlier.
/// </summary>
public sealed class NarratorLinePrefetch
{
    readonly System.Func<NarratorDialogue, string> textOf;
    readonly System.Action<string> prepare;
    readonly System.Action<string> release;
    readonly List<NarratorDialogue> upcoming = new List<NarratorDialogue>();
    readonly List<string> prepared = new List<string>();

    public NarratorLinePrefetch(System.Func<NarratorDialogue, string> textOf, System.Action<string> prepare, System.Action<string> release)
    {
        this.textOf = textOf ?? throw new System.ArgumentNullException(nameof(textOf));
        this.prepare = prepare ?? throw new System.ArgumentNullException(nameof(prepare));
        this.release = release ?? throw new System.ArgumentNullException(nameof(release));
    }

    /// <summary>The texts currently held prepared.</summary>
    public IReadOnlyList<string> Prepared => prepared;

    /// <summary>
    /// The queue changed. Nothing is playing yet, so only the first queued line is prepared.
    /// </summary>
    public void Announce(IReadOnlyList<NarratorDialogue> lines)
    {
        upcoming.Clear();
        if (lines != null)
            upcoming.AddRange(lines);

        Hold(null);
    }

    /// <summary>
    /// The line being spoken now has been taken off the queue and its text is drawn.
    /// Hold that and the following line, and let everything else go. Returns the current
    /// line's text.
    /// </summary>
    public string Starting(NarratorDialogue line)
    {
        // Lines up to and including the current one are dropped from the queue. A line that is not
        // queued clears the whole queue, so nothing is left held as the next line.
        int i = upcoming.IndexOf(line);
        if (i >= 0)
            upcoming.RemoveRange(0, i + 1);
        else
            upcoming.Clear();

        string text = textOf(line);
        Hold(text);
        return text;
    }

    /// <summary>The line has finished; release its prepared text.</summary>
    public void Finished(string text)
    {
        Release(text);
    }

    /// <summary>Forget the queue and release every prepared text.</summary>
    public void DropAll()
    {
        upcoming.Clear();
        // Passing two nulls keeps nothing, since no prepared entry is null or empty.
        ReleaseAllExcept(null, null);
    }

    void Hold(string current)
    {
        // Only the head of the queue is held as the next line. Deeper entries are not prepared
        // ahead.
        string next = upcoming.Count > 0 ? textOf(upcoming[0]) : null;
        // Releases happen before prepares, so a text that stays current or next is never released
        // and then prepared again.
        ReleaseAllExcept(current, next);
        Prepare(current);
        Prepare(next);
    }

    void Prepare(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;

        if (!prepared.Contains(text))
            prepared.Add(text);

        // prepare is called every time, even for texts already held. It must therefore tolerate
        // duplicate requests.
        prepare(text);
    }

    void ReleaseAllExcept(string keep, string keepNext)
    {
        // The loop walks backwards because Release removes items from the list during the walk.
        for (int i = prepared.Count - 1; i >= 0; i--)
        {
            string text = prepared[i];
            // Strings are compared by value, so a line with the same text as the current or next
            // line is kept.
            if (text != keep && text != keepNext)
                Release(text);
        }
    }

    void Release(string text)
    {
        if (string.IsNullOrEmpty(text))
            return;

        prepared.Remove(text);
        release(text);
    }
}
