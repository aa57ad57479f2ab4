using System;
using System.Collections.Generic;

/// <summary>
/// An assistant chat message that carries a skill check alongside its narrative
/// or dialogue.
/// </summary>
[Serializable]
public class SkillCheckMessage : AIChatMessage
{
    public Syretec.SkillCheck skillCheck;

    /// <summary>
    /// Always the assistant role.
    /// </summary>
    public SkillCheckMessage(string narrative, Syretec.SkillCheck skillCheck)
        : base(AIRole.Assistant, narrative)
    {
        this.skillCheck = skillCheck;
    }

    /// <summary>
    /// The dialogue-line form of the same assistant message.
    /// </summary>
    public SkillCheckMessage(List<Syretec.DialogueLine> dialogueLines, Syretec.SkillCheck skillCheck)
        : base(AIRole.Assistant, dialogueLines)
    {
        this.skillCheck = skillCheck;
    }
}
