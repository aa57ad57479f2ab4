/*
 * Asks a remote function for a drawing prompt at the game's midpoint turn, built from the AI chat
 * history, and writes the reply back into the game's AI interactor. A caller checks
 * ShouldRequestDrawingPrompt, then runs RequestDrawingPromptFromRemote as a Unity coroutine. The
 * coroutine appends the user's message and any dice roll to the history, snapshots it, and waits
 * on the async request without blocking frames. An empty history, a failed request or a blank
 * reply falls back to a localized prompt, which is stored the same way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Syretec;
using UnityEngine;

public class RemoteDrawingPromptInteractor
{
    private readonly GameManager gameManager;
    /// <summary>
    /// When no communicator is passed, the constructor fills this with the default Firebase
    /// communicator.
    /// </summary>
    private IFunctionsCommunicator functionsCommunicator;

    public RemoteDrawingPromptInteractor(GameManager gameManager,
                                        IFunctionsCommunicator communicator = null)
    {
        this.gameManager = gameManager;
        functionsCommunicator = communicator ?? FirebaseFunctionsCommunicator.CreateDefault();
    }

    public bool ShouldRequestDrawingPrompt()
    {
        if (gameManager == null || !GameSettings.EnableDrawing || gameManager.playersDraw)
        {
            return false;
        }
        int upcomingTurn = gameManager.turnsTaken + 1;
        // For example, turnLimit 7 gives ceil(3.5) = 4, so the prompt is requested when turnsTaken
        // is 3.
        int targetTurn = Mathf.CeilToInt(gameManager.turnLimit * 0.5f);
        return upcomingTurn == targetTurn;
    }

    public IEnumerator RequestDrawingPromptFromRemote(string userMessage, int? diceRoll)
    {
        if (gameManager?.aiInteractor == null)
        {
            yield break;
        }

        gameManager.aiInteractor.AddMessageToHistory(userMessage ?? string.Empty, AIRole.User);
        if (diceRoll.HasValue)
        {
            gameManager.aiInteractor.AddMessageToHistory($"Dice Roll: {diceRoll.Value}", AIRole.Developer);
        }

        IReadOnlyList<AIChatMessage> chatHistory = gameManager.aiInteractor.GetChatHistorySnapshot();
        if (chatHistory == null || chatHistory.Count == 0)
        {
            ApplyFallbackDrawingPrompt(userMessage);
            yield break;
        }

        var promptTask = RequestDrawingPromptAsync(chatHistory);
        // WaitUntil re-checks the task once per frame, so the coroutine resumes on the frame after
        // the request finishes.
        yield return new WaitUntil(() => promptTask.IsCompleted);
        // Reading Result on a faulted task would throw inside the coroutine, so a fault is treated
        // like an empty reply.
        string promptText = promptTask.IsFaulted ? null : promptTask.Result;

        if (string.IsNullOrWhiteSpace(promptText))
        {
            ApplyFallbackDrawingPrompt(userMessage);
            yield break;
        }

        gameManager.aiInteractor.SetCurrentMessage(new NarrativeMessage(promptText));
        // Adding the prompt to the history means later requests see it as an assistant turn.
        gameManager.aiInteractor.AddMessageToHistory(promptText, AIRole.Assistant);
    }

    public async Task<string> RequestDrawingPromptAsync(IReadOnlyList<AIChatMessage> chatHistory,
                                                        string modelOverride = null)
    {
        if (chatHistory == null)
        {
            Debug.LogWarning("[RemoteDrawingPromptInteractor] Chat history is null.");
            return null;
        }

        List<object> messages = new List<object>();
        foreach (AIChatMessage entry in chatHistory)
        {
            // Null entries are skipped, so each item sent is a role and content pair.
            if (entry == null)
            {
                continue;
            }
            messages.Add(new Dictionary<string, object>
            {
                { "role", entry.RoleString },
                { "content", entry.narrative }
            });
        }

        // A null or empty override falls back to the configured remote model.
        string modelId = string.IsNullOrEmpty(modelOverride) ? GameSettings.RemoteAIModelId : modelOverride;

        var body = new Dictionary<string, object>
        {
            { "model", modelId },
            { "messages", messages }
        };

        try
        {
            DrawingPromptResponse response =
                await functionsCommunicator.CallFunction<DrawingPromptResponse>("drawingPrompt", body);

            // A null response or a blank prompt returns null, and the coroutine then uses the
            // fallback.
            if (response == null || string.IsNullOrWhiteSpace(response.prompt))
            {
                Debug.LogWarning("[RemoteDrawingPromptInteractor] Empty drawing prompt response.");
                return null;
            }

            return response.prompt.Trim();
        }
        catch (Exception ex)
        {
            // Exceptions are logged and turned into null, so callers get no exception from the
            // remote call.
            Debug.LogError($"[RemoteDrawingPromptInteractor] Drawing prompt request failed: {ex.Message}");
            return null;
        }
    }

    private void ApplyFallbackDrawingPrompt(string userMessage)
    {
        if (gameManager?.aiInteractor == null)
        {
            return;
        }

        // A non-blank user answer is passed to the localized text as its "answer" parameter.
        string fallbackPrompt = string.IsNullOrWhiteSpace(userMessage)
            ? Localization.T("drawing.fallbackPrompt")
            : Localization.T("drawing.fallbackPromptInspired", ("answer", userMessage));

        Debug.LogWarning("[RemoteDrawingPromptInteractor] Using fallback drawing prompt.");
        gameManager.aiInteractor.SetCurrentMessage(new NarrativeMessage(fallbackPrompt));
        gameManager.aiInteractor.AddMessageToHistory(fallbackPrompt, AIRole.Assistant);
    }
}

[Serializable]
public class DrawingPromptResponse
{
    /// <summary>
    /// Maps the "prompt" key of the function's JSON reply to this field.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("prompt")]
    public string prompt;
}
