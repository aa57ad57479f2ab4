using System;
using System.Collections.Generic;
using Syretec;
using UnityEngine;

/// <summary>
/// Converts the trusted semantic JSON the AI produces for a custom item into a typed <see cref="Item"/>
/// built entirely from known-safe effect kinds. The AI never invents runtime behavior: values are
/// clamped to sane ranges and only a whitelist of effect kinds is honored. Pure translation, no SDK calls.
/// </summary>
public static class CustomItemTranslator
{
    /// <summary>Cap on the number of effects a custom item may carry.</summary>
    public const int MaxEffects = 2;

    /// <summary>Max absolute magnitude of a StatBuff (only honored for equippables).</summary>
    public const int MaxStatBuff = 3;

    /// <summary>Max heal amount for a consumable.</summary>
    public const int MaxHeal = 20;

    /// <summary>Max turn duration for an applied status.</summary>
    public const int MaxStatusDuration = 5;

    /// <summary>Max characters of an equippable's intercepted speech line; longer lines are
    /// truncated so a runaway AI line can't take over the screen.</summary>
    public const int MaxInterceptTextLength = 40;

    /// <summary>Max NPCs a portal consumable may summon at once.</summary>
    public const int MaxPortalNpcs = 3;

    /// <summary>Max characters of a portal room's header name; longer ones are truncated.</summary>
    public const int MaxPortalRoomNameLength = 60;

    /// <summary>Max characters of a summoned NPC's line; longer ones are truncated.</summary>
    public const int MaxPortalNpcLineLength = 200;

    /// <summary>Display color of every conjured item.</summary>
    public const string ConjuredItemColor = "mediumpurple";

    /// <summary>Allowed effect kind names, comma-separated for the prompt.</summary>
    public static List<string> AllowedEffectKindNames() { var names = new List<string>(AllowedEffectKinds.Count); foreach (var kind in AllowedEffectKinds) names.Add(kind.ToString()); return names; }

    /// <summary>Allowed status names for grading effects, comma-separated for the prompt.</summary>
    public static List<string> AllowedStatusNames() { var names = new List<string>(AllowedStatuses.Count); foreach (var status in AllowedStatuses) names.Add(status.ToString()); return names; }

    /// <summary>
    /// Result of translating one AI response into a conjured item. PortalRoomName and
    /// PortalNpcs are set only when the item carries an OpenPortal effect with portal data.
    /// </summary>
    public class CustomItemTranslation
    {
        /// <summary>
        /// Never null. Translate falls back to a trinket when the response is missing or its kind
        /// is unknown.
        /// </summary>
        public Item Item;
        /// <summary>
        /// Set only on the portal path. After trimming, an empty or whitespace name is stored as
        /// null, so callers test for null and never for an empty string.
        /// </summary>
        public string PortalRoomName;
        /// <summary>
        /// Sanitized summoned-NPC list: at most MaxPortalNpcs entries, characterId drawn from
        /// CustomRoomCharacterIds, line truncated. May be empty (an empty room).
        /// </summary>
        public List<CustomItemPortalNpc> PortalNpcs;
    }

    /// <summary>
    /// Builds the item from an AI response; never null: a missing response yields a generic
    /// trinket fallback. Unknown kinds fall back to a trinket; unknown effect kinds and unset/unknown
    /// values are dropped or clamped. An item carrying an OpenPortal effect with portal data is
    /// built by BuildPortalConsumable; one without portal data falls through to its generic kind.
    /// </summary>
    public static CustomItemTranslation Translate(CustomItemAIResponse response, string itemId)
    {
        // A missing response becomes a Common trinket. The usual rarity default, Uncommon, does
        // not apply here because there is no rarity text to parse.
        if (response == null)
            return new CustomItemTranslation { Item = BuildTrinket(itemId) };

        // An unparseable or missing rarity becomes Uncommon. Enum.TryParse also accepts numeric
        // text such as "2", so any rarity string passes through the same CostByRarity lookup.
        var rarity = ParseRarity(response.rarity);

        // The OpenPortal effect makes the item a portal consumable regardless of the AI's
        // itemKind choice. Without portal data it falls through so the kind switch still picks a path.
        var hasPortalEffect = false;
        // A null effects list skips the portal check. Null entries are tolerated through the ?.
        // operator, so one bad element can't throw here.
        if (response.effects != null)
            foreach (var effect in response.effects)
                if (effect?.effect == EventEffectKind.OpenPortal) { hasPortalEffect = true; break; }
        // This check runs before the itemKind switch. A portal effect wins even when the AI
        // labelled the item "equippable", and that matters because BuildEquippable would otherwise
        // drop OpenPortal silently.
        if (hasPortalEffect)
        {
            // Portal data without an OpenPortal effect is ignored entirely. Only the combination
            // of both builds a portal.
            if (response.portal != null)
                return BuildPortalConsumable(itemId, rarity, response.portal);
            // The item still gets built from itemKind. Consumable and equippable builders then
            // drop the OpenPortal entry through their default case.
            Debug.LogWarning("[CustomItemTranslator] OpenPortal effect without portal destination data; dropping the portal");
        }

        // The comparison is ordinal and case-sensitive, so "Consumable" takes the default branch
        // and becomes a trinket.
        switch (response.itemKind)
        {
            case "consumable":
                return new CustomItemTranslation { Item = BuildConsumable(itemId, rarity, response.effects) };
            case "equippable":
                return new CustomItemTranslation { Item = BuildEquippable(itemId, rarity, response.placement, response.effects) };
            case "trinket":
                return new CustomItemTranslation { Item = BuildTrinket(itemId, rarity) };
            default:
                Debug.LogWarning($"[CustomItemTranslator] Unknown itemKind '{response.itemKind}'; falling back to trinket");
                return new CustomItemTranslation { Item = BuildTrinket(itemId, rarity) };
        }
    }

    /// <summary>
    /// An expendable portal consumable: a one-shot OpenPortal effect plus validated portal data.
    /// The roomName is whitespace-trimmed, empties normalized to null, and length-capped; NPCs are
    /// filtered against CustomRoomCharacterIds and their lines trimmed and capped. An empty NPC
    /// list means an empty room.
    /// </summary>
    private static CustomItemTranslation BuildPortalConsumable(string itemId, ItemRarity rarity, CustomItemAIPortal portal)
    {
        // Trim comes before the length check, so surrounding whitespace doesn't count against the
        // 60-character cap.
        string roomName = portal.roomName?.Trim();
        if (string.IsNullOrEmpty(roomName)) roomName = null;
        else if (roomName.Length > MaxPortalRoomNameLength) roomName = roomName.Substring(0, MaxPortalRoomNameLength);

        // Always non-null on this path, even when the AI sent no npcs. An empty list means an
        // empty room.
        var npcs = new List<CustomItemPortalNpc>();
        if (portal.npcs != null)
            foreach (var aiNpc in portal.npcs)
            {
                // The cap counts accepted NPCs, not input entries. Rejected entries do not use up
                // the three slots.
                if (npcs.Count >= MaxPortalNpcs) break;
                // The match is exact and ordinal through CustomRoomCharacterIds. A
                // differently-cased or decorated id is rejected, not corrected.
                if (aiNpc == null || !CustomRoomCharacterIds.Allows(aiNpc.characterId))
                {
                    Debug.LogWarning($"[CustomItemTranslator] Skipping portal NPC with unsummonable characterId '{aiNpc?.characterId}'");
                    continue;
                }
                // A blank line is stored as null, so the NPC appears without speaking instead of
                // showing an empty bubble.
                string line = aiNpc.line?.Trim();
                if (string.IsNullOrEmpty(line)) line = null;
                else if (line.Length > MaxPortalNpcLineLength) line = line.Substring(0, MaxPortalNpcLineLength);
                npcs.Add(new CustomItemPortalNpc { characterId = aiNpc.characterId, line = line });
            }

        // The AI's own OpenPortal entry is discarded and rebuilt with once = true. Any other
        // effects in the response never reach a portal item.
        var effects = new List<EventEffect>
        {
            new EventEffect
            {
                effect = EventEffectKind.OpenPortal,
                once = true
            }
        };
        return new CustomItemTranslation
        {
            Item = new Item()
            {
                id = itemId,
                cost = CostByRarity[rarity],
                rarity = rarity,
                shoppable = false,
                color = ConjuredItemColor,
                useableFromInventory = true,
                effects = effects
            },
            PortalRoomName = roomName,
            PortalNpcs = npcs
        };
    }

    /// <summary>
    /// A passive trinket: no effects, no placement, for flavor that connects to the game.
    /// Cost scales by rarity.
    /// </summary>
    public static Item BuildTrinket(string itemId, ItemRarity rarity = ItemRarity.Common) =>
        new Item()
        {
            id = itemId,
            cost = CostByRarity[rarity],
            rarity = rarity,
            shoppable = false,
            color = ConjuredItemColor,
        };

    /// <summary>
    /// Caps the output at MaxEffects (2) accepted effects. Entries that get dropped do not count
    /// toward the cap.
    /// </summary>
    private static Item BuildConsumable(string itemId, ItemRarity rarity, List<EventEffect> aiEffects)
    {
        var effects = new List<EventEffect>();
        // EnumerateSane has already removed nulls and kinds outside AllowedEffectKinds. The switch
        // below narrows further to the kinds a consumable supports.
        foreach (var e in EnumerateSane(aiEffects))
        {
            if (effects.Count >= MaxEffects) break;
            switch (e.effect)
            {
                // A missing or non-positive amount defaults to 5, then gets clamped to 1..20. For
                // example, 0 becomes 5, 50 becomes 20, and -3 becomes 5.
                case EventEffectKind.Heal:
                    effects.Add(new EventEffect
                    {
                        effect = EventEffectKind.Heal,
                        amount = Mathf.Clamp(e.amount <= 0 ? 5 : e.amount, 1, MaxHeal),
                        once = false
                    });
                    break;
                // A status outside AllowedStatuses drops the whole effect instead of substituting
                // a status.
                case EventEffectKind.ApplyStatus:
                    if (!AllowedStatuses.Contains(e.statusType))
                    {
                        Debug.LogWarning($"[CustomItemTranslator] Dropping non-consumable effect '{e.effect}'");
                        break;
                    }
                    // A duration of zero or less defaults to 3, then gets clamped to 1..5. For
                    // example, 9 becomes 5.
                    effects.Add(new EventEffect
                    {
                        effect = EventEffectKind.ApplyStatus,
                        statusType = e.statusType,
                        statusDuration = Mathf.Clamp(e.statusDuration <= 0 ? 3 : e.statusDuration, 1, MaxStatusDuration),
                        once = false
                    });
                    break;
                default:
                    Debug.LogWarning($"[CustomItemTranslator] Dropping non-consumable effect '{e.effect}'");
                    break;
            }
        }

        // A consumable with nothing usable still does something: spend it for a heal.
        if (effects.Count == 0)
            effects.Add(new EventEffect { effect = EventEffectKind.Heal, amount = 5, once = false });

        // The zero-effects fallback above means a consumable always carries at least one effect.
        return new Item()
        {
            id = itemId,
            cost = CostByRarity[rarity],
            rarity = rarity,
            shoppable = false,
            color = ConjuredItemColor,
            useableFromInventory = true,   // expendable: use it for its effect (a potion) or throw it away
            effects = effects
        };
    }

    /// <summary>
    /// An equippable may end up with no effects. In that case effects is null, not an empty list.
    /// </summary>
    private static Item BuildEquippable(string itemId, ItemRarity rarity, string placementName, List<EventEffect> aiEffects)
    {
        // Enum.TryParse is case-sensitive here, so a slot name with different casing falls back to
        // Accessory.
        var placement = Enum.TryParse<EquipPlacement>(placementName ?? string.Empty, out var parsed)
            ? parsed
            : EquipPlacement.Accessory;   // AI gave an unusable slot: default to accessory

        var effects = new List<EventEffect>();
        foreach (var e in EnumerateSane(aiEffects))
        {
            if (effects.Count >= MaxEffects) break;
            switch (e.effect)
            {
                case EventEffectKind.StatBuff:
                    // The clamp range is -3..3 and negative values are kept as debuffs. For
                    // example, -7 becomes -3 and 10 becomes 3. The stat name is copied without
                    // being checked.
                    var amount = Mathf.Clamp(e.amount, -MaxStatBuff, MaxStatBuff);
                    if (amount == 0)
                    {
                        Debug.LogWarning("[CustomItemTranslator] Dropping zero-amount StatBuff");
                        break;
                    }
                    effects.Add(new EventEffect { effect = EventEffectKind.StatBuff, stat = e.stat, amount = amount });
                    break;
                // A duration of -1 is fixed for equip statuses, so the AI cannot shorten or
                // lengthen them.
                case EventEffectKind.ApplyStatus:
                    if (!AllowedStatuses.Contains(e.statusType))
                    {
                        Debug.LogWarning($"[CustomItemTranslator] Dropping non-equippable effect '{e.effect}'");
                        break;
                    }
                    // The AI's statusDuration is ignored.
                    effects.Add(new EventEffect { effect = EventEffectKind.ApplyStatus, statusType = e.statusType, statusDuration = -1 });
                    break;
                case EventEffectKind.GrantSkillProficiency:
                    // The skill string is only validated. The original text is stored, so numeric
                    // text that parses as a Skill value is also kept.
                    if (!Enum.TryParse<Skill>(e.skill ?? string.Empty, out _))
                    {
                        Debug.LogWarning($"[CustomItemTranslator] Dropping non-equippable effect '{e.effect}'");
                        break;
                    }
                    effects.Add(new EventEffect { effect = EventEffectKind.GrantSkillProficiency, skill = e.skill });
                    break;
                case EventEffectKind.InterceptSpeech:
                    // Text is trimmed first, then cut to 40 characters. For example, a
                    // 55-character line keeps its first 40.
                    string interceptText = e.text?.Trim();
                    if (string.IsNullOrEmpty(interceptText))
                    {
                        Debug.LogWarning("[CustomItemTranslator] Dropping InterceptSpeech with no text");
                        break;
                    }
                    if (interceptText.Length > MaxInterceptTextLength)
                        interceptText = interceptText.Substring(0, MaxInterceptTextLength);
                    effects.Add(new EventEffect { effect = EventEffectKind.InterceptSpeech, text = interceptText });
                    break;
                default:
                    Debug.LogWarning($"[CustomItemTranslator] Dropping non-equippable effect '{e.effect}'");
                    break;
            }
        }

        return new Item()
        {
            id = itemId,
            cost = CostByRarity[rarity],
            rarity = rarity,
            shoppable = false,
            color = ConjuredItemColor,
            placement = placement,
            effects = effects.Count > 0 ? effects : null
        };
    }

    /// <summary>
    /// Yields only well-formed effects whose kind is allowed; skips malformed entries
    /// (e.g. the AI returning null in the array) and disallowed kinds instead of crashing.
    /// </summary>
    private static IEnumerable<EventEffect> EnumerateSane(List<EventEffect> effects)
    {
        // A null list produces nothing, so both builders treat it the same as an empty list.
        if (effects == null) yield break;
        foreach (var effect in effects)
        {
            if (effect == null) continue;
            // This is the shared whitelist. Every builder sees only these kinds, but each builder
            // then applies its own narrower subset.
            if (!AllowedEffectKinds.Contains(effect.effect))
            {
                Debug.LogWarning($"[CustomItemTranslator] Skipping disallowed kind '{effect.effect}'");
                continue;
            }
            yield return effect;
        }
    }

    /// <summary>
    /// Uncommon is the fallback, so an AI that omits rarity gets a cost of 10 gold.
    /// </summary>
    private static ItemRarity ParseRarity(string rarityName) =>
        Enum.TryParse<ItemRarity>(rarityName ?? string.Empty, out var parsed) && CostByRarity.ContainsKey(parsed) ? parsed : ItemRarity.Uncommon;

    /// <summary>Gold cost of a conjured item by rarity.</summary>
    private static readonly Dictionary<ItemRarity, int> CostByRarity = new Dictionary<ItemRarity, int>
    {
        { ItemRarity.Common, 4 },
        { ItemRarity.Uncommon, 10 },
        { ItemRarity.Rare, 20 },
        { ItemRarity.VeryRare, 40 }
    };

    /// <summary>Kinds a custom item is allowed to produce. Content-reading (InterceptSpeech)
    /// and permanent-status (GrantSkillProficiency) kinds are equip-only.</summary>
    public static readonly List<EventEffectKind> AllowedEffectKinds = new List<EventEffectKind>
    {
        EventEffectKind.StatBuff,
        EventEffectKind.Heal,
        EventEffectKind.ApplyStatus,
        EventEffectKind.GrantSkillProficiency,
        EventEffectKind.InterceptSpeech,
        EventEffectKind.OpenPortal   // consumable only (equip clamp drops it); the request path owns the destination and NPC list
    };

    /// <summary>Statuses a custom item may apply.</summary>
    public static readonly List<StatusAilmentType> AllowedStatuses = new List<StatusAilmentType>
    {
        StatusAilmentType.Blessed,
        StatusAilmentType.Strengthened,
        StatusAilmentType.Shielded,
        StatusAilmentType.Stealthy,
        StatusAilmentType.Hasten,
        StatusAilmentType.Weakened,
        StatusAilmentType.Slowed,
        StatusAilmentType.Poisoned
    };
}
