using System;
using Syretec.Tts;
using System.Collections;
using UnityEngine;
using ReadSpeaker;
using Crosstales.RTVoice;
using Crosstales.Common.Util;

/// <summary>
/// Cross-scene narrator singleton. It holds one ITextSpeakerService at a time, built by walking a
/// plan of candidate voices. If every candidate fails, it ends on the silent service, so callers
/// always get a non-null service after Awake.
/// </summary>
public class TextSpeaker : MonoBehaviour
{
    public static TextSpeaker Instance { get; private set; }

    [Header("ReadSpeaker Configuration (non-MacOS)")]
    [SerializeField] private TTSSpeaker ttsSpeaker;
    public AudioSource speakerAudioSource;

    // Service abstraction
    private ITextSpeakerService _ttsService;
    /// <summary>
    /// Holds the managed service while a test service stands in. It is set only on the first
    /// substitution, so several substitutions in a row still restore the managed service, not an
    /// earlier test one.
    /// </summary>
    private ITextSpeakerService displacedForTests;

    // Voice the service last initialized with; the first system voice list
    // is reconciled against it.
    private string activeVoice;

    // Set once a line has been spoken or prepared this session; from then on
    // the system voice list no longer swaps the narrator.
    private bool lineRequested;

    private Speaker systemVoiceLister;

    // Engines that failed to start this session; the plan parks them at the
    // end rather than trying them again first.
    private readonly System.Collections.Generic.HashSet<string> failedEngines =
        new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

    // AI interactor whose prepare-audio notifications are registered.
    private IAIInteractor _registeredAIInteractor;

    /// <summary>
    /// Static, so answer pacing is shared across narrations and outlives scene loads. It is reset
    /// on a new game session and whenever answer narration is switched back on.
    /// </summary>
    private static readonly AnswerNarrationPacing answerNarrationPacing
        = new AnswerNarrationPacing();

    public static void ResetForNewGameSession()
    {
        answerNarrationPacing.Reset();
        Instance?.FlushPreparedAudio();
    }

    public bool IsTtsServiceInitialized => _ttsService != null && _ttsService.IsInitialized;

    /// <summary>True while any TTS line spoken through this narrator is still playing.</summary>
    public bool IsNarrationPlaying =>
        (_ttsService != null && _ttsService.IsSpeaking) ||
        (speakerAudioSource != null && speakerAudioSource.isPlaying);

    private void Awake()
    {
        // The return keeps a duplicate from subscribing to settings, locale and voice events or
        // building a second service before it is destroyed.
        if (Instance != null && Instance != this)
        {
            Debug.Log("Text speaker already exists, destroying new instance");
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
        GameSettings.NarrateAnswersChanged += OnNarrateAnswersChanged;

        // ReadSpeaker is disabled where no local TTS engine is supported.
        if (!Syretec.PlatformCapabilities.Current.SupportsLocalTtsEngine && ttsSpeaker != null)
        {
            ttsSpeaker.enabled = false;
        }

        // Guard the TTS startup phase against native crashes.
        NativeStartupGuard.TryBeginAttempt("TTS_STARTUP");
        // The finally completes the guarded attempt even if service creation throws.
        try
        {
            _ttsService = CreateAndInitializeService();
        }
        finally
        {
            NativeStartupGuard.CompleteAttempt("TTS_STARTUP");
        }

        // Recreate the service when the game language changes.
        Syretec.Localization.OnLocaleChanged += ReinitializeService;

        // The system-voice lister exists only where system voices are supported.
        if (Syretec.PlatformCapabilities.Current.SupportsSystemVoices)
        {
            systemVoiceLister = Singleton<Speaker>.Instance;
        }

        if (systemVoiceLister != null)
        {
            // When the system voice list arrives, reconcile the startup
            // choice against it.
            systemVoiceLister.OnVoicesReady += OnSystemVoicesListed;
        }
    }

    private void OnDestroy()
    {
        GameSettings.NarrateAnswersChanged -= OnNarrateAnswersChanged;
        Syretec.Localization.OnLocaleChanged -= ReinitializeService;
        if (systemVoiceLister != null)
        {
            systemVoiceLister.OnVoicesReady -= OnSystemVoicesListed;
        }
        UnregisterAIInteractorCallbacks();
        _ttsService?.Cleanup();
    }

    private ITextSpeakerService CreateAndInitializeService()
    {
        // Where local voices exist, touch the system voice speaker and read
        // the catalog before the plan is built.
        var catalog = new System.Collections.Generic.List<NarratorVoiceOption>();
        if (Syretec.PlatformCapabilities.Current.HasLocalVoices)
        {
            // The discard only forces the system-voice Speaker singleton to exist before the
            // catalog is read.
            _ = Singleton<Speaker>.Instance;
            catalog = NarratorVoiceSelection.Options();
        }

        var plan = PlanFor(catalog);
        Debug.Log($"TextSpeaker: narrator plan [{string.Join(" → ", plan)}] for saved " +
            $"'{GameSettings.VoiceProvider}/{GameSettings.VoiceName}', {catalog.Count} catalog voices");

        // Walk the plan: the chosen voice first, then the fallbacks. An
        // option that fails to start is remembered, so a rebuild that follows
        // moves on rather than retrying what was just abandoned.
        foreach (var candidate in plan)
        {
            var candidateService = this.CreateService(candidate);
            // Both steps must succeed. The && skips the voice preset when Initialize already
            // failed.
            if (candidateService.Initialize() && candidateService.InitializeVoicePreset())
            {
                if (candidateService is SupertonicSpeakerService supertonicCandidate)
                {
                    // A Supertonic load can still fail after it starts here, so a watcher follows
                    // it and falls back if it does.
                    StartCoroutine(WatchSupertonicLoad(supertonicCandidate, candidate));
                }
                activeVoice = candidate.ToString();
                return candidateService;
            }

            Debug.LogWarning($"TextSpeaker: {candidate} did not start; trying the next option.");
            // The engine key is recorded before cleanup, so the next PlanFor parks this engine at
            // the end of the plan.
            failedEngines.Add(candidate.EngineKey);
            candidateService.Cleanup();
        }

        // Nothing local came up. Silent is the last resort, not the first
        // choice — a game that cannot narrate still plays, with the
        // dialogue text the player reads either way.
        return new SilentTextSpeakerService();
    }

    private void OnNarrateAnswersChanged(bool on)
    {
        if (on)
        {
            answerNarrationPacing.Reset();
        }
    }

    /// <summary>
    /// The plan for a catalog and saved choice, with engines that already
    /// failed this session parked at the end rather than tried twice.
    /// </summary>
    private System.Collections.Generic.List<NarratorCandidate> PlanFor(
        System.Collections.Generic.IReadOnlyList<NarratorVoiceOption> options)
    {
        return NarratorServicePlan.Build(
            options, GameSettings.VoiceProvider, GameSettings.VoiceName, failedEngines);
    }

    /// <summary>
    /// One concrete narrator for a candidate — the three local engines plus
    /// the null-object at the end of every plan.
    /// </summary>
    private ITextSpeakerService CreateService(NarratorCandidate candidate)
    {
        switch (candidate.Engine)
        {
            case NarratorEngine.Supertonic:
                return new SupertonicSpeakerService(
                    this,
                    speakerAudioSource,
                    candidate.Model,
                    SupertonicLanguages.CodeFor(candidate.Model, GameSettings.Language),
                    5f,
                    1.5f,
                    5f,
                    NarratorTuning.Steps,
                    NarratorTuning.Speed,
                    NarratorTuning.StyleFor(candidate.Style),
                    NarratorTuning.Workers);
            case NarratorEngine.ReadSpeaker:
                return new ReadSpeakerService(
                    this, ttsSpeaker, speakerAudioSource, 5f, 1.5f, 5f,
                    candidate.VoiceName, true);
            case NarratorEngine.SystemVoice:
                return new RTSpeakerService(
                    this, speakerAudioSource, 5f, 1.5f, 5f, candidate.VoiceName);
            default:
                Debug.Log("TextSpeaker: no local voice available; using the silent TTS service.");
                return new SilentTextSpeakerService();
        }
    }

    /// <summary>
    /// Watches a chosen Supertonic load; should it fail — the fetch or the
    /// first decode — moves this session to the next option rather than
    /// leaving the chosen voice silently unavailable.
    /// </summary>
    private IEnumerator WatchSupertonicLoad(SupertonicSpeakerService service, NarratorCandidate candidate)
    {
        while (!service.IsLoaded && !service.LoadFailed)
        {
            yield return null;
        }

        // The watcher acts only if this service is still the active one. A failure in a service
        // already replaced by a locale change or voice switch is ignored.
        if (service.LoadFailed && _ttsService == service)
        {
            Debug.LogWarning($"TextSpeaker: {candidate} failed to load ({service.LoadError}); moving to the next option for this session.");
            failedEngines.Add(candidate.EngineKey);
            ReinitializeService();
        }
    }

    private void OnSystemVoicesListed()
    {
        if (lineRequested)
        {
            // Once a line has been requested, keep the current narrator
            // rather than swapping it mid-session.
            return;
        }

        // The head of a fresh plan is compared with the voice last started. The narrator is
        // rebuilt only when the system voice list changes that choice.
        var best = PlanFor(NarratorVoiceSelection.Options())[0].ToString();
        if (best != activeVoice)
        {
            ReinitializeService();
        }
    }

    public IEnumerator SpeakRoutine(String text, bool useUnscaledTime = false, Action<string, float> onAudioStarted = null, bool preserveClip = false)
    {
        if (_ttsService == null)
        {
            Debug.LogWarning("TextSpeaker: TTS service not available.");
            yield break;
        }

        // Set before speaking, so a voice list that arrives later cannot swap the narrator
        // mid-line.
        lineRequested = true;
        yield return _ttsService.SpeakRoutine(text, useUnscaledTime, onAudioStarted, preserveClip);
    }

    /// <summary>
    /// Drops voice an engine prepared but never played.
    /// Safe to call unconditionally; a no-op where nothing is prepared.
    /// </summary>
    public void FlushPreparedAudio()
    {
        _ttsService?.FlushPreparedAudio();
    }

    /// <summary>
    /// Drops prepared voice except the clip for the given text. When no text
    /// is to be excepted this is exactly FlushPreparedAudio.
    /// </summary>
    public void FlushPreparedAudioExcept(string preserveText)
    {
        // Null or empty text means there is nothing to keep, so everything prepared is dropped.
        if (string.IsNullOrEmpty(preserveText))
        {
            _ttsService?.FlushPreparedAudio();
            return;
        }

        _ttsService?.FlushPreparedAudioExcept(preserveText);
    }

    /// <summary>
    /// Stops the line that is speaking now without retiring the session,
    /// and counts the interruption.
    /// </summary>
    public void InterruptCurrentSpeech()
    {
        // This counter is only read by SpeakAnswerBounded. A change across one narration means
        // something outside it interrupted speech.
        interruptions++;
        _ttsService?.InterruptCurrentSpeech();
    }

    public void Silence()
    {
        InterruptCurrentSpeech();
    }

    /// <summary>
    /// Invalidates what the service's current speech session still holds.
    /// </summary>
    public void InvalidateCurrentSession()
    {
        _ttsService?.InvalidateCurrentSession();
    }

    public ITextSpeakerService GetTTSService()
    {
        return _ttsService;
    }

    /// <summary>
    /// Test seam: while set, the given service answers GetTTSService and plays lines
    /// in place of the managed one. Pass null to restore the managed service.
    /// Never used by the running game.
    /// </summary>
    public void UseServiceForTests(ITextSpeakerService service)
    {
        if (service != null)
        {
            if (displacedForTests == null)
            {
                displacedForTests = _ttsService;
            }
            _ttsService = service;
        }
        else if (displacedForTests != null)
        {
            _ttsService = displacedForTests;
            displacedForTests = null;
        }
    }

    /// <summary>
    /// Live narrator control path — pushes the tuned speed to the Supertonic
    /// engine when it is speaking, so a change is heard on the next line
    /// rather than at the next rebuild. Other engines drop the prepared line
    /// instead.
    /// </summary>
    public void ApplyNarratorTuning()
    {
        // Only Supertonic accepts a live speed. Other engines drop the prepared line, so the next
        // line is prepared again rather than played from the old clip.
        var supertonic = _ttsService as SupertonicSpeakerService;
        if (supertonic != null)
        {
            supertonic.SetSpeed(NarratorTuning.Speed);
        }
        else
        {
            _ttsService?.FlushPreparedAudio();
        }
    }

    public void PrepareAudio(string text)
    {
        if (_ttsService != null)
        {
            lineRequested = true;
            StartCoroutine(_ttsService.PrepareAudio(text));
        }
    }

    /// <summary>
    /// Registers for the AI interactor's prepare-audio notifications.
    /// </summary>
    /// <param name="aiInteractor">The active AI interactor instance.</param>
    public void RegisterAIInteractorCallbacks(IAIInteractor aiInteractor)
    {
        // Unregistering first means registering the same or another interactor never leaves a
        // double subscription.
        UnregisterAIInteractorCallbacks();
        _registeredAIInteractor = aiInteractor;
        if (aiInteractor != null)
        {
            aiInteractor.NotifyTTSToPrepareAudio += OnNotifyTTSToPrepareAudio;
        }
    }

    /// <summary>
    /// Unregisters AI interactor speech preparation.
    /// </summary>
    private void UnregisterAIInteractorCallbacks()
    {
        if (_registeredAIInteractor != null)
        {
            _registeredAIInteractor.NotifyTTSToPrepareAudio -= OnNotifyTTSToPrepareAudio;
            _registeredAIInteractor = null;
        }
    }

    /// <summary>
    /// Registered callback for notifying TTSToPrepareAudio event.
    /// Prepares the TTS audio for the given prompt text.
    /// </summary>
    /// <param name="promptText">The prompt text to prepare audio for.</param>
    /// <param name="voiceSettings">Inworld voice settings for TTS.</param>
    private void OnNotifyTTSToPrepareAudio(string promptText, InworldVoiceSettings voiceSettings)
    {
        if (GameSettings.NarratePrompts && _ttsService != null && !string.IsNullOrEmpty(promptText))
        {
            PrepareAudio(promptText);
        }
    }

    public static bool ShouldNarrateAnswers => GameSettings.NarrateAnswers && Instance != null;

    public static void PrepareAnswerNarrationIfEligible(Answer answer)
    {
        // Instance is dereferenced only once the policy approves. ShouldNarrateAnswers, passed in
        // here, is false whenever there is no instance.
        if (!AnswerNarrationPolicy.IsEligible(answer, ShouldNarrateAnswers)) return;
        Instance.PrepareAudio(AnswerNarrationPolicy.GetNarrationText(answer));
    }

    public static void PrepareAnswerNarrationIfEligible(System.Collections.Generic.IEnumerable<Answer> answers)
    {
        if (!ShouldNarrateAnswers || answers == null) return;

        foreach (var answer in answers)
        {
            PrepareAnswerNarrationIfEligible(answer);
        }
    }

    /// <summary>
    /// Narrates a displayed answer, bounded by a cap. Narration is skipped
    /// when pacing says only ready voices are read and this one is not ready.
    /// How the narration ended is logged and, when asked, reported.
    /// </summary>
    public IEnumerator SpeakAnswerBounded(string content, string logContext = null,
        bool preserveClip = false, AnswerNarrationOutcome outcome = null,
        bool alwaysWaits = false)
    {
        if (!ShouldNarrateAnswers || string.IsNullOrEmpty(content))
        {
            yield break;
        }

        if (_ttsService == null)
        {
            Debug.LogWarning("TextSpeaker: TTS service not available.");
            yield break;
        }

        // Real time is used, so narration timing ignores Time.timeScale.
        var revealStart = Time.realtimeSinceStartup;
        var contextSuffix = string.IsNullOrEmpty(logContext) ? string.Empty : $" ({logContext})";
        // Pacing decides from whether this text's clip is already ready. alwaysWaits is passed
        // through unchanged.
        if (!answerNarrationPacing.ShouldAttempt(
            _ttsService.IsReady(content), alwaysWaits))
        {
            Debug.Log(
                $"[TextSpeaker] Answer narration skipped{contextSuffix}: its voice " +
                $"is not ready (reading only voices that are)");
            yield break;
        }

        Debug.Log($"[TextSpeaker] Narrating answer{contextSuffix} (t={revealStart:F2})");

        // The bounded narrator's own cap and timeout call the service's InterruptCurrentSpeech
        // directly, not the counted method. So only outside interruptions change this count.
        var interruptionsBefore = interruptions;
        var narrator = new BoundedRevealNarration(5f, 1.5f, 20f, 5f, null);
        yield return narrator.Speak(
            setAudioStarted => SpeakRoutine(content, onAudioStarted: setAudioStarted, preserveClip: preserveClip),
            () => _ttsService?.InterruptCurrentSpeech());

        var elapsed = Time.realtimeSinceStartup - revealStart;
        if (outcome != null)
        {
            outcome.Heard = narrator.Heard;
            outcome.Seconds = elapsed;
        }
        var wasWaiting = answerNarrationPacing.WaitsForLateAudio;
        // The third argument is true only for an outside interruption that did not coincide with a
        // timeout.
        answerNarrationPacing.Record(narrator.Heard, narrator.Capped,
            !narrator.TimedOut && interruptions != interruptionsBefore);
        // This warns once, on the switch from waiting for late audio to reading only ready voices,
        // not on every skipped answer.
        if (wasWaiting && !answerNarrationPacing.WaitsForLateAudio)
        {
            Debug.LogWarning(
                $"[TextSpeaker] {2} answers in a row " +
                $"went unread: reading only answer voices that are ready, until one plays in time.");
        }
        if (narrator.Capped)
        {
            Debug.LogWarning(
                $"[TextSpeaker] Answer narration capped after {elapsed:F2}s{contextSuffix}; interrupted.");
        }
        else if (narrator.TimedOut)
        {
            var reason = narrator.Heard ? "playback ran past the end of the line" : "no audio";
            Debug.LogWarning(
                $"[TextSpeaker] Answer narration timed out after {elapsed:F2}s{contextSuffix}: " +
                $"{reason}; interrupted.");
        }
        else if (!narrator.Heard)
        {
            // No voice was heard during the reveal.
            Debug.Log(
                $"[TextSpeaker] Answer narration ended without audio after {elapsed:F2}s{contextSuffix}");
        }
        else
        {
            // A late start is noted only above 0.5 s. For example, audio that began at 0.3 s
            // leaves no note.
            var lateNote = narrator.AudioStartedAfterSeconds > LateStartLogSeconds
                ? $", audio started after {narrator.AudioStartedAfterSeconds:F2}s"
                : string.Empty;
            Debug.Log(
                $"[TextSpeaker] Answer narration finished in {elapsed:F2}s{contextSuffix}" +
                lateNote);
        }
    }

    private const float LateStartLogSeconds = 0.5f;

    private int interruptions;

    // The saved voice decides the narrator; this only rebuilds the active local narrator.
    public void SwitchToChosenVoice(NarratorVoiceOption chosen)
    {
        // Choosing an option is asking to hear it again; an earlier failure
        // should not keep it parked behind the fallbacks.
        if (chosen != null)
        {
            // A null choice rebuilds without clearing any parked engine.
            failedEngines.Remove(NarratorCandidate.For(chosen).EngineKey);
        }

        ReinitializeService();
    }

    public void ReinitializeService()
    {
        // The old service is cleaned up before the replacement is created. Every engine is given
        // the same speakerAudioSource.
        if (_ttsService != null)
        {
            _ttsService.Cleanup();
        }
        _ttsService = CreateAndInitializeService();
    }
}
