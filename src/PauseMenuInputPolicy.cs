/// <summary>
/// The pause menu's door policy as a pure rule over plain values: whether a
/// Cancel press opens the pause menu.
/// </summary>
public static class PauseMenuInputPolicy
{
    /// <param name="state">The current game state.</param>
    /// <param name="backButtonPauses">Whether the back button pauses at all; when
    /// it does not, Cancel never opens the pause menu.</param>
    public static bool CancelOpensPauseMenu(
        GameState state,
        bool backButtonPauses)
    {
        // With back-button pausing off the state is never checked.
        if (!backButtonPauses)
            return false;

        switch (state)
        {
            // In the main menu and at game over, Cancel doesn't pause; every other state does,
            // including any added later.
            case GameState.PreGame:
            case GameState.GameOver:
                return false;
            default:
                return true;
        }
    }
}
