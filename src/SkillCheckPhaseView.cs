using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Syretec;

/// <summary>
/// Central view class for all skill check phase UI animations.
/// This single component controls all animations shown during the skill check phase,
/// eliminating the need for separate animation controller classes.
/// </summary>
public class SkillCheckPhaseView : MonoBehaviour
{
    public enum SkillCheckPanelScreenPosition
    {
        MiddleScreen,
        TopScreen,
        OffScreenAbove,
    }

    private const float SkillCheckPanelMiddleAnchoredY = -97f;
    private const float SkillCheckPanelTopAnchoredY = 316f;
    private const float SkillCheckPanelOffScreenAboveAnchoredY = 1000f;

    [Header("Container")]
    [SerializeField] private RectTransform skillCheckPanel;

    [Header("Skill Check Info")]
    [SerializeField] private Image skillIconImage;
    [SerializeField] private TMP_Text skillNameText;
    [SerializeField] private TMP_Text difficultyClassText;
    [SerializeField] private TMP_Text requiredPassesText;

    [Header("Result Slots")]
    [SerializeField] private Transform resultSlotsContainer;

    private SkillCheckResultSlot[] resultSlots;
    /// <summary>
    /// Kept so a new move can kill the previous one; without it two DOAnchorPos tweens would fight
    /// over the same anchored position.
    /// </summary>
    private Tween skillCheckPanelPositionTween;

    /// <summary>
    /// Total number of result slot UI objects under the container (active or not).
    /// </summary>
    public int TotalSlotCount
    {
        // Lazy collection lets callers read this before Awake has run, for example from another
        // component's Awake.
        get
        {
            EnsureSlotsCollected();
            return resultSlots == null ? 0 : resultSlots.Length;
        }
    }

    private void Awake()
    {
        CollectResultSlots();
    }

    /// <summary>
    /// Animates <see cref="skillCheckPanel"/> anchored Y to a preset: middle (−97), top (316), or
    /// <see cref="SkillCheckPanelScreenPosition.OffScreenAbove"/> (1000) for placement above the viewport.
    /// When <paramref name="duration"/> is at most 0.001f, sets anchored position immediately.
    /// </summary>
    public void SetSkillCheckPanelScreenPosition(
        SkillCheckPanelScreenPosition screenPosition,
        float duration,
        Ease ease = Ease.OutSine)
    {
        if (skillCheckPanel == null)
            return;

        float anchoredY;
        switch (screenPosition)
        {
            case SkillCheckPanelScreenPosition.TopScreen:
                anchoredY = SkillCheckPanelTopAnchoredY;
                break;
            case SkillCheckPanelScreenPosition.OffScreenAbove:
                anchoredY = SkillCheckPanelOffScreenAboveAnchoredY;
                break;
            // Any value not listed, MiddleScreen included, falls back to the middle position.
            default:
                anchoredY = SkillCheckPanelMiddleAnchoredY;
                break;
        }

        Vector2 targetPos = new Vector2(0f, anchoredY);

        // Killed before the instant branch too, so a running tween cannot overwrite the position
        // that is set directly below.
        skillCheckPanelPositionTween?.Kill();

        // Durations of zero or near zero snap instead of creating a tween that would finish on the
        // next frame.
        if (duration <= 0.001f)
        {
            skillCheckPanel.anchoredPosition = targetPos;
            return;
        }

        skillCheckPanelPositionTween = skillCheckPanel.DOAnchorPos(targetPos, duration).SetEase(ease);
    }
    
    /// <summary>
    /// Collects references to child result slots.
    /// </summary>
    private void CollectResultSlots()
    {
        // Slots are searched under the container when one is assigned, otherwise anywhere under
        // this view; inactive children are included, so hidden slots still count and can be
        // reactivated.
        if (resultSlotsContainer != null)
        {
            resultSlots = resultSlotsContainer.GetComponentsInChildren<SkillCheckResultSlot>(true);
        }
        else
        {
            resultSlots = GetComponentsInChildren<SkillCheckResultSlot>(true);
        }
    }
    
    private void EnsureSlotsCollected()
    {
        // Only a null array triggers collection; an empty array from a container with no slots is
        // kept and never searched again.
        if (resultSlots == null)
            CollectResultSlots();
    }
    
    #region Skill Check Info Display
    
    /// <summary>
    /// Sets the displayed skill name.
    /// </summary>
    public void SetSkillName(string text)
    {
        if (skillNameText != null)
        {
            skillNameText.text = text;
        }
    }

    /// <summary>
    /// Displays the skill portrait for the current check (hidden when no sprite).
    /// </summary>
    public void SetSkillIcon(Sprite icon)
    {
        if (skillIconImage == null) return;
        skillIconImage.sprite = icon;
        // A null sprite hides the image rather than drawing an empty white box.
        skillIconImage.enabled = icon != null;
    }

    public void HideSkillIcon()
    {
        if (skillIconImage != null)
            skillIconImage.enabled = false;
    }
    
    /// <summary>
    /// Sets the displayed difficulty class.
    /// </summary>
    public void SetDifficultyClassText(string text)
    {
        if (difficultyClassText != null)
        {
            difficultyClassText.text = text;
        }
    }
    
    /// <summary>
    /// Sets the required passes text.
    /// </summary>
    public void SetRequiredPassesText(string text)
    {
        if (requiredPassesText != null)
        {
            requiredPassesText.text = text;
        }
    }
    
    /// <summary>
    /// Plays a punch scale animation on the required passes text.
    /// </summary>
    public void PunchScaleRequiredPassesText()
    {
        if (requiredPassesText == null) return;
        
        // Completing the earlier punch first returns the scale to its end value, and the scale is
        // then reset to one, so repeated punches never accumulate growth.
        requiredPassesText.transform.DOKill(true);
        requiredPassesText.transform.localScale = Vector3.one;
        requiredPassesText.transform.DOPunchScale(Vector3.one * 0.2f, 0.3f, 5, 0.5f);
    }
    
    #endregion
    
    #region Result Slots
    
    /// <summary>
    /// Activates the specified number of result slots and deactivates the rest.
    /// </summary>
    public void ActivateSlots(int count)
    {
        EnsureSlotsCollected();
        if (resultSlots == null) return;
        
        // Slots at or past count are deactivated; a count of zero or less hides them all, and a
        // count larger than the slot total activates every slot without error.
        for (int i = 0; i < resultSlots.Length; i++)
        {
            // Entries can be null if a slot object was destroyed after collection.
            if (resultSlots[i] == null) continue;
            
            bool shouldActivate = i < count;
            resultSlots[i].gameObject.SetActive(shouldActivate);
            
            if (shouldActivate)
            {
                // Activated slots are reset to pending so results from a previous check do not
                // carry over.
                resultSlots[i].Clear();
            }
        }
    }
    
    /// <summary>
    /// Gets the result slot at the specified index.
    /// </summary>
    public SkillCheckResultSlot GetResultSlot(int index)
    {
        EnsureSlotsCollected();
        // Out-of-range indexes return null instead of throwing, so callers must check the result.
        if (resultSlots == null || index < 0 || index >= resultSlots.Length)
            return null;
        return resultSlots[index];
    }
    
    /// <summary>
    /// Deactivates all result slots.
    /// </summary>
    public void DeactivateAllSlots()
    {
        EnsureSlotsCollected();
        if (resultSlots == null) return;
        
        foreach (var slot in resultSlots)
        {
            if (slot != null)
            {
                slot.Clear();
                slot.gameObject.SetActive(false);
            }
        }
    }
    
    #endregion
    
    #region Success/Failure Animations
    
    /// <summary>
    /// Flashes the panel green (success) or red (failure).
    /// </summary>
    public void FlashPanelColor(bool success, float flashAlpha = 0.3f)
    {
        if (skillCheckPanel == null) return;
        
        Color flashColor = success ? 
            new Color(0.2f, 0.8f, 0.2f, flashAlpha) : 
            new Color(0.8f, 0.2f, 0.2f, flashAlpha);
        
        var panelImage = skillCheckPanel.GetComponent<Image>();
        if (panelImage != null)
        {
            // The color is captured after any running flash is still applied, so a flash started
            // mid-flash returns to the partly tinted color, not the resting one.
            var originalColor = panelImage.color;
            panelImage.DOKill();
            // 0.15s toward the tint, then 0.4s back to the captured color.
            panelImage.DOColor(flashColor, 0.15f)
                .OnComplete(() => panelImage.DOColor(originalColor, 0.4f));
        }
    }
    
    /// <summary>
    /// Shows the final result on the skill check panel.
    /// </summary>
    public void ShowFinalResult(bool success)
    {
        if (requiredPassesText != null)
        {
            // Overwrites the pass count with the localized result, so SetRequiredPassesText has to
            // be called again before the next check.
            requiredPassesText.text = success ? 
                $"<color=#4CAF50>{Localization.T("skillCheck.success")}</color>" : 
                $"<color=#F44336>{Localization.T("skillCheck.failure")}</color>";
            
            PunchScaleRequiredPassesText();
        }

        FlashPanelColor(success, 0.4f);
    }
    
    #endregion
    
    #region Panel Visibility
    
    /// <summary>
    /// Shows or hides the skill check panel.
    /// </summary>
    public void SetPanelActive(bool active)
    {
        if (skillCheckPanel != null)
        {
            skillCheckPanel.gameObject.SetActive(active);
        }
    }
    
    /// <summary>
    /// Fades out the skill check panel.
    /// </summary>
    public void FadeOutPanel(float duration)
    {
        if (skillCheckPanel == null) return;
        
        if (duration > 0)
        {
            // Without a CanvasGroup there is nothing to fade, so the panel is hidden at once. The
            // alpha is not restored here, so whoever shows the panel again has to reset it.
            var canvasGroup = skillCheckPanel.GetComponent<CanvasGroup>();
            if (canvasGroup != null)
            {
                canvasGroup.DOFade(0f, duration)
                    .OnComplete(() => skillCheckPanel.gameObject.SetActive(false));
            }
            else
            {
                skillCheckPanel.gameObject.SetActive(false);
            }
        }
        else
        {
            skillCheckPanel.gameObject.SetActive(false);
        }
    }
    
    #endregion
}
