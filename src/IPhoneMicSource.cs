using System.Collections.Generic;

/// <summary>
/// Phone microphone levels and announcements for players on this device.
/// </summary>
public interface IPhoneMicSource
{
    /// <summary>
    /// On false there is no level for that player, and level must not be read.
    /// </summary>
    bool TryGetLevel(string playerId, out float level);

    bool IsAnnounced(string playerId);

    IEnumerable<string> AnnouncedPlayerIds { get; }
    /// <summary>
    /// Both events carry the player id of the phone that was announced or removed.
    /// </summary>
    event System.Action<string> PhoneAnnounced;
    event System.Action<string> PhoneRemoved;
}
