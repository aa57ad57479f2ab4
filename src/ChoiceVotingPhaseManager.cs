using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using MelsaVik.FirebaseRest;
using Syretec;

/// <summary>
/// Manages the ChoiceVoting game state.
/// Handles displaying choices to players, collecting votes, tallying results,
/// and triggering skill checks if the winning choice has one.
/// </summary>
public class ChoiceVotingPhaseManager : BasePhaseManager
{
    /// <summary>Currently displayed choices</summary>
    public List<ChoiceOption> CurrentChoices { get; private set; }

    /// <summary>Index of the winning choice</summary>
    public int WinningChoiceIndex { get; private set; } = -1;

    public ChoiceVotingPhaseManager(GameManager gm, GameUIManager ui, RoomService roomService)
        : base(gm, ui, roomService, GameState.ChoiceVoting) { }

    /// <summary>
    /// Shows the prompt and the player grid with names, and the game code only when the hide
    /// setting is off. The timer stays hidden until voting actually starts.
    /// </summary>
    public override void SetInitialUI()
    {
        base.SetInitialUI();

        if (uiManager == null) return;

        bool isCodeVisible = !GameSettings.HideGameCode;

        uiManager.ShowPrompt();
        uiManager.PlayerGridUI.SetGridActive(true);
        uiManager.PlayerGridUI.SetPlayerGridPosition(PlayerGridUIManager.PlayerGridPosition.SilhouetteAndNameVisible, 0.3f);
        uiManager.inGameCodeContainer.SetActive(isCodeVisible);
        uiManager.timerText.gameObject.SetActive(false);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false); // Also hide the timer background
        if (uiManager.turnCounterContainer != null)
        {
            uiManager.turnCounterContainer.gameObject.SetActive(true);
        }

        // Hide bulletin board
        Syretec.QuestBoard.Instance?.SetContainerActive(false);
    }

    public override IEnumerator EnterRoutine()
    {
        if (gameManager == null || uiManager == null)
        {
            Debug.LogError("[ChoiceVotingPhaseManager] GameManager or UIManager is null");
            yield break;
        }

        // Hide the narrator before the choices are shown
        gameManager.narratorManager?.Hide();

        // Get the ChoiceMessage from aiInteractor
        var choiceMessage = gameManager.aiInteractor.currentMessage as ChoiceMessage;
        // A missing or empty choice list cannot be voted on, so the game moves to
        // SubmittingAnswers instead of stalling in this state.
        if (choiceMessage == null || choiceMessage.choices == null || choiceMessage.choices.Count == 0)
        {
            Debug.LogError("[ChoiceVotingPhaseManager] No choices in current message");
            // Fall through to revert to ready state
            gameManager.SetGameState(GameState.SubmittingAnswers);
            yield break;
        }

        CurrentChoices = choiceMessage.choices;
        // Reset before any waiting so a reader never sees the previous round's winner while this
        // round is still being set up.
        WinningChoiceIndex = -1;

        Debug.Log($"[ChoiceVotingPhaseManager] Starting choice voting with {CurrentChoices.Count} choices");

        // Clear previous votes
        yield return ClearVotesAsync();

        // Publish choices to Firebase so clients can display them
        yield return PublishChoicesToFirebase();

        // Display choices in UI
        uiManager.DisplayChoices(CurrentChoices);

        // Wait for all players to vote or timeout
        float timer = gameManager.AnswerTimeLimit;
        uiManager.timerText.gameObject.SetActive(true);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(true); // Also activate the timer background

        // The loop ends on whichever comes first: all players voted or the answer time limit ran
        // out. The counts shown are refreshed once per frame.
        while (timer > 0 && !gameManager.AllPlayersVoted())
        {
            timer -= Time.deltaTime;
            // Rounding up keeps the display at 1 during the last fraction of a second instead of
            // showing 0 early. For example, 0.2 seconds left shows as 1.
            uiManager.SetTimerText($"{Mathf.CeilToInt(timer)}");

            // Update vote counts for each choice
            UpdateChoiceVoteCounts();

            yield return null;
        }

        uiManager.timerText.gameObject.SetActive(false);
        uiManager.timerText.gameObject.transform.parent.gameObject.SetActive(false); // Also hide the timer background

        // Tally votes and determine winner
        WinningChoiceIndex = TallyChoiceVotes();

        Debug.Log($"[ChoiceVotingPhaseManager] Winning choice index: {WinningChoiceIndex}");

        // Ensure valid winning choice
        if (WinningChoiceIndex < 0 || WinningChoiceIndex >= CurrentChoices.Count)
        {
            WinningChoiceIndex = Random.Range(0, CurrentChoices.Count);
            Debug.Log($"[ChoiceVotingPhaseManager] No votes - randomly selected choice {WinningChoiceIndex}");
        }

        // Highlight the winning choice
        uiManager.HighlightWinningChoice(WinningChoiceIndex);

        // Wait a moment to show the winning choice
        yield return new WaitForSeconds(1.5f);

        // Clear choices display
        yield return ClearChoicesFromFirebase();
        uiManager.ClearChoices();

        // Get the winning choice
        ChoiceOption winningChoice = CurrentChoices[WinningChoiceIndex];

        if (winningChoice.HasSkillCheck)
        {
            Debug.Log($"[ChoiceVotingPhaseManager] Winning choice has skill check: {winningChoice.skillCheck.skill}");

            // Store the skill check in the SkillCheckPhaseManager and set initial UI state
            SkillCheckPhaseManager skillCheckManager = gameManager.GetPhaseManagerForState(GameState.SkillCheck) as SkillCheckPhaseManager;
            if (skillCheckManager != null)
            {
                skillCheckManager.CurrentSkillCheck = winningChoice.skillCheck;
                skillCheckManager.SetAllRollers(); // Set initial silhouette
            }

            // Send the winning choice to AI - this triggers a skill check response
            yield return HandleChoiceSelectedAsync(WinningChoiceIndex);

            gameManager.SetGameState(GameState.SkillCheck);
        }
        else
        {
            // No skill check - send the choice and wait for the next prompt
            yield return HandleChoiceSelectedAsync(WinningChoiceIndex);

            // Wait for AI to respond with next prompt
            float waitStart = Time.time;
            float waitTimeout = 20f; // 20 second max wait for AI response
            // Completion is detected by reference: the loop waits until currentMessage is replaced
            // by a different object. After 20 seconds the game moves on with whatever message it
            // has.
            AIChatMessage originalMessage = gameManager.aiInteractor.currentMessage;

            while (gameManager.aiInteractor.currentMessage == originalMessage)
            {
                if (Time.time - waitStart > waitTimeout)
                {
                    Debug.LogError("[ChoiceVotingPhaseManager] Timeout waiting for AI response");
                    break;
                }
                yield return null;
            }

            gameManager.SetGameState(GameState.ReadingPrompt);
        }
    }

    private IEnumerator ClearVotesAsync()
    {
        gameManager.ClearOldVotes();
        yield return null;
    }

    private IEnumerator PublishChoicesToFirebase()
    {
        // Use PATCH to write choices array
        var choicesData = new Dictionary<string, object>();
        // Choices are keyed by their index as a string ("0", "1", ...), so the index a phone votes
        // with matches its position in CurrentChoices.
        for (int i = 0; i < CurrentChoices.Count; i++)
        {
            choicesData[i.ToString()] = new Dictionary<string, object>
            {
                { "text", CurrentChoices[i].text }
            };
        }

        var patch = new Dictionary<string, object>
        {
            { "choices", choicesData }
        };

        // BestEffort delivery is awaited only until the task completes. A failed write does not
        // stop the phase.
        var task = roomService.ApplyPatch(patch, WriteDelivery.BestEffort);
        yield return new WaitUntil(() => task.IsCompleted);
    }

    private IEnumerator ClearChoicesFromFirebase()
    {
        // Writing null under "choices" removes the whole node from the room data.
        var patch = new Dictionary<string, object>
        {
            { "choices", null }
        };

        var task = roomService.ApplyPatch(patch, WriteDelivery.BestEffort);
        yield return new WaitUntil(() => task.IsCompleted);
    }

    /// <summary>
    /// This is a live display count. Unlike TallyChoiceVotes it does not range-check votes, but
    /// only indices 0..Count-1 are shown, so out-of-range votes are never displayed.
    /// </summary>
    private void UpdateChoiceVoteCounts()
    {
        // Count votes for each choice
        var voteCounts = new Dictionary<int, int>();

        foreach (var player in gameManager.players.Values)
        {
            if (!string.IsNullOrEmpty(player.Vote) && int.TryParse(player.Vote, out int votedChoice))
            {
                if (!voteCounts.ContainsKey(votedChoice))
                    voteCounts[votedChoice] = 0;
                voteCounts[votedChoice]++;
            }
        }

        // Update UI for each choice
        for (int i = 0; i < CurrentChoices.Count; i++)
        {
            int count = voteCounts.ContainsKey(i) ? voteCounts[i] : 0;
            uiManager.UpdateChoiceVotes(i, count);
        }
    }

    private int TallyChoiceVotes()
    {
        var voteCounts = new Dictionary<int, int>();

        foreach (var player in gameManager.players.Values)
        {
            // Votes that are empty, not a number, or out of range are ignored, so stale or
            // malformed votes cannot win.
            if (!string.IsNullOrEmpty(player.Vote) &&
                int.TryParse(player.Vote, out int votedChoice) &&
                votedChoice >= 0 && votedChoice < CurrentChoices.Count)
            {
                if (!voteCounts.ContainsKey(votedChoice))
                    voteCounts[votedChoice] = 0;
                voteCounts[votedChoice]++;
            }
        }

        if (voteCounts.Count == 0)
            return -1;

        // Find max votes
        int maxVotes = System.Linq.Enumerable.Max(voteCounts.Values);

        // Get all choices with this max
        var winners = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(voteCounts, kv => kv.Value == maxVotes),
                kv => kv.Key
            )
        );

        // Return first winner (or random if multiple)
        if (winners.Count == 1)
            return winners[0];

        // A tie is broken at random among the top choices. For example, with counts {0:2, 2:2,
        // 1:1}, choice 0 or choice 2 is picked.
        return winners[Random.Range(0, winners.Count)];
    }

    /// <summary>
    /// Sends the selected choice on: through the remote interactor when there is one,
    /// otherwise as a plain message to the LLM.
    /// </summary>
    private IEnumerator HandleChoiceSelectedAsync(int choiceIndex)
    {
        // The remote interactor takes the index itself. The fallback sends text only, and only
        // when the index is valid.
        if (gameManager.aiInteractor is RemoteAIInteractor remote)
        {
            var task = remote.HandleChoiceSelected(choiceIndex);
            yield return new WaitUntil(() => task.IsCompleted);
            yield break;
        }

        if (choiceIndex >= 0 && choiceIndex < CurrentChoices.Count)
        {
            var choice = CurrentChoices[choiceIndex];
            string playerAction = $"I choose to: " + choice.text;
            gameManager.aiInteractor.SendMessageToLLM(playerAction);
        }
    }
}
