using System.Collections;
using System.Threading.Tasks;
using Syretec;
using TMPro;
using UnityEngine;

/// <summary>
/// Cutscene title card: a title and an optional subtitle, each drawn over a stroke
/// copy styled through <c>TmpUnderlayStroke</c>.
///
/// Show / fade goes through <c>MenuPanelController</c>. The card is loaded as an
/// addressable prefab singleton and hides itself after a realtime ceiling if it
/// is left up.
/// </summary>
public class CutsceneTitleMenu : MenuPanelController
{
    public const float DefaultTitleFontSize = 100f;
    public const float DefaultSubtitleFontSize = 50f;
    public const float DefaultTitleStrokeWidth = 0.6f;
    public const float DefaultSubtitleStrokeWidth = 1f;
    public const string StrokeColorHex = "#052D2A";

    /// <summary>
    /// Same colour as StrokeColorHex; the two must be changed together.
    /// </summary>
    public static readonly Color32 DefaultStrokeColor = new Color32(0x05, 0x2D, 0x2A, 0xFF);

    /// <summary>Sorting order intended for the card's canvas.</summary>
    public const int CanvasSortingOrder = 40;

    public const float DefaultFadeInSeconds = 0.75f;
    public const float DefaultFadeOutSeconds = 0.9f;

    /// <summary>
    /// Realtime ceiling on a shown card — the last-resort cleanup when the cutscene
    /// that opened it never hides it.
    /// </summary>
    public const float MaxShownRealtimeSeconds = 30f;

    private const string PrefabAddress = "Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/CutsceneTitleMenu.prefab";

    private static CutsceneTitleMenu instance;
    /// <summary>
    /// Handle of the running watchdog so a repeat Show restarts the 30 s window instead of stacking
    /// timers.
    /// </summary>
    private UnityEngine.Coroutine shownFailsafe;

    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text subtitleText;
    [SerializeField] private TMP_Text titleStrokeText;
    [SerializeField] private TMP_Text subtitleStrokeText;

    [SerializeField] private float titleFontSize = DefaultTitleFontSize;
    [SerializeField] private float subtitleFontSize = DefaultSubtitleFontSize;
    /// <summary>
    /// Stroke widths are limited to 0..1 in the inspector; the setters below do not clamp.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float titleStrokeWidth = DefaultTitleStrokeWidth;
    [SerializeField, Range(0f, 1f)] private float subtitleStrokeWidth = DefaultSubtitleStrokeWidth;
    [SerializeField] private Color strokeColor = DefaultStrokeColor;

    public static CutsceneTitleMenu Instance
    {
        get { return instance; }
    }

    // ---- Internal access to the labels and styling values. ----

    internal TMP_Text TitleLabel { get { return titleText; } }
    internal TMP_Text SubtitleLabel { get { return subtitleText; } }
    internal TMP_Text TitleStrokeLabel { get { return titleStrokeText; } }
    internal TMP_Text SubtitleStrokeLabel { get { return subtitleStrokeText; } }
    internal float TitleFontSize { get { return titleFontSize; } }
    internal float SubtitleFontSize { get { return subtitleFontSize; } }

    internal float TitleStrokeWidth
    {
        get { return titleStrokeWidth; }
        set { titleStrokeWidth = value; }
    }

    internal float SubtitleStrokeWidth
    {
        get { return subtitleStrokeWidth; }
        set { subtitleStrokeWidth = value; }
    }

    internal Color StrokeColor { get { return strokeColor; } }

    /// <summary>True while the card is up.</summary>
    public static bool IsShowing
    {
        get { return instance != null && instance.showingMenu; }
    }

    /// <summary>
    /// Returns the card instance, loading it through AddressablePrefabService on
    /// first use. Null if the prefab fails to load or carries no CutsceneTitleMenu
    /// component.
    /// </summary>
    public static async Task<CutsceneTitleMenu> GetOrInstantiateAsync(Transform parent = null)
    {
        // Later calls return the cached card and ignore the parent argument.
        if (instance != null)
        {
            return instance;
        }

        GameObject instantiated = await AddressablePrefabService.Instance.GetOrInstantiateAsync(
            PrefabAddress,
            parent);
        if (instantiated == null)
        {
            Debug.LogWarning("[CutsceneTitleMenu] Failed to load prefab.");
            return null;
        }

        CutsceneTitleMenu instantiatedCutsceneTitleMenu = instantiated.GetComponent<CutsceneTitleMenu>();
        if (instantiatedCutsceneTitleMenu == null)
        {
            Debug.LogError("[CutsceneTitleMenu] CutsceneTitleMenu component missing on prefab instance.");
            return null;
        }

        // Only cached once the component is found, so a failed load retries on the next call.
        instance = instantiatedCutsceneTitleMenu;
        return instance;
    }

    /// <summary>
    /// Set the card's text and fade it in. A null/empty subtitle hides that line
    /// instead of printing a blank row.
    /// </summary>
    public void Show(string title, string subtitle, float fadeInTime = DefaultFadeInSeconds)
    {
        // Text is set before styling and fading so the stroke copies match the face labels when
        // the card appears.
        SetText(title, subtitle);
        ApplyStyle();
        ShowMenu(0f, fadeInTime);
        ArmShownFailsafe();
    }

    private void ArmShownFailsafe()
    {
        if (shownFailsafe != null)
        {
            StopCoroutine(shownFailsafe);
        }
        // Realtime wait keeps the ceiling running when time scale is zero during a cutscene.
        shownFailsafe = StartCoroutine(HideAfterShownCeiling());
    }

    /// <summary>
    /// Realtime watchdog: past the shown ceiling, fade the card out if it is still up.
    /// </summary>
    private IEnumerator HideAfterShownCeiling()
    {
        yield return new WaitForSecondsRealtime(MaxShownRealtimeSeconds);
        // Cleared before hiding so a Show triggered later starts a fresh timer without stopping a
        // finished coroutine.
        shownFailsafe = null;

        if (showingMenu)
        {
            Debug.LogWarning("[CutsceneTitleMenu] Card still up past the shown ceiling — its cutscene died without hiding it. Fading out.");
            HideMenu(DefaultFadeOutSeconds, 0f, false);
        }
    }

    public void SetText(string title, string subtitle)
    {
        // Each stroke copy gets the same string as its face label, so they hide and show together.
        SetLabel(titleText, title);
        SetLabel(titleStrokeText, title);
        SetLabel(subtitleText, subtitle);
        SetLabel(subtitleStrokeText, subtitle);
    }

    /// <summary>
    /// Fade the card out and wait for the fade in realtime.
    /// </summary>
    public IEnumerator FadeOutAndWait(float fadeOutTime = DefaultFadeOutSeconds)
    {
        HideMenu(fadeOutTime, 0f, false);
        // A zero or negative time hides without waiting a frame.
        if (fadeOutTime > 0f)
        {
            yield return new WaitForSecondsRealtime(fadeOutTime);
        }
    }

    /// <summary>Clear the instance and destroy the prefab singleton.</summary>
    public static void ReleaseInstance()
    {
        // The static is cleared first so a concurrent GetOrInstantiateAsync does not hand out the
        // card being destroyed.
        instance = null;
        AddressablePrefabService.Instance.DestroySingleton(PrefabAddress);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private static void SetLabel(TMP_Text label, string value)
    {
        if (label == null)
        {
            return;
        }
        label.text = value ?? string.Empty;
        // Null and empty both hide the label; the text is still cleared so stale content does not
        // reappear when shown again.
        label.gameObject.SetActive(!string.IsNullOrEmpty(value));
    }

    /// <summary>
    /// Apply the face style to the title and subtitle labels and the stroke style
    /// to their stroke copies via <c>TmpUnderlayStroke</c>.
    /// </summary>
    internal void ApplyStyle()
    {
        TmpUnderlayStroke.ApplyFaceStyle(titleText, titleFontSize);
        TmpUnderlayStroke.ApplyFaceStyle(subtitleText, subtitleFontSize);

        // Stroke styling takes the face label as its reference, so face style is applied first.
        TmpUnderlayStroke.ApplyStrokeStyle(titleStrokeText, titleText, titleStrokeWidth, strokeColor);
        TmpUnderlayStroke.ApplyStrokeStyle(subtitleStrokeText, subtitleText, subtitleStrokeWidth, strokeColor);
    }
}
