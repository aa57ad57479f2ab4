using System;
using DG.Tweening;
using Syretec;
using Syretec.HostUi;
using Syretec.Tts;
using Syretec.VoiceSelect;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One narrator choice in the voice-select plate: the play medallion, then
/// the name's line — the name, the sand-clock mark for a voice that may run
/// slower, then her gold star and "Selected". The line is one fixed width:
/// the name's box gives up room for the marks, and the Selected tag drops
/// its word when it would run past the line. The focus plate frames the
/// row up to past the line's last mark.
/// </summary>
public class VoiceSelectRow : MonoBehaviour
{
    [SerializeField] private TMPro.TMP_Text nameText;

    [Tooltip("Her sand clock after the name: this voice may run slower on this computer (the page's footnote explains it).")]
    [SerializeField] private RectTransform slowMark;

    [Tooltip("Her gold star and \"Selected\", on the name's line after it (sized by its own HorizontalLayoutGroup; same anchor as the name).")]
    [SerializeField] private RectTransform selectedTag;
    [SerializeField] private TMPro.TMP_Text selectedText;

    [Tooltip("The name's line: the name, the sand clock and the Selected tag share this width (the name shrinks first).")]
    [SerializeField, Min(1)] private float lineWidth = 420f;

    [Tooltip("Between the name and the marks after it.")]
    [SerializeField, Min(0)] private float markGap = 14f;

    [Tooltip("What the row's focus plate frames: from the medallion's left to past the line's last mark (never shorter than plateMinWidth).")]
    [SerializeField] private RectTransform plateFrame;

    [Tooltip("The plate reaches this far past the line's last mark.")]
    [SerializeField, Min(0)] private float platePad = 34f;
    [SerializeField, Min(0)] private float plateMinWidth = 380f;

    [Tooltip("The row: A chooses this voice.")]
    [SerializeField] private Button selectButton;
    [Tooltip("The play medallion: A previews this voice.")]
    [SerializeField] private Button playButton;

    [SerializeField] private VoicePlayMedallion medallion;
    [SerializeField] private HostUiKit kit;

    /// <summary>
    /// -1 matches no real font size, so the first LateUpdate always lays out the line once.
    /// </summary>
    private float laidSize = -1f;
    private Action<VoiceSelectRow> onPlay;
    private Action<VoiceSelectRow> onSelect;
    private Tween stamp;
    /// <summary>
    /// Held by reference: LateUpdate compares with ReferenceEquals, so any new string assigned to
    /// the label counts as changed, even with equal text.
    /// </summary>
    private string laidText;

    public NarratorVoiceOption Option { get; private set; }
    public Button PlayButton => playButton;
    public Button SelectButton => selectButton;
    public bool IsSelected { get; private set; }
    public bool RunsSlower { get; private set; }

    public VoicePlayState PlayState => medallion != null ? medallion.State : VoicePlayState.Idle;
    internal TMPro.TMP_Text NameLabel => nameText;

    public void Bind(NarratorVoiceOption option, bool selected, Action<VoiceSelectRow> onPlay, Action<VoiceSelectRow> onSelect)
    {
        Option = option;
        this.onPlay = onPlay;
        this.onSelect = onSelect;
        // A null option counts as a full-quality voice, so it never shows the sand clock.
        RunsSlower = option != null && option.Note != NarratorVoiceNote.None;
        if (nameText != null)
        {
            nameText.text = NarratorVoiceSelection.DisplayName(option);
        }
        if (selectedText != null)
        {
            selectedText.text = Localization.T("voice.selected");
        }
        if (slowMark != null)
        {
            slowMark.gameObject.SetActive(RunsSlower);
        }

        if (playButton != null)
        {
            // Rows are rebound and reused; clearing first keeps one listener per button instead of
            // piling up one more on every Bind.
            playButton.onClick.RemoveAllListeners();
            // The lambda reads the field at click time, so a later Bind's callback is the one that
            // fires.
            playButton.onClick.AddListener(() => this.onPlay?.Invoke(this));
        }
        if (selectButton != null)
        {
            selectButton.onClick.RemoveAllListeners();
            selectButton.onClick.AddListener(() => this.onSelect?.Invoke(this));
        }

        // A rebound row starts idle and takes its selection without motion, so a reused row never
        // carries over a preview state or plays a stale stamp.
        SetPlayState(VoicePlayState.Idle);
        SetSelected(selected, animate: false);
    }

    public void SetPlayState(VoicePlayState state)
    {
        if (medallion != null)
        {
            medallion.SetState(state);
        }
    }

    public void SetSelected(bool selected, bool animate)
    {
        // Motion only on a real change in an active row; a tween started on an inactive object
        // would not play, and reselecting the same state stays still.
        bool motion = animate && HostUiMotion.Enabled && selected != IsSelected && isActiveAndEnabled;
        IsSelected = selected;

        // Completing the old tween first (Kill(true)) runs its OnComplete, so a half-faded tag is
        // hidden and its alpha reset before the new state is applied.
        stamp?.Kill(true);
        if (selectedTag == null)
        {
            LayOutLine();
            return;
        }

        if (tagInk == null)
        {
            tagInk = selectedTag.GetComponent<CanvasGroup>();
        }
        if (tagInk == null)
        {
            tagInk = selectedTag.gameObject.AddComponent<CanvasGroup>();
        }
        // Alpha and scale are reset on every call so an interrupted fade or pop never leaves the
        // tag faint or shrunk.
        tagInk.alpha = 1f;
        selectedTag.localScale = Vector3.one;
        // Fading out skips LayOutLine here; the tag keeps its place until hidden, and the next
        // LateUpdate or layout settles the line.
        if (motion && !selected)
        {
            // The tag's ink fades out before the tag is hidden.
            stamp = tagInk.DOFade(0f, TagFade)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    selectedTag.gameObject.SetActive(false);
                    tagInk.alpha = 1f;
                });
            // Returns before LayOutLine so the fading tag is not moved while it fades.
            return;
        }
        else
        {
            selectedTag.gameObject.SetActive(selected);
            if (motion)
            {
                // Shown at zero scale, waiting for Stamp to pop it in; until then the tag is laid
                // out but invisible.
                selectedTag.localScale = Vector3.zero;
            }
        }
        LayOutLine();
    }

    private CanvasGroup tagInk;
    private const float TagFade = 0.09f;

    /// <summary>The wax lands on her row: the tag pops (a scale
    /// bounce, nothing flashing or blinking).</summary>
    public void Stamp()
    {
        // Only a selected row with a tag gets stamped; otherwise this is a no-op.
        if (!IsSelected || selectedTag == null)
        {
            return;
        }
        stamp?.Kill(true);
        if (!HostUiMotion.Enabled)
        {
            // With motion off the tag snaps to full size, so a zero scale left from SetSelected
            // never sticks.
            selectedTag.localScale = Vector3.one;
            return;
        }
        var motion = kit != null ? kit.Motion : HostMotionTimings.Default;
        // Starts 15% over size and settles to 1 with an overshooting ease, which reads as a
        // bounce.
        selectedTag.localScale = Vector3.one * 1.15f;
        stamp = selectedTag.DOScale(1f, motion.stampIn)
            .SetEase(Ease.OutBack)
            .SetUpdate(true);
    }

    private void LateUpdate()
    {
        if (nameText == null)
        {
            return;
        }
        // Relaying on a font size change lets auto-sized or restyled text reflow the marks without
        // a call from outside.
        if (!Mathf.Approximately(nameText.fontSizeMax, laidSize) || !ReferenceEquals(nameText.text, laidText))
        {
            LayOutLine();
        }
    }

    /// <summary>
    /// The name's line, laid left to right within lineWidth: the name's box
    /// gives up room for the sand clock and the tag, the sand clock follows
    /// the name, and the gold tag follows the sand clock — the tag gives up
    /// its word when the whole tag would run past the line. The plate
    /// frames from its left edge to past the last mark.
    /// </summary>
    private void LayOutLine()
    {
        if (nameText == null)
        {
            return;
        }
        var nameRt = nameText.rectTransform;
        // Refreshed before measuring so the width read below matches the text as drawn.
        Refresh(nameText);
        laidSize = nameText.fontSizeMax;
        laidText = nameText.text;

        bool hasMark = RunsSlower && slowMark != null;
        bool hasTag = IsSelected && selectedTag != null;
        float markW = hasMark ? slowMark.rect.width : 0f;
        // The word-less tag width is reserved even when the tag is hidden, so selecting a row does
        // not shrink its name box.
        float tagW = TagWidth(withWord: false);
        float markReserve = (hasMark ? markW + markGap : 0f)
            + (tagW > 0 ? tagW + markGap : 0f);
        // Example: line 420, mark 24, tag 30, gap 14 gives 420 - (38 + 44) = 338 for the name;
        // never below 1 even when the marks fill the line.
        float nameBox = Mathf.Max(1f, lineWidth - markReserve);
        nameRt.sizeDelta = new Vector2(nameBox, nameRt.sizeDelta.y);

        // The marks follow the text's drawn width, not its box, so a short name keeps them close;
        // a long name is capped at the box.
        float naturalW = Mathf.Min(nameBox, nameText.GetPreferredValues(nameText.text).x);
        // Left edge found from the pivot, so this holds whatever pivot the name has.
        float left = nameRt.anchoredPosition.x - nameRt.pivot.x * nameBox;
        float y = nameRt.anchoredPosition.y;
        float right = left + naturalW;
        if (hasMark)
        {
            right += markGap;
            slowMark.anchoredPosition = new Vector2(
                right + slowMark.pivot.x * markW, y);
            right += markW;
        }
        if (hasTag)
        {
            float lineRight = nameRt.anchoredPosition.x - nameRt.pivot.x * nameBox + lineWidth;
            float hTag = TagWidth(withWord: true);
            // The half-pixel slack keeps rounding from dropping the word on a tag that just fits.
            bool hasWord = right + markGap + hTag <= lineRight + 0.5f;
            if (!hasWord)
            {
                hTag = tagW;
            }
            // Toggled only on change so the layout group is not dirtied every frame.
            if (selectedText != null && selectedText.gameObject.activeSelf != hasWord)
            {
                selectedText.gameObject.SetActive(hasWord);
            }
            right += markGap;
            selectedTag.anchoredPosition = new Vector2(
                right + selectedTag.pivot.x * hTag, y);
            right += hTag;
        }

        if (plateFrame == null)
        {
            return;
        }
        float plateLeft = plateFrame.anchoredPosition.x - plateFrame.pivot.x * plateFrame.sizeDelta.x;
        // Width is measured from the plate's left edge to the last mark plus padding, never below
        // plateMinWidth; the left edge stays put while the width changes.
        float plateRight = Mathf.Max(plateMinWidth, right + platePad - plateLeft);
        plateFrame.sizeDelta = new Vector2(plateRight, plateFrame.sizeDelta.y);
        plateFrame.anchoredPosition = new Vector2(
            plateLeft + plateFrame.pivot.x * plateRight,
            plateFrame.anchoredPosition.y);
    }

    /// <summary>The star tag's own width: its children's preferred widths
    /// and its group's spacing and horizontal padding; with
    /// <paramref name="withWord"/> false the "Selected" label is left out.</summary>
    private float TagWidth(bool withWord)
    {
        if (selectedTag == null)
        {
            return 0f;
        }
        var group = selectedTag.GetComponent<HorizontalLayoutGroup>();
        // Uses the group's own padding and spacing so the measure agrees with what the
        // HorizontalLayoutGroup draws.
        float w = group != null ? group.padding.horizontal : 0f;
        int counted = 0;
        for (int i = 0; i < selectedTag.childCount; i++)
        {
            // Assumes every child is a RectTransform; a plain Transform child would make this cast
            // throw.
            var child = (RectTransform)selectedTag.GetChild(i);
            if (selectedText != null && child == selectedText.rectTransform)
            {
                if (!withWord)
                {
                    continue;
                }
                Refresh(selectedText);
                w += selectedText.GetPreferredValues(selectedText.text).x;
            }
            else
            {
                // Other children count by their LayoutElement's width.
                var layout = child.GetComponent<LayoutElement>();
                if (layout != null)
                {
                    w += Mathf.Max(layout.minWidth, layout.preferredWidth);
                }
            }
            // Children without a LayoutElement add no width but still count toward spacing.
            counted++;
        }
        return w + (group != null ? group.spacing * Mathf.Max(0, counted - 1) : 0f);
    }

    private static void Refresh(TMPro.TMP_Text label)
    {
        var text = label != null ? label.GetComponent<HostUiText>() : null;
        if (text != null)
        {
            text.Refresh();
        }
    }

    private void OnDisable()
    {
        stamp?.Kill(true);
    }
}
