/*
 * Keeps one shared indicator instance in a static field, loading the prefab once through
 * AddressablePrefabService. Presenting sets the normalized localized text on both label copies,
 * styles them with TmpUnderlayStroke, restarts the looping dice animation and fades in. ShowAsync
 * and Hide share a static generation counter, so whichever call was issued last decides whether
 * text gets presented after the load await. OnDestroy clears the static only when it still points
 * at this object.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using Syretec;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The loading / saving indicator: spinning dice over a "Loading"/"Saving"
/// label with a stroked outline.
///
/// - ShowAsync: instantiates the prefab once, then (re)presents and fades in.
/// - Hide: fades out if shown.
/// - RunThenHide: wraps a loading coroutine and hides afterwards.
///
/// Assign in Inspector: labelText, labelStrokeText, diceImage, diceFrames.
/// </summary>
public class LoadingIndicatorMenu : MenuPanelController
{
    public const string LoadingTextKey = "common.loading";
    public const string SavingTextKey = "common.saving";

    public const int CanvasSortingOrder = 1010;
    public const float DefaultLabelFontSize = 65f;
    public const float DefaultLabelStrokeWidth = 0.6f;
    /// <summary>Near-black stroke color.</summary>
    public const string StrokeColorHex = "#130E23";
    public static readonly Color32 DefaultStrokeColor = new Color32(
        19,
        14,
        35,
        255);
    public const float DefaultFramesPerSecond = 10f;
    public const float DefaultFadeInSeconds = 0.2f;
    public const float DefaultFadeOutSeconds = 0.25f;

    private const string SpinSequenceName = "spin";
    private const string LoadingIndicatorPrefabPath = "Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/LoadingIndicatorMenu.prefab";

    private static LoadingIndicatorMenu instance;
    /// <summary>
    /// Every ShowAsync and every Hide increments this counter. A ShowAsync presents only if the
    /// counter still equals the value it took.
    /// </summary>
    private static int showGeneration;

    [SerializeField] private TMPro.TMP_Text labelText;
    [SerializeField] private TMPro.TMP_Text labelStrokeText;
    [SerializeField] private float framesPerSecond = DefaultFramesPerSecond;
    [SerializeField] private float labelFontSize = DefaultLabelFontSize;
    [SerializeField, Range(0f, 1f)] private float labelStrokeWidth = DefaultLabelStrokeWidth;
    [SerializeField] private Color strokeColor = DefaultStrokeColor;
    [SerializeField] private Image diceImage;
    [SerializeField] private Sprite[] diceFrames;

    private ImageSequenceAnimator diceAnimator;

    public static LoadingIndicatorMenu Instance => instance;
    public static bool IsShowing => instance != null && instance.showingMenu;

    internal TMPro.TMP_Text Label => labelText;
    internal TMPro.TMP_Text LabelStroke => labelStrokeText;
    internal Image DiceImage => diceImage;
    internal Sprite[] DiceFrames => diceFrames;
    internal float LabelFontSize => labelFontSize;
    /// <summary>
    /// The only settable accessor. ApplyStyle reads the field, so a new width shows on the next
    /// ApplyStyle or Present.
    /// </summary>
    internal float LabelStrokeWidth
    {
        get => labelStrokeWidth;
        set => labelStrokeWidth = value;
    }
    internal Color StrokeColor => strokeColor;

    public override void Awake()
    {
        base.Awake();
        // A root instance survives scene switches.
        if (transform.parent == null)
        {
            // Unity keeps only root GameObjects across loads, so a parented copy stays tied to its
            // scene.
            DontDestroyOnLoad(gameObject);
        }
    }

    /// <summary>
    /// Show attempts are generation-tracked, so a call that was overtaken by a
    /// later show or hide does not present its text.
    /// </summary>
    public static async Task<LoadingIndicatorMenu> ShowAsync(
        string textKey = LoadingTextKey)
    {
        // Edit-mode calls return before the counter changes, so they neither load nor cancel a
        // pending show.
        if (!Application.isPlaying)
        {
            return null;
        }

        // Tracked across the prefab-load await: only the last-issued call
        // presents its text.
        int generation = ++showGeneration;

        if (instance == null)
        {
            GameObject instanceObject = await AddressablePrefabService.Instance.GetOrInstantiateAsync(
                LoadingIndicatorPrefabPath);
            if (instanceObject == null)
            {
                Debug.LogWarning("[LoadingIndicatorMenu] Failed to load prefab.");
                // The generation is not rolled back here, so earlier shows that were overtaken
                // stay cancelled.
                return null;
            }

            LoadingIndicatorMenu menu = instanceObject.GetComponent<LoadingIndicatorMenu>();
            if (menu == null)
            {
                Debug.LogError("[LoadingIndicatorMenu] LoadingIndicatorMenu component missing on prefab instance.");
                return null;
            }

            instance = menu;
        }

        // Example: ShowAsync takes generation 1 and awaits the load, then Hide raises the counter
        // to 2. When the load finishes, 1 differs from 2, so the instance is returned without
        // presenting and stays hidden.
        if (generation != showGeneration)
        {
            return instance;
        }

        instance.Present(Localization.T(textKey));
        return instance;
    }

    public static void Hide()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        // Incremented even with no instance, so a show still waiting on its prefab will not
        // present.
        showGeneration++;

        if (instance != null)
        {
            instance.HideMenu(DefaultFadeOutSeconds, 0f, false);
        }
    }

    public static IEnumerator RunThenHide(
        IEnumerator inner,
        Action hideIndicator = null)
    {
        // In a Unity coroutine, yielding an IEnumerator runs it as a nested coroutine to its end
        // before the hide call.
        yield return inner;
        (hideIndicator ?? Hide)();
    }

    /// <summary>
    /// Replaces a trailing "..." with a single ellipsis glyph.
    /// </summary>
    internal static string NormalizeEllipsis(string text)
    {
        // "Saving..." becomes "Saving…" and "...." becomes ".…". Null, or text without three
        // trailing dots, is returned unchanged.
        return text != null && text.EndsWith("...", StringComparison.Ordinal)
            ? text.Substring(0, text.Length - 3) + "…"
            : text;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    internal void Present(string text)
    {
        // Both copies receive the same string because ApplyStrokeStyle styles the stroke copy
        // against labelText.
        string presentedText = NormalizeEllipsis(text);
        if (labelText != null)
        {
            labelText.text = presentedText;
        }

        if (labelStrokeText != null)
        {
            labelStrokeText.text = presentedText;
        }

        ApplyStyle();
        StartSpin();
        ShowMenu(0f, DefaultFadeInSeconds);
    }

    /// <summary>
    /// Re-applies the face and stroke style from the live inspector settings.
    /// </summary>
    internal void ApplyStyle()
    {
        TmpUnderlayStroke.ApplyFaceStyle(labelText, labelFontSize);
        TmpUnderlayStroke.ApplyStrokeStyle(
            labelStrokeText,
            labelText,
            labelStrokeWidth,
            strokeColor);
    }

    private void StartSpin()
    {
        // The animator is added once and reused. It runs on unscaled time, so the dice keep
        // spinning while Time.timeScale is zero.
        if (diceAnimator == null && diceImage != null)
        {
            diceAnimator = diceImage.gameObject.AddComponent<ImageSequenceAnimator>();
            diceAnimator.Initialize(diceImage, framesPerSecond, true);
            diceAnimator.SetSequence(SpinSequenceName, diceFrames);
        }

        // With no dice image there is no animator, and the text still shows. If diceFrames is
        // empty, PlayLoop returns without changing the image. Otherwise every present restarts the
        // loop from its first frame.
        diceAnimator?.PlayLoop(SpinSequenceName);
    }
}
