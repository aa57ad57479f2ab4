using System.Collections.Generic;
using DG.Tweening;
using Syretec;
using UnityEngine;

/// <summary>
/// Target map housing the game's <see cref="DiceTargetZone"/>s. The zone layouts themselves are
/// authored as <see cref="TargetZoneLayout"/> children of this map; only one randomly-chosen layout
/// is brought up with fresh randomized content via <see cref="PrepareRandomLayout"/>.
/// <see cref="Zones"/> resolves to the active layout (empty until one is prepared). Each regular
/// zone's content (name, color, modifiers) is re-randomized through
/// <see cref="BCCDiceTargetZones.PickRandomZones"/>, while the golden zone keeps its fixed definition.
/// </summary>
public class TargetZoneMap : MonoBehaviour
{
    [SerializeField]
    private List<TargetZoneLayout> layouts = new List<TargetZoneLayout>();

    private Vector3 initialLocalPosition;
    private Tween slideTween;
    private TargetZoneLayout activeLayout;

    private void Awake()
    {
        // Captured once in Awake; every slide goes back to this resting spot.
        initialLocalPosition = transform.localPosition;
    }

    /// <summary>
    /// Builds a new list on each access; loops should read it once.
    /// </summary>
    public IReadOnlyList<DiceTargetZone> Zones => activeLayout != null
        ? activeLayout.GetAllZones()
        : new List<DiceTargetZone>();

    public void Show()
    {
        gameObject.SetActive(true);

        if (activeLayout != null)
            activeLayout.gameObject.SetActive(true);
    }

    public void Hide()
    {
        if (activeLayout != null)
            activeLayout.gameObject.SetActive(false);

        gameObject.SetActive(false);
    }

    public void SlideOnScreenFromBelow(float duration = 1f)
    {
        // Killing the previous tween stops a running slide-off from hiding the map partway through
        // this slide-on.
        slideTween?.Kill();

        Vector3 hiddenLocalPosition = GetHiddenLocalPosition();
        Show();

        // The map starts below the screen even when the duration is zero, and is then placed at
        // rest.
        transform.localPosition = hiddenLocalPosition;

        if (duration <= 0f)
        {
            transform.localPosition = initialLocalPosition;
            return;
        }

        slideTween = transform
            .DOLocalMove(initialLocalPosition, duration)
            .SetEase(Ease.OutBack)
            .OnComplete(() => slideTween = null);

        SoundEffectManager.Instance?.PlaySound(
            SoundEffectCommon.UI_Doors_Target_Map_Slide.ToSoundEffectKey(),
            1f, 1.6f);
    }

    public void SlideOffScreenAndHide(float duration = 1f)
    {
        slideTween?.Kill();

        Vector3 hiddenLocalPosition = GetHiddenLocalPosition();

        if (duration <= 0f)
        {
            transform.localPosition = hiddenLocalPosition;
            Hide();
            // The hidden map goes back to its resting spot so the next Show without a slide
            // appears in place.
            transform.localPosition = initialLocalPosition;
            return;
        }

        slideTween = transform
            .DOLocalMove(hiddenLocalPosition, duration)
            .SetEase(Ease.InCubic)
            .OnComplete(() =>
            {
                slideTween = null;
                Hide();
                transform.localPosition = initialLocalPosition;
            });

        SoundEffectManager.Instance?.PlaySound(
            SoundEffectCommon.UI_Doors_Target_Map_Slide.ToSoundEffectKey(),
            1f, 1.2f);
    }

    private Vector3 GetHiddenLocalPosition()
    {
        // "Below" is 25 units along local -Z from the resting position.
        return initialLocalPosition + Vector3.forward * -25f;
    }

    /// <summary>
    /// Picks one of the configured <see cref="layouts"/> at random (every other layout is hidden) and
    /// re-randomizes its regular zones' names, colors, and modifiers. Call once per round so each round
    /// gets different content.
    /// </summary>
    public void PrepareRandomLayout()
    {
        // Every layout is hidden first, so even with no layouts nothing stale stays visible.
        foreach (TargetZoneLayout layout in layouts)
            layout.gameObject.SetActive(false);

        if (layouts.Count == 0)
        {
            Debug.LogWarning("[TargetZoneMap] No layouts configured");
            return;
        }

        int activeIndex = UnityEngine.Random.Range(0, layouts.Count);
        activeLayout = layouts[activeIndex];
        // Zones are found again on each prepare so that zones added to the layout since the last
        // round are included.
        activeLayout.DiscoverZones();

        List<BCCDiceTargetZones.ZoneDefinition> selectedDefinitions = BCCDiceTargetZones.PickRandomZones(activeLayout.RegularZones.Count);

        // When fewer definitions come back than there are zones, the extra zones keep their
        // previous content.
        for (int i = 0; i < activeLayout.RegularZones.Count && i < selectedDefinitions.Count; i++)
        {
            BCCDiceTargetZones.ZoneDefinition definition = selectedDefinitions[i];
            activeLayout.RegularZones[i].Configure(definition.NameKey, definition.Color, definition.Modifiers);
        }

        if (activeLayout.GoldenZone != null)
        {
            BCCDiceTargetZones.ZoneDefinition goldenDefinition = BCCDiceTargetZones.GoldenZone;
            activeLayout.GoldenZone.Configure(goldenDefinition.NameKey, goldenDefinition.Color, goldenDefinition.Modifiers);
        }

        Debug.Log($"[TargetZoneMap] Prepared layout {activeIndex} with {selectedDefinitions.Count} regular zones + golden zone");
    }

    // Spatial lookup rather than physics trigger events.
    public DiceTargetZone GetZoneForPosition(Vector3 worldPosition)
    {
        foreach (DiceTargetZone zone in Zones)
        {
            if (zone.ContainsPosition(worldPosition))
                return zone;
        }

        return null;
    }

    public DiceTargetZone GetZoneForDice(DeterministicDice dice)
    {
        if (dice == null)
            return null;

        return GetZoneForPosition(dice.transform.position);
    }
}
