/*
 * Shows one lazily loaded banner panel for combat start or victory, with an optional typewritten
 * subheader, and hides it after a reading hold. A static generation counter ties each run to the
 * newest request. PresentAsync, Hide and TestShowBanner each bump it, and after every await in
 * PresentAsync and RunPresentation a check abandons the run once a newer one exists.
 * EnsureInstanceAsync and LoadInstanceAsync share the instance and the in-flight loading task, so
 * concurrent callers wait on a single load. ShowMenu and HideMenu wrap the base menu so the show
 * and hide responses fire only on real transitions.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec.Dungeon {

/// <summary>
/// Combat-start / victory banner popup. The prefab is loaded lazily via
/// AddressablePrefabService. Each presentation shows the menu, fires the
/// response for its kind, types in an optional subheader, holds for a
/// reading beat, then hides. A newer presentation or Hide() cancels an
/// older one.
///
/// Inputs:
///   - header: "Combat has started!" or "Victory!"
///   - subheader: "" (combat) or "+{amount} Experience" (victory)
///
/// Strings come from localization keys:
///   - gridCombat.combatStarted, gridCombat.victoryTitle,
///     gridCombat.victoryXpSubtitle { xp }
/// </summary>
public class GridCombatBannerPopup : MenuPanelController {
    // Addressable key for the popup prefab.
    public const string PrefabAddress = "Assets/MelsaVik/Addressable Groups/GridPrefabs/GridCombatBannerPopup.prefab";
    // Responses fired on the prefab's ResponseEventsHandler:
    // reaction.showpanel when the panel appears, reaction.hidepanel when it hides.
    public const string ResponseReactionShowPanel = "reaction.showpanel";
    public const string ResponseReactionHidePanel = "reaction.hidepanel";
    public const string ResponseReactionCombatStart = "reaction.combatstart";
    public const string ResponseReactionVictory = "reaction.victory";
    // Fade durations in seconds passed to ShowMenu/HideMenu.
    public const float DefaultFadeInSeconds = 0.2f;
    public const float DefaultFadeOutSeconds = 0.3f;
    // Delay before the subheader types in.
    public const float SubheaderDelaySeconds = 0.65f;

    /// <summary>
    /// Set only by a successful load or by TestShowBanner, and cleared by OnDestroy only when it
    /// still points at the destroyed object.
    /// </summary>
    static GridCombatBannerPopup instance;
    /// <summary>
    /// The in-flight load shared by concurrent EnsureInstanceAsync callers; it is null when no load
    /// is running, so a failed load is retried on the next call.
    /// </summary>
    static Task<GridCombatBannerPopup> loading;
    /// <summary>
    /// Increments on each new presentation and on Hide; a run whose captured value no longer
    /// matches stops at its next check without touching the panel.
    /// </summary>
    static int showGeneration;

    public static GridCombatBannerPopup Instance { get { return instance; } }

    /// <summary>
    /// False while no instance has loaded, even if a presentation is waiting on the load.
    /// </summary>
    public static bool IsShowing {
        get { return instance != null && instance.showingMenu; }
    }

    /// <summary>
    /// Recorded before the handler null check, so it holds the last requested response even when no
    /// handler is assigned.
    /// </summary>
    internal string LastActivatedResponse { get; private set; }

    [Header("Refs (assigned in prefab)")]
    [SerializeField] TMPro.TMP_Text headerText;
    [SerializeField] TMPro.TMP_Text headerStrokeText;
    [SerializeField] TMPro.TMP_Text subheaderText;
    [SerializeField] TMPro.TMP_Text subheaderStrokeText;
    [SerializeField] GameObject subheaderRoot;
    [SerializeField] ResponseEventsHandler responseHandler;

    [Header("Text Style")]
    [SerializeField, Range(0f, 1f)] float headerStrokeWidth = 0.6f;
    [SerializeField, Range(0f, 1f)] float subheaderStrokeWidth = 1f;
    [SerializeField] Color strokeColor = CutsceneTitleMenu.DefaultStrokeColor;

    // Whether this wrapper has shown the panel; the hide response only fires after a show.
    bool hasShownPanel;

    /// <summary>
    /// Gives the total time from show to hide: the reading beat for the combined character count,
    /// plus the subheader delay when there is a subheader; null strings count as zero characters.
    /// For "Victory!" (8) and "+120 Experience" (15) this is ReadingBeatSeconds(23) + 0.65.
    /// </summary>
    public static float HoldSecondsFor(string header, string subheader) {
        float seconds = GridDialogueManager.ReadingBeatSeconds((header?.Length ?? 0) + (subheader?.Length ?? 0));
        if (!string.IsNullOrEmpty(subheader)) {
            seconds += SubheaderDelaySeconds;
        }

        return seconds;
    }

    /// <summary>
    /// Fire-and-forget wrapper over PresentAsync; the caller does not wait for the banner to
    /// finish.
    /// </summary>
    public static void Present(GridCombatBannerKind kind, string header, string subheader, float delaySeconds) {
        _ = PresentAsync(kind, header, subheader, delaySeconds);
    }

    /// <summary>
    /// Starts loading the panel ahead of the first banner so later presentations skip the load;
    /// outside play mode, or once an instance exists, it does nothing.
    /// </summary>
    public static void Prewarm() {
        if (!Application.isPlaying || instance != null) {
            return;
        }

        _ = EnsureInstanceAsync();
    }

    public static async Task PresentAsync(
        GridCombatBannerKind kind,
        string header,
        string subheader,
        float delaySeconds = 0) {
        // Returns before the generation counter is bumped, so an empty header leaves any running
        // banner untouched.
        if (!Application.isPlaying || string.IsNullOrEmpty(header)) {
            return;
        }

        // The generation is claimed before the delay, so a later call made during this delay wins
        // even if its own delay is shorter, and Hide during the delay cancels this run.
        int generation = ++showGeneration;
        await WaitSeconds(delaySeconds);
        if (generation != showGeneration) {
            return;
        }

        // A null instance means the load failed and was logged, so the banner is skipped.
        GridCombatBannerPopup popup = await EnsureInstanceAsync();
        if (popup == null || generation != showGeneration) {
            return;
        }

        // Awaits the whole run, so the returned task completes once the hide starts or the run is
        // abandoned.
        await popup.RunPresentation(kind, header, subheader, generation);
    }

    /// <summary>
    /// Returns a completed task once the instance exists; otherwise it joins the running load or
    /// starts a new one.
    /// </summary>
    static Task<GridCombatBannerPopup> EnsureInstanceAsync() {
        if (instance != null) {
            return Task.FromResult(instance);
        }

        // ??= starts a load only when none is pending, so two presentations requested back to back
        // share one prefab instance.
        Task<GridCombatBannerPopup> task = loading ??= LoadInstanceAsync();
        if (task.IsCompleted) {
            // A load that finished synchronously ran its finally before this assignment.
            loading = null;
        }

        return task;
    }

    /// <summary>
    /// Resolves to null, after logging, when the prefab fails to load or lacks this component. The
    /// finally clears loading on every outcome, exceptions included, so the next request tries
    /// again.
    /// </summary>
    static async Task<GridCombatBannerPopup> LoadInstanceAsync() {
        try {
            GameObject root = await AddressablePrefabService.Instance.GetOrInstantiateAsync(PrefabAddress);
            if (root == null) {
                Debug.LogWarning("[GridCombatBannerPopup] Failed to load prefab.");
                return null;
            }

            GridCombatBannerPopup popup = root.GetComponent<GridCombatBannerPopup>();
            if (popup == null) {
                Debug.LogError("[GridCombatBannerPopup] GridCombatBannerPopup component missing on prefab instance.");
                return null;
            }

            // Only the success path publishes the instance; failures leave it null.
            instance = popup;
            return popup;
        }
        finally {
            loading = null;
        }
    }

    /// <summary>
    /// Bumping the generation makes any pending or running presentation skip its next step,
    /// including the subheader and the scheduled hide. The fade-out runs only when the panel has
    /// loaded.
    /// </summary>
    public static void Hide() {
        if (!Application.isPlaying) {
            return;
        }

        showGeneration++;
        if (instance != null) {
            instance.HideMenu(DefaultFadeOutSeconds, 0);
        }
    }

    /// <summary>
    /// Any kind other than Victory maps to the combat-start response.
    /// </summary>
    internal static string ResponseFor(GridCombatBannerKind kind) {
        return kind == GridCombatBannerKind.Victory
            ? ResponseReactionVictory
            : ResponseReactionCombatStart;
    }

    /// <summary>
    /// Skips the base setup when the prefab has no canvas assigned.
    /// </summary>
    public override void Awake() {
        if (canvas == null) {
            return;
        }

        base.Awake();
    }

    /// <summary>
    /// wasShowing is captured before the base call changes state. The show response fires only when
    /// the panel goes from hidden, or from an inactive or disabled canvas, to shown, and not at all
    /// if the base call leaves showingMenu false. A presentation made while the panel is already
    /// visible therefore fires only its kind response.
    /// </summary>
    public override void ShowMenu(float delayToFadeIn, float fadeInTime) {
        bool wasShowing = showingMenu && canvas != null && canvas.gameObject.activeSelf && canvas.enabled;
        base.ShowMenu(delayToFadeIn, fadeInTime);
        if (!showingMenu) {
            return;
        }

        hasShownPanel = true;
        if (!wasShowing) {
            ActivateResponse(ResponseReactionShowPanel);
        }
    }

    /// <summary>
    /// The hide response needs both showingMenu and an earlier show through this wrapper, so hiding
    /// a panel this wrapper never showed fires nothing.
    /// </summary>
    public override void HideMenu(float fadeOutTime, float delayToFadeOut = 0f, bool forceHidingEvenIfShowingMenuFalse = false) {
        bool wasShowing = showingMenu && hasShownPanel;
        base.HideMenu(fadeOutTime, delayToFadeOut, forceHidingEvenIfShowingMenuFalse);
        if (wasShowing) {
            ActivateResponse(ResponseReactionHidePanel);
        }
    }

    /// <summary>
    /// Setting a header always hides the subheader, so a new banner never shows the previous
    /// subheader text.
    /// </summary>
    internal void SetText(string header) {
        SetSubheaderVisible(false);
        SetLabel(headerText, header);
        SetLabel(headerStrokeText, header);
    }

    /// <summary>
    /// The text is loaded hidden first, then the subheader is made visible, and only then does
    /// typing start. StartTypewriter skips labels that are not active in the hierarchy, so
    /// visibility must come before it.
    /// </summary>
    internal void ShowSubheader(string subheader) {
        SetLabelHidden(subheaderText, subheader);
        SetLabelHidden(subheaderStrokeText, subheader);
        SetSubheaderVisible(true);
        StartTypewriter(subheaderText);
        StartTypewriter(subheaderStrokeText);
    }

    /// <summary>
    /// The shared root is used when assigned; otherwise each label is toggled on its own.
    /// </summary>
    void SetSubheaderVisible(bool visible) {
        if (subheaderRoot != null) {
            subheaderRoot.SetActive(visible);
            return;
        }

        SetLabelActive(subheaderText, visible);
        SetLabelActive(subheaderStrokeText, visible);
    }

    /// <summary>
    /// Styles each stroke label against its fill label, with separate widths for header and
    /// subheader and one shared color.
    /// </summary>
    internal void ApplyStyle() {
        TmpUnderlayStroke.ApplyStrokeStyle(headerStrokeText, headerText, headerStrokeWidth, strokeColor);
        TmpUnderlayStroke.ApplyStrokeStyle(subheaderStrokeText, subheaderText, subheaderStrokeWidth, strokeColor);
    }

    /// <summary>
    /// Runs a banner directly on this object with no load or delay. It claims this object as the
    /// shared instance and uses 120 as the sample experience amount.
    /// </summary>
    void TestShowBanner(GridCombatBannerKind kind = GridCombatBannerKind.CombatStart, bool withSubheader = true) {
        instance = this;

        string header;
        string subheader = null;
        if (kind == GridCombatBannerKind.Victory) {
            header = Localization.T("gridCombat.victoryTitle");
            if (withSubheader) {
                subheader = Localization.T("gridCombat.victoryXpSubtitle", ("xp", 120));
            }
        }
        else {
            header = Localization.T("gridCombat.combatStarted");
        }

        int generation = ++showGeneration;
        RunPresentation(kind, header, subheader, generation);
    }

    /// <summary>
    /// Each run goes in this order: style, hide subheader, fade in, header text, kind response.
    /// With a subheader it waits the delay, types the subheader in, then waits the rest of the
    /// hold. After each wait, a generation check exits without hiding if a newer run or Hide has
    /// taken over.
    /// </summary>
    async Task RunPresentation(GridCombatBannerKind kind, string header, string subheader, int generation) {
        bool hasSubheader = !string.IsNullOrEmpty(subheader);

        ApplyStyle();
        SetSubheaderVisible(false);
        ShowMenu(0f, DefaultFadeInSeconds);
        SetText(header);
        ActivateResponse(ResponseFor(kind));

        if (hasSubheader) {
            await WaitSeconds(SubheaderDelaySeconds);
            if (generation != showGeneration) {
                return;
            }

            ShowSubheader(subheader);
        }

        // Subtracting the delay already spent keeps the show-to-hide time equal to HoldSecondsFor;
        // without a subheader the full hold is waited.
        await WaitSeconds(HoldSecondsFor(header, subheader) - (hasSubheader ? SubheaderDelaySeconds : 0f));
        if (generation != showGeneration) {
            return;
        }

        HideMenu(DefaultFadeOutSeconds, 0f);
    }

    static void SetLabel(TMPro.TMP_Text label, string value) {
        if (label == null) {
            return;
        }

        // Null or empty text becomes a single space rather than an empty string.
        string safeText = string.IsNullOrEmpty(value) ? " " : value;
        // When a TextAnimator is present, its full-text property is set instead of the raw TMP
        // text.
        var animator = label.GetComponent<Febucci.UI.TextAnimator_TMP>();
        if (animator != null) {
            animator.textFull = safeText;
            return;
        }

        label.text = safeText;
    }

    static void SetLabelHidden(TMPro.TMP_Text label, string value) {
        if (label == null) {
            return;
        }

        var typewriter = label.GetComponent<Febucci.UI.Core.TypewriterCore>();
        var animator = label.GetComponent<Febucci.UI.TextAnimator_TMP>();
        // If there is no animator, no typewriter, or typing is turned off, the text is set at once
        // and is visible immediately.
        if (animator == null || typewriter == null || !typewriter.useTypeWriter) {
            SetLabel(label, value);
            return;
        }

        // Passing true keeps the text hidden so that StartTypewriter can reveal it.
        animator.SetText(string.IsNullOrEmpty(value) ? " " : value, true);
    }

    static void StartTypewriter(TMPro.TMP_Text label) {
        if (label == null || !label.gameObject.activeInHierarchy) {
            return;
        }

        var typewriter = label.GetComponent<Febucci.UI.Core.TypewriterCore>();
        if (typewriter == null || !typewriter.useTypeWriter) {
            return;
        }

        typewriter.StartShowingText(true);
    }

    static void SetLabelActive(TMPro.TMP_Text label, bool active) {
        if (label == null) {
            return;
        }

        label.gameObject.SetActive(active);
    }

    /// <summary>
    /// Zero or negative durations return without delaying; Task.Delay counts real time, not Unity's
    /// scaled time.
    /// </summary>
    static async Task WaitSeconds(float seconds) {
        if (seconds <= 0f) {
            return;
        }

        await Task.Delay(TimeSpan.FromSeconds(seconds));
    }

    /// <summary>
    /// Returns false for an empty name or a missing handler; otherwise it returns the handler's
    /// result.
    /// </summary>
    bool ActivateResponse(string responseName) {
        if (string.IsNullOrEmpty(responseName)) {
            return false;
        }

        LastActivatedResponse = responseName;
        if (responseHandler == null) {
            return false;
        }

        return responseHandler.ActivateResponse(responseName);
    }

    /// <summary>
    /// Clears the shared instance only when it refers to this object, so the next presentation
    /// loads a fresh prefab.
    /// </summary>
    void OnDestroy() {
        if (instance == this) {
            instance = null;
        }
    }
}
}
