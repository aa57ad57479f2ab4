/// <summary>
/// An NPC stationed at a room object.
/// </summary>
public interface IStationedNpc
{
    string StationedObjectId { get; }
    void OnRoomEnter(GridExplorationContext context);
    void OnRoomExit(GridExplorationContext context);
    /// <summary>
    /// qty is the offered count of itemId. Return true to take the offer.
    /// </summary>
    bool AcceptsOffer(string playerId, string objectId, string itemId, int qty);
}
