using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Syretec;

/// <summary>
/// UI component for displaying a status ailment icon with optional tinting and animations.
/// </summary>
public class CombatantStatusAilmentUI : MonoBehaviour
{
    /// <summary>
    /// CanvasGroup and tweeningTarget are both required for the appear animation; if either is
    /// unset the icon appears without it.
    /// </summary>
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private Image statusAilmentIcon;
    [SerializeField] private TextMeshProUGUI durationText;
    [SerializeField] private Image statusAilmentBorder;
    [SerializeField] private RectTransform tweeningTarget;

    private Sequence animationTween;
    private Tween tintTween;
    private Color currentTint = Color.white;
    private Color originalIconColor;
    private Color originalBorderColor;
    private Color originalDurationTextColor;

    private StatusEffect representingStatusEffect;

    // Linked status effect whose removal destroys this UI element
    private StatusEffect linkedStatusEffectForRemoval;
    /// <summary>
    /// The lambda is kept in a field because a fresh lambda would not match on unsubscribe.
    /// </summary>
    private System.Action removalHandler;

    public Sprite IconSprite
    {
        get
        {
            return statusAilmentIcon != null ? statusAilmentIcon.sprite : null;
        }
    }

    public string DurationLabel
    {
        get
        {
            return (durationText != null && durationText.gameObject.activeInHierarchy)
                ? durationText.text
                : string.Empty;
        }
    }

    /// <summary>
    /// Tweens are killed and both subscriptions dropped so a removed icon does not receive
    /// callbacks after destruction.
    /// </summary>
    private void OnDestroy()
    {
        animationTween?.Kill();
        tintTween?.Kill();

        // Unsubscribe from events
        if (representingStatusEffect != null)
        {
            representingStatusEffect.OnDurationChanged -= HandleDurationChanged;
        }

        if (linkedStatusEffectForRemoval != null && removalHandler != null)
        {
            linkedStatusEffectForRemoval.OnRemoved -= removalHandler;
        }
    }

    /// <summary>
    /// Initialize the status ailment UI with the given type and duration
    /// </summary>
    /// <param name="statusAilmentType">The type of status ailment to display</param>
    /// <param name="statusEffect">Optional status effect to track duration changes (if provided, UI will update duration automatically)</param>
    /// <param name="playAppearAnimation">If true, plays the appear animation. Set to false for dummy icons being preserved.</param>
    public void Initialize(StatusAilmentType statusAilmentType, StatusEffect statusEffect = null, bool playAppearAnimation = true)
    {
        // Unsubscribe from previous status effect if any
        if (representingStatusEffect != null)
        {
            // Passing null keeps the previous subscription removed but leaves the old effect in
            // representingStatusEffect, so OnDestroy unsubscribes it again harmlessly.
            representingStatusEffect.OnDurationChanged -= HandleDurationChanged;
        }

        // Subscribe to duration changes if a status effect is provided
        if (statusEffect != null)
        {
            this.representingStatusEffect = statusEffect;
            representingStatusEffect.OnDurationChanged += HandleDurationChanged;

            // Update duration display immediately
            UpdateDurationDisplay(statusEffect.GetDuration());
        }

        SetVisualsForStatusAilment(statusAilmentType);

        if (playAppearAnimation)
        {
            PlayAppearAnimation();
        }
    }

    /// <summary>
    /// Store a linked status effect whose removal destroys this UI element
    /// </summary>
    public void SetLinkedStatusEffectForRemoval(StatusEffect linkedStatusEffect)
    {
        // Clean up any previous linked effect subscription
        if (linkedStatusEffectForRemoval != null && removalHandler != null)
        {
            linkedStatusEffectForRemoval.OnRemoved -= removalHandler;
        }

        // A null argument only drops the old subscription; the old effect and handler stay stored.
        if (linkedStatusEffect != null)
        {
            this.linkedStatusEffectForRemoval = linkedStatusEffect;
            // Store lambda in field so we can unsubscribe later
            this.removalHandler = () =>
            {
                // Unity's null check guards against the event firing after this component is
                // already destroyed.
                if (this != null && gameObject != null)
                {
                    Destroy(gameObject);
                }
            };
            linkedStatusEffectForRemoval.OnRemoved += removalHandler;
        }
    }

    /// <summary>
    /// Handle duration change events from the status effect
    /// </summary>
    private void HandleDurationChanged(StatusEffect effect, int oldDuration, int newDuration)
    {
        UpdateDurationDisplay(newDuration);
    }

    /// <summary>
    /// Update the duration text display
    /// </summary>
    private void UpdateDurationDisplay(int duration)
    {
        if (durationText == null)
        {
            return;
        }

        // Hide duration text if duration is 1 or less
        if (duration <= 1)
        {
            durationText.gameObject.SetActive(false);
            return;
        }

        // Show duration text if duration is greater than 1
        durationText.gameObject.SetActive(true);
        durationText.text = duration.ToString();
    }

    public void SetVisualsForStatusAilment(StatusAilmentType statusAilment)
    {
        // Load icon sprite using StatusIconAddressableService
        Sprite icon = StatusIconAddressableService.Instance.GetIcon(statusAilment);
        if (icon != null)
        {
            statusAilmentIcon.sprite = icon;
        }

        // Store original colors for tinting
        originalIconColor = Color.white;
        // Border and text colours are read here, so this must run before any SetTint or tints
        // compound on already-tinted colours.
        originalBorderColor = statusAilmentBorder.color;
        originalDurationTextColor = durationText.color;
    }

    /// <summary>
    /// Apply a tint color animation to the status ailment display
    /// </summary>
    public void SetTint(Color targetTint, float duration = 0.3f)
    {
        tintTween?.Kill();

        // Tweens from the last applied tint, so calling again mid-tween continues smoothly; white
        // restores the originals.
        tintTween = DOTween.To(
            () => currentTint,
            tint =>
            {
                currentTint = tint;
                ApplyTint(tint);
            },
            targetTint,
            duration
        );
    }

    /// <summary>
    /// Internal method to apply tint to all relevant components
    /// </summary>
    private void ApplyTint(Color tint)
    {
        if (statusAilmentIcon != null)
        {
            // Alpha keeps the original value so tinting never fades the icon; only RGB is
            // multiplied, e.g. red 1 times tint 0.5 gives 0.5.
            statusAilmentIcon.color = new Color(
                originalIconColor.r * tint.r,
                originalIconColor.g * tint.g,
                originalIconColor.b * tint.b,
                originalIconColor.a
            );
        }

        if (statusAilmentBorder != null)
        {
            statusAilmentBorder.color = new Color(
                originalBorderColor.r * tint.r,
                originalBorderColor.g * tint.g,
                originalBorderColor.b * tint.b,
                originalBorderColor.a
            );
        }

        if (durationText != null)
        {
            durationText.color = new Color(
                originalDurationTextColor.r * tint.r,
                originalDurationTextColor.g * tint.g,
                originalDurationTextColor.b * tint.b,
                originalDurationTextColor.a
            );
        }
    }

    /// <summary>
    /// Play an appear animation on the tweening target
    /// </summary>
    private void PlayAppearAnimation()
    {
        // Animate tweeningTarget rather than the root object
        if (tweeningTarget == null || canvasGroup == null)
        {
            return;
        }

        // Starts at twice size and fully transparent; scale settles over 0.4 s while alpha reaches
        // 1 at 0.3 s, both joined so they run together.
        tweeningTarget.gameObject.SetActive(true);

        // Scale animation: start from 2x scale and scale down to 1x
        tweeningTarget.localScale = Vector3.one * 2f;

        // Fade in animation
        canvasGroup.alpha = 0f;

        // Create a sequence with both scale and fade animations
        animationTween.Kill();
        animationTween = DOTween.Sequence();
        animationTween.Join(tweeningTarget.DOScale(1f, 0.4f).SetEase(Ease.InOutSine));
        animationTween.Join(canvasGroup.DOFade(1f, 0.3f));
    }
}
