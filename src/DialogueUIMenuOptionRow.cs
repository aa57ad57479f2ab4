/*
 * The caller prepares a row in a fixed order: ResetVisualState clears leftover animation and
 * restores full alpha, SetContent stores the id and texts, and SetSkillTag picks the tag's font
 * and outlined material. FadeOut, ScalePunch and Flash then animate the row. Each animation keeps
 * its own tween field, and each of these methods stops the previous tween of its kind before
 * starting another, so repeated calls do not stack. Every tween is linked to the row's GameObject.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Syretec.VoteCombat.UI;

// One selectable dialogue option: a number prefix, the option text, and an optional skill tag
// (fill, icon and label) set through SetSkillTag. Owns the fade, scale punch and highlight
// flash used by the selection flair.
public class DialogueUIMenuOptionRow : MonoBehaviour
{
    internal const float SkillTagOutlineWidth = 0.2f;
    internal static readonly Color SkillTagOutlineColor = new Color32(26, 18, 12, 255);

    [SerializeField]
    private TMP_Text numberLabel;

    [SerializeField]
    private TMP_Text textLabel;

    [SerializeField]
    private GameObject skillTag;

    [SerializeField]
    private Image skillTagFill;

    [SerializeField]
    private Image skillTagIcon;

    [SerializeField]
    private TMP_Text skillTagLabel;

    [SerializeField]
    private TMP_FontAsset skillTagFont;

    [SerializeField]
    private CanvasGroup canvasGroup;

    [SerializeField]
    private Image highlightImage;

    /// <summary>
    /// Each field holds only the latest tween of its kind and is killed or completed before being
    /// replaced.
    /// </summary>
    private Tween fadeTween;
    private Tween scalePunchTween;
    private Tween flashTween;

    public string OptionId { get; private set; }

    internal TMP_Text NumberLabel => numberLabel;
    internal TMP_Text TextLabel => textLabel;
    internal GameObject SkillTag => skillTag;
    internal Image SkillTagFill => skillTagFill;
    internal Image SkillTagIcon => skillTagIcon;
    internal TMP_Text SkillTagLabel => skillTagLabel;
    internal TMP_FontAsset SkillTagFont => skillTagFont;
    internal CanvasGroup Group => canvasGroup;
    internal Image HighlightImage => highlightImage;

    public void SetContent(string optionId, string number, string text)
    {
        OptionId = optionId;
        if (numberLabel != null)
        {
            numberLabel.text = number ?? string.Empty;
        }
        if (textLabel != null)
        {
            textLabel.text = text ?? string.Empty;
        }
    }

    // An empty name hides the tag; a null sprite hides the icon.
    public void SetSkillTag(string skillName, Color fill, Sprite icon)
    {
        bool hasTag = !string.IsNullOrEmpty(skillName);
        if (skillTag != null)
        {
            skillTag.SetActive(hasTag);
        }

        if (!hasTag)
        {
            return;
        }

        if (skillTagFill != null)
        {
            skillTagFill.color = fill;
        }

        if (skillTagIcon != null)
        {
            skillTagIcon.sprite = icon;
            skillTagIcon.gameObject.SetActive(icon != null);
        }

        if (skillTagLabel != null)
        {
            TMP_FontAsset baseFont = skillTagFont != null ? skillTagFont : skillTagLabel.font;
            // The uppercased name selects a script font. A null result falls back to the base
            // font.
            TMP_FontAsset font = VoteCombatScriptFont.For(baseFont, skillName.ToUpper()) ?? baseFont;
            // Extra dilation applies only when a different font was picked. In that case the
            // material's first width argument becomes 0.34 instead of 0.2.
            float dilate = font == baseFont ? 0f : 0.14f;
            Material tagMaterial = VoteCombatFontMaterials.Outlined(
                font, dilate + SkillTagOutlineWidth, SkillTagOutlineWidth, SkillTagOutlineColor);
            // Font and material are compared before assigning, so an unchanged label is not
            // reassigned. Mesh padding is recomputed only after the material actually changes.
            if (skillTagLabel.font != font)
            {
                skillTagLabel.font = font;
            }

            if (tagMaterial != null && skillTagLabel.fontSharedMaterial != tagMaterial)
            {
                skillTagLabel.fontSharedMaterial = tagMaterial;
                skillTagLabel.UpdateMeshPadding();
            }

            skillTagLabel.text = skillName;
        }
    }

    public void ResetVisualState()
    {
        // The punch is completed rather than killed, so the scale lands back at its resting value
        // instead of staying mid-punch.
        scalePunchTween?.Complete();
        fadeTween?.Kill();
        flashTween?.Kill();

        if (canvasGroup != null)
        {
            canvasGroup.alpha = 1f;
        }

        SetHighlightAlpha(0f);
    }

    public void FadeOut(float seconds)
    {
        if (canvasGroup == null)
        {
            return;
        }

        fadeTween?.Kill();
        // A zero or negative duration hides the row at once.
        if (seconds <= 0f)
        {
            canvasGroup.alpha = 0f;
            return;
        }

        fadeTween = canvasGroup.DOFade(0f, seconds).SetEase(Ease.OutQuad).SetLink(gameObject);
    }

    public void ScalePunch(float seconds, float peakScale)
    {
        // Completing first matters because the punch offset is computed from the current
        // localScale; a half-finished punch would inflate the next one.
        scalePunchTween?.Complete();

        if (seconds <= 0f)
        {
            return;
        }

        // DOPunchScale animates by an offset; `peakScale - 1` of the resting scale gives one
        // grow-and-settle punch.
        scalePunchTween = transform.DOPunchScale(transform.localScale * (peakScale - 1f), seconds, 1, 0f).SetLink(gameObject);
    }

    public void Flash(Color color, float seconds, int flashes, float peakAlpha)
    {
        flashTween?.Kill();

        if (highlightImage == null)
        {
            return;
        }

        // Starting from transparent in the given colour lets the flash fade up from nothing.
        color.a = 0f;
        highlightImage.color = color;

        // With no time or no flashes, the highlight is set straight to its peak.
        if (seconds <= 0f || flashes <= 0)
        {
            SetHighlightAlpha(peakAlpha);
            return;
        }

        // Keyframes alternate up and down and start and end on up. For example, 3 flashes over 0.3
        // seconds gives 5 keyframes of 0.06 seconds each, and the yoyo ends at peak alpha.
        int keyframes = flashes * 2 - 1;
        float keyframeSeconds = seconds / keyframes;
        flashTween = highlightImage.DOFade(peakAlpha, keyframeSeconds)
            .SetEase(Ease.InOutSine)
            .SetLoops(keyframes, LoopType.Yoyo)
            .SetLink(gameObject);
    }

    private void SetHighlightAlpha(float alpha)
    {
        if (highlightImage == null)
        {
            return;
        }

        // Only alpha changes; the colour set by Flash is kept.
        Color color = highlightImage.color;
        color.a = alpha;
        highlightImage.color = color;
    }
}
