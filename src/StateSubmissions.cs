/// <summary>
/// Submission kind strings shared by producers and the host's apply methods.
/// </summary>
public static class StateSubmissions
{
    /// <summary>
    /// These are wire strings, and producers and the host must agree on them. Changing a value
    /// breaks the match between the two sides.
    /// </summary>
    public const string Move = "move";
    public const string Equipment = "equipment";
    public const string LevelUp = "levelUp";
    public const string DialogueChoice = "dialogueChoice";
    public const string MicLevel = "micLevel";
    public const string AnswerDrafts = "answerDrafts";
    public const string VoteCombat = "voteCombat";
    public const string AudienceAnswers = "audienceAnswers";
    public const string AccountLoadout = "accountLoadout";
    public const string GroupDrawing = "groupDrawing";
}
