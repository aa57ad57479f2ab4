using System;
using System.Collections.Generic;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Limits for AI-proposed <see cref="RoomObject.onStep"/> effects: which kinds are allowed,
    /// how many effects one object may carry, and the numeric caps on their amounts.
    /// </summary>
    public class AIEventEffectLimits
    {
        /// <summary>
        /// These limits are mutable public fields, so a caller may tighten them for one Sanitize
        /// call. Sanitize falls back to a fresh default set when given null.
        /// </summary>
        public int MaxDamage = 999;                                 // matches the prompt's stated TrapDamage cap
        public int MaxHeal = 999;                                   // matches the prompt's stated TrapHeal cap
        public int MaxGold = 100;                                   // matches the prompt's stated GoldGive cap
        public int MaxItemQuantity = 100;                           // ceiling for item kinds without their own tighter cap (drops)
        public int MaxEffects = 3;                                  // matches the prompt's "1-3 world effects"
        public int MaxSayTextLength = 100;                          // matches the prompt's stated TrapSay cap

        // Per-item anti-farm ceilings: items named here get a tighter cap than MaxItemQuantity.
        public Dictionary<string, int> ItemQuantityCaps = new Dictionary<string, int>
        {
            { "RoaringSeal", 1 },
        };

        // Hard-coded, room-authorable kinds (per the prompt) — never Despawn or equipment kinds.
        public List<EventEffectKind> AllowedKinds = new List<EventEffectKind>
        {
            EventEffectKind.Damage,
            EventEffectKind.Heal,
            EventEffectKind.Kill,
            EventEffectKind.SpawnItem,
            EventEffectKind.SpawnNpc,
            EventEffectKind.GiveGold,
            EventEffectKind.ForceSay,
            EventEffectKind.TeleportParty,
            EventEffectKind.OpenPortal,
        };

        // The allowed kinds by NAME, for the model's template — the values are the enum's own,
        // so a kind added to the set is in the template and an emitted kind can't drift from one.
        public List<string> AllowedKindNames()
        {
            List<string> names = new List<string>(AllowedKinds.Count);
            foreach (EventEffectKind kind in AllowedKinds)
            {
                names.Add(kind.ToString());
            }
            return names;
        }
    }

    /// <summary>
    /// Permission-clamp rules for AI-proposed <see cref="RoomObject.onStep"/> effects. Kinds
    /// outside the allowlist are dropped. Amounts are clamped to the limits, and a Self target
    /// is redirected to the stepper.
    /// </summary>
    public static class AIEventEffectSanitizer
    {
        /// <summary>
        /// The effect cap counts the accepted effects only. Three rejected entries followed by
        /// three valid ones still yield three, and reading stops once the cap is reached.
        /// </summary>
        public static List<EventEffect> Sanitize(IEnumerable<EventEffect> aiEffects, AIEventEffectLimits limits)
        {
            if (limits == null)
            {
                limits = new AIEventEffectLimits();
            }

            List<EventEffect> result = new List<EventEffect>();
            if (aiEffects == null)
            {
                return result;
            }

            foreach (EventEffect ai in aiEffects)
            {
                if (result.Count >= limits.MaxEffects)
                {
                    break;
                }
                EventEffect safe = SanitizeOne(ai, limits);
                if (safe != null)
                {
                    result.Add(safe);
                }
            }

            return result;
        }

        private static EventEffect SanitizeOne(EventEffect effect, AIEventEffectLimits limits)
        {
            if (effect == null)
            {
                return null;
            }
            // Disallowed kinds include Despawn and GiveItem. Neither is ever passed on from model
            // output.
            if (!limits.AllowedKinds.Contains(effect.effect))
            {
                UnityEngine.Debug.LogWarning($"[AIEventEffect] Skipping disallowed kind '{effect.effect}'");
                return null;
            }

            // Self is not allowed (it would target the trap itself) — reassign to Stepper.
            EventEffectTarget safeTarget = effect.target == EventEffectTarget.Self ? EventEffectTarget.Stepper : effect.target;

            switch (effect.effect)
            {
                case EventEffectKind.Damage:
                    return new EventEffect
                    {
                        effect = effect.effect,
                        amount = Clamp(effect.amount, 5, limits.MaxDamage),
                        target = safeTarget,
                        once = false,
                    };
                case EventEffectKind.Heal:
                    return new EventEffect
                    {
                        effect = effect.effect,
                        amount = Clamp(effect.amount, 5, limits.MaxHeal),
                        target = safeTarget,
                        once = false,
                    };
                case EventEffectKind.Kill:
                    // No Amount exists; no param to clamp — carry over a Self-rejected target only.
                    return new EventEffect
                    {
                        effect = effect.effect,
                        target = safeTarget,
                        once = false,
                    };
                case EventEffectKind.SpawnItem:
                {
                    // Unknown item id: SpawnItem is refused outright. The amount is the spawned
                    // count, so the cap below is the gate for untrusted model output.
                    if (string.IsNullOrEmpty(effect.itemId) || ItemCatalog.Get(effect.itemId) == null)
                    {
                        UnityEngine.Debug.LogWarning($"[AIEventEffect] Skipping SpawnItem with unknown item '{effect.itemId}'");
                        return null;
                    }
                    // A per-item cap overrides MaxItemQuantity entirely, even when it is higher.
                    // The lookup is by the exact item id string.
                    int cap = limits.ItemQuantityCaps != null
                              && limits.ItemQuantityCaps.TryGetValue(effect.itemId, out int itemCap)
                        ? itemCap
                        : limits.MaxItemQuantity;
                    return new EventEffect
                    {
                        effect = effect.effect,
                        itemId = effect.itemId,
                        amount = Clamp(effect.amount, 1, cap),
                        once = true,
                    };
                }
                case EventEffectKind.SpawnNpc:
                {
                    // A characterId not on the summonable allowlist is refused outright; the
                    // count is always a single NPC.
                    if (!CustomRoomCharacterIds.Allows(effect.characterId))
                    {
                        UnityEngine.Debug.LogWarning($"[AIEventEffect] Skipping SpawnNpc with unsummonable characterId '{effect.characterId}'");
                        return null;
                    }
                    return new EventEffect
                    {
                        effect = effect.effect,
                        characterId = effect.characterId,
                        amount = 1,
                        once = true,
                    };
                }
                case EventEffectKind.ForceSay:
                {
                    // Self→Stepper; the text is trimmed and capped.
                    string text = effect.text?.Trim();
                    if (string.IsNullOrEmpty(text))
                    {
                        UnityEngine.Debug.LogWarning("[AIEventEffect] Skipping ForceSay with no text");
                        return null;
                    }
                    if (text.Length > limits.MaxSayTextLength)
                    {
                        // Truncation counts UTF-16 code units, so a surrogate pair at the 100th
                        // character can be cut in half.
                        text = text.Substring(0, limits.MaxSayTextLength);
                    }
                    return new EventEffect
                    {
                        effect = effect.effect,
                        text = text,
                        target = safeTarget,
                        once = false,
                    };
                }
                case EventEffectKind.GiveGold:
                {
                    // Self→Stepper. The amount is pinned to the gold cap.
                    return new EventEffect
                    {
                        effect = effect.effect,
                        amount = Clamp(effect.amount, limits.MaxGold, limits.MaxGold),
                        target = safeTarget,
                        once = true,
                    };
                }
                case EventEffectKind.TeleportParty:
                case EventEffectKind.OpenPortal:
                {
                    // Single-instance, no parameters carried over: one per trap.
                    return new EventEffect
                    {
                        effect = effect.effect,
                        once = true,
                    };
                }
                default:
                    // No sanitize rule: AI may not request anything outside its allowlist today.
                    UnityEngine.Debug.LogWarning($"[AIEventEffect] Kind '{effect.effect}' has no AI sanitize rule; skipping");
                    return null;
            }
        }

        private static int Clamp(int amount, int fallback, int max)
        {
            // A non-positive amount is first replaced by the fallback and then clamped like any
            // other value. The result is always between 1 and max.
            int value = amount <= 0 ? fallback : amount;
            return UnityEngine.Mathf.Clamp(value, 1, max);
        }
    }
}
