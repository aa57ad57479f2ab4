using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Syretec;
using ReadingPrompt = Syretec.ReadingPrompt;

/// <summary>
/// Abstract base class for all game phase managers.
/// Provides common functionality and interface for phase-specific logic.
/// </summary>
public abstract class BasePhaseManager
{
    // Common dependencies that all phase managers need
    protected readonly GameManager gameManager; // Kept for UI/device safety-net access
    protected readonly GameUIManager uiManager;
    protected readonly RoomService roomService;

    /// <summary>The GameState this phase manager handles — drives the fade
    /// panel and lobby menu policies.</summary>
    protected readonly GameState phaseState;

    /// <summary>
    /// The typed session-policy read-view. Phase managers that only need the
    /// thin query/event slice consume this instead of reaching through the
    /// full GameManager.
    /// </summary>
    protected readonly IGameSessionPort sessionPort;

    /// <summary>
    /// Called when entering this phase. Should handle all phase-specific setup.
    /// </summary>
    /// <returns>Coroutine that completes when phase setup is finished</returns>
    public abstract IEnumerator EnterRoutine();
    
    /// <summary>
    /// Constructor that sets up common dependencies.
    /// </summary>
    protected BasePhaseManager(GameManager gameManager, GameUIManager uiManager, RoomService roomService, GameState phaseState)
    {
        this.gameManager = gameManager;
        // The same GameManager instance doubles as the session port, so both fields always refer
        // to one object.
        this.sessionPort = gameManager;
        this.uiManager = uiManager;
        this.roomService = roomService;
        this.phaseState = phaseState;
    }
    
    /// <summary>
    /// Called immediately when phase manager is created to set initial UI state.
    /// This happens before the phase actually starts.
    /// </summary>
    public virtual void SetInitialUI()
    {
        // Without a UI manager nothing below can run; the phase still proceeds with its UI
        // untouched.
        if (uiManager == null)
        {
            Debug.LogError($"[{GetType().Name}] UIManager is null");
            return;
        }

        // Subclass overrides set finer defaults after calling this.
        uiManager.AnswerGridUI.SetGridActive(false);
        uiManager.topVoteSlot.gameObject.SetActive(false);
        if (uiManager.fadePanel != null)
        {
            // Honors gameManager.IsGridRunActive: the stage-based policy
            // would otherwise re-show the panel on every QuestCreationPhase re-entry.
            uiManager.fadePanel.SetShown(FadePanel.ShownDuring(
                phaseState, gameManager?.IsGridRunActive ?? false));
        }

        // Every phase re-places the game code and timer here, so a subclass that moves them must
        // do so after calling this base method.
        uiManager.PlaceInGameCode(InGameCodePlacement.TopRight);
        uiManager.PlaceTimer(null);
        if (uiManager.turnCounterContainer != null)
        {
            uiManager.turnCounterContainer.gameObject.SetActive(false);
        }

        // Tear down the pause/exit menu on phases that don't show it.
        if (!LobbyMenuPresenter.StateUsesLobbyMenu(phaseState))
        {
            // Runs on every phase whose state does not use the lobby menu, so the menu is rebuilt
            // by whichever phase needs it next.
            uiManager.LobbyMenuPresenter?.Destroy();
        }
    }

    /// <summary>
    /// Builds the answer card's credited-author attribution for the given
    /// writer ids and sole author name. Null in choice-round mode.
    /// </summary>
    protected List<AnswerCardAuthor> CreditedAuthors(
        IReadOnlyList<string> writerIds, string soleAuthorName)
    {
        // Choice rounds carry no author credit, so callers must accept a null list.
        return gameManager.GridAnswerRound.IsChoiceRound ? null
            : AnswerCardAuthor.For(writerIds, soleAuthorName,
                gameManager.SeatedPlayers, uiManager.PlayerGridUI);
    }

    /// <summary>
    /// Called to update game code visibility based on current settings.
    /// Can be called at any point to refresh the game code display.
    /// </summary>
    public virtual void UpdateGameCodeVisibility()
    {
        if (uiManager == null)
        {
            return;
        }

        bool hideGameCode = GameSettings.HideGameCode;
        // Unlike SetInitialUI, this does not null-check the container, so the scene must always
        // assign it.
        uiManager.inGameCodeContainer.SetActive(!hideGameCode);
    }

    /// <summary>
    /// Called when exiting this phase. Override if cleanup is needed.
    /// </summary>
    public virtual void Exit()
    {
        // Default implementation does nothing
        // Subclasses can override to add cleanup logic
    }

    /// <summary>
    /// Advances to the next intro message in the current quest using QuestData's GetNextIntroMessage.
    /// </summary>
    /// <returns>True if advanced to next message, false if no more messages</returns>
    protected bool TryAdvanceToNextQuestMessage()
    {
        var currentMessage = gameManager.aiInteractor?.currentMessage;
        var quest = gameManager.currentQuest;
        
        // A quest, a current message and a declared next id are all required; missing any one ends
        // the intro.
        if (quest == null || currentMessage == null || !currentMessage.HasNextMessage)
        {
            Debug.Log($"[{GetType().Name}] No next quest message");
            return false;
        }
        
        // Get next message using NarrativeMessage's NextMessageId
        var nextMessage = quest.GetNextIntroMessage(currentMessage);
        
        if (nextMessage != null)
        {
            // Set the next message and record it in the history
            gameManager.aiInteractor.SetCurrentMessage(nextMessage);
            // The history entry is added after the message is set, so the history order follows
            // the spoken order.
            gameManager.aiInteractor.AddMessageToHistory(nextMessage.narrative, AIRole.Assistant);
            
            Debug.Log($"[{GetType().Name}] Advancing to next quest message: {nextMessage.Id}");
            return true;
        }
        else
        {
            Debug.Log($"[{GetType().Name}] Quest intro complete");
            return false;
        }
    }

    /// <summary>
    /// Pre-fetches TTS audio for all upcoming quest intro messages that have dialogue.
    /// Starting from the message AFTER the given starting message, walks the chain
    /// and triggers TTS prefetch for each message with DialogueLines.
    /// </summary>
    protected void PrefetchTTSForIntroChain(QuestScene scene, AIChatMessage startingMessage)
    {
        // Taking the delegate once means a missing interactor or TTS hook silently skips all
        // prefetching.
        var ttsService = gameManager.aiInteractor?.NotifyTTSToPrepareAudio;
        if (scene == null || startingMessage == null || ttsService == null)
        {
            return;
        }

        var questManager = gameManager.QuestManager;

        // The starting message itself is never prefetched; the walk begins at its successor and
        // stops at the first missing link.
        for (var msg = startingMessage; msg.HasNextMessage; )
        {
            var nextNarr = scene.GetNextIntroMessage(msg);
            if (nextNarr == null) break;

            // Prefetch each dialogue line's Inworld voice
            if (nextNarr.DialogueLines != null)
            {
                foreach (var line in nextNarr.DialogueLines)
                {
                    // Null lines and empty text are skipped rather than sent to TTS.
                    if (string.IsNullOrEmpty(line?.text)) continue;

                    // speaker may be id, face-name, or label — the resolver accepts all
                    var voiceSettings = questManager?.ResolveVoiceSettings(line.speaker);
                    // Voice settings may be null when there is no QuestManager; the TTS delegate
                    // receives that null as is.
                    ttsService(line.text, voiceSettings);
                }
            }

            msg = nextNarr;
        }
    }

    /// <summary>
    /// Returns the quest ending declared by the resolved environment turn of the
    /// last structured response, or null when there is none.
    /// </summary>
    protected QuestState? EnvironmentTurnEnding()
    {
        var quest   = gameManager.QuestManager;
        var remote  = gameManager.aiInteractor as RemoteAIInteractor;
        // Only a remote interactor carries a structured response, so any other interactor yields
        // no ending.
        if (quest == null || remote == null ||
            !quest.TryGetResolvedEnvironmentTurn(
                remote.LastStructuredResponse, out var outcome))
        {
            return null;
        }

        return ReadingPromptPhaseManager.DeclaredEnding(
            outcome, quest, gameManager.RandomEvents?.ShouldSuppressQuestEnd ?? false);
    }

    protected IEnumerator ReadQuestEnding(
        QuestSceneTransitioner sceneTransitioner, AIChatMessage after)
    {
        // Stays null when Await never delivers, which the null-conditional check below treats as
        // no ending.
        PreparedNarration ending = null;
        yield return gameManager.QuestEnding.Await(
            gameManager.aiInteractor, gameManager.questState, after,
            () => Time.unscaledDeltaTime,
            ready => ending = ready);

        var message = ending?.Message;
        // An ending without dialogue lines is skipped entirely, so no prompt, transcript entry or
        // faces are written for it.
        if (message?.DialogueLines == null || message.DialogueLines.Count == 0)
        {
            yield break;
        }

        // The prompt and transcript are updated before the lines are revealed, so rejoining
        // devices see the ending text while it plays.
        gameManager.UpdateFirebasePrompt(message.narrative);
        gameManager.roundTranscriptArchiver?.AddRoundMessage(
            RoundMessageSender.AI, message.narrative, gameManager.turnsTaken);
        // Cast the faces the same way every AI line gets them — one rule (see
        // QuestSceneTransitioner).
        sceneTransitioner?.ShowCastOf(message);
        yield return gameManager.RevealAllDialogueLines(
            message.DialogueLines,
            ReadingPrompt.PromptHeightPolicy.Story);
    }

    /// <summary>
    /// Bails out from the game back to the main (lobby) scene without a full
    /// authoritative end-game redirect — the bad-roll restart path. Each device
    /// loads the scene on its own; lobby membership is preserved in the
    /// singleton GameManager.
    /// </summary>
    protected void BailOutToLobby()
    {
        // A single-scene load with no network call, so each device must reach this path itself.
        SceneManager.LoadScene(RenraVoScene.MainScene.ToString());
    }

}
