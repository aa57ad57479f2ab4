using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.ProceduralImage;
using TMPro;
using DG.Tweening;
using Syretec;
using Febucci.UI;
using Febucci.UI.Core;
using Syretec.VoteCombat.UI;

/// <summary>
/// Dialogue panel singleton; Instance is set only through GetOrInstantiateAsync and cleared on
/// release or when this instance is destroyed.
/// </summary>
public class DialogueUIMenu : MenuPanelController, IGridDialogueBox
{
    [SerializeField]
    private TMP_FontAsset speakerFontAsset;

    [SerializeField]
    private TMP_Text lineLabel;

    [SerializeField]
    private TextAnimator_TMP lineAnimator;

    [SerializeField]
    private TypewriterByCharacter lineTypewriter;

    [SerializeField]
    private RectTransform optionsContainer;

    [SerializeField]
    private DialogueUIMenuOptionRow optionRowTemplate;

    [SerializeField]
    private ProceduralImage backgroundImage;

    private readonly List<DialogueUIMenuOptionRow> optionRows = new List<DialogueUIMenuOptionRow>();

    private readonly RevealLoopSound revealLoop = new RevealLoopSound();

    private static DialogueUIMenu instance;

    public const int CanvasSortingOrder = 30;
    public const string HighlightColorHex = "#E8C878";
    public const string BodyColorHex = "#FFFFFF";
    public const float PanelEdgeFalloff = 18f;

    public const float SelectionBeatSeconds = 0.95f;
    public static readonly Color32 DefaultHighlightColor = new Color32(232, 200, 120, 255);
    public static readonly Color32 DefaultBodyColor = new Color32(255, 255, 255, 255);
    public static readonly Color DefaultPanelColor = new Color(0f, 0f, 0f, 0.72f);
    public static readonly Color32 NeutralSkillTagFill = new Color32(90, 90, 90, 255);
    public const float OptionFadeOutSeconds = 0.15f;
    public const float SelectionScalePunchSeconds = 0.15f;
    public const float SelectionPunchScale = 1.08f;
    public const float SelectionFlashSeconds = 0.3f;
    public const int SelectionFlashCount = 3;
    public const float SelectionFlashPeakAlpha = 0.1f;
    public const float DefaultFadeInSeconds = 0.15f;
    public const float DefaultFadeOutSeconds = 0.15f;

    public static DialogueUIMenu Instance => instance;
    public static bool IsShowing => instance != null && instance.showingMenu;

    internal TMP_FontAsset SpeakerFontAsset => speakerFontAsset;
    internal TMP_Text LineLabel => lineLabel;
    internal Component LineAnimatorComponent => lineAnimator;
    internal Component LineTypewriterComponent => lineTypewriter;
    internal RectTransform OptionsContainer => optionsContainer;
    internal DialogueUIMenuOptionRow OptionRowTemplate => optionRowTemplate;
    internal Image BackgroundImage => backgroundImage;

    // The dialogue panel's own rect.
    public RectTransform Plate =>
        backgroundImage != null ? backgroundImage.rectTransform : null;

    // Set while a shown view is held hidden until Reveal.
    private bool unseen;

    // Fades the held view without touching the panel's own fade. Created on first use.
    private CanvasGroup unseenHold;

    private Tween revealTween;

    internal bool IsUnseen => unseen && showingMenu;

    // Grouped onto the panel's own transform so the transition fades it separately from the
    // panel's own alpha.
    internal CanvasGroup UnseenHold
    {
        get
        {
            if (unseenHold == null && Plate != null)
            {
                unseenHold = Plate.gameObject.AddComponent<CanvasGroup>();
                unseenHold.interactable = false;
                unseenHold.blocksRaycasts = false;
            }
            return unseenHold;
        }
    }

    // True only while the menu is showing and its canvas is active and enabled.
    private bool IsUp => showingMenu && canvas.gameObject.activeSelf && canvas.enabled;

    // Finish the typewriter reveal instantly: stop the typewriter and show every character.
    internal void CompleteLineRevealInstantly()
    {
        // The reveal loop sound would otherwise keep looping under the finished line.
        StopRevealLoop();

        if (lineTypewriter != null)
        {
            lineTypewriter.StopShowingText();
        }

        if (lineAnimator != null)
        {
            lineAnimator.SetVisibilityEntireText(true);
        }
    }

    // The rows currently built for the shown options.
    internal IReadOnlyList<DialogueUIMenuOptionRow> OptionRows => optionRows;

    public static async Task<DialogueUIMenu> GetOrInstantiateAsync(Transform parent = null)
    {
        if (instance != null)
        {
            return instance;
        }

        var prefabInstance = await AddressablePrefabService.Instance.GetOrInstantiateAsync(Address.Menu.DialogueUI, parent);
        if (prefabInstance == null)
        {
            Debug.LogWarning("[DialogueUIMenu] Failed to load prefab.");
            return null;
        }

        var menu = prefabInstance.GetComponent<DialogueUIMenu>();
        if (menu == null)
        {
            Debug.LogError("[DialogueUIMenu] DialogueUIMenu component missing on prefab instance.");
            return null;
        }

        instance = menu;
        return instance;
    }

    public static void ReleaseInstance()
    {
        instance = null;
        AddressablePrefabService.Instance.DestroySingleton(Address.Menu.DialogueUI);
    }

    private void OnDestroy()
    {
        // Stop the reveal loop sound if the panel is destroyed while a line is still revealing.
        StopRevealLoop();

        // Only this instance clears the static, so a destroyed duplicate leaves a live instance
        // registered.
        if (ReferenceEquals(instance, this))
        {
            instance = null;
        }
    }

    public override void Awake()
    {
        base.Awake();
        if (lineTypewriter != null)
        {
            // Stop the reveal loop sound the moment the line finishes revealing.
            lineTypewriter.onTextShowed.AddListener(StopRevealLoop);
        }

        if (speakerFontAsset != null)
        {
            // Registering the speaker font lets the rich-text font tag built by ComposeHeaderText
            // resolve it.
            MaterialReferenceManager.AddFontAsset(speakerFontAsset);
        }
    }

    public override void Update()
    {
        // The loop sound is ticked every frame.
        revealLoop.Tick(true);
    }

    // Present the line, its options, and optionally the background.
    // revealLoopSoundKey optionally plays a looping sound while the line
    // reveals; it stops the instant the reveal completes (or on Hide).
    public void Show(string speakerName, string line, IReadOnlyList<DialogueUIMenuOption> options = null, bool showBackground = true,
        string revealLoopSoundKey = null, float fadeInTime = DefaultFadeInSeconds)
    {
        Arrive(false, fadeInTime);
        SetContent(speakerName, line, options, showBackground, revealLoopSoundKey, true);
    }

    public void ShowOptions(IReadOnlyList<DialogueUIMenuOption> options, float fadeInTime = DefaultFadeInSeconds)
    {
        // Show only the options, held unseen until Reveal; the line label is hidden.
        Arrive(true, fadeInTime);
        SetContent(null, null, options, true, null, false);
    }

    public void Reveal(float fadeInTime = DefaultFadeInSeconds)
    {
        // Calling Reveal on a visible view, or one that is not showing, does nothing, so the timed
        // reveal from HoldUnseen is harmless after a manual Reveal.
        if (!IsUnseen)
        {
            return;
        }

        // Cleared before the fade starts, so PlaySelection works during the fade-in.
        unseen = false;
        revealTween?.Kill();
        // Fade the hold's own alpha rather than the panel's, on unscaled time.
        revealTween = UnseenHold.DOFade(1f, fadeInTime).SetUpdate(true).SetLink(gameObject);
    }

    private void Arrive(bool unseen, float fadeInTime)
    {
        // While already up, the panel's own fade is not reset; only the hold changes, so a content
        // swap does not blink the panel.
        if (IsUp)
        {
            if (!unseen)
            {
                Reveal(fadeInTime);
            }
            else if (IsUnseen)
            {
                // Redefining an unseen view (e.g. swapping Show for ShowOptions) keeps it unseen and
                // restarts the timer, so the view never reveals early on the first content's tail.
                HoldUnseen(fadeInTime);
            }
        }
        else
        {
            revealTween?.Kill();
            // The view is held unseen only if a hold group exists; without a Plate there is
            // nothing to fade, so the view shows at once.
            this.unseen = unseen && UnseenHold != null;
            // Set the hold's alpha before ShowMenu animates the panel in, so a visible view does
            // not inherit a stale faded hold.
            if (unseenHold != null)
            {
                unseenHold.alpha = this.unseen ? 0f : 1f;
            }
            if (this.unseen)
            {
                HoldUnseen(fadeInTime);
            }
        }

        // Runs in every branch, after the hold alpha is settled.
        ShowMenu(0f, fadeInTime);
    }

    private void HoldUnseen(float fadeInTime)
    {
        revealTween?.Kill();
        // The delayed call runs on unscaled time, so a paused game still reveals the view after at
        // most UnseenAtMostSeconds.
        revealTween = DOVirtual.DelayedCall(UnseenAtMostSeconds, () => Reveal(fadeInTime), true)
            .SetLink(gameObject);
    }

    // At most this long between holding a view unseen and its reveal. Uses unscaled time.
    public const float UnseenAtMostSeconds = 3f;

    internal void SetContent(string speakerName, string line, IReadOnlyList<DialogueUIMenuOption> options,
        bool showBackground, string revealLoopSoundKey = null, bool header = true)
    {
        if (lineLabel != null)
        {
            // With no header the label is hidden and any reveal loop sound from earlier content is
            // stopped.
            lineLabel.gameObject.SetActive(header);
        }

        if (header)
        {
            SetLine(ComposeHeaderText(speakerName, line), revealLoopSoundKey);
        }
        else
        {
            StopRevealLoop();
        }

        SetOptions(options);

        if (backgroundImage != null)
        {
            backgroundImage.enabled = showBackground;
        }
    }

    public void Hide(float fadeOutTime = DefaultFadeOutSeconds)
    {
        StopRevealLoop();
        HideMenu(fadeOutTime);
    }

    // IGridDialogueBox: forwards to Show/ShowOptions/Reveal/Hide.
    void IGridDialogueBox.Show(string speakerName, string line, IReadOnlyList<DialogueUIMenuOption> options, string revealLoopSoundKey)
    {
        Show(speakerName, line, options, true, revealLoopSoundKey);
    }

    void IGridDialogueBox.ShowOptions(IReadOnlyList<DialogueUIMenuOption> options)
    {
        ShowOptions(options);
    }

    void IGridDialogueBox.Reveal()
    {
        Reveal();
    }

    void IGridDialogueBox.Hide()
    {
        Hide();
    }

    // Play the selection flair on the chosen option's shown row: the
    // confirm sound, a scale punch and a short highlight flash, with the other
    // rows fading out. No-op while unseen or when the id is not shown. Does not
    // hide the panel; the caller hides after the returned beat.
    public float PlaySelection(string choiceId)
    {
        if (IsUnseen)
        {
            return 0f;
        }

        var chosenRow = ShownRowFor(choiceId);
        if (chosenRow == null)
        {
            return 0f;
        }

        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Click_2.ToSoundEffectKey());

        foreach (var row in optionRows)
        {
            if (!row.gameObject.activeSelf)
            {
                continue;
            }

            if (row == chosenRow)
            {
                row.ScalePunch(SelectionScalePunchSeconds, SelectionPunchScale);
                row.Flash(DefaultHighlightColor, SelectionFlashSeconds, SelectionFlashCount,
                    SelectionFlashPeakAlpha);
            }
            else
            {
                row.FadeOut(OptionFadeOutSeconds);
            }
        }

        // With the current constants this returns SelectionBeatSeconds (0.95), so the caller waits
        // past every row animation, the longest of which is the 0.3 second flash.
        return Mathf.Max(SelectionBeatSeconds, OptionFadeOutSeconds, SelectionScalePunchSeconds,
            SelectionFlashSeconds);
    }

    private DialogueUIMenuOptionRow ShownRowFor(string choiceId)
    {
        // A null or empty id never matches a row, even one whose OptionId is empty.
        if (string.IsNullOrEmpty(choiceId))
        {
            return null;
        }

        foreach (var row in optionRows)
        {
            if (row.gameObject.activeSelf && row.OptionId == choiceId)
            {
                return row;
            }
        }

        return null;
    }

    internal static string ComposeSpeakerText(string speakerName)
    {
        return string.IsNullOrEmpty(speakerName) ? string.Empty : $"{speakerName}:";
    }

    /// <summary>
    /// Example: speaker "Ann" and line "Hi" give the highlighted, optionally font-tagged "Ann:"
    /// followed by a space and "Hi". An empty speaker returns the line alone, and an empty line
    /// returns the tag alone.
    /// </summary>
    internal string ComposeHeaderText(string speakerName, string line)
    {
        line = line ?? string.Empty;
        string speakerText = ComposeSpeakerText(speakerName);
        if (speakerText.Length == 0)
        {
            return line;
        }

        speakerText = $"<color={HighlightColorHex}>{speakerText}</color>";
        if (speakerFontAsset != null)
        {
            // The font tag refers to the asset by name, which is why Awake registers the font with
            // MaterialReferenceManager.
            speakerText = $"<font=\"{speakerFontAsset.name}\">{speakerText}</font>";
        }

        return line.Length > 0 ? $"{speakerText} {line}" : speakerText;
    }

    internal static string ComposeOptionNumber(int index)
    {
        return $"{index + 1}.";
    }

    internal static Color SkillTagFill(Skill? skill)
    {
        // If there is no skill, or no catalog colour, the neutral grey is used.
        return skill.HasValue && SkillMetaCatalog.TryGetColor(skill.Value, out Color authoredColor)
            ? authoredColor
            : NeutralSkillTagFill;
    }

    private static Sprite SkillTagIcon(Skill? skill)
    {
        return skill == null ? null : SkillIconAddressableService.Instance.GetIcon(skill.Value);
    }

    private void SetLine(string line, string revealLoopSoundKey)
    {
        if (lineAnimator == null)
        {
            // Without an animator, set the label's text directly.
            if (lineLabel != null)
            {
                lineLabel.text = line ?? string.Empty;
            }
            return;
        }

        // An empty line is replaced with a single space so the label keeps one line.
        string lineText = string.IsNullOrEmpty(line) ? " " : line;
        // Pacing is set before textFull is assigned, so the new text reveals at the new pace.
        TypewriterPacing.Pace(lineTypewriter, lineText, null);
        lineAnimator.textFull = lineText;

        if (!string.IsNullOrEmpty(revealLoopSoundKey) && lineText.Length > 1)
        {
            StartRevealLoop(revealLoopSoundKey);
        }
        else
        {
            StopRevealLoop();
        }
    }

    internal void SetOptions(IReadOnlyList<DialogueUIMenuOption> options)
    {
        if (optionsContainer == null || optionRowTemplate == null)
        {
            return;
        }

        int shown = 0;
        if (options != null)
        {
            for (int i = 0; i < options.Count; i++)
            {
                var option = options[i];
                // Null or textless options are skipped and get no row.
                if (option == null || string.IsNullOrEmpty(option.Text))
                {
                    continue;
                }

                // Numbered in the order the options are shown, so skipped options leave no gap.
                var row = EnsureRow(shown);
                // Rows are reused, so fades, punches and flashes from a previous selection are
                // cleared first.
                row.ResetVisualState();
                row.SetContent(option.Id, ComposeOptionNumber(shown), option.Text);
                row.SetSkillTag(option.SkillTag, SkillTagFill(option.Skill), SkillTagIcon(option.Skill));
                row.gameObject.SetActive(true);
                shown++;
            }
        }

        // Surplus rows are hidden rather than destroyed, and ShownRowFor and PlaySelection ignore
        // inactive rows.
        for (int i = shown; i < optionRows.Count; i++)
        {
            optionRows[i].gameObject.SetActive(false);
        }

        // With no shown options the container is hidden, so it takes no layout space.
        optionsContainer.gameObject.SetActive(shown > 0);
    }

    private DialogueUIMenuOptionRow EnsureRow(int index)
    {
        // Rows grow on demand and are never removed; names are 1-based, such as OptionRow1.
        while (optionRows.Count <= index)
        {
            var row = Instantiate(optionRowTemplate, optionsContainer);
            row.name = $"OptionRow{optionRows.Count + 1}";
            optionRows.Add(row);
        }

        return optionRows[index];
    }

    private void StartRevealLoop(string soundEffectKey)
    {
        revealLoop.Play(soundEffectKey);
    }

    private void StopRevealLoop()
    {
        revealLoop.Stop();
    }
}
