using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DG.Tweening;
using Syretec;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Settings' side of the Pause Screen card: the focused item's plate, drawn by the kit's own
/// picture / medallion / page.
///
/// It reads the focus itself, each late update, so no script on the other side is told about
/// it. On a tab, the card is that tab's introduction. What shows is read against what did
/// (the value's text, its state): a new selection's words rest at once; only a change wobbles.
/// </summary>
public sealed class SettingsSideCard : MonoBehaviour {
    /// <summary>One row's own object and her words for it (the screen's list; other screens'
    /// rows bring their own).</summary>
    [Serializable]
    public struct Emblem {
        public string key;
        public Sprite sprite;
        [Tooltip("Drawn this tall (0: the card's object height).")]
        public float height;
        [Tooltip("A mark stamped on her medallion (the Audio / Video tab's knob) instead of an object of its own.")]
        public bool onMedallion;
        [Tooltip("The share of the picture the value is written on (her balloon's face); empty: the value goes beside it.")]
        public Rect face;
    }

    [SerializeField] private Emblem[] emblems = Array.Empty<Emblem>();
    [SerializeField] private HostUiKit kit;
    [SerializeField] private SettingsMenu menu;
    [Tooltip("The menu's focus cursor: the card describes what it frames.")]
    [SerializeField] private HostFocusCursor cursor;
    [Tooltip("The card's contents (faded on a change of subject; the paper stays).")]
    [SerializeField] private CanvasGroup contents;
    [SerializeField] private TMPro.TMP_Text title;
    [Tooltip("The object and the value beside it (popped together on a change of subject).")]
    [SerializeField] private RectTransform feature;
    [Tooltip("The object's frame: sized to what it shows.")]
    [SerializeField] private RectTransform emblem;
    [Tooltip("What wobbles on a change of value (inside the frame, which sways at rest).")]
    [SerializeField] private RectTransform art;
    [SerializeField] private UnityEngine.UI.Image picture;
    [Tooltip("The value written on the picture (the voice in her balloon), placed on its emblem's face.")]
    [SerializeField] private TMPro.TMP_Text pictureValue;
    [Tooltip("Her medallion: a toggle's (its star), a volume's (the percentage), a tab's mark.")]
    [SerializeField] private RectTransform medallion;
    [SerializeField] private Image medallionStar;
    [Tooltip("Her gold star stamped on an On toggle's medallion.")]
    [SerializeField] private Sprite starOn;
    [Tooltip("Her star in the page's hatch grey on an Off toggle's medallion (drawn smaller: never an empty disc).")]
    [SerializeField] private Sprite starOff;
    [Range(0.4f, 1f)]
    [SerializeField] private float offStarScale = 0.7f;
    [SerializeField] private Image medallionMark;
    [SerializeField] private TMPro.TMP_Text medallionValue;
    [Tooltip("Her Small Page with a long list's choice written on it.")]
    [SerializeField] private RectTransform page;
    [SerializeField] private TMPro.TMP_Text pageValue;
    [Tooltip("A short value, large beside the object (\"90s\", \"On\").")]
    [SerializeField] private TMPro.TMP_Text value;
    [Tooltip("A long value under the object, or a value with no object, large and alone.")]
    [SerializeField] private TMPro.TMP_Text valueWide;
    [Tooltip("The width the card's contents have inside its frame.")]
    [SerializeField] private float contentWidth = 252f;
    [SerializeField] private float objectHeight = 176f;
    [SerializeField] private float medallionHeight = 150f;
    [SerializeField] private float besideGap = 24f;
    [SerializeField] private TMPro.TMP_Text help;
    [SerializeField] private TMPro.TMP_Text caption;
    [Tooltip("A tab's sections (the card's column sizes this row to the list).")]
    [SerializeField] private RectTransform sections;
    [SerializeField] private float sectionLine = 30f;
    [Tooltip("The sections' lines (the kit's section rule each: her star and small caps), in page order.")]
    [SerializeField] private RectTransform sectionList;
    [Tooltip("A section the page's window does not show is drawn this strong on the map (the shown ones in full ink).")]
    [Range(0f, 1f)]
    [SerializeField] private float sectionAway = 0.42f;
    [Tooltip("(LB)(RB) Switch tabs: shown while the focus is on the tab strip.")]
    [SerializeField] private GameObject tabPrompt;

    [Tooltip("Her Small Page under a tab's object with the page's note written on it (the Account: who is signed in).")]
    [SerializeField] private GameObject note;
    [SerializeField] private TMPro.TMP_Text noteCaption;
    [SerializeField] private TMPro.TMP_Text noteValue;

    /// <summary>The room the note's caption takes above its words on the paper.</summary>
    private const float NoteCaptionRoom = 30f;
    /// <summary>The fewest sections a tab needs before the card lists them.</summary>
    private const int ListedSections = 2;

    /// <summary>The shape of her plate: empty to show nothing, a row's object, or a tab's appearance.</summary>
    private enum Look { None, Picture, Medallion, Page }

    /// <summary>What the card is about (a row, or a tab with its strip focus and note), and what the value was: a change of the subject is an Enter, a change of the value a Punch.</summary>
    private object subject;
    private Look look;
    private bool valueInside;
    private string shownValue;
    private bool shownOn;

    /// <summary>The card's contents' rect.</summary>
    public RectTransform Contents => contents.transform as RectTransform;

    private Tween fade;
    private Tween pop;
    private Tween wobble;

    private void OnEnable() {
        subject = null;
        Localization.OnLocaleChanged += Reshow;
        Refresh();
    }

    private void OnDisable() {
        Localization.OnLocaleChanged -= Reshow;
        fade?.Kill(true);
        pop?.Kill(true);
        wobble?.Kill(true);
    }

    private void LateUpdate() => Refresh();

    /// <summary>The menu calls this when a section is built or its heading grows: a new sheet's lines are what the card reads this frame, not the next.</summary>
    public void RefreshNow() => Refresh();

    /// <summary>A new tongue is a new subject: the next read shows it at once.</summary>
    private void Reshow() {
        subject = null;
        Refresh();
    }

    private void Refresh() {
        if (menu == null) {
            return;
        }

        GameObject focused = Focused();
        SettingsRow row = focused != null ? focused.GetComponentInParent<SettingsRow>() : null;
        SettingsMenu.Tab? tab = menu.TabOf(focused);
        SettingsMenu.Tab showing = tab ?? menu.ActiveTab;
        bool strip = tab.HasValue;
        // A row is keyed by itself; a tab by a tuple of the tab, whether the strip has focus, and
        // its note. The tuple compares by value, so a changed note or strip focus counts as a new
        // subject and re-enters.
        object key = row != null ? (object) row : (showing, strip, NoteOf(showing));

        // A new subject rests at once through Enter; the same subject only re-marks its section
        // map or punches when the value's text or on-state differs from what was shown.
        if (!Equals(key, subject)) {
            subject = key;
            if (row != null) {
                ShowRow(row);
            } else {
                ShowTab(showing, strip);
            }
            Enter();
        } else {
            if (row == null) {
                MarkSectionsInView(showing);
            }
            // Both the text and the toggle state are compared, so a toggle whose text stays the
            // same still punches when it flips.
            if (row != null && (row.ValueText != shownValue || IsOn(row) != shownOn)) {
                ShowValue(row);
                Punch();
            }
        }
    }

    /// <summary>
    /// The focused game object, as the pause menu's cursor (or a dropdown's open list) has it: null off the items.
    /// </summary>
    private GameObject Focused() {
        // The pause menu's own cursor (window, tab strip, or row).
        if (cursor != null && cursor.Target != null) {
            return cursor.Target.gameObject;
        }

        // A dropdown's expanded list: its items are not descendants of the row.
        EventSystem eventSystem = EventSystem.current;
        GameObject item = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
        TMPro.TMP_Dropdown dropdown = item != null ? item.GetComponentInParent<TMPro.TMP_Dropdown>() : null;
        // Only an open dropdown's item inside this menu counts; any other selection reads as null,
        // so the card falls back to the active tab.
        return dropdown != null && dropdown.IsExpanded && item.transform.IsChildOf(menu.transform) ? item : null;
    }

    private void ShowRow(SettingsRow row) {
        title.text = TitleOf(row);

        Emblem? own = EmblemFor(row.LocalizationKey);
        if (own.HasValue) {
            Wear(own.Value);
        } else if (row is SettingsToggleRow) {
            WearMedallion(null, star: true);
        } else if (row is SettingsSliderRow) {
            WearMedallion(null, star: false);
        } else if (row is SettingsDropdownRow) {
            WearPage();
        } else {
            WearNothing();
        }

        // The value is written inside the object for a page, a slider's medallion, or a picture
        // with a face; a toggle's medallion shows its star and keeps the value outside.
        valueInside = look == Look.Page || (look == Look.Medallion && row is SettingsSliderRow) || pictureValue.gameObject.activeSelf;
        ShowValue(row);
        SetLine(help, SettingsRowInfo.HelpKey(row.LocalizationKey));
        SetLine(caption, SettingsRowInfo.CaptionKey(row.LocalizationKey));
        ShowSections(null, null);
        tabPrompt.SetActive(false);
        ShowNote(null, null);
        FitFeature();
    }

    /// <summary>
    /// A cell's row under a shared heading carries the shared heading's words; a row's words alone head its own cell.
    /// </summary>
    private static string TitleOf(SettingsRow row) {
        // Checked in this order: label parameters take the head, then an unwrapped label is used
        // as is, and only a wrapped label looks up its section's heading.
        if (row.HasLabelParams) {
            return row.LabelHead;
        }

        if (!row.WrapsLabel) {
            return row.LabelText;
        }

        SettingsMenuTab page = row.GetComponentInParent<SettingsMenuTab>();
        string heading = page != null ? page.SectionOf(row) : null;
        // With no page or no section, the row's own label stands.
        return heading != null ? Localization.T(heading) : row.LabelText;
    }

    private void ShowTab(SettingsMenu.Tab tab, bool strip) {
        string key = SettingsRowInfo.TabKey(tab);
        title.text = Localization.T(key);

        Emblem? own = EmblemFor(key);
        if (own.HasValue) {
            Wear(own.Value);
        } else {
            WearNothing();
        }

        // A tab has no value, so shownValue is cleared and both value lines are hidden.
        valueInside = false;
        shownValue = null;
        value.gameObject.SetActive(false);
        valueWide.gameObject.SetActive(false);
        SettingsMenuTab page = menu.PageOf(tab);
        ShowNote(NoteOf(tab), page != null ? page.CardNoteCaption : null);
        SetLine(help, SettingsRowInfo.TabSummaryKey(tab));
        SetLine(caption, SettingsRowInfo.TabCaptionKey(tab));
        ShowSections(page != null ? page.ShownSectionKeys() : null, page);
        tabPrompt.SetActive(strip);
        FitFeature();
    }

    /// <summary>
    /// Her small page's note under the tab's object, when the tab has one: who is signed in, or none.
    /// </summary>
    private string NoteOf(SettingsMenu.Tab tab) {
        SettingsMenuTab page = menu != null ? menu.PageOf(tab) : null;
        return page != null ? page.CardNote : null;
    }

    /// <summary>
    /// Her small page under the tab's object: a caption above the notice's words (the box reserves its place), or off.
    /// </summary>
    private void ShowNote(string text, string caption) {
        if (note == null) {
            return;
        }

        bool shown = !string.IsNullOrEmpty(text);
        note.SetActive(shown);
        if (!shown) {
            return;
        }

        bool captioned = !string.IsNullOrEmpty(caption);
        noteCaption.gameObject.SetActive(captioned);
        noteCaption.text = captioned ? caption : string.Empty;

        // A captioned note is one line; an uncaptioned one wraps down the card.
        noteValue.textWrappingMode = captioned ? TMPro.TextWrappingModes.NoWrap : TMPro.TextWrappingModes.Normal;
        Vector4 margin = noteValue.margin;
        // Only the top margin changes: a caption reserves NoteCaptionRoom above the words, and an
        // uncaptioned note uses the bottom margin there.
        noteValue.margin = new Vector4(margin.x, captioned ? NoteCaptionRoom : margin.w, margin.z, margin.w);
        noteValue.text = text;
    }

    /// <summary>
    /// A tab's sections, in her own list: every name the page shows when it has at least two, or none.
    /// </summary>
    private void ShowSections(IReadOnlyList<string> keys, SettingsMenuTab page) {
        if (sections == null || sectionList == null) {
            return;
        }

        // Fewer than ListedSections keys lists none; the count is also capped by the prebuilt
        // lines, so extra keys are dropped, e.g. 5 keys and 3 lines shows 3.
        int count = keys != null && keys.Count >= ListedSections ? Mathf.Min(keys.Count, sectionList.childCount) : 0;
        mappedKeys.Clear();
        mappedPage = count > 0 ? page : null;
        // Clearing the cached map forces the next mark to repaint even when the visible set is
        // unchanged.
        mappedInView = null;
        for (int i = 0; i < sectionList.childCount; ++i) {
            GameObject line = sectionList.GetChild(i).gameObject;
            line.SetActive(i < count);
            if (i < count) {
                line.GetComponentInChildren<TMPro.TMP_Text>(true).text = Localization.T(keys[i]);
                mappedKeys.Add(keys[i]);
            }
        }

        sections.gameObject.SetActive(count > 0);
        LayoutElement layout = sections.GetComponent<LayoutElement>();
        if (layout != null) {
            // The column sizes this row from the LayoutElement, so the height is count lines tall,
            // e.g. 3 × 30 = 90.
            layout.minHeight = layout.preferredHeight = count * sectionLine;
        }

        // The map is marked at once, not on the next pass.
        if (page != null) {
            MarkSectionsInView(page);
        }
    }

    /// <summary>
    /// Mark the card's section map against what the page's window shows: a section the window does not touch is drawn fainter (the shown ones keep their full ink, and no section is hidden). A map that has not changed is not marked again.
    /// </summary>
    private void MarkSectionsInView(SettingsMenu.Tab tab) {
        SettingsMenuTab page = menu.PageOf(tab);
        // The map is marked only when it was built for this same page, so a stale page never marks
        // another page's lines.
        if (page != null && page == mappedPage) {
            MarkSectionsInView(page);
        }
    }

    private void MarkSectionsInView(SettingsMenuTab page) {
        if (mappedKeys.Count == 0) {
            return;
        }

        IReadOnlyCollection<string> visible = page.SectionsInView();
        // The joined keys act as the cache key; the same visible set in the same order skips the
        // alpha pass.
        string map = string.Join("|", visible);
        if (map == mappedInView) {
            return;
        }
        mappedInView = map;

        for (int i = 0; i < mappedKeys.Count; ++i) {
            CanvasGroup mark = sectionList.GetChild(i).GetComponent<CanvasGroup>();
            if (mark == null) {
                // A line with no CanvasGroup gets one the first time, so a line can fade without
                // hiding any section.
                mark = sectionList.GetChild(i).gameObject.AddComponent<CanvasGroup>();
            }
            mark.alpha = visible.Contains(mappedKeys[i]) ? 1f : sectionAway;
        }
    }

    private string mappedInView;
    private SettingsMenuTab mappedPage;
    private readonly List<string> mappedKeys = new List<string>();

    private void ShowValue(SettingsRow row) {
        shownValue = row.ValueText;
        shownOn = IsOn(row);

        // Her star on a toggle's medallion: gold on, the page's hatch grey off.
        StampStar(look == Look.Medallion && row is SettingsToggleRow, shownOn);

        bool any = !string.IsNullOrEmpty(shownValue);
        if (valueInside) {
            Inside().text = any ? Unbroken(SettingsRow.Lettered(shownValue)) : string.Empty;
            value.gameObject.SetActive(false);
            valueWide.gameObject.SetActive(false);
            return;
        }

        // Room beside the object, e.g. 252 − 150 − 24 = 78; a wider value goes under it in
        // valueWide.
        float room = contentWidth - emblem.sizeDelta.x - besideGap;
        string words = SettingsRow.Lettered(shownValue);
        float width = any ? Mathf.Ceil(value.GetPreferredValues(words).x) : 0f;
        // With no object there is nothing to sit beside, so any value goes wide.
        bool beside = any && look != Look.None && width <= room;

        value.gameObject.SetActive(beside);
        valueWide.gameObject.SetActive(any && !beside);
        (beside ? value : valueWide).text = any ? words : string.Empty;

        if (beside) {
            value.rectTransform.sizeDelta = new Vector2(width, value.rectTransform.sizeDelta.y);
        }
    }

    /// <summary>
    /// Whether the row is a toggle that shows on.
    /// </summary>
    private static bool IsOn(SettingsRow row) => row is SettingsToggleRow toggle && toggle.Toggle.isOn;

    /// <summary>
    /// Keeps a "W x H" size in the value on one line.
    /// </summary>
    public static string Unbroken(string value) =>
        value == null ? null : Regex.Replace(value, @"\d+ x \d+", "<nobr>$0</nobr>");

    private void StampStar(bool toggle, bool on) {
        medallionStar.gameObject.SetActive(toggle);
        if (!toggle) {
            return;
        }

        // With starOff unset, an Off toggle shows starOn but is still drawn at offStarScale.
        Sprite sprite = on || starOff == null ? starOn : starOff;
        if (sprite != null) {
            medallionStar.sprite = sprite;
        }
        float scale = on ? 1f : offStarScale;
        medallionStar.rectTransform.localScale = new Vector3(scale, scale, 1f);
    }

    private TMPro.TMP_Text Inside() {
        switch (look) {
        case Look.Page: return pageValue;
        case Look.Picture: return pictureValue;
        default: return medallionValue;
        }
    }

    private Emblem? EmblemFor(string key) {
        foreach (Emblem e in emblems) {
            if (e.key == key && e.sprite != null) {
                return e;
            }
        }

        return null;
    }

    private void Wear(Emblem own) {
        if (own.onMedallion) {
            WearMedallion(own.sprite, false);
            return;
        }

        Show(Look.Picture);
        picture.sprite = own.sprite;

        Rect rect = own.sprite.rect;
        bool inset = own.face.width > 0f && own.face.height > 0f;
        // An explicit height wins; a faced picture fills the content width at its aspect;
        // otherwise objectHeight is used.
        float height = own.height > 0f ? own.height : (inset ? contentWidth * rect.height / rect.width : objectHeight);
        // The width is capped at contentWidth and the height is then derived from it, e.g. 400×200
        // at height 176 gives 252×126.
        float width = Mathf.Min(contentWidth, height * rect.width / rect.height);
        emblem.sizeDelta = new Vector2(width, width * rect.height / rect.width);

        pictureValue.gameObject.SetActive(inset);
        if (!inset) {
            return;
        }

        RectTransform balloon = pictureValue.rectTransform;
        balloon.anchorMin = own.face.min;
        balloon.anchorMax = own.face.max;
        // Zero offsets make the balloon exactly the face's share of the picture.
        balloon.offsetMin = balloon.offsetMax = Vector2.zero;
    }

    private void WearMedallion(Sprite mark, bool star) {
        Show(Look.Medallion);
        medallionMark.gameObject.SetActive(mark != null);
        if (mark != null) {
            medallionMark.sprite = mark;
        }
        medallionStar.gameObject.SetActive(false);
        medallionValue.gameObject.SetActive(mark == null && !star);
        Sprite sprite = medallion.GetComponent<Image>().sprite;
        // A toggle's medallion is drawn at medallionHeight, a slider's or tab's at objectHeight;
        // the width follows the medallion sprite's aspect.
        float height = star ? medallionHeight : objectHeight;
        emblem.sizeDelta = new Vector2(height * sprite.rect.width / sprite.rect.height, height);
    }

    private void WearPage() {
        Show(Look.Page);
        emblem.sizeDelta = page.sizeDelta;
    }

    private void WearNothing() => Show(Look.None);

    /// <summary>
    /// The feature block is sized to its object: the emblem's frame is a child drawn beyond the layout's block, and the card's column sizes the row to what the layout says, so the block has to say the object's height.
    /// </summary>
    private void FitFeature() {
        LayoutElement block = feature.GetComponent<LayoutElement>();
        if (block != null && look != Look.None) {
            // Rounded up so the laid-out block never clips the frame by a fraction of a pixel.
            block.minHeight = block.preferredHeight = Mathf.Ceil(emblem.sizeDelta.y);
        }
    }

    private void Show(Look next) {
        look = next;
        picture.gameObject.SetActive(next == Look.Picture);
        // Any look other than Picture hides the value written on the picture.
        if (next != Look.Picture) {
            pictureValue.gameObject.SetActive(false);
        }
        medallion.gameObject.SetActive(next == Look.Medallion);
        page.gameObject.SetActive(next == Look.Page);
        emblem.gameObject.SetActive(next != Look.None);
        feature.gameObject.SetActive(next != Look.None);
    }

    private void SetLine(TMPro.TMP_Text line, string key) {
        bool any = !string.IsNullOrEmpty(key);
        line.gameObject.SetActive(any);
        if (any) {
            line.text = Localization.T(key);
        }
    }

    private void Enter() {
        // Running tweens are completed first, so no earlier fade or scale is left halfway.
        fade?.Kill(true);
        pop?.Kill(true);
        wobble?.Kill(true);

        // Without motion, or while inactive, the contents are shown at full alpha so the card
        // never stays faded.
        if (!HostUiMotion.Enabled || !isActiveAndEnabled) {
            if (contents != null) {
                contents.alpha = 1f;
            }
            return;
        }

        HostMotionTimings time = kit != null ? kit.Motion : HostMotionTimings.Default;
        if (contents != null) {
            contents.alpha = 0f;
            fade = contents.DOFade(1f, time.plateMove).SetEase(Ease.OutQuad).SetUpdate(true);
        }
        if (feature != null) {
            feature.localScale = Vector3.one * 0.94f;
            pop = feature.DOScale(Vector3.one, time.plateMove).SetEase(Ease.OutBack).SetUpdate(true);
        }
    }

    private void Punch() {
        if (!HostUiMotion.Enabled || !isActiveAndEnabled) {
            return;
        }

        HostMotionTimings time = kit != null ? kit.Motion : HostMotionTimings.Default;
        // The previous pop is completed before the current scale is read as the base, so repeated
        // punches do not shrink the line.
        pop?.Kill(true);

        TMPro.TMP_Text line = valueInside ? Inside() : (value.gameObject.activeSelf ? value : valueWide);
        bool star = look == Look.Medallion && medallionStar.gameObject.activeSelf;
        Transform th = star ? medallionStar.transform : line.transform;
        Vector3 baseScale = th.localScale;
        // An On star springs from 0.6 with a stronger overshoot and a longer time than a plain
        // value's 0.85.
        th.localScale = baseScale * (star && shownOn ? 0.6f : 0.85f);
        pop = th.DOScale(baseScale, star ? time.valuePunch * 1.4f : time.valuePunch).SetEase(Ease.OutBack, star ? 2.4f : 1.70158f).SetUpdate(true);

        if (art == null || look == Look.None) {
            return;
        }

        wobble?.Kill(true);
        float degrees = time.tabWobbleDegrees * 2f;
        wobble = DOVirtual.Float(0f, 1f, time.tabWobble, u => {
            // A sine of one period, damped by (1 − u), sways both ways and settles at zero;
            // identity is then set exactly on complete.
            art.localRotation = Quaternion.Euler(0f, 0f, degrees * Mathf.Sin(2f * Mathf.PI * u) * (1f - u));
        }).SetUpdate(true).OnComplete(() => art.localRotation = Quaternion.identity);
    }
}
