/// <summary>
/// Handlers for the in-run pause menu.
/// </summary>
public interface IPauseMenuHandler
{
    void SettingsButtonPressed();

    /// <summary>
    /// visible is true when the pause menu opens and false when it closes.
    /// </summary>
    void PauseMenuVisibilityChanged(bool visible);

    PauseContext DescribePause();
}
