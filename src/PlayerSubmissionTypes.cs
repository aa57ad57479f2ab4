/// <summary>
/// The per-player submissions/{type} node keys cleared when a player is
/// removed or when a player's uid is migrated.
/// </summary>
internal static class PlayerSubmissionTypes
{
    /// <summary>
    /// Submission types cleared when a player is removed.
    /// </summary>
    internal static readonly string[] ClearedOnRemoval = new[]
    {
        "accountLoadout",
        "characterSelection",
        "equipment",
        "intents",
        "lobby",
        "restVotes",
        "seatKey",
        "statCustomization",
        "vote",
    };

    /// <summary>
    /// Submission types cleared under the old uid during a uid migration.
    /// </summary>
    internal static readonly string[] ClearedOnMigration = new[]
    {
        "accountLoadout",
        "dialogueChoice",
        "equipment",
        "intents",
        "join",
        "leave",
        "levelUp",
        "lobby",
        "move",
        "objectThrows",
        "restVotes",
        "seatKey",
        "statCustomization",
        "vote",
    };
}
