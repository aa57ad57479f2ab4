using UnityEngine;
using UnityEngine.UI;
/// <summary>
/// One option entry of a dialogue menu: id, display text and an optional skill with its tag.
/// </summary>
public sealed class DialogueUIMenuOption
{
    public string Id;
    public string Text;
    /// <summary>
    /// Null when the option carries no skill; SkillTag goes with the skill.
    /// </summary>
    public Syretec.Skill? Skill;
    public string SkillTag;
}
