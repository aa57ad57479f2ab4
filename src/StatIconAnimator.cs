using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using System;
using System.Collections;
using Syretec;

/// <summary>
/// Animates stat icons flying from a 3D point to target UI elements in a Canvas overlay.
/// </summary>
public class StatIconAnimator : MonoBehaviour
{
    /// <summary>
    /// The whole burst lasts about countPerStat × delayBetweenIcons per stat plus delayBetweenStats
    /// after each stat, e.g. 3 icons gives 3 × 0.15 + 0.3 = 0.75 s per stat before the last flight
    /// ends.
    /// </summary>
    [Header("Timing")]
    // Key pacing knobs. Designers tune these when the beat feels rushed or sluggish.
    [SerializeField] private float iconFlightDuration = 0.6f;
    [SerializeField] private float delayBetweenIcons = 0.15f;
    [SerializeField] private float delayBetweenStats = 0.3f;
    /// <summary>
    /// Arc height is in the container's local units and is added to the midpoint of the straight
    /// path, so short flights bend more steeply than long ones.
    /// </summary>
    [SerializeField] private float arcHeight = 80f;

    [Header("Icon Size")]
    // Secondary visual tuning: how large the temporary UI icon appears while in flight.
    [SerializeField] private float iconSize = 64f;
    
    private Canvas parentCanvas;
    private RectTransform animationContainer;
    /// <summary>
    /// Upward drift in local units applied during the optional focus phase before the flight
    /// begins.
    /// </summary>
    private const float InitialFocusVerticalDrift = 20f;
    
    /// <summary>
    /// The container is created once and reused, and parentCanvas must resolve before it is built
    /// because it is parented under that canvas.
    /// </summary>
    private void EnsureInitialized()
    {
        if (parentCanvas == null)
        {
            // Resolve the parent canvas lazily so the animator can be dropped into
            // an existing UI scene without extra wiring.
            parentCanvas = GetComponentInParent<Canvas>();
        }
        
        if (animationContainer == null)
        {
            // Temporary icons live under a dedicated overlay container so we never
            // parent flight objects directly into the source card hierarchy.
            GameObject container = new GameObject("StatIconAnimationContainer");
            // Anchors stretched to the full canvas with zero offsets make the container cover the
            // canvas, so local points map one to one onto canvas space.
            animationContainer = container.AddComponent<RectTransform>();
            animationContainer.SetParent(parentCanvas.transform, false);
            animationContainer.anchorMin = Vector2.zero;
            animationContainer.anchorMax = Vector2.one;
            animationContainer.offsetMin = Vector2.zero;
            animationContainer.offsetMax = Vector2.zero;
            
            // The overlay never blocks raycasts, so clicks still reach the UI underneath while
            // icons are in flight.
            CanvasGroup cg = container.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            cg.interactable = false;
        }
    }
    
    private Sprite GetIconForStat(CharacterStat stat)
    {
        // Keep the icon source centralized so this animator does not need to know
        // about addressable loading details.
        return StatIconAddressableService.Instance.GetIcon(stat);
    }
    
    /// <summary>
    /// Animate all base stats from a world position to target UI elements.
    /// Each stat gets countPerStat icons flying to the corresponding target.
    /// </summary>
    public IEnumerator AnimateBaseStats(Vector3 worldSourcePosition, Camera sourceCamera, 
        Func<CharacterStat, RectTransform> getTargetRectForStat,
        int countPerStat,
        Action<CharacterStat> onIconArrived = null,
        float iconSizeScalar = 1f,
        float initialFocusDuration = 0f)
    {
        EnsureInitialized();
        
        // Stats are visited in enum declaration order, which fixes the order the icons launch in.
        CharacterStat[] stats = (CharacterStat[])Enum.GetValues(typeof(CharacterStat));
        
        foreach (CharacterStat stat in stats)
        {
            Sprite icon = GetIconForStat(stat);
            // A stat with no icon or no target is skipped without the delayBetweenStats wait, so
            // missing stats do not add dead time.
            if (icon == null) continue;
            
            RectTransform targetRect = getTargetRectForStat?.Invoke(stat);
            if (targetRect == null) continue;
            
            // A countPerStat of zero or less launches nothing for the stat, yet the
            // delayBetweenStats wait below still runs.
            for (int i = 0; i < countPerStat; i++)
            {
                // Each icon launches independently so multiple stats can be active at
                // once, while small inter-icon delays keep the burst readable.
                LaunchIcon(icon, worldSourcePosition, sourceCamera, targetRect, stat, onIconArrived, null, iconSizeScalar, initialFocusDuration);
                yield return new WaitForSeconds(delayBetweenIcons);
            }
            
            yield return new WaitForSeconds(delayBetweenStats);
        }
    }
    
    /// <summary>
    /// Animate zone-granted stat modifiers from a zone's world position to targets.
    /// Icons are tinted green for positive modifiers, red for negative.
    /// </summary>
    public IEnumerator AnimateZoneModifiers(
        DiceTargetZone zone,
        Camera sourceCamera,
        Func<CharacterStat, RectTransform> getTargetRectForStat,
        Action<CharacterStat, int> onModifierIconArrived = null,
        float iconSizeScalar = 1f,
        float initialFocusDuration = 0f)
    {
        // Initialization runs before the null check, so the container exists even when no zone is
        // given.
        EnsureInitialized();
        
        if (zone == null) yield break;
        
        foreach (var modifier in zone.StatModifiers)
        {
            Sprite icon = GetIconForStat(modifier.Stat);
            if (icon == null) continue;
            
            RectTransform targetRect = getTargetRectForStat?.Invoke(modifier.Stat);
            if (targetRect == null) continue;
            
            // Keep burst sources stable for multi-icon animations so all launches
            // originate from the same emitter anchor.
            Vector3 worldSourcePosition = zone.GetWorldSpawnPositionForModifierStat(modifier.Stat);
            // Each modifier point gets its own icon, e.g. an Amount of -3 sends three red icons
            // and reports -1 three times; an Amount of zero sends none.
            int absAmount = Mathf.Abs(modifier.Amount);
            bool isPositive = modifier.Amount > 0;
            DiceTargetZoneStatModifierEntry modifierEntry = zone.GetStatModifierEntryForStat(modifier.Stat);
            
            for (int i = 0; i < absAmount; i++)
            {
                // The zone entry pulses once per icon, so the pulse count matches the number of
                // icons sent.
                modifierEntry?.PulseScale(0.7f, 0.4f);
                
                // Sign-based tinting makes zone effects readable without requiring
                // the player to inspect per-icon amounts during rapid beats.
                Color iconColor = isPositive 
                    ? new Color(0.3f, 1f, 0.3f, 1f) 
                    : new Color(1f, 0.3f, 0.3f, 1f);
                
                // The arrival callback reports one unit at a time with the modifier's sign, so
                // receivers can increment displays per icon.
                LaunchIcon(icon, worldSourcePosition, sourceCamera, targetRect, modifier.Stat, 
                    arrivedStat => onModifierIconArrived?.Invoke(arrivedStat, isPositive ? 1 : -1),
                    iconColor, iconSizeScalar, initialFocusDuration);
                
                yield return new WaitForSeconds(delayBetweenIcons);
            }
            
            yield return new WaitForSeconds(delayBetweenStats);
        }
    }
    
    private GameObject CreateStatIcon(Sprite sprite, Color? tint = null, float iconSizeScalar = 1f)
    {
        // Build a minimal UI image for each flight.
        GameObject iconObj = new GameObject("StatIcon", typeof(RectTransform), typeof(Image));
        
        RectTransform rect = iconObj.GetComponent<RectTransform>();
        float scaledIconSize = iconSize * iconSizeScalar;
        rect.sizeDelta = new Vector2(scaledIconSize, scaledIconSize);
        
        Image image = iconObj.GetComponent<Image>();
        image.sprite = sprite;
        // The icon is not a raycast target, so flying icons never capture input.
        image.raycastTarget = false;
        
        if (tint.HasValue)
        {
            image.color = tint.Value;
        }
        
        iconObj.transform.SetParent(animationContainer, false);
        return iconObj;
    }
    
    private void LaunchIcon(Sprite icon, Vector3 worldSourcePosition, Camera sourceCamera, 
        RectTransform targetRect, CharacterStat stat, Action<CharacterStat> onArrived,
        Color? tint = null, float iconSizeScalar = 1f,
        float initialFocusDuration = 0f)
    {
        GameObject iconObj = CreateStatIcon(icon, tint, iconSizeScalar);
        RectTransform iconRect = iconObj.GetComponent<RectTransform>();
        
        // Convert 3D world position to local overlay space before tweening because
        // all icons are animated as UI rects.
        Vector2 screenPoint = sourceCamera.WorldToScreenPoint(worldSourcePosition);
        Vector2 localPoint;
        // parentCanvas.worldCamera is null on a Screen Space Overlay canvas, and that is the value
        // this conversion expects for overlay mode.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            animationContainer, screenPoint, parentCanvas.worldCamera, out localPoint);
        
        // Tiny randomization makes bursts feel organic without changing beat
        // timing or destination readability.
        localPoint += new Vector2(UnityEngine.Random.Range(-15f, 15f), UnityEngine.Random.Range(-10f, 10f));
        
        // Random jitter of up to ±15 x and ±10 y spreads icons that share the same source.
        iconRect.anchoredPosition = localPoint;

        // With a focus phase, the flight starts at the drift end point instead of the launch
        // point, so the whole trip takes initialFocusDuration + iconFlightDuration.
        if (initialFocusDuration > 0f)
        {
            // Launches can optionally drift upward around the source before flight to
            // emphasize where the effect is being emitted from.
            Vector2 driftEnd = localPoint + (Vector2.up * InitialFocusVerticalDrift);
            iconRect
                .DOAnchorPos(driftEnd, initialFocusDuration)
                .SetEase(Ease.OutQuad)
                .OnComplete(() => BeginFlight(iconObj, iconRect, targetRect, driftEnd, onArrived, stat));
            return;
        }

        BeginFlight(iconObj, iconRect, targetRect, localPoint, onArrived, stat);
    }

    private void BeginFlight(
        GameObject iconObj,
        RectTransform iconRect,
        RectTransform targetRect,
        Vector2 flightStart,
        Action<CharacterStat> onArrived,
        CharacterStat stat)
    {
        // The target position is read when the flight starts, not when the icon launches, so a
        // target that moves during the focus drift is still hit.
        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Confirmations_Slide_Scrape.ToSoundEffectKey(), 0.4f, 1.3f);
        
        Vector2 targetScreen = RectTransformUtility.WorldToScreenPoint(
            parentCanvas.worldCamera, targetRect.position);
        Vector2 targetLocal;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            animationContainer, targetScreen, parentCanvas.worldCamera, out targetLocal);
        
        // Compute arc midpoint
        Vector2 midpoint = (flightStart + targetLocal) / 2f + Vector2.up * arcHeight;
        
        // Arc flight: start → midpoint → target
        Vector3[] pathPoints = new Vector3[]
        {
            new Vector3(midpoint.x, midpoint.y, 0),
            new Vector3(targetLocal.x, targetLocal.y, 0)
        };
        
        // Position, arc flight
        iconRect
            .DOLocalPath(pathPoints, iconFlightDuration, PathType.CatmullRom)
            .SetEase(Ease.InOutQuad)
            .OnComplete(() =>
            {
                // The callback fires before the icon is destroyed, at path completion; icons
                // removed by ClearAllIcons never report arrival.
                onArrived?.Invoke(stat);
                Destroy(iconObj);
            });
        
        // Scale: shrink from enlarged to half size during the flight
        iconRect
            .DOScale(Vector3.one * 0.5f, iconFlightDuration)
            .From(Vector3.one * 1.2f)
            .SetEase(Ease.InQuad);
    }
    /// <summary>
    /// Launch a single icon from a world position to a target rect.
    /// Useful for single-stat animations like terrain modifiers.
    /// </summary>
    public void LaunchSingleIcon(Sprite icon, Vector3 worldSourcePosition, Camera sourceCamera, 
        RectTransform targetRect, Color? tint = null, float iconSizeScalar = 1f, float initialFocusDuration = 0f)
    {
        EnsureInitialized();
        
        if (icon == null || targetRect == null) return;
        
        // Health is passed only because the parameter needs a stat; with no callback the stat is
        // never read.
        LaunchIcon(icon, worldSourcePosition, sourceCamera, targetRect, CharacterStat.Health, null, tint, iconSizeScalar, initialFocusDuration);
    }
    
    /// <summary>
    /// Clear all active animation icons immediately.
    /// </summary>
    public void ClearAllIcons()
    {
        // Only icons already parented are removed; tweens still driving them are not killed here.
        if (animationContainer == null) return;
        
        foreach (Transform child in animationContainer)
        {
            Destroy(child.gameObject);
        }
    }
}
