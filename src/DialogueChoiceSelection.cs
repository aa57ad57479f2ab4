/*
 * One player's pick of a choice in a dialogue node, with gold and check result.
 */
using Syretec;

public sealed class DialogueChoiceSelection
{
    public string DialogueId;
    public string NodeId;
    public string ChoiceId;
    public string PlayerId;
    public bool GoldPaid;
    public SkillCheckResult? SkillCheckResult;
}
