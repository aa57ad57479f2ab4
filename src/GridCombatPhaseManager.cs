/*
 * Runs the grid combat phase on top of the base phase manager. SetInitialUI shows the prompt,
 * drops the player grid off screen and shows the timer, turn counter and, unless settings hide it,
 * the game code, while hiding the quest board. EnterRoutine marks combat active, sets the turn
 * count to 1 and sends the localized combat-started text both through the game manager and to the
 * on-screen prompt, then waits one second. Exit and EndCombat clear the active flag, and EndCombat
 * also moves the game to ReadingPrompt.
 */
using System.Collections;
using Syretec;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Phase manager for grid combat encounters
/// </summary>
public class GridCombatPhaseManager : BasePhaseManager
{
    private int currentTurn = 0;
    private bool combatActive = false;

    public GridCombatPhaseManager(GameManager gm, GameUIManager ui, RoomService roomService)
        : base(gm, ui, roomService, GameState.GridCombat) { }

    public override void SetInitialUI()
    {
        base.SetInitialUI();
        // Base setup always runs, but everything after this needs the UI manager, so a null one
        // skips it.
        if (uiManager == null) return;
        uiManager.objectLauncherCanvasViewHandler?.HideAll();

        bool showGameCode = !GameSettings.HideGameCode;
        uiManager.ShowPrompt();
        uiManager.PlayerGridUI.SetGridActive(true);
        uiManager.PlayerGridUI.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.OffScreenBelow, 0.3f);
        uiManager.inGameCodeContainer.SetActive(showGameCode);
        uiManager.timerText.gameObject.SetActive(true);
        // The timer's parent is switched on as well, because an active child stays hidden under an
        // inactive parent.
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(true);
        if (uiManager.turnCounterContainer != null)
        {
            uiManager.turnCounterContainer.gameObject.SetActive(true);
        }

        // Hide quest board (below prompt in Hierarchy)
        QuestBoard.Instance?.SetContainerActive(false);
    }

    public override IEnumerator EnterRoutine()
    {
        UnityEngine.Debug.Log("[GridCombatPhaseManager] Entering grid combat");
        
        combatActive = true;
        // Each entry restarts the count at turn 1.
        currentTurn = 1;

        // Update UI to show combat mode
        gameManager.UpdateFirebasePrompt(Localization.T("gridCombat.combatStarted"));
        uiManager.ShowPrompt(Localization.T("gridCombat.combatStarted"));

        // The routine ends one second of scaled game time after the prompt appears.
        yield return new WaitForSeconds(1f);
    }

    public override void Exit()
    {
        UnityEngine.Debug.Log("[GridCombatPhaseManager] Exiting grid combat");
        combatActive = false;
    }

    /// <summary>
    /// Called when combat ends (victory or defeat)
    /// </summary>
    public void EndCombat(bool victory)
    {
        combatActive = false;
        // Victory and defeat differ only in this log text; both return to ReadingPrompt.
        UnityEngine.Debug.Log($"[GridCombatPhaseManager] Combat ended: {(victory ? "victory" : "defeat")}");

        // Return to exploration
        gameManager.SetGameState(GameState.ReadingPrompt);
    }
}
