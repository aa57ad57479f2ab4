using Syretec;

/// <summary>
/// Policy for whether the per-slot context panel (Kick / Add CPU / microphone
/// assignment) can open.
/// </summary>
public static class PlayerSlotContextPanelPolicy
{
    /// <summary>
    /// Allowed only from the pause menu or the lobby itself, and never while the
    /// settings menu is open.
    /// </summary>
    public static bool CanOpen(GameState state, bool pauseMenuOpen, bool settingsMenuOpen)
    {
        // The settings menu blocks opening even in the lobby or pause menu.
        if (settingsMenuOpen) return false;
        return pauseMenuOpen || state == GameState.Lobby;
    }
}
