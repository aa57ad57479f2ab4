/*
 * Runs the special voting phase. SetInitialUI shows the player grid, the quest board and the game
 * code (unless hidden in settings), and hides the prompt, timer and turn counter. EnterRoutine
 * then shows a 30-second countdown and sets the state to SpecialFinishedVoting.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using Syretec;

public class SpecialVotingPhaseManager : BasePhaseManager
{
    public SpecialVotingPhaseManager(GameManager gm, GameUIManager ui, RoomService roomService) : base(gm, ui, roomService, GameState.SpecialVoting) { }

    public override void SetInitialUI() {
        base.SetInitialUI();
        // The base setup still runs when there is no UI manager; only the changes below are
        // skipped.
        if (uiManager == null) return;
        
        bool showGameCode = !GameSettings.HideGameCode;
        
        // Show bottom content for special voting (shows character info)
        uiManager.PlayerGridUI.SetGridActive(true);
        QuestBoard.Instance?.SetContainerActive(true);
        uiManager.inGameCodeContainer.SetActive(showGameCode);
        uiManager.timerText.gameObject.SetActive(false);
        // Both the timer text and its parent container are hidden, and EnterRoutine turns both
        // back on.
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false);
        uiManager.HidePrompt();
        
        // Hide turn counter during special voting phase
        if (uiManager.turnCounterContainer != null) {
            uiManager.turnCounterContainer.gameObject.SetActive(false);
        }
    }

    public override IEnumerator EnterRoutine()
    {
        if (gameManager == null || uiManager == null) {
            Debug.LogError("[SpecialVotingPhaseManager] GameManager or UIManager is null");
            yield break;
        }

        Debug.Log("[GameManager]: Starting special voting phase");

        float timer = 30f;
        uiManager.timerText.gameObject.SetActive(true);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(true);

        // The timer falls by each frame's deltaTime and is shown rounded up: 29.98 shows as "30"
        // and 0.01 as "1". The loop ends early once every player has voted.
        while (timer > 0f && !gameManager.AllPlayersVoted()) {
            timer -= Time.deltaTime;
            uiManager.SetTimerText($"{Mathf.CeilToInt(timer)}");
            yield return null;
        }

        // Timeout and all-voted both lead here, and nothing records which one ended the loop.
        gameManager.SetGameState(GameState.SpecialFinishedVoting);
    }
}
