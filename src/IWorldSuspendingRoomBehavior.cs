/// <summary>
/// A room behavior whose scripted scene can hold world actions.
/// </summary>
public interface IWorldSuspendingRoomBehavior : IRoomBehavior
{
    /// <summary>True while a scripted world scene holds the room.</summary>
    bool SuspendsWorldActions { get; }
}
