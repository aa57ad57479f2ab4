using DG.Tweening;
using TMPro;
using UnityEngine;

/// <summary>
/// Floating text element that displays damage numbers with animations.
/// Game-specific: Combat floating text animations.
/// </summary>
public class CombatFloatingText : MonoBehaviour
{
    [SerializeField]
    private RectTransform rectTransform;

    [SerializeField]
    private TextMeshProUGUI displayedText;

    private Sequence animationSequence;
    private CombatFloatingTextManager owningPool;
    private TMP_FontAsset authoredFont;
    private Material authoredMaterial;

    /// <summary>
    /// Initialize with reference to pool that owns this instance
    /// </summary>
    public void Initialize(CombatFloatingTextManager pool)
    {
        owningPool = pool;
    }

    private void PrepareText(string text, Vector3 worldPosition, float fontSize, Color color, TMP_FontAsset font, out Vector2 startAnchored)
    {
        // Missing references: leave without building an animation sequence.
        if (displayedText == null || rectTransform == null)
        {
            startAnchored = Vector2.zero;
            return;
        }

        gameObject.SetActive(true);

        // A reused instance may still be mid-animation; killing first stops the old tweens
        // fighting the new ones and skips the old completion release.
        animationSequence?.Kill();

        ApplyFont(font);
        displayedText.text = text;
        displayedText.fontSize = fontSize;
        // Alpha is forced to 1 because the previous run faded it to 0.
        color.a = 1f;
        displayedText.color = color;

        // Set world position
        rectTransform.localScale = Vector3.zero;
        // Position must be set before anchoredPosition is read, so the float-up start reflects the
        // new spot.
        rectTransform.position = worldPosition;
        // Later code relies on a non-null sequence, so only the early return above leaves it null.
        startAnchored = rectTransform.anchoredPosition;

        // Initialize animation sequence
        animationSequence = DOTween.Sequence();
    }

    private void ApplyFont(TMP_FontAsset font)
    {
        // The prefab's own font and material are captured once, on first use, so a null font can
        // restore them after an override.
        if (authoredFont == null)
        {
            authoredFont = displayedText.font;
            authoredMaterial = displayedText.fontSharedMaterial;
        }

        TMP_FontAsset target = font != null ? font : authoredFont;
        if (displayedText.font == target)
        {
            return;
        }

        displayedText.font = target;
        // The material is set with the font because a shared material from another font atlas
        // would render wrong glyphs.
        displayedText.fontSharedMaterial = font != null ? font.material : authoredMaterial;
    }

    private void SetupCompletionCallback()
    {
        // Setup callback on completion
        animationSequence.OnComplete(() => {
            // Release goes back to the pool; without an owner the object is only hidden and never
            // reused.
            if (owningPool != null)
            {
                owningPool.Release(this);
            }
            else
            {
                // Fallback if no pool reference (shouldn't happen in normal operation)
                gameObject.SetActive(false);
            }
        });
    }

    /// <summary>
    /// Activate the floating text with custom upward animation settings
    /// </summary>
    public void ActivateWithUpwardFloatStyle(string text, Vector3 worldPosition, float fontSize, Color color,
        float popInDuration = 0.5f, float floatUpDistance = 60f, float floatBeforeFadeDuration = 2f, float fadeOutDuration = 1f,
        TMP_FontAsset font = null)
    {
        PrepareText(text, worldPosition, fontSize, color, font, out Vector2 startAnchored);
        // A null sequence means references were missing; do nothing rather than tween null
        // targets.
        if (animationSequence == null) return;

        // Pop in
        animationSequence.Append(rectTransform.DOScale(1f, popInDuration).SetEase(Ease.OutBack));

        // Float up
        var whenFadeOutStarts = floatBeforeFadeDuration + fadeOutDuration;
        // Float-up runs for floatBeforeFadeDuration + fadeOutDuration after pop-in; with defaults,
        // 0.5 + 3 = 3.5 s total.
        animationSequence.Append(rectTransform.DOAnchorPosY(startAnchored.y + floatUpDistance, whenFadeOutStarts).SetEase(Ease.Linear));

        // Fade out near the end of float up
        animationSequence.Insert(popInDuration + floatBeforeFadeDuration, displayedText.DOFade(0f, fadeOutDuration).SetEase(Ease.InSine));

        // The fade sits at an absolute time; with defaults it starts at 0.5 + 2 = 2.5 s and ends
        // at 3.5 s, alongside the end of the float-up.
        SetupCompletionCallback();
    }

    /// <summary>
    /// Activate the floating text with bounce in stationary style animation
    /// </summary>
    public void ActivateWithBounceInStationaryStyle(string text, Vector3 worldPosition, float fontSize, Color color,
        float bounceInDuration = 0.5f, float holdDuration = 1.5f, float fadeOutDuration = 0.5f,
        TMP_FontAsset font = null)
    {
        PrepareText(text, worldPosition, fontSize, color, font, out _);
        if (animationSequence == null) return;

        // Bounce in only - no upward movement
        animationSequence.Append(rectTransform.DOScale(1f, bounceInDuration).SetEase(Ease.OutBounce));

        // Hold in place
        animationSequence.AppendInterval(holdDuration);

        // Fade out at the end
        animationSequence.Append(displayedText.DOFade(0f, fadeOutDuration).SetEase(Ease.InSine));

        // With defaults the sequence lasts 0.5 + 1.5 + 0.5 = 2.5 s before release.
        SetupCompletionCallback();
    }

    /// <summary>
    /// Show the floating text with default upward float style.
    /// Legacy method - maintained for backward compatibility.
    /// </summary>
    public void Activate(string text, Vector3 worldPosition, float fontSize, Color color,
        float popInDuration = 0.5f, float floatUpDistance = 60f, float floatBeforeFadeDuration = 2f, float fadeOutDuration = 1f)
    {
        ActivateWithUpwardFloatStyle(text, worldPosition, fontSize, color, popInDuration, floatUpDistance, floatBeforeFadeDuration, fadeOutDuration);
    }

    /// <summary>
    /// Immediately stop animations and hide (for when item is going to be reused)
    /// </summary>
    public void Deactivate()
    {
        // The IsActive check skips a sequence that has already been killed or completed.
        if (animationSequence != null && animationSequence.IsActive())
        {
            animationSequence.Kill();
        }

        gameObject.SetActive(false);
    }
}
