using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Reaction-beat feedback for the tactical grid. Supplies only:
/// (1) a tone and VFX cue choice per resolved EventEffect, (2) a chip summary
/// of a resolved effect bundle.
/// </summary>
public static class GridEffectFeedback
{
    public const string BoonVfxKey = "Dungeon/VFX_Holy_Buff";
    public const string HealVfxKey = "Dungeon/VFX_Heal_Cast";
    public const string PoisonVfxKey = "Dungeon/VFX_Cross_Projectile_Green_Poison";
    public const string HexVfxKey = "Dungeon/VFX_Debuff_Purple";
    public const string HarmVfxKey = "Dungeon/VFX_Explosion_Smoky_Red";

    public const string BeneficialTone = "beneficial";
    public const string HarmfulTone = "harmful";
    public const string NeutralTone = "neutral";

    /// Every VFX cue key, preloaded once per session by PreloadOnce.
    public static readonly IReadOnlyList<string> VfxKeys = new List<string>
    {
        BoonVfxKey, HealVfxKey, PoisonVfxKey, HexVfxKey, HarmVfxKey
    };

    /// <summary>
    /// Buddy and Solo count as harmful here; a status in neither set falls through to the neutral
    /// tone.
    /// </summary>
    static readonly HashSet<StatusAilmentType> HarmfulStatuses = new HashSet<StatusAilmentType>
    {
        StatusAilmentType.Stunned, StatusAilmentType.Slowed, StatusAilmentType.Poisoned,
        StatusAilmentType.Taunted, StatusAilmentType.Immobile, StatusAilmentType.SkippedThisTurn,
        StatusAilmentType.Weakened, StatusAilmentType.Buddy, StatusAilmentType.Solo,
    };

    /// <summary>
    /// Keep this set disjoint from HarmfulStatuses: ToneOf checks the harmful set first, so a
    /// status listed in both would always read as harmful.
    /// </summary>
    static readonly HashSet<StatusAilmentType> BeneficialStatuses = new HashSet<StatusAilmentType>
    {
        StatusAilmentType.Hasten, StatusAilmentType.Shielded, StatusAilmentType.ExtraAction,
        StatusAilmentType.Stealthy, StatusAilmentType.Strengthened, StatusAilmentType.Blessed,
        StatusAilmentType.Invincible, StatusAilmentType.Protecting, StatusAilmentType.Protected,
        StatusAilmentType.Invisible,
    };

    /// beneficial|harmful|neutral for one resolved EventEffect. Damage/Kill/harmful
    /// status are harmful; Heal/GrantSkill*/SpawnItem/GiveGold/GiveItem and
    /// beneficial status are beneficial.
    public static string ToneOf(EventEffect effect)
    {
        // A null effect is neutral rather than an error, so callers can pass sparse bundles.
        if (effect == null)
        {
            return NeutralTone;
        }
        switch (effect.effect)
        {
            case EventEffectKind.Damage:
            case EventEffectKind.Kill:
                return HarmfulTone;
            case EventEffectKind.Heal:
            case EventEffectKind.GrantSkillProficiency:
            case EventEffectKind.GrantSkill:
            case EventEffectKind.SpawnItem:
            case EventEffectKind.GiveGold:
            case EventEffectKind.GiveItem:
                return BeneficialTone;
            // The sign of amount decides the tone: +2 is beneficial, -2 is harmful, and 0 is
            // neutral.
            case EventEffectKind.StatBuff:
                if (effect.amount > 0) return BeneficialTone;
                if (effect.amount < 0) return HarmfulTone;
                return NeutralTone;
            case EventEffectKind.ApplyStatus:
                if (HarmfulStatuses.Contains(effect.statusType)) return HarmfulTone;
                if (BeneficialStatuses.Contains(effect.statusType)) return BeneficialTone;
                return NeutralTone;
            default:
                return NeutralTone;
        }
    }

    /// The VFX addressable key for one resolved EventEffect, or null for no
    /// cue (neutral effects).
    public static string VfxKeyFor(EventEffect effect)
    {
        if (effect == null)
        {
            return null;
        }
        // Specific cues are picked first; anything not matched here falls back to the generic cue
        // for its tone.
        switch (effect.effect)
        {
            case EventEffectKind.Heal:
                return HealVfxKey;
            case EventEffectKind.Damage:
            case EventEffectKind.Kill:
                return HarmVfxKey;
            case EventEffectKind.ApplyStatus:
                if (effect.statusType == StatusAilmentType.Poisoned)
                {
                    return PoisonVfxKey; // the one themed status cue
                }
                // A status other than Poisoned breaks out to the tone-based fallback below, giving
                // the hex or boon cue.
                break;
        }
        switch (ToneOf(effect))
        {
            case HarmfulTone:
                return HexVfxKey;
            case BeneficialTone:
                return BoonVfxKey;
            default:
                // This is the only branch that yields null, so a null key always means the
                // effect's tone was neutral.
                return null; // neutral: nothing landed visibly
        }
    }

    /// ONE cue for a whole effect bundle: any harmful effect's cue wins,
    /// else the first effect with a cue, else null (all neutral/empty).
    public static string VfxKeyForOutcome(IEnumerable<EventEffect> effects)
    {
        if (effects == null)
        {
            return null;
        }
        string firstCue = null;
        foreach (EventEffect effect in effects)
        {
            string cue = VfxKeyFor(effect);
            if (cue == null)
            {
                continue;
            }
            // The first harmful effect with a cue returns at once, so a Heal followed by a Damage
            // plays the harm cue, not the heal cue.
            if (ToneOf(effect) == HarmfulTone)
            {
                return cue;
            }
            if (firstCue == null)
            {
                firstCue = cue;
            }
        }
        return firstCue;
    }

    /// Resolves the effect bundle to its one cue and plays it on the
    /// character's visual.
    public static void PlayForEffects(GridManager gridManager, string entityId,
        IEnumerable<EventEffect> effects)
    {
        PlayOn(gridManager, entityId, VfxKeyForOutcome(effects));
    }

    /// Best-effort: skipped when the manager/visual/key is missing.
    public static void PlayOn(GridManager gridManager, string entityId, string vfxKey)
    {
        if (gridManager == null || string.IsNullOrEmpty(entityId)
            || string.IsNullOrEmpty(vfxKey))
        {
            return;
        }
        GridCharacterVisual visual = null;
        // When CharacterVisuals is null the call is skipped and visual stays null, so the cue is
        // dropped silently.
        gridManager.CharacterVisuals?.TryGetPlayerVisual(entityId, out visual);
        if (visual == null)
        {
            return;
        }
        Syretec.VfxSpawner.Instance.SpawnAt(
            vfxKey, visual.transform.position, visual.transform);
    }

    /// <summary>
    /// This flag is static, so it lasts for the whole session across every GridManager; it is set
    /// before the async request, and a failed preload is never retried.
    /// </summary>
    static bool preloadStarted;

    /// Once per session: request every VfxKeys prefab so the cues are warm
    /// before they are first played.
    public static void PreloadOnce(GridManager gridManager)
    {
        // The manager argument is only checked for null, so a null manager leaves the flag unset
        // and a later call can still start the preload.
        if (gridManager == null || preloadStarted)
        {
            return;
        }
        preloadStarted = true;
        Syretec.VfxPrefabAddressableService.Instance.PreloadKeysAsync(VfxKeys);
    }

    /// Chip summary of a resolved effect bundle: one dictionary per effect with
    /// its kind, tone and details. Effects without a chip (GiveFavor, SpawnProp,
    /// PlaySound, ...) are omitted; null when no chip was produced.
    public static List<Dictionary<string, object>> Summarize(IEnumerable<EventEffect> effects)
    {
        if (effects == null)
        {
            return null;
        }
        List<Dictionary<string, object>> summary = null;
        foreach (EventEffect effect in effects)
        {
            if (effect == null)
            {
                continue;
            }
            // The tone is computed for every effect, even one that is later dropped by the default
            // branch.
            Dictionary<string, object> chip = new Dictionary<string, object> { { "kind", effect.effect.ToString() }, { "tone", ToneOf(effect) } };
            switch (effect.effect)
            {
                case EventEffectKind.Damage:
                case EventEffectKind.Heal:
                case EventEffectKind.GiveGold:
                    chip["amount"] = effect.amount;
                    break;
                case EventEffectKind.StatBuff:
                    chip["amount"] = effect.amount;
                    chip["stat"] = effect.stat.ToString();
                    break;
                case EventEffectKind.ApplyStatus:
                    chip["status"] = effect.statusType.ToString();
                    chip["duration"] = effect.statusDuration;
                    break;
                case EventEffectKind.SpawnItem:
                case EventEffectKind.GiveItem:
                    chip["itemId"] = effect.itemId;
                    // Item chips show at least 1, so an amount of 0 or less displays as 1.
                    chip["amount"] = Mathf.Max(1, effect.amount);
                    break;
                case EventEffectKind.GrantSkillProficiency:
                case EventEffectKind.GrantSkill:
                    chip["skill"] = effect.skill;
                    break;
                default:
                    // Inside a switch, continue moves on to the next effect, so no chip is added
                    // and the list is left unallocated.
                    continue; // no chip
            }
            // The list is created lazily, so a bundle with no chips returns null rather than an
            // empty list.
            if (summary == null)
            {
                summary = new List<Dictionary<string, object>>();
            }
            summary.Add(chip);
        }
        return summary;
    }
}
