/*
 * Builds, as nested dictionaries and lists, a JSON Schema for the model's item design answer,
 * wrapped in an envelope with a name and a strict flag. Build assembles it from the inside out:
 * the effect entry and NPC entry schemas come first, the NPC entry goes into the portal schema,
 * and the effect entry and portal schema go into the top-level object. Allowed values are read
 * from the game enums and from CustomItemTranslator on every call, so the schema follows them.
 * BuildNullableEnum supplies the enum lists for fields that may be null, and no state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Builds the strict JSON Schema envelope used when the conjurer's model designs a summoned
/// item / ability, deserialized by <see cref="CustomItemAIResponse"/>. Hand-rolled
/// <see cref="System.Collections.Generic.Dictionary{TKey,TValue}"/> style.
///
/// Every field is listed as required; optional ones are typed nullable so the model sends an
/// explicit null rather than omitting them.
/// </summary>
public static class CustomItemAISchema
{
    /// <summary>The <c>name</c> of the schema envelope.</summary>
    public const string SchemaName = "custom_item_design";

    /// <summary>
    /// Builds the schema envelope: its name, the strict flag and the schema itself.
    /// </summary>
    public static Dictionary<string, object> Build()
    {
        // Every effect field is required, so an entry always carries all seven. Fields that don't
        // apply to the chosen effect get the fillers the descriptions ask for. For example, a Heal
        // of 5 is sent as amount 5, the first stat name, the first status name, statusDuration 0,
        // skill null and text null. The numeric ranges appear only in description text, because
        // the schema restricts nothing but types and enum values.
        var effectItem = new Dictionary<string, object>
        {
            { "type", "object" },
            { "additionalProperties", false },
            { "required", new List<object> { "effect", "amount", "stat", "statusType", "statusDuration", "skill", "text" } },
            { "properties", new Dictionary<string, object>
                {
                    { "effect", new Dictionary<string, object>
                        {
                            { "type", "string" },
                            { "enum", new List<object>(CustomItemTranslator.AllowedEffectKindNames()) },
                        }
                    },
                    { "amount", new Dictionary<string, object>
                        {
                            { "type", "integer" },
                            {
                                "description",
                                "StatBuff delta (-3..3, never 0) or Heal amount (1..20); 0 when the effect needs no amount"
                            },
                        }
                    },
                    { "stat", new Dictionary<string, object>
                        {
                            { "type", "string" },
                            { "enum", new List<object>(Enum.GetNames(typeof(Syretec.CharacterStat))) },
                            { "description", "only for StatBuff; pick the first entry otherwise" },
                        }
                    },
                    { "statusType", new Dictionary<string, object>
                        {
                            { "type", "string" },
                            { "enum", new List<object>(CustomItemTranslator.AllowedStatusNames()) },
                            { "description", "only for ApplyStatus; pick the first entry otherwise" },
                        }
                    },
                    { "statusDuration", new Dictionary<string, object>
                        {
                            { "type", "integer" },
                            {
                                "description",
                                "only for ApplyStatus: 1..5 turns on a consumable; -1 (while equipped) on an equippable; 0 otherwise"
                            },
                        }
                    },
                    { "skill", new Dictionary<string, object>
                        {
                            { "type", new List<object> { "string", "null" } },
                            { "enum", BuildNullableEnum(Enum.GetNames(typeof(Syretec.Skill))) },
                            { "description", "only for GrantSkillProficiency; null otherwise" },
                        }
                    },
                    { "text", new Dictionary<string, object>
                        {
                            { "type", new List<object> { "string", "null" } },
                            {
                                "description",
                                "only for InterceptSpeech: the short line (max 40 chars, in the players' language) that replaces EVERYTHING the wearer says while the item is equipped; null for every other effect"
                            },
                        }
                    },
                }
            },
        };

        // characterId is a plain string with no enum, so matching it against the provided
        // character list depends only on the description. Both fields are required and non-null,
        // and extra keys are rejected.
        var npcItem = new Dictionary<string, object>
        {
            { "type", "object" },
            { "additionalProperties", false },
            { "required", new List<object> { "characterId", "line" } },
            { "properties", new Dictionary<string, object>
                {
                    { "characterId", new Dictionary<string, object>
                        {
                            { "type", "string" },
                            { "description", "exact CharacterId from the provided character list" },
                        }
                    },
                    { "line", new Dictionary<string, object>
                        {
                            { "type", "string" },
                            { "description", "one short in-character line, in the players' language; the spoken line ONLY - never prefix it with the speaker's name" },
                        }
                    },
                }
            },
        };

        // Because the type lists both object and null, the whole portal may be null. When it is an
        // object, roomName and npcs must both be present. The 0 to 3 inhabitant count and the
        // 60-character name limit appear only as descriptions.
        var portal = new Dictionary<string, object>
        {
            { "type", new List<object> { "object", "null" } },
            { "additionalProperties", false },
            { "required", new List<object> { "roomName", "npcs" } },
            { "properties", new Dictionary<string, object>
                {
                    { "roomName", new Dictionary<string, object>
                        {
                            { "type", "string" },
                            { "description", "short name of the destination (max 60 chars, in the players' language)" },
                        }
                    },
                    { "npcs", new Dictionary<string, object>
                        {
                            { "type", "array" },
                            { "items", npcItem },
                            { "description", "0-3 inhabitants found at the destination" },
                        }
                    },
                }
            },
            { "description", "ONLY when an effect is OpenPortal: the made-up place the item transports the party to; null for every other item" },
        };

        // The five required keys match the fields of CustomItemAIResponse one for one, and
        // additionalProperties false rejects any other key. itemKind and rarity must be enum
        // strings. placement and effects may be null, and the two-effect maximum appears only in a
        // description.
        var schema = new Dictionary<string, object>
        {
            { "type", "object" },
            { "additionalProperties", false },
            { "required", new List<object> { "itemKind", "placement", "effects", "rarity", "portal" } },
            { "properties", new Dictionary<string, object>
                {
                    { "itemKind", new Dictionary<string, object>
                        {
                            { "type", "string" },
                            { "enum", new List<object> { "consumable", "equippable", "trinket" } },
                            { "description", "consumable = used once from the inventory; equippable = worn for passive effects; trinket = flavor only (also the answer for unmappable/nonsense designs — the item is conjured no matter what)" },
                        }
                    },
                    { "placement", new Dictionary<string, object>
                        {
                            { "type", new List<object> { "string", "null" } },
                            { "enum", BuildNullableEnum(Enum.GetNames(typeof(Syretec.EquipPlacement))) },
                            { "description", "equip slot for equippables; null for consumables and trinkets" },
                        }
                    },
                    { "effects", new Dictionary<string, object>
                        {
                            { "type", new List<object> { "array", "null" } },
                            { "items", effectItem },
                            { "description", "the item's effects (max 2 entries; empty/null for trinkets)" },
                        }
                    },
                    { "rarity", new Dictionary<string, object>
                        {
                            { "type", "string" },
                            { "enum", new List<object>(Enum.GetNames(typeof(Syretec.ItemRarity))) },
                            { "description", "how strong or special the design reads" },
                        }
                    },
                    { "portal", portal },
                }
            },
        };

        // The envelope keeps the schema under "schema" alongside SchemaName and strict true.
        // Strict mode goes together with every object listing all its properties as required and
        // setting additionalProperties false, as each object above does.
        return new Dictionary<string, object>
        {
            { "name", SchemaName },
            { "strict", true },
            { "schema", schema },
        };
    }

    /// <summary>The enum names plus a trailing null, the shape that admits both the value and a typed null.</summary>
    static List<object> BuildNullableEnum(IEnumerable<string> names)
    {
        // A List<object> is used so the names and a null can sit in one list of the type the
        // schema dictionaries expect.
        var values = new List<object>();
        // Names are copied in the order the enumerable gives them. For enums this is the order of
        // Enum.GetNames, so a schema's "first entry" follows that order.
        foreach (string name in names) values.Add(name);
        // The null goes last. Without it, the enum would reject the explicit null that the "null"
        // member of the type list allows, and the model is told to send that null for placement on
        // non-equippables and for skill on other effects. For example, names A and B become A, B,
        // null.
        values.Add(null);
        // A new list is returned on each call, so changes to one field's enum never reach another
        // field.
        return values;
    }
}
