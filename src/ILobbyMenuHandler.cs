/// <summary>
/// Button handlers for the lobby menu.
/// </summary>
public interface ILobbyMenuHandler
{
    /// <summary>
    /// Each method handles one lobby button and takes no arguments.
    /// </summary>
    void PlayPressed();
    void SettingsPressed();
    void QuitPressed();
    void BackPressed();
    void ChangePackPressed();
    void LoadPressed();
    void CreateQuestPressed();
    void TavernPressed();
}
