/*
 * Puts the screen into its combat layout: the player grid slides off below, the game code is
 * placed at the bottom center and then hidden, and the prompt, timer with its background, turn
 * counter and quest board are hidden.
 */
using UnityEngine;

/// <summary>
/// UI lifecycle helpers for the combat phase: initial setup and display transitions.
/// </summary>
public class CombatPhaseUIManager
{
    private readonly GameUIManager uiManager;

    public CombatPhaseUIManager(GameUIManager uiManager)
    {
        this.uiManager = uiManager;
    }

    public void SetInitialUI()
    {
        if (uiManager == null) return;

        uiManager.PlayerGridUI.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.OffScreenBelow, 0.3f);
        uiManager.PlaceInGameCode(InGameCodePlacement.BottomCenter);
        // Runs right after PlaceInGameCode, so the code container stays inactive in its
        // bottom-center position.
        HideSceneCodeBanner();

        uiManager.HidePrompt();

        uiManager.timerText.gameObject.SetActive(false);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);
        if (uiManager.turnCounterContainer != null)
        {
            uiManager.turnCounterContainer.gameObject.SetActive(false);
        }

        Syretec.QuestBoard.Instance?.SetContainerActive(false);
    }

    /// <summary>
    /// Hides the in-game code banner.
    /// </summary>
    public void HideSceneCodeBanner()
    {
        if (uiManager == null || uiManager.inGameCodeContainer == null) return;
        uiManager.inGameCodeContainer.SetActive(false);
    }
}
