/*
 * Boots the game: a timed splash and beta-disclaimer intro runs alongside an asynchronous
 * environment check (platform availability, local content, version check, sign-in), then the next
 * scene is loaded additively and this scene unloads itself. The intro and check coroutines start
 * together. The check result is applied only once both the task has completed and introFinished is
 * set, so betaShownAt is set before LoadNextScene reads it. A failed check shows an error with a
 * Retry button that restarts the check. Loading waits while requiresUpdate is true. Progress shown
 * to the player flows through the shared progress field and UpdateProgressBar.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;
using MelsaVik.Identity;
using MelsaVik.Steam.Workshop;
using Syretec;
using Syretec.Tts;
using Sirenix.OdinInspector;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;

public class GameStart : MonoBehaviour
{
    [Header("Scene")]
    [SerializeField] private string nextSceneName = RenraVoScene.GameSelection.ToString();

    [Header("UI ‑ CanvasGroups")]
    [SerializeField] private CanvasGroup splashScreenGroup;
    [SerializeField] private CanvasGroup betaDisclaimerGroup;

    [Header("UI ‑ Progress Bar")]
    [SerializeField] private GameObject progressBarGroup;
    [SerializeField] private UnityEngine.UI.ProceduralImage.ProceduralImage progressFillImage;

    [Header("UI ‑ Error / Retry")]
    [SerializeField] private Button retryButton;

    /// <summary>Max chars of the high-level error we show (background/metadata stuff can live in logs).</summary>
    public const int MaxDetailChars = 220;

    [Header("Audio")]
    [SerializeField] private AudioSource splashAudio;
    [SerializeField] private AudioSource curtainsAudio;

    [Header("Timings (seconds)")]
    [SerializeField] private float splashFadeSeconds = 1f;
    [SerializeField] private float betaFadeSeconds = 1f;
    [SerializeField] private float minBetaVisible = 3f;
    [SerializeField] private float videoLeadSeconds = 1.5f;

    [Header("Video Transition")]
    [Tooltip("Video that plays just before the new scene appears")]
    [SerializeField] private VideoPlayer transitionVideo;
    /// <summary>
    /// Not serialized and initially false, so with this value Awake deactivates the video object
    /// and LoadNextScene skips both video waits.
    /// </summary>
    private        bool         playTransitionVideo = false;
    [SerializeField] private GameObject   blackBackdrop;

    private AsyncOperation  nextSceneLoadOp;
    /// <summary>
    /// Time.time when the disclaimer finished fading in; LoadNextScene keeps the disclaimer up
    /// until minBetaVisible seconds have passed since this.
    /// </summary>
    private float           betaShownAt;
    /// <summary>
    /// Set only at the end of IntroSequence; CheckEnvironmentSequence will not apply a result
    /// before it is true.
    /// </summary>
    private bool            introFinished;
    /// <summary>
    /// Fraction from 0 to 1 written by the check and load steps; UpdateProgressBar clamps it when
    /// drawing.
    /// </summary>
    private float           progress;
    [SerializeField] TMP_Text messageText;

    public TMP_Text appVersionText;
    
    /// <summary>
    /// Starts true and LoadNextScene spins while it stays true; it is cleared from the check
    /// outcome or by DeclineUpdate, and Retry sets it back to true.
    /// </summary>
    bool requiresUpdate = true;
    /// <summary>
    /// When false, both the platform availability check and the platform/Firebase sign-in are
    /// skipped.
    /// </summary>
    bool requirePlatformIdentity = true;

    /// <summary>E2E isolates: hold the boot flow at the voice-offer prompt (Update group).</summary>
    internal static bool HoldAtVoiceOfferForTests;

    void Awake()
    {
        // Forces normal time scale so the scaled-time fades and WaitForSeconds waits in this class
        // advance.
        Time.timeScale = 1f;
        TvOSRemotePolicy.SetExitToHome(true);

        Debug.Log("GameStart.Awake()");
        Debug.Log("Time.timeScale: " + Time.timeScale);
        Debug.Log("[Quality] boot: " + Syretec.Quality.GameQualityService.Describe());
        Debug.Log("Application.version: " + Application.version);
        Syretec.Diagnostics.MemoryFootprint.Log("boot");

        // Both groups start invisible; IntroSequence fades them in one after the other.
        InitCanvasGroup(splashScreenGroup, 0f);
        InitCanvasGroup(betaDisclaimerGroup, 0f);
        if (retryButton != null)
        {
            retryButton.gameObject.SetActive(false);
            // Removing before adding keeps the handler registered once at runtime on this button.
            retryButton.onClick.RemoveListener(OnRetryButtonPressed);
            retryButton.onClick.AddListener(OnRetryButtonPressed);
        }

        if (progressFillImage != null)
        {
            progressFillImage.gameObject.SetActive(true);
        }

        if (transitionVideo != null)
        {
            if (playTransitionVideo)
            {
                transitionVideo.playOnAwake = false;
                transitionVideo.Pause();
                transitionVideo.Prepare();
            }
            else
            {
                transitionVideo.gameObject.SetActive(false);
            }
        }

        if (appVersionText != null)
        {
            appVersionText.text = $"v{Application.version}";
        }
    }

    void Start()
    {
        Debug.Log("GameStart.Start()");
        if (RewiredInputHandler.Instance != null)
        {
            // Each subscription here is matched by an unsubscription in OnDestroy.
            RewiredInputHandler.Instance.OnUINavigationInputWhileNothingSelected += OnNavigationWithNothingSelected;
            RewiredInputHandler.Instance.OnUICancelButtonDown += ContinueVoicePicker;
            RewiredInputHandler.Instance.OnStartButtonDown += ContinueVoicePicker;
        }

        // Test hold: freezes the screen in the voice-offer state and starts neither the intro nor
        // the check.
        if (HoldAtVoiceOfferForTests)
        {
            ShowBootScreenAsAtVoiceOffer();
            return;
        }

        // Intro and environment check run concurrently; neither waits for the other to start.
        StartCoroutine(IntroSequence());
        BeginEnvironmentCheck();
    }

    void ShowBootScreenAsAtVoiceOffer()
    {
        InitCanvasGroup(splashScreenGroup, 0f);
        InitCanvasGroup(betaDisclaimerGroup, 1f);
        // Mirrors the 0.5 the real check reaches after sign-in, with the disclaimer fully visible.
        progress = 0.5f;
        UpdateProgressBar();
    }

    void OnDestroy()
    {
        if (RewiredInputHandler.Instance != null)
        {
            RewiredInputHandler.Instance.OnUINavigationInputWhileNothingSelected -= OnNavigationWithNothingSelected;
            RewiredInputHandler.Instance.OnUICancelButtonDown            -= ContinueVoicePicker;
            RewiredInputHandler.Instance.OnStartButtonDown               -= ContinueVoicePicker;
        }
    }

    /// <summary>Esc dismisses the voice picker via plain keyboard input as well.</summary>
    void Update()
    {
        // Only acts while the picker is open, so Escape does nothing at other boot stages.
        if (VoiceSelectMenu.IsOpen && Input.GetKeyDown(KeyCode.Escape))
        {
            ContinueVoicePicker();
        }
    }

    /// <summary>One Back: closes the voice picker overlay.</summary>
    void ContinueVoicePicker()
    {
        VoiceSelectMenu.TryHandleCancel();
    }
    
    void BeginEnvironmentCheck()
    {
        // First visible step; the check then raises it to 0.2, 0.3 and 0.5.
        progress = 0.1f;
        UpdateProgressBar();
        StartCoroutine(CheckEnvironmentSequence());
    }

    IEnumerator IntroSequence()
    {
        Debug.Log("GameStart.IntroSequence()");

        // Logo splash
        Debug.Log("GameStart.IntroSequence() - Show splash");
        yield return StartCoroutine(FadeCanvas(splashScreenGroup, 0f, 1f, splashFadeSeconds));
        splashAudio?.Play();
        // Holds the splash for the clip's length, or 1 second when there is no source or clip.
        yield return new WaitForSeconds(splashAudio != null && splashAudio.clip != null
            ? splashAudio.clip.length
            : 1f);
        yield return StartCoroutine(FadeCanvas(splashScreenGroup, 1f, 0f, splashFadeSeconds));

        yield return StartCoroutine(FadeCanvas(betaDisclaimerGroup, 0f, 1f, betaFadeSeconds));
        // Recorded after the fade-in completes, so the minimum display time counts from full
        // visibility.
        betaShownAt = Time.time;
        SoundtrackManager.Instance.SetAmbient(null, true);
        SoundtrackManager.Instance.Play(Syretec.TrackMapping.TrackId.MainTheme, loop: true);
        
        introFinished = true;
    }

    public IEnumerator CheckEnvironmentSequence()
    {
        Debug.Log("GameStart.CheckEnvironmentSequence");
        Task<EnvironmentCheckOutcome> check = CheckEnvironment();
        // Needs both conditions, so a fast check still waits for the intro to end, and a slow
        // check keeps the disclaimer showing.
        yield return new WaitUntil(() => check.IsCompleted && introFinished);
        // Reading Result cannot block here because IsCompleted was already true, and
        // CheckEnvironment converts exceptions into an outcome.
        ApplyEnvironmentCheckOutcome(check.Result);
    }

    async Task<EnvironmentCheckOutcome> CheckEnvironment()
    {
        Debug.Log("GameStart.CheckEnvironment");
        EnvironmentCheckOutcome outcome = new EnvironmentCheckOutcome();
        try
        {
            // Uses whatever user id the auth object holds at this point, which is before the
            // sign-in below.
            PackEntitlements.LoadPersisted(FirebaseRestAuth.Default.UserId);

            // Confirm the host platform accepts credentials, sign in, and trust the backend.
            IHostIdentityProvider identity = HostIdentity.Current;

            if (requirePlatformIdentity)
            {
                Debug.Log("GameStart.CheckEnvironment - Checking " + identity.DisplayName + " availability");
                // On failure the outcome keeps requiresUpdate true and carries a localized
                // message, so loading never starts.
                if (!await identity.EnsureAvailableAsync())
                {
                    outcome.errorMessage = Localization.T(identity.UnavailableErrorKey);
                    outcome.errorDetail = identity.DisplayName + " unavailable";
                    Debug.LogError(identity.DisplayName + " is not available.");
                    return outcome;
                }
            }

            progress = 0.2f;
            UpdateProgressBar();
            // Local quests and rooms first; Workshop sync runs in the background.
            UserQuestBootstrap.LoadLocalQuests();
            // The Workshop refresh tasks are discarded rather than awaited, so the check continues
            // without them.
            _ = WorkshopQuestSync.RefreshAsync();
            UserRoomBootstrap.LoadLocalRooms();
            _ = WorkshopRoomSync.RefreshAsync();

            VersionChecker.VersionCheckResult versionResult = await VersionChecker.Instance.CheckRequiresUpdate();
            outcome.requiresUpdate = versionResult.RequiresUpdate;
            outcome.showUpdateMenu = versionResult.ShowUpdateMenu;
            outcome.updateIsRequired = versionResult.UpdateIsRequired;
            outcome.storeLink = versionResult.StoreLink;

            // Returns after copying the update fields, so ApplyEnvironmentCheckOutcome can still
            // show the update menu next to the error.
            if (!string.IsNullOrEmpty(versionResult.ErrorMessage))
            {
                outcome.errorMessage = versionResult.ErrorMessage;
                outcome.errorDetail = versionResult.ErrorDetail;
                return outcome;
            }

            progress = 0.3f;
            UpdateProgressBar();

            if (requirePlatformIdentity)
            {
                // A restored Firebase session counts as success without asking the platform again,
                // as the log below distinguishes.
                HostSignInResult signIn = await HostBootSignIn.SignInAsync(identity, FirebaseRestAuth.Default);
                if (!signIn.Success)
                {
                    // Falls back to the provider's generic sign-in-failed key when the result
                    // carries none.
                    outcome.errorMessage = Localization.T(signIn.ErrorKey ?? identity.SignInFailedErrorKey);
                    outcome.errorDetail = signIn.Detail;
                    Debug.LogError(identity.DisplayName + " login failed: " + signIn.Detail);
                    return outcome;
                }

                Debug.Log(signIn.RestoredSession
                    ? "Firebase session restored for " + signIn.UserId + " (" + identity.DisplayName + " not asked)"
                    : identity.DisplayName + "/Firebase login success: " + signIn.UserId);
            }
            progress = 0.5f;
            UpdateProgressBar();
        }
        catch (Exception e)
        {
            // Any exception becomes the connection message with the exception text inserted; the
            // detail line gets the exception type name and message.
            outcome.errorMessage = Localization.T("gameStart.failedToConnectInternet", ("error", e.Message));
            outcome.errorDetail = e.GetType().Name + ": " + e.Message;
            Debug.LogError($"Check environment failed: {e}");
        }

        return outcome;
    }

    void ApplyEnvironmentCheckOutcome(EnvironmentCheckOutcome outcome)
    {
        requiresUpdate = outcome.requiresUpdate;
        // The update menu is shown before the error check, so an update prompt and an error can
        // appear together.
        if (outcome.showUpdateMenu)
        {
            VersionChecker.Instance.ShowUpdateMenu(outcome.updateIsRequired, outcome.storeLink);
        }
        if (!string.IsNullOrEmpty(outcome.errorMessage))
        {
            SetErrorMessage(outcome.errorMessage, outcome.errorDetail);
            return;
        }

        // Reached only on success; requiresUpdate was just copied from the outcome, which decides
        // whether LoadNextScene proceeds at once.
        StartCoroutine(LoadNextScene());
    }

    IEnumerator LoadNextScene()
    {
        // Spins each frame until the outcome or DeclineUpdate clears the flag.
        while (requiresUpdate)
        {
            yield return null;
        }

        // First launch: ask which voice narrates before the next scene loads.
        yield return OfferVoiceSelectionOnFirstLaunch();

        nextSceneLoadOp = SceneManager.LoadSceneAsync(nextSceneName, LoadSceneMode.Additive);

        // Beta disclaimer
        Debug.Log("GameStart.LoadNextScene() - Show beta disclaimer");

        nextSceneLoadOp.allowSceneActivation = true;

        while (true)
        {
            // Draws the value computed in the previous iteration, so the bar trails the load by
            // one frame.
            UpdateProgressBar();

            // Unity reports load progress up to 0.9 while activation is pending, so 0.9 means the
            // scene data is ready.
            bool sceneReady  = nextSceneLoadOp.progress >= 0.9f;    // Unity max 0.9
            // Rescales 0 to 0.9 onto the bar and never drops below the check's 0.5: for example
            // load 0.3 gives 0.33, clamped to 0.5; load 0.9 gives 1.
            progress = Mathf.Clamp(nextSceneLoadOp.progress / 0.9f, 0.5f, 1f);
            bool disclaimerDone = Time.time - betaShownAt >= minBetaVisible;

            if (sceneReady && disclaimerDone)
            {
                Debug.Log("GameStart.LoadNextScene() - Scene ready and disclaimer shown");
                break;
            }
            yield return null;
        }

        Debug.Log("GameStart.LoadNextScene() - Play transition video");
        if (playTransitionVideo && transitionVideo != null)
        {
            Debug.Log("GameStart.LoadNextScene() - Play transition video");
            // Waits for the Prepare started in Awake before showing and playing the video.
            while (!transitionVideo.isPrepared)
            {
                yield return null;
            }
            transitionVideo.GetComponent<RawImage>().enabled = true;
            transitionVideo.Play();
            curtainsAudio?.Play();
            yield return new WaitForSeconds(videoLeadSeconds);
        }

        Debug.Log("GameStart.LoadNextScene() - Fade out black backdrop and beta disclaimer");
        // The backdrop fade is not awaited; it runs in parallel with the disclaimer fade, both
        // lasting 1 second.
        StartCoroutine(FadeCanvas(blackBackdrop.GetComponent<CanvasGroup>(), 1f, 0f, 1f));
        yield return StartCoroutine(FadeCanvas(betaDisclaimerGroup, 1f, 0f, 1f));

        // Wait for video to finish
        if (playTransitionVideo)
        {
            Debug.Log("GameStart.LoadNextScene() - Wait for transition video to finish");
            yield return new WaitForSeconds(videoLeadSeconds);
        }

        // The additively loaded next scene stays; only the scene containing this object is
        // unloaded.
        Debug.Log("GameStart.LoadNextScene() - Unload GameStart scene");
        // Unload ourselves when no longer needed
        SceneManager.UnloadSceneAsync(gameObject.scene);
    }

    // ----------------  Utility / Helpers -----------------
    void UpdateProgressBar()
    {
        if (progressFillImage == null)
        {
            return;
        }
        // Clamp01 keeps the fill in range even if progress goes outside 0 to 1.
        progressFillImage.fillAmount = Mathf.Clamp01(progress);
    }

    static void InitCanvasGroup(CanvasGroup cg, float alpha)
    {
        if (cg == null)
        {
            return;
        }

        cg.alpha = alpha;
    }

    static IEnumerator FadeCanvas(CanvasGroup cg, float from, float to, float seconds)
    {
        // Null or non-positive duration returns immediately without touching alpha, so the target
        // alpha is not applied either.
        if (cg == null || seconds <= 0)
        {
            yield break;
        }

        cg.alpha = from;
        float t = 0f;
        while (t < seconds)
        {
            t += Time.deltaTime;
            // Lerp clamps its factor, so overshoot is harmless: with 1 second and 0.4-second
            // frames, t runs 0.4, 0.8, 1.2 and alpha ends at the target.
            cg.alpha = Mathf.Lerp(from, to, t / seconds);
            yield return null;
        }
        // Snaps exactly to the target in case the last step fell short.
        cg.alpha = to;
    }
    
    // --------------  Error handling / Retry ---------------

    void SetErrorMessage(string message, string detail = null)
    {
        // Optional detail (exception/raw/HTTP context) rides along small and dimmed
        // under the message.
        messageText.richText = true;
        // The message and optional detail are combined into one rich-text string, so richText must
        // be on for the size and alpha tags to render.
        messageText.text     = ComposeErrorText(message, detail);
        messageText.color    = Color.red;
        messageText.gameObject.SetActive(true);

        // Hide progress, show Retry and give it navigation focus.
        if (progressBarGroup != null)
            progressBarGroup.SetActive(false);
        if (retryButton != null)
            retryButton.gameObject.SetActive(true);
        // Called after activating the button, because SelectForNavigation ignores objects that are
        // not active in the hierarchy.
        SelectForNavigation(retryButton);
    }

    /// <summary>Pure composition helper (testable): message, plus detail on a dim line.</summary>
    public static string ComposeErrorText(string message, string detail)
    {
        // A null, empty or whitespace-only detail adds nothing; the message is returned alone.
        if (string.IsNullOrWhiteSpace(detail))
            return message;
        // Flattens line breaks to spaces: "  Err\r\nx " becomes "Err  x".
        string clean = detail.Trim().Replace("\r", " ").Replace("\n", " ");
        // A detail longer than 220 characters keeps the first 220 plus an ellipsis, 221 characters
        // in all.
        if (clean.Length > MaxDetailChars)
            clean = clean.Substring(0, MaxDetailChars) + "…";
        // noparse: raw text is full of `<` / `>` (exception types, HTTP) that TMP would eat as
        // rich-text tags; escape a close tag hiding inside so it can't be faked either.
        var safe = clean.Replace("</noparse>", "<\u200B/noparse>");
        // Renders the detail at 55% size and partial alpha, then restores full alpha for any text
        // that follows.
        return message + "\n<size=55%><alpha=#B0><noparse>" + safe + "</noparse><alpha=#FF></size>";
    }

    /// <summary>Keyboard/gamepad only: a bare button gets no auto-focus.</summary>
    void SelectForNavigation(Button button)
    {
        if (button == null || !button.gameObject.activeInHierarchy)
            return;

        // Without a navigation source (and not on a TV), don't arm the highlight.
        if (!PlatformCapabilities.Current.IsTelevision
            && (RewiredInputHandler.Instance == null
                || !RewiredInputHandler.Instance.IsUINavigationActive))
            return;

        var es = EventSystem.current;
        if (es == null)
            return;

        // Arms keyboard/gamepad focus only when a TV platform or active UI navigation makes it
        // useful.
        es.SetSelectedGameObject(button.gameObject);
    }

    /// <summary>
    /// First ever boot: offer a narrator voice choice before anything else.
    /// Skipped in batch-mode runs and when the platform has no local voices.
    /// </summary>
    IEnumerator OfferVoiceSelectionOnFirstLaunch()
    {
        // Skipped in batch mode, once the choice has been seen, or on platforms without local
        // voices.
        if (Application.isBatchMode || GameSettings.VoiceSelectionSeen
            || !PlatformCapabilities.Current.HasLocalVoices)
            yield break;

        // Calibration probe decides which voices can actually speak — cards need its
        // suitability lists. Wait for it, up to 12 seconds.
        float waited = 0f;
        // Counts unscaled time, so the 12-second cap holds regardless of time scale; after it
        // expires the menu opens anyway.
        while ((NarratorCalibrationProbe.Running || !NarratorHostInfo.SystemVoicesReady) && waited < 12f)
        {
            waited += Time.unscaledDeltaTime;
            yield return null;
        }

        voiceSelectionPending = true;
        // Exit-to-home is disabled while the picker is up; the close callback below re-enables it.
        TvOSRemotePolicy.SetExitToHome(false);
        Task shown = VoiceSelectMenu.ShowAsync(
            () => { voiceSelectionPending = false; TvOSRemotePolicy.SetExitToHome(true); });
        // ShowAsync finishing only means the menu was shown; closing is tracked by
        // voiceSelectionPending.
        while (!shown.IsCompleted)
            yield return null;
        // The picker closed without calling back — don't strand the remote policy.
        if (!VoiceSelectMenu.IsOpen)
        {
            voiceSelectionPending = false;
            TvOSRemotePolicy.SetExitToHome(true);
        }
        // Holds the boot flow until the picker's close callback or the fallback above clears the
        // flag.
        while (voiceSelectionPending)
            yield return null;
    }

    /// <summary>
    /// True from just before the picker opens until its callback or the closed-menu fallback clears
    /// it.
    /// </summary>
    bool voiceSelectionPending;

    /// <summary>Arrows pressed while nothing is selected: select the voice picker's default
    /// or Retry so navigation works. Mouse-only never fires this.</summary>
    void OnNavigationWithNothingSelected()
    {
        // The open voice picker takes precedence over Retry for receiving focus.
        if (VoiceSelectMenu.IsOpen)
        {
            var picker = EventSystem.current;
            picker?.SetSelectedGameObject(VoiceSelectMenu.DefaultSelection);
            return;
        }
        if (retryButton != null && retryButton.gameObject.activeInHierarchy)
        {
            var es = EventSystem.current;
            es?.SetSelectedGameObject(retryButton.gameObject);
        }
    }

    // Used by the Retry button
    public void OnRetryButtonPressed()
    {
        Debug.Log("Retry pressed - restarting startup sequence");

        if (messageText != null)
        {
            messageText.text = Localization.T("common.retrying");
            messageText.gameObject.SetActive(true);
        }

        if (retryButton != null)
        {
            retryButton.gameObject.SetActive(false);
        }

        if (progressBarGroup != null)
        {
            progressBarGroup.SetActive(true);
        }

        // Resets to an empty bar and to waiting for an update decision; BeginEnvironmentCheck
        // immediately raises progress to 0.1.
        progress = 0f;
        requiresUpdate = true;
        UpdateProgressBar();

        // Stops every coroutine started on this behaviour, including any pending check or load,
        // before a fresh check begins.
        StopAllCoroutines();
        
        BeginEnvironmentCheck();
    }

    public void DeclineUpdate()
    {
        // Releases the requiresUpdate wait in LoadNextScene so loading can continue without
        // updating.
        requiresUpdate = false;
    }
    
    /// <summary>
    /// Carries the check result from the async task back to the main flow; a non-empty errorMessage
    /// marks failure.
    /// </summary>
    sealed class EnvironmentCheckOutcome
    {
        /// <summary>
        /// Defaults to true, so an outcome that ends before the version check still keeps loading
        /// blocked.
        /// </summary>
        public bool requiresUpdate = true;
        public string errorMessage;
        public string errorDetail;
        public bool showUpdateMenu;
        public bool updateIsRequired;
        public string storeLink;
    }
}
