using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json;
using Syretec;

/// <summary>
/// Handles narrator output processing through GPT.
/// Sends NarratorQuestContext + SceneSnapshot + narrator output + optional player action.
/// Receives EnvironmentAIResponse with narrator continuation, visible characters,
/// rolled skill check, triggered effects, scene transition, and quest ending.
/// Awaitable — uses HTTP function calls.
/// </summary>
public class EnvironmentAIInteractor : MonoBehaviour
{
    private IFunctionsCommunicator functionsCommunicator;

    /// <summary>The parsed response from the environment AI.</summary>
    public EnvironmentAIResponse LastResponse { get; private set; }

    /// <summary>Whether a processing call is in progress.</summary>
    public bool IsProcessing { get; private set; }

    private void Awake()
    {
        // Only builds the production communicator at play time and only when a test has not
        // already injected one.
        if (functionsCommunicator == null && Application.isPlaying)
            functionsCommunicator = FirebaseFunctionsCommunicator.CreateDefault();
    }

    /// <summary>
    /// Inject a functions communicator for testing.
    /// </summary>
    public void InjectFunctionsCommunicator(IFunctionsCommunicator communicator)
    {
        // Must run before Awake to take effect there; Awake keeps a communicator that is already
        // set.
        functionsCommunicator = communicator;
    }

    /// <summary>
    /// Process narrator output through the environment AI.
    /// </summary>
    /// <param name="quest">Quest identity and notes.</param>
    /// <param name="scene">Live scene snapshot.</param>
    /// <param name="backdrops">Scene visual instances available.</param>
    /// <param name="narratorOutput">The narrator's output to process.</param>
    /// <param name="playerAction">Optional player action that triggered a narrator response.</param>
    /// <param name="companions">Optional accompanying characters; only entries with an id are sent.</param>
    /// <param name="availableCharacterIds">Optional whitelist of character ids the server may add to visibleCharacters.</param>
    /// <param name="botAnswers">When true, the environment AI is asked to also suggest player answers.</param>
    /// <returns>EnvironmentAIResponse or null on error.</returns>
    public async Task<EnvironmentAIResponse> ProcessAsync(
        NarratorQuestContext quest,
        SceneSnapshot scene,
        IReadOnlyList<SceneBackdrop> backdrops,
        string narratorOutput,
        string playerAction = null,
        IReadOnlyList<CompanionSummary> companions = null,
        string[] availableCharacterIds = null,
        bool botAnswers = false)
    {
        // Returns null without touching IsProcessing or LastResponse, so both keep their earlier
        // values.
        if (functionsCommunicator == null)
        {
            Debug.LogError("[EnvironmentAI] No functions communicator available");
            return null;
        }

        IsProcessing = true;
        // Cleared up front so a failed call never leaves the previous response visible.
        LastResponse = null;

        try
        {
            var callData = new Dictionary<string, object>
            {
                { "quest", quest },
                { "scene", scene },
                { "backdrops", backdrops },
                { "narratorOutput", narratorOutput },
            };
            // Empty player actions are left out of the payload, not sent as empty strings.
            if (!string.IsNullOrEmpty(playerAction))
                callData["playerAction"] = playerAction;

            // Companions are sent as their serialized call data (CompanionSummary.ToCallData).
            // Omitted when there are none.
            if (companions != null && companions.Count > 0)
            {
                var companionList = new List<object>();
                foreach (var c in companions)
                {
                    // Entries with no id are dropped; if every entry is dropped the "companions"
                    // key is omitted entirely.
                    if (c == null || string.IsNullOrEmpty(c.Id)) continue;
                    companionList.Add(c.ToCallData());
                }
                if (companionList.Count > 0)
                    callData["companions"] = companionList;
            }
            if (availableCharacterIds != null && availableCharacterIds.Length > 0)
                callData["availableCharacterIds"] = new List<object>(availableCharacterIds);
            // Answer-assist: only set when requested by the caller.
            if (botAnswers)
                callData["botAnswers"] = true;

            Debug.Log($"[EnvironmentAI] Calling environmentAICompletion (scene: {scene?.Current})");

            var result = await functionsCommunicator.CallFunction<EnvironmentAIFunctionResult>(
                "environmentAICompletion", callData);

            // Either a missing envelope or a missing "response" field counts as failure and
            // returns null.
            if (result?.Response == null)
            {
                Debug.LogWarning("[EnvironmentAI] Null response from environment AI");
                return null;
            }

            LastResponse = result.Response;

            Debug.Log($"[EnvironmentAI] Response: visibleChars={result.Response.visibleCharacters?.Count ?? 0}, " +
                      $"skillCheckId={result.Response.skillCheckId ?? "null"}, sceneTransition={result.Response.sceneTransition ?? "null"}, " +
                      $"endQuest={result.Response.ShouldEndQuest}");

            return result.Response;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[EnvironmentAI] Call failed: {ex.Message}");
            return null;
        }
        finally
        {
            // Cleared in finally so IsProcessing never stays stuck after an exception.
            IsProcessing = false;
        }
    }

    [Serializable]
    private class EnvironmentAIFunctionResult
    {
        [JsonProperty("response")]
        public EnvironmentAIResponse Response { get; set; }
    }
}
