/// <summary>
/// Immutable snapshot of what the pause menu should show.
/// </summary>
public readonly struct PauseContext
{
    /// <summary>Builds the snapshot from explicit inputs.</summary>
    public PauseContext(bool inLobby, string roomCode, bool codeHidden, bool showsTurns, int turnsTaken, int turnLimit)
    {
        InLobby = inLobby;
        RoomCode = roomCode;
        CodeHidden = codeHidden;
        ShowsTurns = showsTurns;
        TurnsTaken = turnsTaken;
        TurnLimit = turnLimit;
    }

    public bool InLobby { get; }

    /// <summary>The revealed room code, or null when the lobby code is hidden (or unset).</summary>
    public string RoomCode { get; }

    /// <summary>True when the lobby hides its code.</summary>
    public bool CodeHidden { get; }

    /// <summary>
    /// True also when the code is hidden, so the menu can show that a code exists without revealing
    /// it.
    /// </summary>
    public bool HasCode => RoomCode != null || CodeHidden;

    /// <summary>True only outside the lobby for a HUD that shows turns and has a turn limit.</summary>
    public bool ShowsTurns { get; }

    public int TurnsTaken { get; }

    public int TurnLimit { get; }

    /// <summary>
    /// Maps a game state plus the given inputs into a pause context.
    /// </summary>
    public static PauseContext For(GameState state, string roomCode, bool hideRoomCode, bool hudShowsTurns, int turnsTaken, int turnLimit)
    {
        bool inLobby = state == GameState.Lobby;
        bool hasCode = !string.IsNullOrWhiteSpace(roomCode);
        // The code is trimmed and withheld when hidden, so RoomCode is null whenever CodeHidden is
        // true.
        string code = hasCode && !hideRoomCode ? roomCode.Trim() : null;
        // A non-positive turn limit means there is no limit, so turns are not shown.
        bool showsTurns = !inLobby && hudShowsTurns && turnLimit > 0;

        return new PauseContext(inLobby, code, hasCode && hideRoomCode, showsTurns, turnsTaken, turnLimit);
    }
}
