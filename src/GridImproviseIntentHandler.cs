/*
 * Turns a player's free-text improvise intent into a call to the "gridImprovise" backend function,
 * applies the returned object changes to the matching states in GridLogic, pushes each changed
 * object through the grid communicator, and then hands the result to the caller's callback. The
 * player's position and the snapshot of visible objects both come from the same GridLogic, so it
 * must already hold the room before Handle runs. The serializable classes below are the shape the
 * response is deserialized into. Early returns and failures other than content screening only log,
 * so the callback is not called on those paths.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Syretec;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Handles improvise intents from players: builds a request payload, invokes the
/// gridImprovise function, applies any state changes to the local RoomObjectState,
/// persists them via the grid communicator, and hands the result to the caller.
/// </summary>
public class GridImproviseIntentHandler
{
    readonly IGridCommunicator gridCommunicator;
    readonly IFunctionsCommunicator functionsCommunicator;

    public GridImproviseIntentHandler(IGridCommunicator gridCommunicator, IFunctionsCommunicator functionsCommunicator)
    {
        this.gridCommunicator = gridCommunicator;
        this.functionsCommunicator = functionsCommunicator;
    }

    /// <summary>
    /// Processes an improvise intent: calls the AI, applies state changes, and passes
    /// the result to <paramref name="onResolved"/>.
    /// </summary>
    public async Task Handle(
        string playerId,
        Dictionary<string, object> intent,
        GridLogic gridLogic,
        System.Action<string, GridImproviseResult> onResolved)
    {
        // A missing "text" key and a null value both give null, which the next check treats as
        // empty.
        var improviseText = intent.ContainsKey("text") ? intent["text"]?.ToString() : null;
        if (string.IsNullOrEmpty(improviseText)) { Debug.LogWarning($"[GridImproviseIntentHandler] Empty improvise text from {playerId}"); return; }
        if (functionsCommunicator == null) { Debug.LogWarning("[GridImproviseIntentHandler] No IFunctionsCommunicator set, cannot process improvise"); return; }

        var pos = gridLogic.GetPlayerPosition(playerId);
        if (pos == null) { Debug.LogWarning($"[GridImproviseIntentHandler] No position for player {playerId}"); return; }

        // The room code and adventure context are sent as empty strings, and the player id doubles
        // as the player name.
        var request = new Dictionary<string, object>
        {
            { "roomCode", "" },
            { "playerId", playerId },
            { "playerName", playerId },
            { "actionText", improviseText },
            { "playerPosition", new List<object> { pos.Value.x, pos.Value.y } },
            { "roomState", new Dictionary<string, object> {
                { "objects", BuildVisibleObjectsSnapshot(gridLogic) },
                { "gridWidth", gridLogic.Width },
                { "gridHeight", gridLogic.Height }
            }},
            // Inventory is local-only; the grid improvise path sends it empty.
            { "playerInventory", new List<string>() },
            { "adventureContext", "" }
        };

        Debug.Log($"[GridImproviseIntentHandler] Calling gridImprovise for {playerId}: {improviseText}");
        try
        {
            var response = await functionsCommunicator.CallFunction<GridImproviseResult>("gridImprovise", request);
            Debug.Log($"[GridImproviseIntentHandler] Improvise result: success={response.success}, narration={response.narration}");

            // Only the objects map is applied here; reveals and newObjects pass through to the
            // callback untouched, and ids that GridLogic does not know are skipped.
            if (response.stateChanges?.objects != null)
            {
                foreach (var kvp in response.stateChanges.objects)
                {
                    if (gridLogic.TryGetObject(kvp.Key, out var objState))
                    {
                        // A null isOpen means the response left openness unchanged, so the local
                        // value is kept.
                        if (kvp.Value.isOpen.HasValue) objState.IsOpen = kvp.Value.isOpen.Value;
                        if (kvp.Value.actions != null)
                        {
                            // A non-null actions list replaces the object's whole action list
                            // rather than merging into it.
                            objState.Actions = new List<GridAction>();
                            foreach (var actionId in kvp.Value.actions)
                            {
                                objState.Actions.Add(new GridAction(actionId, false));
                            }
                        }
                        // Each update is awaited in turn, so one that throws jumps to the catch
                        // below, leaving earlier objects already changed locally and skipping
                        // onResolved.
                        await gridCommunicator.UpdateObject(kvp.Key, RoomObjectState.ToFirebaseDict(objState));
                    }
                }
            }

            onResolved?.Invoke(playerId, response);
        }
        catch (System.Exception e)
        {
            // A content-screening block still resolves, so the caller gets a failed result with
            // localized narration and an empty set of state changes.
            if (ContentBlockedException.TryUnwrap(e, out var blocked))
            {
                // resolve with a fallback line instead of leaving the panel open on nothing
                Debug.LogWarning($"[GridImproviseIntentHandler] gridImprovise blocked by content screening (categories: {string.Join(", ", blocked.Categories)}); resolving with the fallback line");
                onResolved?.Invoke(playerId, new GridImproviseResult
                {
                    success = false,
                    narration = Localization.T("gridExploration.improviseContentBlockedLine"),
                    stateChanges = new GridImproviseStateChanges()
                });
                return;
            }
            // Any other failure ends here without calling onResolved.
            Debug.LogError($"[GridImproviseIntentHandler] gridImprovise call failed: {e}");
        }
    }

    // Snapshot of currently visible objects (non-hidden) for the AI prompt.
    // Only includes id, type, pos, currently available actions — keeps payload small.
    static Dictionary<string, object> BuildVisibleObjectsSnapshot(GridLogic gridLogic)
    {
        // Keyed by the same keys as AllObjects; objects marked Hidden are left out.
        var result = new Dictionary<string, object>();
        foreach (var kvp in gridLogic.AllObjects)
        {
            var state = kvp.Value;
            if (state.Hidden) continue;
            var actionIds = new List<string>();
            if (state.Actions != null)
            {
                foreach (var a in state.Actions) actionIds.Add(a.id);
            }
            var entry = new Dictionary<string, object>
            {
                { "id", state.Id },
                { "type", state.Type },
                { "pos", new List<object> { state.Pos[0], state.Pos[1] } },
                { "actions", actionIds }
            };
            // Both flags are written only when true, so a missing key stands for false in the
            // payload.
            if (state.IsOpen) entry["isOpen"] = true;
            if (state.Locked) entry["locked"] = true;
            result[kvp.Key] = entry;
        }
        return result;
    }
}

[System.Serializable]
public class GridImproviseResult
{
    public string narration;
    public bool success;
    public GridImproviseStateChanges stateChanges;
    public SkillCheckData skillCheck; // Present when roll is needed
    public List<DialogueCombatEnemy> triggersCombat; // Present when action triggers combat

    public GridImproviseResult() { }
}

[System.Serializable]
public class GridImproviseStateChanges
{
    public Dictionary<string, GridImproviseObjectChange> objects;
    public List<string> reveals;
    public List<GridImproviseNewObject> newObjects;

    public GridImproviseStateChanges() { }
}

[System.Serializable]
public class GridImproviseObjectChange
{
    /// <summary>
    /// Nullable so a response that leaves openness unchanged can be told apart from one that sets
    /// it to false.
    /// </summary>
    public bool? isOpen;
    public List<string> actions;

    public GridImproviseObjectChange() { }
}

[System.Serializable]
public class GridImproviseNewObject
{
    public string id;
    public string type;
    public int[] pos;

    public GridImproviseNewObject() { }
}
