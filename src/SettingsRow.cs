using System;
using System.Linq;
using Syretec;
using Syretec.HostUi;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A settings window's row prefab base: a band-tall row with a <see cref="TMP_Text"/> label filled from a
/// localization key, an optional note line, and a muted reason line under the row that shows while the row
/// is disabled.
///
/// <see cref="Initialize"/> sets the label's key once, and <see cref="SetLocalizationParams"/> or
/// <see cref="SetDisabledReason"/> refreshes the texts without changing it.
/// </summary>
public class SettingsRow : MonoBehaviour
{
    [SerializeField]
    protected TMP_Text rowLabel;

    [Tooltip("The control column: it spans the label's band.")]
    [SerializeField]
    RectTransform control;

    [Tooltip("The muted line under the label while the row is disabled (the row's HostDisabledLook shows it).")]
    [SerializeField]
    TMP_Text reason;

    [Tooltip("The label wraps onto more lines and the row grows to fit (the voice-settings link, Twitch's status).")]
    [SerializeField]
    bool wrapLabel;

    [Tooltip("The row belongs to the row above it (the voice-settings link under Voice): the list never starts a window between them.")]
    [SerializeField]
    bool joinsRowAbove;

    /// <summary>The row band: every row stands at least one band tall.</summary>
    public const float BandHeight = 64f;
    public const float ReasonHeight = 30f;

    /// <summary>
    /// Set once by Initialize; while it is empty, RefreshLabel leaves the label's text as it is.
    /// </summary>
    string _localizationKey;
    string _reasonKey;

    public virtual UnityEngine.UI.Selectable PrimarySelectable => null;

    /// <summary>The row's current value as it reads on screen; <c>null</c> when the row shows none.</summary>
    public virtual string ValueText => null;

    public string LocalizationKey => _localizationKey;

    /// <summary>The label's text as it currently reads.</summary>
    public string LabelText => rowLabel == null ? null : rowLabel.text;

    // The named values the label's localization pattern is filled with.
    (string name, object value)[] _localizationParams;

    /// <summary>Whether the label is filled with named values.</summary>
    public bool HasLabelParams => _localizationParams != null && _localizationParams.Length > 0;

    /// <summary>The label wraps onto more lines and the row grows to fit.</summary>
    public bool WrapsLabel => wrapLabel;

    /// <summary>The row belongs to the row above it.</summary>
    public bool JoinsRowAbove => joinsRowAbove;

    /// <summary>The label's head: with values, the key translated with every value empty and its separator trimmed; otherwise the label text.</summary>
    public string LabelHead => HasLabelParams
        ? TrimSeparator(Localization.T(_localizationKey, Array.ConvertAll(_localizationParams,
            p => (p.name, (object)string.Empty))))
        : LabelText;

    /// <summary>The first named value's text, or <c>null</c> when the label carries no values.</summary>
    protected string LabelValue => !HasLabelParams
        ? null
        : _localizationParams[0].value?.ToString();

    /// <summary>Replaces the multiplication sign with a latin x.</summary>
    public static string Lettered(string value) => value?.Replace('×', 'x');

    /// <summary>A head reduced to its name: trimmed, colons off — halfwidth and full — and trimmed again.</summary>
    public static string TrimSeparator(string head) => head?.Trim().TrimEnd(':', '：').Trim();

    /// <summary>Sets the label's key and writes the translated label.</summary>
    public void Initialize(string localizationKey)
    {
        _localizationKey = localizationKey;
        RefreshLabel();
    }

    /// <summary>Sets the label's named values (e.g. the resolution dimensions change) and rewrites the label.</summary>
    public void SetLocalizationParams(params (string name, object value)[] parameters)
    {
        _localizationParams = parameters;
        RefreshLabel();
    }

    /// <summary>Sets the key of the reason shown while the row is disabled.</summary>
    public void SetDisabledReason(string localizationKey)
    {
        _reasonKey = localizationKey;
        RefreshLabel();
    }

    TMP_Text note;
    string _noteKey;

    /// <summary>
    /// The row's note: a muted line above the reason, cloned from the reason's styling on first use, and
    /// hidden while its key is empty.
    /// </summary>
    public void SetNote(string localizationKey)
    {
        _noteKey = localizationKey;
        // The note is cloned only when a non-empty key arrives; an empty key before that creates
        // nothing.
        if (note == null && reason != null && !string.IsNullOrEmpty(localizationKey))
        {
            // A clone of the reason shares its parent and styling, and FitHeight places it by
            // position, not by layout.
            note = Instantiate(reason, reason.transform.parent);
            note.name = "Note";
        }
        RefreshLabel();
    }

    /// <summary>The note's text as it currently reads.</summary>
    public string NoteText => note != null && note.gameObject.activeSelf ? note.text : null;

    /// <summary>Refills the label, the disabled reason, and the note from the localization service.</summary>
    public void RefreshLabel()
    {
        if (rowLabel != null && !string.IsNullOrEmpty(_localizationKey))
        {
            rowLabel.text = HasLabelParams
                ? Localization.T(_localizationKey, _localizationParams)
                : Localization.T(_localizationKey);
        }

        // An empty reason key leaves the previous reason text in place, and the line then stays
        // hidden because FitHeight needs a key to show it.
        if (reason != null && !string.IsNullOrEmpty(_reasonKey))
        {
            reason.text = Localization.T(_reasonKey);
        }

        if (note != null)
        {
            bool notable = !string.IsNullOrEmpty(_noteKey);
            note.gameObject.SetActive(notable);
            if (notable) { note.text = Localization.T(_noteKey); }
        }

        // Every text change resizes the row, because wrapped text or a new note can change the
        // row's height.
        FitHeight();
    }

    /// <summary>The row's height: one band — grown to its measured lines when the label wraps — plus the note, plus the reason line while the row is disabled.</summary>
    void FitHeight()
    {
        float labelBand = BandHeight;
        if (wrapLabel && rowLabel != null)
        {
            float width = rowLabel.rectTransform.rect.width;
            // A width of 1 or less means layout has not run yet, so the row keeps one band rather
            // than measuring against zero width.
            if (width > 1f)
            {
                // Example: text measured at 95.3 tall becomes 96 plus 16 padding, a 112 band; any
                // text shorter than 48 keeps the 64 band.
                labelBand = Mathf.Max(BandHeight, Mathf.Ceil(rowLabel.GetPreferredValues(rowLabel.text, width, 0).y) + 16f);
            }
        }

        // The label and the control column stand at the top of the (possibly grown) band.
        if (rowLabel != null) { SetBand(rowLabel.rectTransform, labelBand); }
        if (control != null) { SetBand(control, labelBand); }

        // The note sits 4 under the band's bottom edge; a negative top is downward from the row's
        // top.
        float noteHeight = note != null && note.gameObject.activeSelf ? PlaceLine(note, -labelBand + 4f, true) : 0f;
        // The reason shows only while the control exists and is non-interactable and a reason key
        // is set.
        bool shows = reason != null && !string.IsNullOrEmpty(_reasonKey)
            && PrimarySelectable != null && !PrimarySelectable.interactable;
        // The reason is stacked under the note, so the note's height must be known first.
        float reasonHeight = reason != null ? PlaceLine(reason, -labelBand - noteHeight + 4f, shows) : ReasonHeight;

        RectTransform rt = (RectTransform)transform;
        // A hidden reason adds nothing to the height, even though its line is still placed and
        // sized.
        rt.sizeDelta = new Vector2(rt.sizeDelta.x, labelBand + noteHeight + (shows ? reasonHeight : 0f));
    }

    /// <summary>Places a line under the label at <paramref name="top"/> and sizes it: grown to its measured wrap when it shows, one line tall otherwise.</summary>
    static float PlaceLine(TMP_Text text, float top, bool shows)
    {
        RectTransform lineRect = text.rectTransform;
        lineRect.anchoredPosition = new Vector2(lineRect.anchoredPosition.x, top);
        float width = lineRect.rect.width;
        float height = ReasonHeight;
        if (shows && width > 1f)
        {
            // Example: a measured wrap of 41.2 becomes 42 plus 6, giving 48; anything shorter
            // keeps the 30 minimum.
            height = Mathf.Max(ReasonHeight, Mathf.Ceil(text.GetPreferredValues(text.text, width, 0).y) + 6f);
        }

        lineRect.sizeDelta = new Vector2(lineRect.sizeDelta.x, height);
        return height;
    }

    /// <summary>Pins a part to the top of the row: its height set to the band and its centre half a band down.</summary>
    static void SetBand(RectTransform part, float band)
    {
        part.sizeDelta = new Vector2(part.sizeDelta.x, band);
        // The centre sits half a band down, which assumes the part is top-anchored with a centred
        // pivot.
        part.anchoredPosition = new Vector2(part.anchoredPosition.x, -band / 2);
    }

    public void SetVisible(bool visible)
    {
        gameObject.SetActive(visible);
    }

    /// <summary>
    /// Disabled rows keep their value but forbid changing it
    /// (<see cref="Selectable.interactable"/>), and the reason line re-evaluates.
    /// </summary>
    public virtual void SetInteractable(bool interactable)
    {
        if (PrimarySelectable != null)
        {
            PrimarySelectable.interactable = interactable;
        }

        // Disabling can show or hide the reason line, so the height is fitted again.
        FitHeight();
    }
}
