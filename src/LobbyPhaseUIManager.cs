/*
 * Lobby-phase view over the GameUIManager. SetInitialUI brings the player grid fully into view
 * with lobby-sized seats and shows the lobby menu. It hides the game code, prompt, timer, turn
 * counter, quest board and settings menu. ApplyUIState passes the countdown flag and remaining
 * seconds on to the lobby menu presenter.
 */
using UnityEngine;
using Syretec;

public class LobbyPhaseUIManager
{
    private readonly GameUIManager uiManager;

    public LobbyPhaseUIManager(GameUIManager uiManager)
    {
        this.uiManager = uiManager;
    }
    public void SetInitialUI()
    {
        // Both methods do nothing when this was built with a null UI manager.
        if (uiManager == null) return;

        uiManager.PlayerGridUI.SetGridActive(true);
        uiManager.PlayerGridUI.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.FullyVisible, 0.5f, 0f, uiManager.LobbyMenuPresenter.TitleWoodShown);
        // Switch seats to the lobby (large) appearance for the Setup state.
        uiManager.PlayerGridUI.SetLobbySeats(true);
        uiManager.LobbyMenuPresenter.ShowLobby();
        uiManager.inGameCodeContainer.SetActive(false);
        uiManager.HidePrompt();
        uiManager.timerText.gameObject.SetActive(false);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);
        if (uiManager.turnCounterContainer != null)
        {
            uiManager.turnCounterContainer.gameObject.SetActive(false);
        }
        // Hide quest board (below prompt in Hierarchy)
        uiManager.questBoard.SetContainerActive(false);
        // Force-close the settings menu
        uiManager.settingsMenu?.HideMenu(0f);
    }

    public void ApplyUIState(bool isCountingDown, int countdownRemainingSeconds)
    {
        if (uiManager == null) return;
        uiManager.LobbyMenuPresenter.ApplyCountdownState(isCountingDown, countdownRemainingSeconds);
    }
}
