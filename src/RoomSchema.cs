/// <summary>
/// The versioned room-schema contract. Bump <see cref="Version"/> when the room
/// document's shape changes.
/// </summary>
public static class RoomSchema
{
    /// <summary>
    /// Bump this when the room document's shape changes.
    /// </summary>
    public const int Version = 18;
}
