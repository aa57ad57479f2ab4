using System.Collections.Generic;

/// <summary>
/// Who is in the room, and what the host calls each player.
/// </summary>
public interface IPlayerRoster
{
    IReadOnlyDictionary<string, Player> Players { get; }
    /// <summary>
    /// Player ids are the keys of Players.
    /// </summary>
    string GetPlayerName(string playerId);

    PlayerRosterManager PlayerRosterManager { get; }
}
