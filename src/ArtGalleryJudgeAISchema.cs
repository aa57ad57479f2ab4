/*
 * Builds the structured-output contract for an LLM that judges whether a contest drawing fits a
 * theme word. Build returns a nested dictionary describing a strict JSON schema, and
 * BuildJudgeSystemPrompt returns the instructions that go with it. The response class has the same
 * two field names as the schema's required properties, so a reply matching the schema maps onto it
 * directly. MaxCommentLength only appears inside the comment description text.
 */
using System.Collections.Generic;

/// <summary>Response shape the gallery judge LLM returns.</summary>
[System.Serializable]
public class ArtGalleryJudgeAIResponse
{
    /// <summary>
    /// Filled from the required boolean "fitsTheme" property; the field name must stay identical to
    /// the schema key.
    /// </summary>
    public bool fitsTheme;
    /// <summary>
    /// Can be null, because the schema types comment as a string-or-null union.
    /// </summary>
    public string comment;
}

public static class ArtGalleryJudgeAISchema
{
    /// <summary>json_schema envelope name sent to LLMUnity LLMClient; also the schema registry key.</summary>
    public const string SchemaName = "art_gallery_judge";
    /// <summary>
    /// Only interpolated into the description as guidance; the schema has no maxLength, so a longer
    /// comment still matches it.
    /// </summary>
    public const int MaxCommentLength = 120;

    /// <summary>
    /// With strict true and additionalProperties false, every property has to be listed under
    /// required, so the optional remark is expressed as a nullable type rather than by leaving it
    /// out of required.
    /// </summary>
    public static Dictionary<string, object> Build()
    {
        return new Dictionary<string, object>
        {
            { "name", SchemaName },
            { "strict", true },
            { "schema", new Dictionary<string, object>
                {
                    { "type", "object" },
                    { "additionalProperties", false },
                    {
                        "required", new List<object>
                        {
                            "fitsTheme",
                            "comment"
                        }
                    },
                    {
                        "properties", new Dictionary<string, object>
                        {
                            {
                                "fitsTheme", new Dictionary<string, object>
                                {
                                    { "type", "boolean" },
                                    { "description", "true when the drawing plausibly depicts or evokes the theme word — be generous" }
                                }
                            },
                            {
                                "comment", new Dictionary<string, object>
                                {
                                    {
                                        "type", new List<object>
                                        {
                                            "string",
                                            "null"
                                        }
                                    },
                                    {
                                        "description",
                                        $"one short in-character judge remark that names what the drawing appears to depict " +
                                        $"and whether that fits the theme, e.g. 'Hm, this looks like a dragon... very much on theme!' (under {MaxCommentLength} characters); " +
                                        "null when you have none"
                                    }
                                }
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// The theme is spliced between quotes into the second sentence; the generosity rules here
    /// restate the fitsTheme description so that prompt and schema push the same way.
    /// </summary>
    public static string BuildJudgeSystemPrompt(string themeEnglish)
    {
        return
            "You are the head judge of the daily art contest in a comedic tabletop-fantasy party game " +
            "(RenraVo: Lion's Labyrinth). Each day the contest has a theme word. Today's theme is \"" + themeEnglish + "\". " +
            "You will receive the winning drawing. Players sketch crude doodles on their phones with a finger in a few seconds — " +
            "expect stick figures, blobs, and scribbles. " +
            "Be generous: judge only whether the drawing could plausibly depict or evoke the theme, " +
            "never whether it is skillful. Squint. Give every recognizable attempt the benefit of the doubt. " +
            "Set fitsTheme=false only when the drawing clearly has nothing to do with the theme " +
            "(blank canvas, random scribble, or obviously a different subject). " +
            "For comment: say what the drawing looks like to you and whether that fits the theme, in the voice of a pompous but kind art critic " +
            "(e.g. 'Hm, this looks like a dragon... very much on theme!').";
    }
}
