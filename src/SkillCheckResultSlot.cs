/*
 * Shows one party member's result in a skill check: a portrait plus a checkmark, a failure mark or
 * a bonus panel, depending on the slot state. SetState is the one path that changes state; Awake
 * and Clear call it without animation, and SkillCheckPhaseView.ActivateSlots and
 * DeactivateAllSlots reset slots through Clear. SetState records the state, fills in bonus text,
 * then hands off to either AnimateToState or SetStateImmediate, which set the same visuals with or
 * without tweens. The bonus pulse is an endless tween kept in a field, so it must be killed when
 * the slot leaves BonusSuccess or is disabled.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;
using TMPro;
using DG.Tweening;

/// <summary>
/// Represents a single party member's result slot in the skill check UI.
/// Shows portrait → animates to success (checkmark) or failure (X) on result.
/// </summary>
public class SkillCheckResultSlot : MonoBehaviour
{
    /// <summary>
    /// Pending means no result yet; the other three values are results, and only BonusSuccess shows
    /// the bonus panel instead of the checkmark.
    /// </summary>
    public enum SlotState
    {
        Pending,
        Success,
        BonusSuccess,
        Failure
    }
    
    [Header("UI References")]
    [SerializeField] private Image portraitImage;
    [SerializeField] private Image checkmarkImage;
    [SerializeField] private Image failureImage;
    /// <summary>
    /// These attributes let values saved in scenes and prefabs under the old field names load into
    /// the renamed fields.
    /// </summary>
    [FormerlySerializedAs("natural20VisualsContainer")]
    [SerializeField] private RectTransform bonusVisualsContainer;
    [FormerlySerializedAs("natural20DoublePassText")]
    [SerializeField] private TextMeshProUGUI bonusPassText;
    [FormerlySerializedAs("natural20LabelText")]
    [SerializeField] private TextMeshProUGUI bonusLabelText;
    
    /// <summary>
    /// These colors are private and set in code, so they cannot be edited in the Inspector despite
    /// the header.
    /// </summary>
    [Header("Colors")]
    private Color pendingBackgroundColor = new Color(0.2f, 0.2f, 0.2f, 0.8f);
    private Color successBackgroundColor = new Color(0.2f, 0.5f, 0.2f, 0.9f);
    private Color failureBackgroundColor = new Color(0.5f, 0.2f, 0.2f, 0.9f);
    private Color checkmarkColor = new Color(0.4f, 1f, 0.4f, 1f);
    private Color failureColor = new Color(1f, 0.4f, 0.4f, 1f);
    private Color portraitPendingColor = new Color(1f, 1f, 1f, 0.5f);
    private Color portraitSuccessColor = Color.white;
    private Color portraitFailureColor = new Color(0.6f, 0.4f, 0.4f, 1f);

    /// <summary>
    /// Holds the looping pulse so it can be stopped; a loop of -1 never ends on its own.
    /// </summary>
    private Tween bonusAnimatedTextTween;
    
    /// <summary>
    /// Set before any visuals change, so HasResult already reports the new state while its
    /// animation is still running.
    /// </summary>
    public SlotState CurrentState { get; private set; } = SlotState.Pending;
    
    /// <summary>
    /// Whether this slot has been revealed with a result.
    /// </summary>
    public bool HasResult => CurrentState != SlotState.Pending;
    
    /// <summary>
    /// Sets the character portrait.
    /// </summary>
    public void SetPortrait(Sprite portrait)
    {
        if (portraitImage != null)
        {
            portraitImage.sprite = portrait;
            // A null sprite hides the whole portrait object rather than showing an empty image.
            portraitImage.gameObject.SetActive(portrait != null);
        }
    }
    
    private void Awake()
    {
        // Start in pending state
        SetState(SlotState.Pending, animate: false);
    }
    
    private void OnDisable()
    {
        // Stops the endless pulse while the slot is disabled; nothing restarts it when the slot is
        // enabled again, only a later SetState to BonusSuccess.
        bonusAnimatedTextTween?.Kill();
    }

    /// <summary>
    /// Sets the result state of this slot with optional animation.
    /// </summary>
    public void SetState(SlotState state, bool animate = true, string bonusLabel = null, string bonusPassText = null)
    {
        CurrentState = state;

        // Bonus text is written only for BonusSuccess; other states leave whatever text the bonus
        // labels already hold.
        if (state == SlotState.BonusSuccess)
        {
            ApplyBonusText(bonusLabel, bonusPassText);
        }
        
        if (animate)
        {
            float duration = 0.2f;
            AnimateToState(state, duration);
        }
        else
        {
            SetStateImmediate(state);
        }
    }

    private void ApplyBonusText(string label, string passText)
    {
        // A null argument keeps the existing label text, while an empty string clears it.
        if (bonusLabelText != null && label != null)
            bonusLabelText.text = label;
        if (bonusPassText != null && passText != null)
            bonusPassText.text = passText;
    }
    
    /// <summary>
    /// Animates the slot to the specified state.
    /// </summary>
    private void AnimateToState(SlotState state, float duration)
    {
        // Success and BonusSuccess share the same colors; only the icons shown differ between
        // them.
        Color backgroundColor = state switch
        {
            SlotState.Success => successBackgroundColor,
            SlotState.BonusSuccess => successBackgroundColor,
            SlotState.Failure => failureBackgroundColor,
            _ => pendingBackgroundColor
        };
        
        Color portraitColor = state switch
        {
            SlotState.Success => portraitSuccessColor,
            SlotState.BonusSuccess => portraitSuccessColor,
            SlotState.Failure => portraitFailureColor,
            _ => portraitPendingColor
        };
        
        if (portraitImage != null)
        {
            portraitImage.DOKill();
            portraitImage.DOColor(portraitColor, duration);
        }
        
        if (checkmarkImage != null)
        {
            // Killing earlier fades first matters: a hide fade still running from a previous state
            // would otherwise fire its callback and deactivate a checkmark that was just shown.
            checkmarkImage.DOKill();
            if (state == SlotState.Success)
            {
                checkmarkImage.gameObject.SetActive(true);
                // The checkmark starts with its own color at alpha 0 and fades to 1 over 0.2
                // seconds while scaling from 0 to 1 with an OutBack overshoot.
                checkmarkImage.color = new Color(checkmarkColor.r, checkmarkColor.g, checkmarkColor.b, 0f);
                checkmarkImage.DOFade(1f, duration);
                
                checkmarkImage.transform.DOKill();
                checkmarkImage.transform.localScale = Vector3.zero;
                checkmarkImage.transform.DOScale(1f, duration).SetEase(Ease.OutBack);
            }
            else
            {
                // Hiding takes half the time, 0.1 seconds, and the object is deactivated only
                // after the fade ends.
                checkmarkImage.DOFade(0f, duration * 0.5f)
                    .OnComplete(() => checkmarkImage.gameObject.SetActive(false));
            }
        }

        if (bonusVisualsContainer != null)
        {
            if (state == SlotState.BonusSuccess)
            {
                bonusVisualsContainer.gameObject.SetActive(true);
                bonusVisualsContainer.transform.DOKill();
                bonusVisualsContainer.transform.localScale = Vector3.zero;
                bonusVisualsContainer.transform.DOScale(Vector3.one, duration).SetEase(Ease.OutBack);
                // The container pops in with a scale animation while the pass text starts pulsing
                // inside it.
                StartBonusPulseTween();
            }
            else
            {
                // The pulse is stopped before the container is hidden so the endless tween does
                // not keep running on a hidden object.
                bonusAnimatedTextTween?.Kill();
                bonusVisualsContainer.gameObject.SetActive(false);
            }
        }
        
        // Animate failure image
        if (failureImage != null)
        {
            failureImage.DOKill();
            if (state == SlotState.Failure)
            {
                failureImage.gameObject.SetActive(true);
                failureImage.color = new Color(failureColor.r, failureColor.g, failureColor.b, 0f);
                failureImage.DOFade(1f, duration);
                
                failureImage.transform.DOKill();
                failureImage.transform.localScale = Vector3.zero;
                failureImage.transform.DOScale(1f, duration).SetEase(Ease.OutBack);
            }
            else
            {
                failureImage.DOFade(0f, duration * 0.5f)
                    .OnComplete(() => failureImage.gameObject.SetActive(false));
            }
        }
    }
    
    /// <summary>
    /// Sets the state immediately without animation.
    /// </summary>
    private void SetStateImmediate(SlotState state)
    {
        Color backgroundColor = state switch
        {
            SlotState.Success => successBackgroundColor,
            SlotState.BonusSuccess => successBackgroundColor,
            SlotState.Failure => failureBackgroundColor,
            _ => pendingBackgroundColor
        };
        
        Color portraitColor = state switch
        {
            SlotState.Success => portraitSuccessColor,
            SlotState.BonusSuccess => portraitSuccessColor,
            SlotState.Failure => portraitFailureColor,
            _ => portraitPendingColor
        };
        
        if (portraitImage != null)
        {
            portraitImage.color = portraitColor;
        }
        
        if (checkmarkImage != null)
        {
            // Without tweens, each icon's active flag, color and scale are set straight to their
            // final values, giving the same end result as the animated path.
            bool showCheck = state == SlotState.Success;
            checkmarkImage.gameObject.SetActive(showCheck);
            if (showCheck)
            {
                checkmarkImage.color = checkmarkColor;
                checkmarkImage.transform.localScale = Vector3.one;
            }
        }

        if (bonusVisualsContainer != null)
        {
            if (state == SlotState.BonusSuccess)
            {
                bonusVisualsContainer.gameObject.SetActive(true);
                bonusVisualsContainer.transform.localScale = Vector3.one;
                StartBonusPulseTween();
            }
            else
            {
                bonusAnimatedTextTween?.Kill();
                bonusVisualsContainer.gameObject.SetActive(false);
            }
        }

        if (failureImage != null)
        {
            bool showFailure = state == SlotState.Failure;
            failureImage.gameObject.SetActive(showFailure);
            if (showFailure)
            {
                failureImage.color = failureColor;
                failureImage.transform.localScale = Vector3.one;
            }
        }
    }
    
    /// <summary>
    /// Determines the appropriate state based on success/failure and bonus flags.
    /// </summary>
    public static SlotState GetStateForResult(bool success, bool hasBonus)
    {
        // Failure wins over the bonus flag: success false with hasBonus true still gives Failure.
        if (!success) return SlotState.Failure;
        return hasBonus ? SlotState.BonusSuccess : SlotState.Success;
    }
    
    private void StartBonusPulseTween()
    {
        if (bonusPassText == null)
        {
            return;
        }
        
        // Killing first stops pulses from stacking when this runs twice, and resetting the scale
        // to 1 drops any mid-pulse size left by the killed tween.
        bonusAnimatedTextTween?.Kill();
        bonusPassText.rectTransform.localScale = Vector3.one;
        // Scales from 1 to 1.35 in 0.45 seconds and yoyos back, so one full pulse takes 0.9
        // seconds and repeats forever.
        bonusAnimatedTextTween = bonusPassText.rectTransform.DOScale(1.35f, 0.45f)
            .SetEase(Ease.InOutSine)
            .SetLoops(-1, LoopType.Yoyo);
    }

    /// <summary>
    /// Clears the slot back to pending state.
    /// </summary>
    public void Clear()
    {
        // Immediate rather than animated, so a reused slot shows no result icons at once.
        SetState(SlotState.Pending, animate: false);
    }
    
    /// <summary>
    /// Plays a bump animation (used when a teammate gets revealed).
    /// </summary>
    public void PlayBumpAnimation(float bumpHeight = 15f, float duration = 0.25f)
    {
        // Completing running tweens on this transform first lets each bump start from a settled
        // position.
        transform.DOKill(true);
        // With y at 0, bumpHeight 15 and duration 0.25, the slot rises to 15 in 0.1 seconds, then
        // drops by 15 in 0.15 seconds with a bounce.
        transform.DOLocalMoveY(transform.localPosition.y + bumpHeight, duration * 0.4f)
            .SetEase(Ease.OutQuad)
            .OnComplete(() =>
            {
                // The drop starts from the position read when the rise ends, so the slot returns
                // to its start only if nothing else moved it meanwhile.
                transform.DOLocalMoveY(transform.localPosition.y - bumpHeight, duration * 0.6f)
                    .SetEase(Ease.OutBounce);
            });
    }
}
