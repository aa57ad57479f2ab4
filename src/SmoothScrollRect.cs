using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using DG.Tweening;

/// <summary>
/// Custom ScrollRect that smoothly animates scroll position
/// during scrolls and transitions, providing a smooth UI experience.
/// </summary>
public class SmoothScrollRect : ScrollRect
{
    public bool SmoothScrollingEnabled = true;
    public float SmoothTimeScrollWheel = 0.08f;
    public float SmoothTimeSelectableNavigation = 0.2f;
    
    public override void OnScroll(PointerEventData data)
    {
        if (!this.IsActive())
        {
            return;
        }
        
        if (SmoothScrollingEnabled)
        {
            // The base class moves the content instantly. The target is read from the result, then
            // the old position is restored so the tween can animate from it.
            Vector2 originalValue = normalizedPosition;
            base.OnScroll(data);
            Vector2 targetPosition = normalizedPosition;
            normalizedPosition = originalValue;
            SmoothScrollToPosition(targetPosition, SmoothTimeScrollWheel);
        }
        else
        {
            base.OnScroll(data);
        }
    }
    
    /// <summary>
    /// Smoothly scrolls to a specific position using DOTween
    /// </summary>
    /// <param name="targetPosition">The target normalized position (0-1, 0-1)</param>
    /// <param name="smoothTime">The duration of the smooth scroll</param>
    public void SmoothScrollToPosition(Vector2 targetPosition, float smoothTime)
    {
        if (!SmoothScrollingEnabled)
        {
            normalizedPosition = targetPosition;
            return;
        }
        
        // Kill any existing tweens on this scroll rect
        this.DOKill(false);
        
        this.DONormalizedPos(targetPosition, smoothTime)
            .SetUpdate(true); // Use unscaled time to work even when game is paused
    }
    
    /// <summary>
    /// Smoothly scrolls to a target vertical position (0-1)
    /// </summary>
    public void SmoothScrollToVerticalPosition(float targetVerticalPosition, float smoothTime)
    {
        // Vertical targets are clamped to the range 0 to 1; the current horizontal position is
        // kept.
        targetVerticalPosition = Mathf.Clamp01(targetVerticalPosition);
        SmoothScrollToPosition(new Vector2(horizontalNormalizedPosition, targetVerticalPosition), smoothTime);
    }
}
