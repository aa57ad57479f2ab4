using Syretec;

/// <summary>
/// Converts a <see cref="StructuredAIResponse"/> into the presentation data the
/// dialogue UI pipeline consumes. The response's dialogue lines are the message lines.
/// </summary>
public static class StructuredResponseHandler
{
    /// <summary>Result of processing a structured response.</summary>
    public struct Result
    {
        /// <summary>Presentation message built from the dialogue lines.</summary>
        public AIChatMessage Message;

        /// <summary>Prose for continuation / history, or null when the message has none.</summary>
        public string NarrativeForHistory;

        /// <summary>True when the response is a skill check.</summary>
        public bool IsSkillCheck;
    }

    /// <summary>
    /// Builds the narrative message from the response's dialogue lines and keeps its prose
    /// for history when there is any.
    /// </summary>
    public static Result Process(StructuredAIResponse response)
    {
        var result = new Result();
        var responseType = response.GetResponseType();
        // A missing line list becomes empty, so the message is still built and Process never
        // throws on it.
        var lines = response.dialogueLines ?? new System.Collections.Generic.List<DialogueLine>();

        result.Message = new NarrativeMessage(lines);
        // Only the skill-check type is flagged; every type, skill check included, still yields a
        // narrative message.
        result.IsSkillCheck = responseType == StructuredResponseType.SkillCheck;

        var prose = result.Message.narrative;
        // Empty prose maps to null so history never stores a blank entry.
        result.NarrativeForHistory = string.IsNullOrEmpty(prose) ? null : prose;

        return result;
    }
}
