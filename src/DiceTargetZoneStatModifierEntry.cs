using DG.Tweening;
using Febucci.UI;
using Syretec;
using TMPro;
using UnityEngine;

/// <summary>
/// One stat modifier icon and amount inside a <see cref="DiceTargetZone"/> stat row.
/// </summary>
public class DiceTargetZoneStatModifierEntry : MonoBehaviour
{
    [SerializeField] private SpriteRenderer statIconSprite;
    [SerializeField] private TMP_Text amountLabel;

    private Tween scalePulseTween;
    private Vector3 defaultLocalScale = Vector3.one;

    public CharacterStat ConfiguredStat { get; private set; }
    private void Awake()
    {
        defaultLocalScale = this.transform.localScale;
    }

    public void Configure(CharacterStat stat, Sprite statIcon, int amount)
    {
        ConfiguredStat = stat;

        if (statIconSprite != null)
        {
            statIconSprite.sprite = statIcon;
            // The icon is hidden when missing, so the icon position then falls back to the entry
            // transform.
            statIconSprite.enabled = statIcon != null;
        }

        if (amountLabel == null)
        {
            return;
        }

        // Positive amounts get an explicit plus; zero and negatives print as is.
        amountLabel.text = amount > 0 ? $"+{amount}" : amount.ToString();
    }

    // The golden zone shows a single "all stats" bonus instead of per-stat entries; reuse the
    // amount label for it, through the TextAnimator when the label has one.
    public void ShowAllStatsBonus(int amount)
    {
        if (amountLabel == null)
        {
            return;
        }

        var text = Localization.T("basicCharacterCustomization.allStatsBonus", ("amount", amount));
        if (amountLabel.TryGetComponent<TextAnimator_TMP>(out var textAnimator))
        {
            // Setting textFull lets the animator show and animate the text; writing the TMP text
            // directly would bypass it.
            textAnimator.textFull = text;
        }
        else
        {
            amountLabel.text = text;
        }
    }

    /// <summary>
    /// Plays a scale pulse around the entry's default local scale captured on Awake.
    /// </summary>
    public void PulseScale(float targetScale, float duration)
    {
        scalePulseTween?.Kill();
        // Resetting first keeps an interrupted pulse from growing from a mid-tween scale.
        transform.localScale = defaultLocalScale;
        float halfDuration = duration * .5f;

        scalePulseTween = DOTween.Sequence()
            .Append(transform.DOScale(defaultLocalScale * targetScale, halfDuration).SetEase(Ease.InOutSine))
            .Append(transform.DOScale(defaultLocalScale, halfDuration).SetEase(Ease.InOutSine));
    }

    public Vector3 GetStatIconWorldPosition()
    {
        if (statIconSprite != null && statIconSprite.enabled && statIconSprite.sprite != null)
        {
            // The icon bounds center is used only when a sprite is actually shown.
            return statIconSprite.bounds.center;
        }

        return transform.position;
    }
}
