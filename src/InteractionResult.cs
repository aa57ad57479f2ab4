/*
 * Represents the immutable outcome of one interaction and can only be built through the static
 * factories, since the constructor is private. Succeeded and SkillCheckRequested set Success to
 * true. Both failure factories set Success to false, leave ObjectId null and fix Outcome to
 * ObjectDestroyed, so Outcome only means something after Success has been checked.
 */
using Syretec;
using Syretec.Dungeon;

/// <summary>
/// Result of applying one interaction effect.
/// </summary>
public class InteractionResult
{
    public bool Success { get; }
    public InteractionOutcome Outcome { get; }
    public string ObjectId { get; }
    public string ErrorMessage { get; }
    public bool Focus { get; }
    public string FeedbackKey { get; }
    public int FeedbackCount { get; }
    public string PlayerId { get; }
    public string ActionId { get; }
    public SkillCheckData SkillCheck { get; }

    private InteractionResult(
        bool success,
        InteractionOutcome outcome,
        string objectId,
        string error,
        bool focus = false,
        string playerId = null,
        string actionId = null,
        SkillCheckData skillCheck = null,
        string feedbackKey = null,
        int feedbackCount = 0)
    {
        Success = success;
        Outcome = outcome;
        ObjectId = objectId;
        ErrorMessage = error;
        Focus = focus;
        PlayerId = playerId;
        ActionId = actionId;
        SkillCheck = skillCheck;
        FeedbackKey = feedbackKey;
        FeedbackCount = feedbackCount;
    }

    /// <summary>
    /// Leaves the player, action, skill check and feedback fields null or 0.
    /// </summary>
    public static InteractionResult Succeeded(InteractionOutcome outcome, string objectId, bool focus = false)
        => new InteractionResult(true, outcome, objectId, null, focus);

    public static InteractionResult Failed(string error)
        => new InteractionResult(false, InteractionOutcome.ObjectDestroyed, null, error);

    /// <summary>
    /// Adds a feedback key to the error, with a count that defaults to 0.
    /// </summary>
    public static InteractionResult FailedWithFeedback(string error, string feedbackKey, int feedbackCount = 0)
        => new InteractionResult(false, InteractionOutcome.ObjectDestroyed, null, error, false, null, null, null, feedbackKey, feedbackCount);

    /// <summary>
    /// Counts as a success and carries the player, action and SkillCheckData, while the feedback
    /// fields stay null or 0.
    /// </summary>
    public static InteractionResult SkillCheckRequested(
        InteractionOutcome outcome,
        string playerId,
        string objectId,
        string actionId,
        bool focus,
        SkillCheckData skillCheck)
        => new InteractionResult(true, outcome, objectId, null, focus, playerId, actionId, skillCheck);
}
