using System;
using System.Collections.Generic;
using System.Linq;
using Syretec;

/// <summary>
/// A message body is its DialogueLines; narrative is derived from them and never stored separately.
/// </summary>
[Serializable]
public class AIChatMessage
{
    public AIRole role;

    /// <summary>
    /// Structured spoken lines for this message.
    /// </summary>
    public List<DialogueLine> DialogueLines;

    /// <summary>
    /// Concatenates all line texts with newlines, or returns an empty string
    /// when there are no lines.
    /// </summary>
    public string narrative => DialogueLines != null && DialogueLines.Count > 0
        ? string.Join("\n", DialogueLines.Select(l => l.text ?? ""))
        : "";

    public string Id;
    public string NextMessageId;
    public string Environment;
    public bool PlayersDraw;
    public bool ItemDesign;   // QuestType.ItemDesign: ask everyone to design an item
    public bool VoteOnDrawings;
    public bool SetEnvironmentDrawings;
    public List<QuestDrawingOption> DrawingOptions;
    public string RoomId;
    public List<string> VisibleCharacters;

    /// <summary>
    /// True if this message has a next message ID that can be fetched.
    /// </summary>
    public bool HasNextMessage => !string.IsNullOrEmpty(NextMessageId);

    /// <summary>
    /// If false, the response to this message will only contain narrative. No character responses, only the overall DM response.
    /// </summary>
    public bool AllowResponses = true;

    /// <summary>
    /// The parameterless constructor defaults to Assistant with an empty line list, so narrative
    /// reads "" rather than failing on null.
    /// </summary>
    public AIChatMessage()
    {
        role = AIRole.Assistant;
        DialogueLines = new List<DialogueLine>();
    }

    /// <summary>
    /// Convenience constructor for the common case of a single-narrator
    /// message. Wraps the plaintext into a one-line dialogue with no speaker.
    /// </summary>
    public AIChatMessage(AIRole role, string narrative)
    {
        this.role = role;
        // A null narrative becomes one empty line, so narrative returns "" and the list always has
        // exactly one entry.
        DialogueLines = new List<DialogueLine>
        {
            new DialogueLine { text = narrative ?? "", speaker = null },
        };
    }

    public AIChatMessage(AIRole role, List<DialogueLine> dialogueLines)
    {
        this.role = role;
        // A null list is replaced with an empty one so DialogueLines is never null after this
        // constructor.
        DialogueLines = dialogueLines ?? new List<DialogueLine>();
    }

    /// <summary>
    /// Returns the role string for API calls
    /// </summary>
    public string RoleString => role switch
    {
        AIRole.System => "system",
        AIRole.User => "user",
        AIRole.Assistant => "assistant",
        AIRole.Developer => "developer",
        _ => "user"
    };

    /// <summary>
    /// Parse a role string to AIRole enum
    /// </summary>
    public static AIRole ParseRole(string roleString)
    {
        // A null or unrecognised role falls back to User, matching the RoleString default;
        // "SYSTEM" and "system" both map to System.
        return roleString?.ToLowerInvariant() switch
        {
            "system" => AIRole.System,
            "user" => AIRole.User,
            "assistant" => AIRole.Assistant,
            "developer" => AIRole.Developer,
            _ => AIRole.User
        };
    }
}
