/// <summary>
/// A quest's states: still questing, or one of its end results.
/// </summary>
public enum QuestState
{
    Questing,
    TimedOut,
    Failed,
    Success,
    Concluded
}
