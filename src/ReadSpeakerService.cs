/*
 * Wraps the ReadSpeaker text-to-speech plugin behind ITextSpeakerService. Initialize starts the
 * native runtime under NativeStartupGuard and must succeed first, because engine loading,
 * PrepareAudio and SpeakRoutine all check _isInitialized. The preset methods assign a voice to the
 * TTSSpeaker, invalidate the current session, then make the preset's engine usable. ConvertLine
 * turns sanitized text into a mono AudioClip on a worker thread and polls for the result from a
 * coroutine. The prepared clips live in LocalEngineSpeech (_speech), keyed by text and guarded by
 * a generation counter through Reserve, Store and Remove.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Syretec.Tts;
using ReadSpeaker;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class ReadSpeakerService : ITextSpeakerService
{
    /// <summary>
    /// Used only to start ConvertLine coroutines when SpeakRoutine asks for a line that is not
    /// prepared yet.
    /// </summary>
    private readonly MonoBehaviour _host;
    private readonly TTSSpeaker _ttsSpeaker;
    private readonly AudioSource _speakerAudioSource;
    private readonly LocalEngineSpeech _speech;
    private readonly string _presetName;
    /// <summary>
    /// When true, EnsureEngineLoaded keeps one engine loaded and unloads the previous one. When
    /// false, it only consults the crash guard and loads nothing.
    /// </summary>
    private readonly bool _keepEngineResident;

    private bool _isInitialized;
    /// <summary>
    /// The engine this service loaded and must Unload. It is recorded before the load result code
    /// is checked, so UnloadEngine still releases an engine whose load returned a nonzero code.
    /// </summary>
    private TTSEngine _loadedEngine;

    public bool IsInitialized => _isInitialized;
    /// <summary>
    /// Reflects only whether the audio source is playing. A conversion still in progress does not
    /// count.
    /// </summary>
    public bool IsSpeaking => _speakerAudioSource != null && _speakerAudioSource.isPlaying;

    public ReadSpeakerService(MonoBehaviour host, TTSSpeaker ttsSpeaker, AudioSource speakerAudioSource,
        float audioStartTimeoutSeconds = 5f,
        float playbackBufferSeconds = 1.5f,
        float unknownLengthFallbackSeconds = 5f,
        string presetName = null, bool keepEngineResident = true)
    {
        _host = host;
        _presetName = presetName;
        _keepEngineResident = keepEngineResident;
        _ttsSpeaker = ttsSpeaker;
        _speakerAudioSource = speakerAudioSource;
        // The interrupt callback uses ?. because the constructor accepts a null TTSSpeaker, which
        // other methods also check for.
        _speech = new LocalEngineSpeech(
            speakerAudioSource, audioStartTimeoutSeconds,
            playbackBufferSeconds, unknownLengthFallbackSeconds,
            () => _ttsSpeaker?.Interrupt());
    }

    public bool Initialize()
    {
        try
        {
            bool started = false;
            // started is written only inside the lambda. It therefore stays false when the guard
            // does not run the bootstrap.
            bool guarded = NativeStartupGuard.RunGuarded("TTS_INIT",
                () => started = ReadSpeakerBootstrap.Initialize(6));
            if (!guarded)
            {
                Debug.LogWarning("ReadSpeakerService: TTS.Init skipped by crash guard; TTS disabled this session.");
                _isInitialized = false;
                return false;
            }
            if (!started)
            {
                Debug.LogWarning("ReadSpeakerService: ReadSpeaker did not start; TTS disabled this session.");
                _isInitialized = false;
                return false;
            }
            // This flag gates EnsureEngineLoaded, PrepareAudio and SpeakRoutine, so nothing is
            // converted or spoken until Initialize has succeeded.
            _isInitialized = true;
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogError($"ReadSpeakerService: Failed to initialize ReadSpeaker TTS: {e.Message}");
            _isInitialized = false;
            return false;
        }
    }

    public bool InitializeVoicePreset()
    {
        if (_ttsSpeaker == null)
        {
            return false;
        }

        var voicePresetConfiguration = TTSVoicePresetsConfiguration.Instance;
        if (voicePresetConfiguration == null)
        {
            Debug.LogWarning("ReadSpeakerService: TTSVoicePresetConfiguration.Instance is null; cannot initialize preset.");
            return false;
        }

        // Fallback: when FindPreset returns null for _presetName, the default preset for the
        // placeholder language code is used instead.
        var presetConfig = voicePresetConfiguration.FindPreset(_presetName) ??
                           voicePresetConfiguration.GetDefaultPresetForLanguage(
                               TTSVoicePresetsConfiguration.LanguageCodePlaceholder);

        if (presetConfig == null || presetConfig.voicePreset == null)
        {
            Debug.LogWarning(
                $"ReadSpeakerService: Could not find any preset for language code: {TTSVoicePresetsConfiguration.LanguageCodePlaceholder}");
            return false;
        }

        return ApplyVoicePreset(presetConfig);
    }

    /// <summary>
    /// Unlike InitializeVoicePreset, an unknown name here has no default fallback and simply fails.
    /// </summary>
    public bool ApplyVoicePresetByName(string presetDisplayName)
    {
        if (_ttsSpeaker == null)
        {
            Debug.LogWarning("ReadSpeakerService: Cannot apply preset - TTSSpeaker is null.");
            return false;
        }

        var voicePresetConfiguration = TTSVoicePresetsConfiguration.Instance;
        if (voicePresetConfiguration == null)
        {
            Debug.LogWarning("ReadSpeakerService: TTSVoicePresetConfiguration.Instance is null.");
            return false;
        }

        var presetConfig = voicePresetConfiguration.FindPreset(presetDisplayName);
        if (presetConfig == null || presetConfig.voicePreset == null)
        {
            Debug.LogWarning($"ReadSpeakerService: Could not find preset with name: {presetDisplayName}");
            return false;
        }

        return ApplyVoicePreset(presetConfig);
    }

    private bool ApplyVoicePreset(TTSVoicePresetsConfiguration.TTSPresetConfig presetConfig)
    {
        if (_ttsSpeaker == null || presetConfig == null || presetConfig.voicePreset == null)
        {
            Debug.LogWarning("ReadSpeakerService: Cannot set preset - invalid parameters.");
            return false;
        }

        // The preset is assigned before the session is invalidated and the engine is loaded. The
        // preset therefore stays set even when EnsureEngineLoaded returns false, and the return
        // value reports only the engine load.
        _ttsSpeaker.preset = presetConfig.voicePreset;
        InvalidateCurrentSession();
        return EnsureEngineLoaded();
    }

    /// <summary>
    /// Makes sure the preset's voice engine can be used. When engines are kept resident, any other
    /// engine is unloaded and this one is loaded under the crash guard; otherwise it only checks that
    /// the crash guard has not flagged the engine.
    /// </summary>
    private bool EnsureEngineLoaded()
    {
        if (_ttsSpeaker == null || !_isInitialized)
        {
            return false;
        }

        try
        {
            var characteristics = _ttsSpeaker.GetSpeechCharacteristics();
            var engine = characteristics?.Engine;
            if (engine == null)
            {
                Debug.LogWarning("[ReadSpeakerService] The preset's voice engine is not installed.");
                return false;
            }
            // The guard stage is derived from the engine name, so a crash while loading one engine
            // blocks only that engine in later sessions.
            string engineStage = NativeStartupGuard.TtsEngineStage(engine.name);

            if (!_keepEngineResident)
            {
                if (NativeStartupGuard.ShouldSkip(engineStage))
                {
                    Debug.LogWarning(
                        $"[ReadSpeakerService] Voice engine '{engine.name}' not used: a previous session crashed while loading it.");
                    return false;
                }
                return true;
            }

            // The same engine is already resident, so it is not reloaded.
            if (_loadedEngine != null && _loadedEngine.Equals(engine))
            {
                return true;
            }

            // The previous engine is unloaded before the new load, so at most one engine owned by
            // this service stays loaded.
            UnloadEngine();
            // loadResult stays -1 unless the guarded lambda runs. Only 0 counts as success.
            int loadResult = -1;
            bool guarded = NativeStartupGuard.RunGuarded(engineStage,
                () => loadResult = engine.Load());
            if (!guarded)
            {
                Debug.LogWarning(
                    $"[ReadSpeakerService] Voice engine '{engine.name}' not loaded: a previous session crashed while loading it.");
                return false;
            }
            _loadedEngine = engine;
            if (loadResult != 0)
            {
                Debug.LogWarning($"[ReadSpeakerService] Voice engine '{engine.name}' failed to load (code {loadResult}).");
                return false;
            }
            Debug.Log($"[ReadSpeakerService] Voice engine '{engine.name}' loaded and kept resident for the session.");
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"ReadSpeakerService: Failed to load the voice engine: {e.Message}");
            return false;
        }
    }

    // The preset's speech characteristics, with its speed scaled by NarratorTuning.SystemVoiceRate;
    // volume, pitch and pauses are passed through unchanged.
    private TTSSpeechCharacteristics SpeechCharacteristics()
    {
        // Returns the preset's characteristics with Speed scaled by the narrator rate. For
        // example, a speed of 100 with a rate of 1.5 gives RoundToInt(150) = 150.
        var characteristics = _ttsSpeaker.GetSpeechCharacteristics();
        var engine = characteristics?.Engine;
        if (engine == null)
        {
            // Without an engine, the unscaled characteristics (possibly null) are returned.
            // ConvertLine checks for both cases.
            return characteristics;
        }

        return new TTSSpeechCharacteristics(engine)
        {
            Volume = characteristics.Volume,
            Pitch = characteristics.Pitch,
            Speed = Mathf.RoundToInt(characteristics.Speed * NarratorTuning.SystemVoiceRate),
            Pause = characteristics.Pause,
            CommaPause = characteristics.CommaPause
        };
    }

    private void UnloadEngine()
    {
        if (_loadedEngine == null)
        {
            return;
        }

        try
        {
            _loadedEngine.Unload();
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"ReadSpeakerService: Failed to unload voice engine: {e.Message}");
        }
        finally
        {
            // Cleared in finally, so a failed Unload is not retried and the next load proceeds.
            _loadedEngine = null;
        }
    }

    public IEnumerator PrepareAudio(string text)
    {
        // Sanitize returns null for text with no letter or digit, which ends preparation at once.
        text = SpeechText.Sanitize(text);
        if (text == null || !_isInitialized || _ttsSpeaker == null || _ttsSpeaker.preset == null)
        {
            yield break;
        }
        var conversion = ConvertLine(text);
        // ConvertLine is driven inline rather than started as its own coroutine. A caller yielding
        // on PrepareAudio therefore waits until conversion and storing finish.
        while (conversion.MoveNext())
        {
            yield return conversion.Current;
        }
    }

    // Serialises conversions so that only one runs at a time, whichever thread runs it.
    private static readonly object ConversionGate = new object();

    private IEnumerator ConvertLine(string text)
    {
        // Text already tracked by Prepared is not converted again, so repeated requests for one
        // line share a single conversion.
        if (_speech.Prepared.Contains(text))
        {
            yield break;
        }
        HeavyDebugLog($"ReadSpeakerService: Preparing audio for text: \"{GetSampleOfText(text)}\". Generation started.");

        // Read before converting: an interrupt during conversion advances the generation, and the
        // finished clip is then not stored for the lines that follow.
        int generationAtStart = _speech.Prepared.Generation;
        // From here on, every exit that produces no clip must remove this slot via Remove or
        // AbandonSlot, so no waiter is left on it.
        _speech.Prepared.Reserve(text);

        var characteristics = SpeechCharacteristics();

        // No yield has happened since Reserve, so the slot is still this call's and can be removed
        // without the generation check.
        if (characteristics == null || characteristics.Engine == null)
        {
            Debug.LogWarning($"ReadSpeakerService: Could not get speech characteristics or engine from TTSSpeaker");
            _speech.Prepared.Remove(text);
            yield break;
        }

        var converter = new TTSConverter();
        converter.Engine = characteristics.Engine;
        converter.Text = text;
        converter.Volume = characteristics.Volume;
        converter.Pitch = characteristics.Pitch;
        converter.Speed = characteristics.Speed;
        converter.Pause = characteristics.Pause;
        converter.CommaPause = characteristics.CommaPause;
        converter.IsAsync = true;

        // Conversion runs on a worker thread while this coroutine polls for it to finish.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // The lock is static, so conversions from every instance of this service run one after
            // another.
            lock (ConversionGate)
            {
                converter.ConvertToBufferThreadProc(null);
            }
        });

        // The 30-second limit uses unscaled time, so a paused time scale cannot stretch the wait.
        // On timeout, the worker thread is not stopped.
        float timeout = 30f;
        float elapsed = 0f;
        while (!converter.FinishedConverting() && elapsed < timeout)
        {
            elapsed += Time.unscaledDeltaTime;
            yield return null;
        }

        if (!converter.FinishedConverting())
        {
            Debug.LogWarning($"ReadSpeakerService: Conversion timed out after {timeout} seconds for text: \"{GetSampleOfText(text)}\"");
            AbandonSlot(text, generationAtStart);
            yield break;
        }

        HeavyDebugLog($"ReadSpeakerService: Conversion finished for text: \"{GetSampleOfText(text)}\". Generating AudioClip.");
        // The samples are mono floats, so the clip's length in seconds is data.Length /
        // sampleRate. For example, 44100 samples at 22050 Hz make a two-second clip.
        float[] data = converter.GetAudioData();
        if (data != null && data.Length > 0)
        {
            int sampleRate = characteristics.Engine.sampleRate;
            HeavyDebugLog($"ReadSpeakerService: About to create AudioClip with sample rate: {sampleRate}, audio data length: {data.Length}");
            // The name built from the hash only labels the clip. Lookup goes through Prepared by
            // text, not by this name.
            var clip = AudioClip.Create("Prepared_" + text.GetHashCode(), data.Length, 1, sampleRate, false);
            clip.SetData(data, 0);
            // Store returns false when the clip is not kept, for example after the generation
            // moved on. That path ends quietly without the success log.
            if (!_speech.Prepared.Store(text, clip, generationAtStart, _speech.Playing))
            {
                yield break;
            }
            HeavyDebugLog($"ReadSpeakerService: AudioClip generated for text: \"{GetSampleOfText(text)}\". Setting in dictionary.");
        }
        else
        {
            Debug.LogWarning($"ReadSpeakerService: Conversion finished but audio data is null or empty for text: \"{GetSampleOfText(text)}\"");
            AbandonSlot(text, generationAtStart);
        }
    }

    /// <summary>
    /// Drops this conversion's slot when it produced nothing, so nothing waits for a key that will
    /// never arrive; skipped when something already advanced the generation, because then the slot
    /// belongs to those newer lines and removing it would unstage them.
    /// </summary>
    private void AbandonSlot(string text, int generationAtStart)
    {
        // The slot is removed only when Prepared still wants it for the generation this conversion
        // started in.
        if (_speech.Prepared.IsWanted(text, generationAtStart))
        {
            _speech.Prepared.Remove(text);
        }
    }

    /// <summary>
    /// Speaks a single line through the plugin. Waits for the audio clip (prepared ahead or made
    /// now), starts its real source, holds for its played length, and stops it.
    /// </summary>
    public IEnumerator SpeakRoutine(string text, bool useUnscaledTime = false,
        System.Action<string, float> onAudioStarted = null, bool preserveClip = false)
    {
        text = SpeechText.Sanitize(text);
        if (text == null)
        {
            yield break;
        }

        if (!_isInitialized)
        {
            Debug.LogWarning("ReadSpeakerService: TTS not initialized; skipping speech.");
            yield break;
        }

        if (_ttsSpeaker == null || _ttsSpeaker.preset == null)
        {
            Debug.LogWarning("ReadSpeakerService: No voice preset available; skipping speech.");
            yield break;
        }

        // Lines not yet prepared are converted in a separate coroutine on the host. The last
        // callback runs only when no audio starts within the speech timeout.
        yield return _speech.Speak(text,
            line => _host.StartCoroutine(ConvertLine(line)),
            useUnscaledTime, preserveClip, onAudioStarted,
            () => Debug.LogWarning(
                $"ReadSpeakerService: no audio within {_speech.AudioStartTimeoutSeconds:F1}s for \"{GetSampleOfText(text)}\"; skipping it (its conversion still finishes into the cache)."));
    }

    public void InterruptCurrentSpeech()
    {
        _speech.InterruptCurrentSpeech();
    }

    public void InvalidateCurrentSession()
    {
        _speech.InvalidateCurrentSession();
    }

    public void FlushPreparedAudio()
    {
        _speech.FlushPreparedAudio();
    }

    public void FlushPreparedAudioExcept(string preserveText)
    {
        _speech.FlushPreparedAudioExcept(preserveText);
    }

    public bool IsReady(string text)
    {
        return _speech.IsReady(text);
    }

    /// <summary>
    /// Speech is interrupted first, then prepared clips are cleared, then the engine is unloaded.
    /// </summary>
    public void Cleanup()
    {
        InterruptCurrentSpeech();
        _speech.Prepared.Clear();
        UnloadEngine();
    }

    private string GetSampleOfText(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // A long line is cut for logs. An 80-character line shows its first 50 characters followed
        // by "...".
        return text.Length <= 50 ? text : text.Substring(0, 50) + "...";
    }

    /// <summary>
    /// Off unless changed here. HeavyDebugLog reads it on every call.
    /// </summary>
    private bool enableHeavyDebugLogging = false;

    /// <summary>
    /// Logs a heavy debug message only if heavy debug logging is enabled.
    /// </summary>
    /// <param name="message">The message to log.</param>
    private void HeavyDebugLog(string message)
    {
        if (enableHeavyDebugLogging)
        {
            Debug.Log(message);
        }
    }
}
