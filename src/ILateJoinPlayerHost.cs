using Syretec;

/// <summary>
/// What a joiner arriving mid-lobby reaches the host through.
/// </summary>
public interface ILateJoinPlayerHost
{
    GameState CurrentState { get; }
    /// <summary>
    /// Try pattern: on false there is no player with that id, and player must not be used.
    /// </summary>
    bool TryGetPlayer(string playerId, out Player player);

    CharacterRosterManager CharacterRoster { get; }

    /// <summary>A grid room is attached: the joiner goes straight into it.</summary>
    bool GridRoomActive { get; }

    /// <summary>
    /// This is for the GridRoomActive case, where a joiner goes straight into the attached room.
    /// </summary>
    void AttachLateJoinerToActiveRoom(string playerId);

    void CapturePlayerIntoRosterEntry(string playerId, Player player);

    /// <summary>True when a downloaded pack is loaded.</summary>
    bool IsDlcPack { get; }

    PlayerEquipmentService Equipment { get; }
}
