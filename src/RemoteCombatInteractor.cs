using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using Syretec;

/// <summary>
/// Asks the combatCheck cloud function whether the players' last answer starts a fight, and
/// which enemies it brings. The chat history, the quest, the number of players who count and
/// the enemies the catalog can field are sent; the answer is a CheckCombatResult, delivered
/// through <see cref="OnCombatCheckCompleted"/> with the request id it answers.
/// </summary>
public class RemoteCombatInteractor
{
    public const string FunctionName = "combatCheck";

    private IFunctionsCommunicator functionsCommunicator;

    /// <summary>(requestId, result); the result is null when the check failed.</summary>
    public event Action<int, CheckCombatResult> OnCombatCheckCompleted;

    /// <summary>A null communicator uses the production endpoints, built on first use.</summary>
    public RemoteCombatInteractor(IFunctionsCommunicator functionsCommunicator)
    {
        this.functionsCommunicator = functionsCommunicator;
    }

    /// <summary>Points later checks at a local Functions emulator.</summary>
    public void UseEmulator(string host = "localhost", int port = 5001)
    {
        functionsCommunicator = FirebaseFunctionsCommunicator.CreateForEmulator(host, port);
    }

    /// <summary>
    /// Starts a check; fire-and-forget. Exactly one OnCombatCheckCompleted follows for this
    /// request id, with null when the call failed.
    /// </summary>
    public async void CheckForCombat(int requestId, IReadOnlyList<AIChatMessage> history,
        NarratorQuestContext quest, int eligiblePlayerCount)
    {
        CheckCombatResult result = null;
        try
        {
            if (functionsCommunicator == null)
                functionsCommunicator = FirebaseFunctionsCommunicator.CreateDefault();

            var messages = new List<Dictionary<string, object>>();
            if (history != null)
            {
                foreach (AIChatMessage message in history)
                {
                    if (message == null) continue;
                    messages.Add(new Dictionary<string, object>
                    {
                        { "role", message.RoleString },
                        { "content", message.narrative },
                    });
                }
            }

            var callData = new Dictionary<string, object>
            {
                { "model", GameSettings.RemoteAIModelId },
                { "messages", messages },
                { "playerCount", eligiblePlayerCount },
                { "availableEnemyIds", new List<object>(CombatantCatalog.GetSelectableCombatantIds() ?? new string[0]) },
            };
            if (quest != null) callData["quest"] = quest;

            var reply = await functionsCommunicator.CallFunction<CombatCheckFunctionResult>(FunctionName, callData);
            result = reply?.Response;
            if (result == null)
                Debug.LogWarning($"[RemoteCombat] Combat check #{requestId} returned no result");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[RemoteCombat] Combat check #{requestId} failed: {ex.Message}");
            result = null;
        }

        OnCombatCheckCompleted?.Invoke(requestId, result);
    }

    [Serializable]
    private class CombatCheckFunctionResult
    {
        [JsonProperty("response")]
        public CheckCombatResult Response { get; set; }
    }
}
