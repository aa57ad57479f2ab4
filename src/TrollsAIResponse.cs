/*
 * Describes a model's answer to the two-guards question as a list of speaker-tagged lines, and
 * builds the JSON schema that asks for that shape. Build nests a per-line object schema inside a
 * guardLines array, using the same field names as the serializable classes.
 */
using System;
using System.Collections.Generic;

/// <summary>Structured model response for the two guards question.</summary>
[Serializable]
public class TwoGuardsAIResponse
{
    /// <summary>
    /// Lines in speaking order, as the schema description asks.
    /// </summary>
    public List<GuardLine> guardLines;

    [Serializable]
    public class GuardLine
    {
        /// <summary>
        /// One of "guard1" or "guard2", the values the schema's enum allows.
        /// </summary>
        public string speaker;
        public string line;
    }
}

/// <summary>JSON schema for the guards round driver.</summary>
public static class TwoGuardsAISchema
{
    public const string SchemaName = "two_guards_question";
    /// <summary>
    /// Used only in the array's description text, so the schema itself sets no item-count limit.
    /// </summary>
    public
    const
    int
    MaxLines = 4;

    public static Dictionary<string, object> Build()
    {
        // Both fields are required and extra keys are disallowed, so each array item carries
        // exactly speaker and line.
        Dictionary<string, object> lineItem = new Dictionary<string, object>
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = new List<object> { "speaker", "line" },
            ["properties"] = new Dictionary<string, object>
            {
                ["speaker"] = new Dictionary<string, object>
                {
                    ["type"] = "string",
                    ["enum"] = new List<object> { "guard1", "guard2" },
                    ["description"] = "which guard says this line",
                },
                ["line"] = new Dictionary<string, object>
                {
                    ["type"] = "string",
                    ["description"] = "the guard's spoken line (short, in the players' language)",
                },
            },
        };

        // With MaxLines at 4, the description text reads "2-4 short in-character guard lines...".
        return new Dictionary<string, object>
        {
            ["name"] = SchemaName,
            ["strict"] = true,
            ["schema"] = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["additionalProperties"] = false,
                ["required"] = new List<object> { "guardLines" },
                ["properties"] = new Dictionary<string, object>
                {
                    ["guardLines"] = new Dictionary<string, object>
                    {
                        ["type"] = "array",
                        ["items"] = lineItem,
                        ["description"] = $"2-{MaxLines} short in-character guard lines answering the players' question, " + "in speaking order; each guard speaks at least once",
                    },
                },
            },
        };
    }
}
