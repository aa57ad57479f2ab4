/*
 * Describes one Trolls encounter round reply in two forms: serializable classes that hold it, and
 * a JSON schema built from nested dictionaries that requests it. The property names in the schema
 * match the class fields, with outcome and trollLines at the top level and speaker and line in
 * each entry.
 */
using System;
using System.Collections.Generic;

// The strict-JSON reply of one Trolls encounter round.
// trollLines is in speaking order within one exchange.
[Serializable]
public class TrollsAIResponse
{
    /// <summary>
    /// One of attack, giveSeal, letGo or respond, as the schema's enum allows.
    /// </summary>
    public string outcome;
    public List<TrollLine> trollLines;

    [Serializable]
    public class TrollLine
    {
        /// <summary>
        /// One of tom, bert or william.
        /// </summary>
        public string speaker;
        public string line;
    }
}

// The strict-JSON schema describing a Trolls encounter round reply.
public static class TrollsAISchema
{
    public const string SchemaName = "trolls_encounter_round";
    /// <summary>
    /// Reaches the reply only through the trollLines description text; the array schema itself sets
    /// no item count.
    /// </summary>
    public const int MaxLines = 3;

    /// <summary>
    /// Returns a fresh dictionary tree on each call. At both levels every property is required and
    /// additionalProperties is false, so a reply holds exactly these fields and no others.
    /// </summary>
    public static Dictionary<string, object> Build()
    {
        // Item schema for trollLines: each entry must be an object with a speaker from the enum
        // and a line string.
        var lineSchema = new Dictionary<string, object>
        {
            { "type", "object" },
            { "additionalProperties", false },
            { "required", new List<object> { "speaker", "line" } },
            { "properties", new Dictionary<string, object>
                {
                    { "speaker", new Dictionary<string, object>
                        {
                            { "type", "string" },
                            { "enum", new List<object> { "tom", "bert", "william" } },
                            { "description", "which troll says this line" }
                        }
                    },
                    { "line", new Dictionary<string, object>
                        {
                            { "type", "string" },
                            { "description", "the troll's spoken line (short, in the players' language)" }
                        }
                    }
                }
            }
        };

        // The outer wrapper carries the name and the strict flag alongside the schema itself.
        return new Dictionary<string, object>
        {
            { "name", SchemaName },
            { "strict", true },
            { "schema", new Dictionary<string, object>
                {
                    { "type", "object" },
                    { "additionalProperties", false },
                    { "required", new List<object> { "outcome", "trollLines" } },
                    { "properties", new Dictionary<string, object>
                        {
                            { "outcome", new Dictionary<string, object>
                                {
                                    { "type", "string" },
                                    { "enum", new List<object> { "attack", "giveSeal", "letGo", "respond" } },
                                    { "description", "what the trolls do after hearing the players' reply" }
                                }
                            },
                            { "trollLines", new Dictionary<string, object>
                                {
                                    { "type", "array" },
                                    { "items", lineSchema },
                                    { "description",
                                      $"1-{MaxLines} short in-character troll lines reacting to the reply, in speaking order" }
                                }
                            }
                        }
                    }
                }
            }
        };
    }
}
