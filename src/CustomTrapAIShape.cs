using System.Collections.Generic;
using Syretec.Dungeon;

/// <summary>
/// The trap-writer JSON contract. Trusted shape only: every AI value is sanitized and clamped
/// by the translator before the trap template is built.
/// </summary>
[System.Serializable]
public class CustomTrapAIResponse
{
    /// <summary>False only when the players' answer cannot be mapped to ANY effect
    /// (the abstract/gibberish fallback); the manager then keeps authored traps.</summary>
    public bool canImplement;

    /// <summary>Trusted effect list; sanitized against the trap whitelist + limits.</summary>
    public List<EventEffect> effects;

    /// <summary>Which destination the players' words gesture at, null when none:
    /// "finalRoomExit" (outside / escape / leave the dungeon) or "newRoom" (a change of
    /// scenery; pairs with an OpenPortal effect). The manager supplies the actual room.</summary>
    public string destination;

    /// <summary>Short name for the newRoom destination's header; null when not portalling.</summary>
    public string portalRoomName;

    /// <summary>The SpawnNpc effects' spoken lines, in effect order; null when no NPCs.</summary>
    public List<string> npcLines;

    /// <summary>Optional short comedic narration shown over the trap visual; null for none.</summary>
    public string resultLine;
}

/// <summary>
/// Structured-output schema for the trap writer: the model can emit nothing but this shape,
/// with the effect and destination fields enum-constrained by the same profile the local
/// validator applies, and whatever passes still goes through the ordinary sanitize + translate gates.
/// </summary>
public static class CustomTrapAISchema
{
    /// <summary>The json_schema `name` field.</summary>
    public const string SchemaName = "custom_trap_effect";

    /// <param name="limits">Profile for the whitelist/cap vocabulary; a default profile is used when null.</param>
    public static Dictionary<string, object> Build(AIEventEffectLimits limits)
    {
        // A null profile gets a fresh default, which does not share the trap translator's cap of
        // 4.
        limits = limits ?? new AIEventEffectLimits();
        // Strict mode requires every property to be listed in required. Optional values are
        // therefore expressed as nullable types, not omitted keys.
        var effectEntry = new Dictionary<string, object>
        {
            { "type", "object" },
            { "additionalProperties", false },
            { "required", new List<object> { "effect", "target", "amount", "itemId", "characterId", "text" } },
            { "properties", new Dictionary<string, object>
                {
                    { "effect", new Dictionary<string, object>
                        {
                            { "type", "string" },
                            { "enum", new List<object>(limits.AllowedKindNames()) }
                        }
                    },
                    { "target", new Dictionary<string, object>
                        {
                            { "type", "string" },
                            { "enum", new List<object> { "Stepper", "AllPlayers" } },
                            { "description", "who the effect hits; Stepper = whoever stepped on the trap" }
                        }
                    },
                    { "amount", new Dictionary<string, object>
                        {
                            { "type", "integer" },
                            { "description", "damage/heal amount, gold amount, or item quantity; 0 when the effect needs no amount" }
                        }
                    },
                    // Nullable string, type-list form.
                    { "itemId", new Dictionary<string, object>
                        {
                            { "type", new List<object> { "string", "null" } },
                            { "description", "exact item id from the provided item list; only for SpawnItem" }
                        }
                    },
                    { "characterId", new Dictionary<string, object>
                        {
                            { "type", new List<object> { "string", "null" } },
                            { "description", "exact CharacterId from the provided character list; only for SpawnNpc (one effect entry per NPC)" }
                        }
                    },
                    // The short line the affected player(s) blurt out when a ForceSay effect fires.
                    { "text", new Dictionary<string, object>
                        {
                            { "type", new List<object> { "string", "null" } },
                            { "description", "only for ForceSay: the exact short line the affected player(s) blurt out, in the players' language; null for every other effect" }
                        }
                    }
                }
            }
        };

        // A strict schema with additionalProperties false on every object keeps the model's output
        // inside this exact shape.
        return new Dictionary<string, object>
        {
            { "name", SchemaName },
            { "strict", true },
            { "schema", new Dictionary<string, object>
                {
                    { "type", "object" },
                    { "additionalProperties", false },
                    { "required", new List<object> { "canImplement", "effects", "destination", "portalRoomName", "npcLines", "resultLine" } },
                    { "properties", new Dictionary<string, object>
                        {
                            { "canImplement", new Dictionary<string, object>
                                {
                                    { "type", "boolean" },
                                    { "description", "false only when the players' answer cannot be mapped to any effect at all" }
                                }
                            },
                            { "effects", new Dictionary<string, object>
                                {
                                    { "type", new List<object> { "array", "null" } },
                                    { "items", effectEntry },
                                    { "description", "what happens when the trap springs (max " + limits.MaxEffects + " entries)" }
                                }
                            },
                            { "destination", new Dictionary<string, object>
                                {
                                    { "type", new List<object> { "string", "null" } },
                                    { "enum", new List<object> { "finalRoomExit", "newRoom", null } },
                                    { "description", "finalRoomExit with a TeleportParty effect; newRoom with an OpenPortal effect; null otherwise" }
                                }
                            },
                            { "portalRoomName", new Dictionary<string, object>
                                {
                                    { "type", new List<object> { "string", "null" } },
                                    { "description", "short name of the newRoom destination; null otherwise" }
                                }
                            },
                            { "npcLines", new Dictionary<string, object>
                                {
                                    { "type", new List<object> { "array", "null" } },
                                    { "items", new Dictionary<string, object> { { "type", "string" } } },
                                    { "description", "one short in-character line per SpawnNpc effect, same order; in the players' language; the spoken line ONLY - never prefix it with the speaker's name, the UI shows the name separately" }
                                }
                            },
                            { "resultLine", new Dictionary<string, object>
                                {
                                    { "type", new List<object> { "string", "null" } },
                                    { "description", "optional short comedic narration shown when the trap fires (under 120 characters, in the players' language)" }
                                }
                            }
                        }
                    }
                }
            }
        };
    }
}

/// <summary>
/// Turns a sanitized CustomTrapAIResponse into the effect list and side payload the manager
/// assembles into a brand new one-off host trap. Peer of CustomItemTranslator: pure
/// translation, trusted-shape input only. Effects that need a destination (TeleportParty,
/// OpenPortal) only survive when the AI's destination supports them; otherwise they are
/// dropped, leaving whatever else was usable.
/// </summary>
public static class CustomTrapEffectTranslator
{
    /// <summary>
    /// Built only when at least one effect survives, because Translate returns null otherwise.
    /// </summary>
    public class TranslationResult
    {
        /// <summary>
        /// Read-only reference, so callers can add to it but cannot swap it out. It is never empty
        /// on a returned result.
        /// </summary>
        public readonly List<EventEffect> Effects = new List<EventEffect>();
        /// <summary>Portal room NPCs; null unless a portal is going up.</summary>
        public List<DetachedRoomBuilder.DetachedNpc> PortalNpcs;
        /// <summary>
        /// Set only when an OpenPortal survives. It becomes null when the AI gave a blank name.
        /// </summary>
        public string PortalRoomName;
        /// <summary>True when a TeleportParty survived and needs the run's FinalRoomExit object overridden.</summary>
        public bool NeedsFinalRoomExitSection;
        /// <summary>Spoken lines for surviving SpawnNpc effects, in effect order; null when none spawned.</summary>
        public List<string> NpcLines;
        /// <summary>
        /// Truncated to 160 characters even though the schema tells the model to stay under 120.
        /// </summary>
        public string ResultLine;
    }

    /// <summary>Trap whitelist/caps: up to four effects.</summary>
    public static readonly AIEventEffectLimits Limits = new AIEventEffectLimits
    {
        MaxEffects = 4
    };

    /// <summary>
    /// MaxNpcs is not applied in Translate, so any NPC cap comes from the sanitizer limits.
    /// </summary>
    public const int MaxNpcs = 3;
    public const int MaxResultLineLength = 160;
    public const int MaxNpcLineLength = 200;
    public const int MaxRoomNameLength = 60;

    /// <summary>
    /// Translates the AI response, or null when canImplement is false or nothing usable
    /// remains (so the manager keeps the authored traps). Structural effects whose destination
    /// is missing are dropped per-effect rather than failing the whole roll.
    /// </summary>
    public static TranslationResult Translate(CustomTrapAIResponse response)
    {
        // A false canImplement short-circuits before any sanitizing. The manager then keeps the
        // authored traps.
        if (response == null || !response.canImplement) return null;
        var sanitized = AIEventEffectSanitizer.Sanitize(response.effects, Limits);
        if (sanitized.Count == 0) return null;

        // ResultLine is kept only if some effect also survives, because an empty result returns
        // null.
        var result = new TranslationResult { ResultLine = Truncate(response.resultLine, MaxResultLineLength) };
        bool hasPortalEffect = sanitized.Exists(e => e.effect == EventEffectKind.OpenPortal);
        // A newRoom destination without an OpenPortal effect does not make a portal. The SpawnNpc
        // effects then spawn in place.
        bool portalReady = hasPortalEffect && response.destination == "newRoom";
        // A finalRoomExit destination alone adds nothing. Only a surviving TeleportParty sets the
        // flag.
        bool finalRoomReady = response.destination == "finalRoomExit";
        int npcIndex = 0;
        var spawnLines = new List<string>();

        foreach (var effect in sanitized)
        {
            switch (effect.effect)
            {
                // continue skips the rest of the switch. The effect is dropped, and the remaining
                // effects still apply.
                case EventEffectKind.TeleportParty:
                    if (!finalRoomReady) { UnityEngine.Debug.LogWarning("[CustomTrapTranslator] TeleportParty without finalRoomExit destination; dropped"); continue; }
                    result.NeedsFinalRoomExitSection = true;
                    result.Effects.Add(effect);
                    break;
                case EventEffectKind.OpenPortal:
                    if (!portalReady) { UnityEngine.Debug.LogWarning("[CustomTrapTranslator] OpenPortal without newRoom destination; dropped"); continue; }
                    // The list is created even with no NPCs, so a portal always has a non-null,
                    // possibly empty, NpcNPC list.
                    result.PortalNpcs = result.PortalNpcs ?? new List<DetachedRoomBuilder.DetachedNpc>();
                    result.PortalRoomName = Truncate(response.portalRoomName, MaxRoomNameLength);
                    result.Effects.Add(effect);
                    break;
                // npcIndex advances for every SpawnNpc, so lines stay aligned to effect order
                // whether the NPC goes to the portal or spawns in place.
                case EventEffectKind.SpawnNpc:
                    string line = LineForNpc(response.npcLines, npcIndex++);
                    // Portal NPCs are not added to Effects. A response made only of SpawnNpc plus
                    // a dropped portal leaves nothing in Effects, so the method returns null.
                    if (portalReady)
                    {
                        result.PortalNpcs = result.PortalNpcs ?? new List<DetachedRoomBuilder.DetachedNpc>();
                        result.PortalNpcs.Add(new DetachedRoomBuilder.DetachedNpc { CharacterId = effect.characterId, Line = line });
                    }
                    else
                    {
                        // No portal going up: the NPC spawns here and its line rides NpcLines.
                        spawnLines.Add(line);
                        result.Effects.Add(effect);
                    }
                    break;
                default:
                    result.Effects.Add(effect);
                    break;
            }
        }

        // NpcLines stays null when none spawned in place. Null entries are kept so positions still
        // line up.
        if (spawnLines.Count > 0) result.NpcLines = spawnLines;
        // Effects can be empty even after sanitizing succeeded, for example when every effect was
        // a destination effect with no destination.
        return result.Effects.Count > 0 ? result : null;
    }

    private static string LineForNpc(List<string> lines, int index)
    {
        if (lines == null || lines.Count == 0) return null;
        // An index past the end reuses the last line. For example, with 2 lines, NPC index 3 gets
        // lines[1]. A blank line comes back as null only if it is empty after trimming.
        return Truncate(lines[index < lines.Count ? index : lines.Count - 1]?.Trim(), MaxNpcLineLength);
    }

    private static string Truncate(string value, int maxLength)
    {
        // Both null and empty input return null, so callers see a single "no text" value.
        if (string.IsNullOrEmpty(value)) return null;
        return value.Length > maxLength ? value.Substring(0, maxLength) : value;
    }
}
