/// <summary>
/// Room behaviors that can take a player's interaction before the grid's own handling runs it.
/// </summary>
public interface IInteractionInterceptingRoomBehavior : IRoomBehavior
{
    /// <summary>
    /// Return true to consume the interaction.
    /// </summary>
    bool TryInterceptInteraction(string playerId, string objectId, string actionId,
        GridExplorationContext context);
}
