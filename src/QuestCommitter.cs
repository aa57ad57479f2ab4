using System;
using System.Collections;
using UnityEngine;
using Syretec;
using MelsaVik.FirebaseRest;

/// <summary>
/// Commits the chosen quest: wires the quest into QuestManager, initializes the
/// scene runtime state, primes the narrator context, spawns characters, and
/// queues the opening intro message.
/// </summary>
public class QuestCommitter
{
    readonly GameManager gameManager;
    readonly GameUIManager uiManager;
    readonly RoomService roomService;
    readonly Action<QuestScene, AIChatMessage> prefetchIntroTts;

    public QuestCommitter(
        GameManager gameManager,
        GameUIManager uiManager,
        RoomService roomService,
        Action<QuestScene, AIChatMessage> prefetchIntroTts)
    {
        this.gameManager = gameManager;
        this.uiManager = uiManager;
        this.roomService = roomService;
        this.prefetchIntroTts = prefetchIntroTts;
    }

    /// <summary>
    /// Commit the chosen quest: wire it into QuestManager, prime the narrator
    /// context, spawn characters, and queue the opening intro. Runs as a
    /// coroutine because clearing previous answers is async.
    /// </summary>
    public IEnumerator Commit(QuestData selectedQuest)
    {
        // A null quest is logged and the coroutine ends before any state changes, so the previous
        // quest stays in place.
        if (selectedQuest == null)
        {
            Debug.LogError("[QuestCommitter] Commit called with a null quest");
            yield break;
        }

        Debug.Log($"[QuestCommitter] Committing quest: {selectedQuest.Id}");
        // Set first: everything below reads the quest back through GameManager and QuestManager.
        gameManager.SetCurrentQuest(selectedQuest);

        // Campaign quests skip the authored first scene and its intro.
        if (Syretec.CampaignQuests.IsCampaignQuest(selectedQuest.Id))
        {
            // Campaign quests never run the guided custom setup, so it is reset to inactive and
            // the coroutine stops after the answers are cleared.
            gameManager.GuidedCustomQuest.ResetInactive();
            PushSelectedQuestToFirebase(selectedQuest);
            // Clear old answers and reset votes before the campaign starts.
            var clearCampaignAnswersTask = gameManager.ClearOldAnswersAndResetVotes();
            // Polls the task each frame; a faulted or cancelled task also counts as completed, so
            // a failed clear does not stall the coroutine.
            yield return new UnityEngine.WaitUntil(() => clearCampaignAnswersTask.IsCompleted);
            yield break;
        }

        // Make Your Own: begin the guided setup, unless an active player GM
        // takes over the quest.
        bool playerGmActive = selectedQuest.QuestId == "MakeYourOwn" &&
            gameManager.PlayerGm is { IsActive: true };
        // Guided setup starts only for "MakeYourOwn" with no active player GM; every other quest,
        // and a GM-run one, resets it to inactive.
        if (selectedQuest.QuestId == "MakeYourOwn" && !playerGmActive)
            gameManager.GuidedCustomQuest.ResetAndBeginSetup();
        else gameManager.GuidedCustomQuest.ResetInactive();
        // Fire-and-forget: the async void returns at its first await, so the rest of the commit
        // does not wait for the room write.
        PushSelectedQuestToFirebase(selectedQuest);

        // Initialize scene runtime state for the first scene
        var firstScene = selectedQuest.GetFirstScene();
        // Without a first scene or QuestManager, the runtime state from before is left untouched.
        if (firstScene != null && gameManager.QuestManager != null)
        {
            var sceneRuntimeState = new SceneRuntimeState();
            sceneRuntimeState.InitializeForScene(firstScene);
            gameManager.QuestManager.SceneRuntimeState = sceneRuntimeState;
        }

        // Prime the AI interactor with the full world context so it has the story
        var heroNameForCtx = gameManager.HeroName ?? Syretec.Localization.T("common.adventurer");
        gameManager.aiInteractor.SetQuestContext(Syretec.NarratorQuestContext.For(
            selectedQuest, heroNameForCtx, gameManager.turnLimit));

        // Spawn quest characters into the scene (pass scene for nested DialogueLine characters)
        var questCharacters = QuestCastBuilder.MergeQuestAndSceneCharacters(selectedQuest, firstScene, null);
        if (questCharacters.Count > 0)
        {
            // Null dead list: no characters are dead at quest start.
            uiManager.EnvironmentManager?.SetupQuestCharacters(questCharacters, null);
        }

        // Reset per-quest image reuse cache
        gameManager.QuestDrawingCache?.Clear();

        // Prepare intro message but defer to player order phase.
        // An active player GM owns the opening beat, so no intro is set.
        if (playerGmActive)
        {
            // Cleared so no intro left from an earlier quest floats to the order phase.
            gameManager.aiInteractor.currentMessage = null;
        }
        else if (firstScene != null && firstScene.HasIntroMessages)
        {
            var introMessage = firstScene.GetFirstIntroMessage();
            if (introMessage != null)
            {
                gameManager.aiInteractor.SetCurrentMessage(introMessage);
                prefetchIntroTts?.Invoke(firstScene, introMessage);
                // Also written to history as assistant text so later narrator replies follow on
                // from the intro.
                gameManager.aiInteractor.AddMessageToHistory(introMessage.narrative, AIRole.Assistant);
            }
        }

        // Clear old answers and reset voting/sprites BEFORE allowing player to write new orders
        var clearAnswersTask = gameManager.ClearOldAnswersAndResetVotes();
        // Awaited last, after the intro is queued, so orders cannot be written against old answers
        // or votes.
        yield return new UnityEngine.WaitUntil(() => clearAnswersTask.IsCompleted);
    }

    /// <summary>
    /// Fire-and-forget push of the chosen quest to Firebase so connected players
    /// can see it in the room.
    /// </summary>
    private async void PushSelectedQuestToFirebase(QuestData selected)
    {
        try
        {
            // Skipped quietly with no game code, no room service, no connection or no quest;
            // BestEffort delivery allows the write to be dropped.
            if (string.IsNullOrEmpty(gameManager.GameCode) || roomService == null
                || !roomService.IsConnected || selected == null) return;
            await roomService.ApplyPatch(RoomQuestSummary.Patch(selected),
                MelsaVik.FirebaseRest.WriteDelivery.BestEffort);
        }
        catch (Exception e) { Debug.LogError($"[QuestCommitter] Failed to push quest to Firebase: {e.Message}"); }
    }
}
