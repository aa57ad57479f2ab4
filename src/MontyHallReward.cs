/// <summary>
/// The two doors' prizes: one is the stairs that continue the dungeon run, the other a pickup.
/// </summary>
public enum MontyHallReward
{
    /// <summary>Stairs beneath the door: the dungeon run continues downward.</summary>
    OnwardStairs,

    /// <summary>A pickup under the door.</summary>
    SealPickup
}
