using System.Collections;
using UnityEngine;
using Syretec;

/// <summary>
/// Phase manager for PreGame Setup state.
/// Shows the pre-game lobby menu with the player grid kept off screen.
/// </summary>
public class PreGamePhaseManager : BasePhaseManager
{
    public PreGamePhaseManager(GameManager gameManager, GameUIManager ui, RoomService roomService)
        : base(gameManager, ui, roomService, GameState.PreGame)
    {
    }

    public override void SetInitialUI()
    {
        base.SetInitialUI();
        if (uiManager == null) return;

        uiManager.PlayerGridUI.SetGridActive(true);
        // The player grid stays active but parked off screen below during pre-game.
        uiManager.PlayerGridUI.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.OffScreenBelow, 0.3f);
        uiManager.LobbyMenuPresenter.ShowPreGame();
        uiManager.inGameCodeContainer.SetActive(false);
        uiManager.HidePrompt();
        uiManager.timerText.gameObject.SetActive(false);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);
        if (uiManager.turnCounterContainer != null)
        {
            uiManager.turnCounterContainer.gameObject.SetActive(false);
        }
        // Hide quest board (below prompt in Hierarchy)
        QuestBoard.Instance?.SetContainerActive(false);
    }

    public override void UpdateGameCodeVisibility()
    {
        // Game code is now shown on LobbyMenu only, not in-game
    }

    public override void Exit()
    {
        // The lobby menu survives into states that still use it, such as moving on to the lobby.
        if (!LobbyMenuPresenter.StateUsesLobbyMenu(gameManager.currentState))
        {
            uiManager.LobbyMenuPresenter?.Destroy();
        }
    }

    public override IEnumerator EnterRoutine()
    {
        // Nothing to wait for; the phase only sets up UI.
        yield break;
    }
}
