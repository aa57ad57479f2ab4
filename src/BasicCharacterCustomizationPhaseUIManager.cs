/*
 * Puts the shared game UI into its starting layout for the basic character customization phase,
 * after the base phase setup has run: the player grid shows silhouettes and names, the prompt,
 * timer, turn counter, quest board and settings menu are hidden, and the dice launcher view sits
 * below the grid.
 */
using UnityEngine;

/// <summary>
/// Sets up the initial UI state for the basic character customization phase.
/// </summary>
public class BasicCharacterCustomizationPhaseUIManager
{
    private readonly GameUIManager uiManager;

    public BasicCharacterCustomizationPhaseUIManager(GameUIManager uiManager)
    {
        this.uiManager = uiManager;
    }

    public void SetInitialUI()
    {
        // With no UI manager this does nothing at all.
        if (uiManager == null)
        {
            return;
        }

        uiManager.PlayerGridUI.SetGridActive(true);
        uiManager.PlayerGridUI.SetPlayerGridPosition(
            PlayerGridUIManager.PlayerGridPosition.SilhouetteAndNameVisible, 0.3f);
        uiManager.HidePrompt();

        bool hideGameCode = GameSettings.HideGameCode;
        uiManager.inGameCodeContainer.SetActive(!hideGameCode);

        // The timer and its parent stay hidden until WaitForAllRolls shows both for the roll
        // countdown.
        uiManager.timerText.gameObject.SetActive(false);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);

        if (uiManager.turnCounterContainer != null)
        {
            uiManager.turnCounterContainer.gameObject.SetActive(false);
        }

        uiManager.questBoard.SetContainerActive(false);

        if (uiManager.settingsMenu != null)
        {
            uiManager.settingsMenu.HideMenu(0, 0, false);
        }

        if (uiManager.objectLauncherCanvasViewHandler != null)
        {
            uiManager.objectLauncherCanvasViewHandler.ShowAtPosition(
                ObjectLauncherCanvasViewManager.LauncherViewLayeringPosition.BelowPlayerGrid);
        }
    }
}
