using System.Collections;
using Syretec;

/// <summary>
/// Room-authored dungeon behavior, run by DungeonGridManager as a room loads and as
/// players act.
/// </summary>
public interface IRoomBehavior
{
    /// <summary>
    /// ConfigureRoom receives the room data. OnRoomEnter is an iterator, so entry can span several
    /// frames.
    /// </summary>
    void ConfigureRoom(RoomData roomData);

    IEnumerator OnRoomEnter(GridExplorationContext context);

    /// <summary>Runs when a player steps on a configured trigger.</summary>
    void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context);

    /// <summary>Runs after an interaction has been resolved.</summary>
    void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context);

    /// <summary>Runs after the player resolves a configured skill check.</summary>
    void OnSkillCheckResolved(string playerId, string objectId, string actionId,
        SkillCheckResult result, GridExplorationContext context);

    /// <summary>
    /// Pairs with OnRoomEnter for the same room and context.
    /// </summary>
    void OnRoomExit(GridExplorationContext context);
}
