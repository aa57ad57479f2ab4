using MelsaVik.FirebaseRest;
using Syretec;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System.Threading.Tasks;
using System;

/// <summary>
/// Resolves the quest vote once voting ends: tallies, picks the winner or a fallback, publishes it
/// to the room, prepares the cast and first intro line, then hands off to the intro.
/// </summary>
public class SpecialFinishedVotingPhaseManager : BasePhaseManager
{
    private readonly IntroPhaseManager introPhaseManager;

    public SpecialFinishedVotingPhaseManager(
        GameManager gm,
        GameUIManager ui,
        RoomService roomService,
        IntroPhaseManager introPhaseManager
    ) : base(gm, ui, roomService, GameState.SpecialFinishedVoting)
    {
        this.introPhaseManager = introPhaseManager;
    }

    public override void SetInitialUI()
    {
        base.SetInitialUI();
    }

    public override IEnumerator EnterRoutine()
    {
        if (gameManager == null)
        {
            Debug.LogError("[SpecialFinishedVotingPhaseManager] GameManager is null");
            yield break;
        }

        if (gameManager.currentQuest == null)
        {
            // Only tallies when no quest is set yet, so re-entering this phase after a quest was
            // chosen does not replace it.
            yield return QuestVotingFinished();
        }

        yield return null;
    }

    IEnumerator QuestVotingFinished()
    {
        // Get tally of votes
        yield return gameManager.StartCoroutine(gameManager.TallyVotesPhase());
        // Get top voted answer
        Answer topVoted = gameManager.GetTopVotedAnswer();

        QuestData selected;
        if (topVoted != null)
        {
            Debug.Log("Quest " + topVoted.Id + " selected");
            // Resolve quest by ID, not by array index.
            if (string.IsNullOrEmpty(topVoted.Id) || !QuestOptions.quests.TryGetValue(topVoted.Id, out selected)) {
                Debug.LogError($"Invalid quest ID '{topVoted.Id}'. Using default quest.");
                selected = gameManager.questOptions[0];
            }
        }
        else
        {
            Debug.Log("No quest selected");
            selected = gameManager.questOptions[0];
        }

        if (selected == null)
        {
            // Reached only when a fallback entry is itself null; topVoted may be null here too, so
            // the message tolerates a missing vote before the catalog fallback runs.
            Debug.LogError("Quest " + topVoted?.Id + " not found");
            selected = QuestOptions.GetQuestSelectionOptions(false)[0];
        }
        else
        {
            // Highlight the winner on the quest board.
            var allQuests = gameManager.questOptions;
            // IndexOf returns -1 when the quest came from the catalog but is not one of the
            // offered options; the board is then left without a highlight.
            int questIndex = allQuests.IndexOf(selected);
            if (questIndex != -1)
            {
                Syretec.QuestBoard.Instance?.SelectQuest(questIndex);
            }
        }

        // Set the quest and store it in GameManager
        gameManager.SetCurrentQuest(selected);

        // Notify Firebase about the quest change
        PushSelectedQuestToFirebase(selected);

        // Start from the quest's first scene.
        QuestScene questScene = selected.GetFirstScene();
        
        // Collect all characters that will appear in the quest for drawing panels.
        List<QuestCharacter> questCharacters = QuestCastBuilder
            .MergeQuestAndSceneCharacters(selected, questScene, null);
        
        // Setup quest characters in the environment manager
        if (questCharacters.Count > 0)
        {
            uiManager.EnvironmentManager?.SetupQuestCharacters(questCharacters);
        }
        
        // Clear drawing cache so characters can be redrawn
        gameManager.QuestDrawingCache?.Clear();

        if (questScene != null && questScene.HasIntroMessages) {
            NarrativeMessage firstNarrative = questScene.GetFirstIntroMessage();
            if (firstNarrative != null) {
                // The opening line becomes the current message and is added to history before any
                // player answers, so later generation continues from it.
                gameManager.aiInteractor.SetCurrentMessage(firstNarrative);
                PrefetchTTSForIntroChain(questScene, firstNarrative);
                gameManager.aiInteractor.AddMessageToHistory(firstNarrative.narrative, AIRole.Assistant);
            }
        }

        // Clear old answers - player locks activate when orbs drop in
        float clearWaitStart = Time.time;
        // Clearing runs as a Task; the coroutine polls IsCompleted, so a faulted task also counts
        // as done and the phase still moves on.
        Task clearAnswersTask = gameManager.ClearOldAnswersAndResetVotes();
        // Wait for the answers to clear and at least 2 seconds to pass
        yield return new WaitUntil(() => clearAnswersTask.IsCompleted);
        float clearWaitEnd = clearWaitStart + 2f;
        // Holds the phase for at least two seconds from the start of clearing, e.g. a clear that
        // finishes in 0.5s still waits about 1.5s more.
        while (Time.time < clearWaitEnd) {
            yield return new WaitForEndOfFrame();
        }

        // Start intro play-through
        if (introPhaseManager != null)
        {
            // Started on GameManager rather than yielded, so this routine ends without waiting for
            // the intro to finish.
            gameManager.StartCoroutine(introPhaseManager.FinishIntro());
        }
    }

    /// <summary>
    /// async void: the caller does not wait, and failures are only logged. Nothing is written
    /// without a game code, a connected room service and a quest.
    /// </summary>
    private async void PushSelectedQuestToFirebase(QuestData selected)
    {
        try {
            if (string.IsNullOrEmpty(gameManager.GameCode) || roomService == null || !roomService.IsConnected || selected == null) {
                return;
            }

            await roomService.ApplyPatch(RoomQuestSummary.Patch(selected), WriteDelivery.BestEffort);
        }
        catch (Exception ex)
        {
            Debug.LogError($"Failed to update quest in Firebase: {ex.Message}");
        }
    }
}
