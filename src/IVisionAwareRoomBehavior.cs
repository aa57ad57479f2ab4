/// <summary>
/// Room behaviors the grid informs of a player stepping into the sight of a watcher.
/// </summary>
public interface IVisionAwareRoomBehavior
{
    /// <summary>
    /// wasHidden tells whether the player was hidden when the watcher spotted them.
    /// </summary>
    void OnPlayerSpotted(string playerId, string watcherObjectId, bool wasHidden,
        GridExplorationContext context);
}
