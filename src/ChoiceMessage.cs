using System;
using System.Collections.Generic;
using Syretec;

/// <summary>
/// Special message type for user choice scenarios.
/// Contains the narrative and a list of choices the user can make.
/// </summary>
[Serializable]
public class ChoiceMessage : AIChatMessage
{
    public List<ChoiceOption> choices;

    /// <summary>
    /// A single narrator line with no speaker; choices is stored as given, so it may be null.
    /// </summary>
    public ChoiceMessage(string narrative, List<ChoiceOption> choices)
        : base(AIRole.Assistant, narrative)
    {
        this.choices = choices;
    }

    /// <summary>
    /// Multi-line variant. Each line carries an optional speaker tag.
    /// </summary>
    public ChoiceMessage(List<DialogueLine> dialogueLines, List<ChoiceOption> choices)
        : base(AIRole.Assistant, dialogueLines)
    {
        this.choices = choices;
    }
}
