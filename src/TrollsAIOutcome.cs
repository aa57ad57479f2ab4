/// <summary>
/// The trolls scene's four outcomes: fight, hand over the seal, let the party go, or respond.
/// </summary>
public static class TrollsAIOutcome
{
    /// <summary>
    /// These are wire strings matched by value, so renaming a value breaks that match.
    /// </summary>
    public const string Attack = "attack";
    public const string GiveSeal = "giveSeal";
    public const string LetGo = "letGo";
    public const string Respond = "respond";
}
