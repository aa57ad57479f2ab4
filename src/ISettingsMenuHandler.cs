/// <summary>
/// The settings menu, as one surface.
/// </summary>
public interface ISettingsMenuHandler
{
    /// <summary>
    /// This is the single entry into the settings menu.
    /// </summary>
    void SettingsButtonPressed();
}
