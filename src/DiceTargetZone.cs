/*
 * Tints a floor zone's mesh, sprite and name label with a configured color, lays out a row of
 * stat-modifier entries from its modifier list, and tests whether a world position or die falls
 * within its collider's horizontal footprint. Configure replaces the name, color and modifiers and
 * then rebuilds the visuals, and Start rebuilds them again from whatever values are set by then.
 * Golden zones build no entries: they relabel one existing child entry with an all-stats bonus.
 * The pulse tween is shared state, so each new pulse and OnDisable kill the running one.
 */
using DG.Tweening;
using Syretec;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// A floor zone that grants its stat modifiers to dice landing in it.
/// </summary>
public class DiceTargetZone : MonoBehaviour
{
    [SerializeField] private bool isGoldenZone;
    private string zoneNameKey;
    private Color zoneColor = Color.white;
    private List<StatModifier> statModifiers = new();

    [Header("Visuals")]
    [SerializeField] private MeshRenderer zoneMeshRenderer;
    [SerializeField] private SpriteRenderer zoneSpriteRenderer;
    [SerializeField] private TextMeshPro zoneNameLabel;
    [SerializeField] private Collider zoneCollider;

    [Header("Stat Modifier UI")]
    [SerializeField] private DiceTargetZoneStatModifierEntry statModifierEntryPrefab;
    [SerializeField] private Transform statModifierContainer;
    [SerializeField] private SpriteRenderer statsBackgroundSprite;
    [SerializeField] private SpriteRenderer statsBackgroundShadowSprite;

    private readonly List<DiceTargetZoneStatModifierEntry> activeStatModifierEntries = new();

    public bool IsGoldenZone => isGoldenZone;
    public string ZoneNameKey => zoneNameKey;
    public Color ZoneColor => zoneColor;
    public IReadOnlyList<StatModifier> StatModifiers => statModifiers;

    public void Configure(string nameKey, Color color, List<StatModifier> modifiers)
    {
        zoneNameKey = nameKey;
        zoneColor = color;
        // The caller's list is copied, so later edits to that list do not reach the zone.
        statModifiers = new List<StatModifier>(modifiers);
        ApplyVisuals();
    }

    private void Start()
    {
        ApplyVisuals();
    }

    private Vector3 spriteRendererInitialScale = Vector3.one;

    private void Awake()
    {
        if (zoneSpriteRenderer != null)
        {
            // The pulse always restarts from and returns to this captured scale, so a pulse cut
            // off midway cannot leave a drifted scale as the new base.
            spriteRendererInitialScale = zoneSpriteRenderer.transform.localScale;
        }
    }

    private void OnDisable()
    {
        pulsateTween?.Kill();
    }

    private void ApplyVisuals()
    {
        if (zoneMeshRenderer != null)
        {
            // Renderer.material gives this renderer its own material instance, so the tint does
            // not spread to other renderers sharing the material.
            zoneMeshRenderer.material.color = zoneColor;
        }

        if (zoneSpriteRenderer != null)
        {
            zoneSpriteRenderer.color = zoneColor;
        }

        if (zoneNameLabel != null)
        {
            zoneNameLabel.text = Localization.T(zoneNameKey);
        }

        RefreshStatModifierVisuals();
    }

    /// <summary>
    /// Whether the dice's projected XZ center lies within this zone's collider footprint.
    /// </summary>
    public bool ContainsPosition(Vector3 worldPosition)
    {
        if (zoneCollider == null)
        {
            return false;
        }

        // Sampling at the collider's center height makes the check depend only on X and Z,
        // whatever the die's height.
        var sampled = new Vector3(worldPosition.x, zoneCollider.bounds.center.y, worldPosition.z);
        var closest = zoneCollider.ClosestPoint(sampled);
        // A point inside the collider is its own closest point (distance 0), and up to 0.6 units
        // past the edge still counts: a die centered 0.5 outside is in, one 0.7 outside is not.
        return Vector2.Distance(new Vector2(sampled.x, sampled.z), new Vector2(closest.x, closest.z)) <= 0.6f;
    }

    public bool ContainsDice(DeterministicDice dice)
    {
        if (dice == null)
        {
            return false;
        }

        return ContainsPosition(dice.transform.position);
    }

    private Tween pulsateTween;
    public void PulsateVisualsAndSFXForApplyingStats()
    {
        if (zoneSpriteRenderer == null)
        {
            return;
        }
        // Kill the previous one. Otherwise concurrent multiple tweens rubber band it, causing the final scale to be bizarre
        pulsateTween?.Kill();

        var t = zoneSpriteRenderer.transform;
        // Resetting before the new sequence keeps a killed tween's mid-pulse scale from becoming
        // the start of the next one.
        t.localScale = spriteRendererInitialScale;
        // Each loop grows by 5% over 0.15 s and shrinks back over 0.15 s; three loops take 0.9 s
        // and end at the initial scale.
        pulsateTween = DOTween.Sequence()
            .Append(t.DOScale(spriteRendererInitialScale * 1.05f, 0.15f).SetEase(Ease.InOutSine))
            .Append(t.DOScale(spriteRendererInitialScale, 0.15f).SetEase(Ease.InOutSine))
            .SetLoops(3);

        SoundEffectManager.Instance?.PlaySound(SoundEffectCommon.UI_Confirmations_Reward_1.ToSoundEffectKey());
    }

    private void RefreshStatModifierVisuals()
    {
        // Golden zones return before any entries are cleared or instantiated, so they rely on an
        // entry already placed under the container.
        if (isGoldenZone)
        {
            ApplyGoldenEntryLabel();
            return;
        }

        if (statModifierContainer == null || statModifierEntryPrefab == null)
        {
            return;
        }

        // Clearing first keeps repeated Configure and Start calls from stacking duplicate entries.
        ClearStatModifierEntries();
        foreach (var modifier in statModifiers)
        {
            DiceTargetZoneStatModifierEntry entry = Instantiate(statModifierEntryPrefab, statModifierContainer, false);
            var icon = StatIconAddressableService.Instance.GetIcon(modifier.Stat);
            entry.Configure(modifier.Stat, icon, modifier.Amount);
            activeStatModifierEntries.Add(entry);
        }

        ApplyCenteredHorizontalEntryLayout();
        RefreshStatsBackgroundWidth();
    }

    /// <summary>
    /// Finds the first entry under the container, including inactive ones.
    /// </summary>
    private DiceTargetZoneStatModifierEntry GoldenEntry => statModifierContainer == null
        ? null
        : statModifierContainer.GetComponentInChildren<DiceTargetZoneStatModifierEntry>(true);

    private void ApplyGoldenEntryLabel()
    {
        DiceTargetZoneStatModifierEntry entry = GoldenEntry;
        if (entry == null)
        {
            return;
        }

        // Uses the first modifier's amount, or 1 when the zone has no modifiers.
        entry.ShowAllStatsBonus(statModifiers.Count > 0 ? statModifiers[0].Amount : 1);
    }

    private void ApplyCenteredHorizontalEntryLayout()
    {
        int count = activeStatModifierEntries.Count;
        if (count == 0)
        {
            return;
        }

        // Entries sit 0.25 apart, centered on the container: with 3 entries the offset is 2 × 0.25
        // × 0.5 = 0.25, giving x = -0.25, 0 and 0.25.
        float centerOffset = (count - 1) * 0.25f * .5f;
        for (int index = 0; index < count; index++)
        {
            DiceTargetZoneStatModifierEntry entry = activeStatModifierEntries[index];
            if (entry == null)
            {
                continue;
            }

            float localX = -centerOffset + (index * 0.25f);
            entry.transform.localPosition = new Vector3(localX, 0f, 0f);
        }
    }

    private void RefreshStatsBackgroundWidth()
    {
        if (statsBackgroundSprite == null)
        {
            return;
        }

        int entryCount = activeStatModifierEntries.Count;
        if (entryCount == 0 && statModifierContainer != null)
        {
            // With nothing built, for example in a golden zone, the container's child count sizes
            // the background instead.
            entryCount = statModifierContainer.childCount;
        }

        // SpriteRenderer.size is local; the parent dice-zone scale already applies the world size.
        float size = 0.25f + 1.45f * entryCount;
        statsBackgroundSprite.size = new Vector2(size, statsBackgroundSprite.size.y);
        if (statsBackgroundShadowSprite != null)
        {
            statsBackgroundShadowSprite.size = new Vector2(size + 0.04f, statsBackgroundShadowSprite.size.y);
        }
    }

    private void ClearStatModifierEntries()
    {
        foreach (var entry in activeStatModifierEntries)
        {
            if (entry != null)
            {
                Destroy(entry.gameObject);
            }
        }

        activeStatModifierEntries.Clear();
    }

    /// <summary>
    /// World position of the configured stat modifier icon, used to launch the gain feedback stat icon.
    /// </summary>
    public Vector3 GetWorldSpawnPositionForModifierStat(CharacterStat stat)
    {
        DiceTargetZoneStatModifierEntry entry = GetStatModifierEntryForStat(stat);
        // Without a matching entry the gain feedback starts from the zone's own position.
        return entry != null ? entry.GetStatIconWorldPosition() : transform.position;
    }

    public DiceTargetZoneStatModifierEntry GetStatModifierEntryForStat(CharacterStat stat)
    {
        if (isGoldenZone)
        {
            // A golden zone answers with its single entry for every stat.
            return GoldenEntry;
        }

        foreach (var entry in activeStatModifierEntries)
        {
            if (entry != null && entry.ConfiguredStat == stat)
            {
                return entry;
            }
        }

        return null;
    }
}
