/*
 * Writes a game room's grid, submission and per-player data to Firebase Realtime Database paths
 * under games/{RoomCode} through a REST client, with no live listener. Connect only records the
 * room code and sets a local flag, and each write method calls EnsureConnected first, then builds
 * a small dictionary and issues a put, patch, delete or push. Most writes use BestEffort delivery
 * with the caller's token. Position, character-removal and world-hold writes use Durable delivery
 * through RunDurable, which ties them to a lifetime token that Disconnect cancels. Because a null
 * value deletes a key in the Realtime Database, many setters send null for false so the flag is
 * removed rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MelsaVik.FirebaseRest;

/// <summary>
/// Firebase grid communicator backed by REST writes (no WebSocket).
/// </summary>
public class RestGridCommunicator : IGridCommunicator, IDisposable
{
    /// <summary>
    /// Supplies restClient; when the caller passes no session, a default one is created in the
    /// constructor.
    /// </summary>
    private readonly FirebaseRestSession session;
    private readonly IFirebaseDatabaseRestClient restClient;
    /// <summary>
    /// Only durable writes observe this token. Disconnect cancels it, and the next Connect replaces
    /// it, because a cancelled source cannot be reset.
    /// </summary>
    private CancellationTokenSource lifetimeCts = new CancellationTokenSource();

    /// <summary>
    /// A local flag only: it is set by Connect and cleared by Disconnect, and no network check
    /// backs it.
    /// </summary>
    public bool IsConnected { get; private set; }
    /// <summary>
    /// Feeds every path built below. It stays null until the first Connect.
    /// </summary>
    public string RoomCode { get; private set; }

    /// <summary>
    /// maxAttempts of 3 means the first try plus two retries, and the two backoffs (4 s, then 8 s)
    /// match those two retries. Which failures are retried is decided by
    /// OrderingRestClient.DefaultIsRetryable.
    /// </summary>
    private static WriteRetryPolicy CreateGridRetryPolicy()
    {
        return new WriteRetryPolicy(
            OrderingRestClient.DefaultIsRetryable,
            maxAttempts: 1 + 2,
            backoffs: new[] { TimeSpan.FromSeconds(4f), TimeSpan.FromSeconds(8f) });
    }

    /// <summary>
    /// Builds a session from the given parts plus the grid retry policy. Null arguments are passed
    /// to the session unchanged.
    /// </summary>
    public RestGridCommunicator(
        IFirebaseDatabaseRestClient restClient = null,
        ISseTransport sseTransport = null,
        Func<Task<string>> idTokenProvider = null,
        FirebaseRestConfig config = null)
        : this(new FirebaseRestSession(
            restClient,
            sseTransport,
            idTokenProvider,
            config,
            CreateGridRetryPolicy()))
    {
    }

    /// <summary>
    /// A null session falls back to a parameterless FirebaseRestSession, which is built without the
    /// policy from CreateGridRetryPolicy.
    /// </summary>
    public RestGridCommunicator(FirebaseRestSession session)
    {
        this.session = session ?? new FirebaseRestSession();
        // Cached once, so every write goes through the session's client as it was at construction.
        this.restClient = this.session.RestClient;
    }

    // ==================== Paths ====================

    private string GridPath => $"games/{RoomCode}/grid";
    /// <summary>
    /// Both paths are rebuilt from RoomCode on each access, so they follow whatever room the latest
    /// Connect set.
    /// </summary>
    private string SubmissionsPath => $"games/{RoomCode}/submissions";

    // ==================== Connection ====================

    public void Connect(string roomCode)
    {
        // Connecting again while connected is ignored, so a second call with another room code
        // does not switch rooms; call Disconnect first.
        if (IsConnected) return;

        // Without a fresh source after a Disconnect, every durable write after reconnecting would
        // start already cancelled.
        if (lifetimeCts.IsCancellationRequested)
            lifetimeCts = new CancellationTokenSource();

        RoomCode = roomCode;
        IsConnected = true;
    }

    /// <summary>
    /// Cancels durable writes still in flight. BestEffort writes only watch the caller's token and
    /// are not affected.
    /// </summary>
    public void Disconnect()
    {
        if (!IsConnected) return;

        lifetimeCts.Cancel();
        IsConnected = false;
    }

    // ==================== Write Methods ====================

    public async Task InitializeGrid(
        string roomId,
        int gridWidth,
        int gridHeight,
        List<int[]> blocked,
        List<int[]> invisible,
        List<int[]> elevation,
        Dictionary<string, object> objects,
        CancellationToken ct = default)
    {
        // In this async method the not-connected exception surfaces through the returned task. The
        // Task-returning methods below that are not async throw it synchronously to the caller
        // instead.
        EnsureConnected();

        var blockedList = SerializeCellList(blocked);
        var invisibleList = SerializeCellList(invisible);
        // Elevation is sparse: only cells with a non-zero level survive SerializeElevation.
        var elevationList = SerializeElevation(elevation);

        // The four trailing nulls clear turn state, watched cells, steal grants and the world hold
        // left from an earlier session. Empty invisible or elevation lists are also sent as null
        // so those nodes are removed, while blocked and objects are always written, even when
        // empty.
        var gridState = new Dictionary<string, object>
        {
            ["roomId"] = roomId,
            ["gridWidth"] = gridWidth,
            ["gridHeight"] = gridHeight,
            ["blocked"] = blockedList,
            ["objects"] = SerializeObjects(objects),
            ["invisible"] = invisibleList.Count > 0 ? invisibleList : null,
            ["elevation"] = elevationList.Count > 0 ? elevationList : null,
            ["turnBased"] = null,
            ["watchedCells"] = null,
            ["stealGrants"] = null,
            ["worldHold"] = null
        };

        // A PATCH at the grid node replaces each listed child and leaves unlisted children such as
        // positions, characters, exhaustedActions, combatFeed and cinematic untouched.
        await restClient.PatchAsync(GridPath, gridState, WriteDelivery.BestEffort, ct);
    }

    public Task SetCharacterPosition(
        string characterId,
        int x,
        int y,
        CancellationToken ct = default)
    {
        EnsureConnected();

        // Stored as a two-element array, e.g. x=3, y=5 becomes [3, 5].
        var position = new List<object> { x, y };
        return RunDurable(ct, restToken => restClient.PutAsync($"{GridPath}/positions/{characterId}", position, WriteDelivery.Durable, restToken));
    }

    /// <summary>
    /// Runs a durable write under this communicator's lifetime token (cancelled
    /// on Disconnect), linked with the caller token when that one can be
    /// cancelled. The linked source is disposed once the write settles.
    /// </summary>
    private Task RunDurable(CancellationToken ct, Func<CancellationToken, Task> write)
    {
        // A default token cannot cancel, so no linked source is needed and only Disconnect can
        // stop the write.
        if (!ct.CanBeCanceled)
            return write(lifetimeCts.Token);

        // The linked token cancels when either the caller's token or the lifetime token cancels.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetimeCts.Token);
        var task = write(linked.Token);
        // Disposes the linked source once the write ends in any state. CancellationToken.None
        // ensures the continuation itself is never skipped, and the source is passed as state
        // instead of being captured.
        task.ContinueWith(
            (_, state) => ((CancellationTokenSource)state).Dispose(),
            linked,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        // The caller gets the write task itself, not the continuation, so the write's faults and
        // cancellation reach the caller unchanged.
        return task;
    }

    public Task RemoveCharacter(
        string characterId,
        CancellationToken ct = default)
    {
        EnsureConnected();

        // The two deletes run concurrently under one token. The combined task faults if either
        // fails, even when the other has already succeeded.
        return RunDurable(ct, restToken => Task.WhenAll(
            restClient.DeleteAsync($"{GridPath}/positions/{characterId}", WriteDelivery.Durable, restToken),
            restClient.DeleteAsync($"{GridPath}/characters/{characterId}", WriteDelivery.Durable, restToken)));
    }

    /// <summary>
    /// Whole-object replace.
    /// </summary>
    public Task UpdateObject(
        string objectId,
        Dictionary<string, object> objectData,
        CancellationToken ct = default)
    {
        EnsureConnected();

        // PUT replaces the whole object node, so any field missing from objectData is removed.
        return restClient.PutAsync($"{GridPath}/objects/{objectId}", objectData, WriteDelivery.BestEffort, ct);
    }

    public Task PublishCombatFeedEvent(
        Dictionary<string, object> evt,
        CancellationToken ct = default)
    {
        EnsureConnected();

        // combatFeed holds a single event, and each publish overwrites the previous one.
        return restClient.PutAsync($"{GridPath}/combatFeed", evt, WriteDelivery.BestEffort, ct);
    }

    public Task UpdateBlockedCells(
        List<int[]> blocked,
        CancellationToken ct = default)
    {
        EnsureConnected();

        var blockedList = SerializeCellList(blocked);
        // Replaces the full blocked list, so cells left out of the argument become unblocked.
        return restClient.PutAsync($"{GridPath}/blocked", blockedList, WriteDelivery.BestEffort, ct);
    }

    public Task PublishWatchedCells(
        List<int[]> cells,
        CancellationToken ct = default)
    {
        EnsureConnected();
        return restClient.PutAsync($"{GridPath}/watchedCells", SerializeCellList(cells), WriteDelivery.BestEffort, ct);
    }

    public Task ClearWatchedCells(CancellationToken ct = default)
    {
        EnsureConnected();
        return restClient.DeleteAsync($"{GridPath}/watchedCells", WriteDelivery.BestEffort, ct);
    }

    public Task RemoveObject(
        string objectId,
        CancellationToken ct = default)
    {
        EnsureConnected();

        return restClient.DeleteAsync($"{GridPath}/objects/{objectId}", WriteDelivery.BestEffort, ct);
    }

    public Task ApplyGridPatch(
        Dictionary<string, object> updates,
        CancellationToken ct = default)
    {
        EnsureConnected();
        // EnsureConnected runs first, so a disconnected call throws even when there is nothing to
        // write; an empty or null update makes no request.
        if (updates == null || updates.Count == 0)
            return Task.CompletedTask;

        // Prefixing turns each key into a path under objects, which a PATCH at the grid node
        // applies as a nested update. For example, key "door1/open" becomes "objects/door1/open".
        var prefixed = new Dictionary<string, object>();
        foreach (var kv in updates)
            prefixed["objects/" + kv.Key] = kv.Value;
        return restClient.PatchAsync(GridPath, prefixed, WriteDelivery.BestEffort, ct);
    }

    public Task WriteMoveState(
        string playerId,
        int x,
        int y,
        CancellationToken ct = default)
    {
        EnsureConnected();

        var data = new Dictionary<string, object>
        {
            ["x"] = x,
            ["y"] = y
        };
        // One move submission per player, and each call overwrites the previous one.
        return restClient.PutAsync($"{SubmissionsPath}/move/{playerId}", data, WriteDelivery.BestEffort, ct);
    }

    public Task PushIntentEnvelope(
        string playerId,
        string kind,
        Dictionary<string, object> data,
        CancellationToken ct = default)
    {
        EnsureConnected();

        var envelope = new Dictionary<string, object>
        {
            ["kind"] = kind,
            ["data"] = data ?? new Dictionary<string, object>()
        };
        // Push appends a new child under a generated key, so intents accumulate instead of
        // overwriting. No WriteDelivery is passed here.
        return restClient.PushAsync($"{SubmissionsPath}/intents/{playerId}", envelope, ct);
    }

    public Task MarkPlayerGridActionExhausted(
        string playerId,
        string roomId,
        string objectId,
        string actionId,
        CancellationToken ct = default)
    {
        EnsureConnected();
        // The same helper builds the key in ClearPlayerExhaustedGridAction, so the set and clear
        // calls address the same entry.
        var actionKey = GridSkillCheckMemory.PlayerActionWireKey(roomId, objectId, actionId);
        var patch = new Dictionary<string, object>
        {
            [actionKey] = true
        };
        // A PATCH adds this one key and keeps the player's other exhausted actions.
        return restClient.PatchAsync($"{GridPath}/exhaustedActions/{playerId}", patch, WriteDelivery.BestEffort, ct);
    }

    public Task SetPlayerStealGrant(string playerId, string objectId, CancellationToken ct = default)
    {
        EnsureConnected();
        var grant = new Dictionary<string, object> { ["objectId"] = objectId };
        return restClient.PutAsync($"{GridPath}/stealGrants/{playerId}", grant, WriteDelivery.BestEffort, ct);
    }

    public Task ClearPlayerStealGrant(string playerId, CancellationToken ct = default)
    {
        EnsureConnected();
        return restClient.DeleteAsync($"{GridPath}/stealGrants/{playerId}", WriteDelivery.BestEffort, ct);
    }

    public Task SetWorldHold(bool held, CancellationToken ct = default)
    {
        EnsureConnected();
        // Releasing deletes the node rather than writing false, so an absent node means not held.
        return RunDurable(ct, restToken => held
            ? restClient.PutAsync($"{GridPath}/worldHold", true, WriteDelivery.Durable, restToken)
            : restClient.DeleteAsync($"{GridPath}/worldHold", WriteDelivery.Durable, restToken));
    }

    public Task SetCinematicState(bool available, bool active, CancellationToken ct = default)
    {
        EnsureConnected();
        // With both flags false the node is deleted. Otherwise only the true flags are PUT, so a
        // flag that turns false disappears; for example available=true and active=false store
        // {available: true}.
        if (!available && !active)
            return restClient.DeleteAsync($"{GridPath}/cinematic", WriteDelivery.BestEffort, ct);
        var data = new Dictionary<string, object>();
        if (available) data["available"] = true;
        if (active) data["active"] = true;
        return restClient.PutAsync($"{GridPath}/cinematic", data, WriteDelivery.BestEffort, ct);
    }

    public Task ClearPlayerExhaustedGridActions(string playerId, CancellationToken ct = default)
    {
        EnsureConnected();
        // Removes every exhausted action of the player at once; the method below clears a single
        // one.
        return restClient.DeleteAsync($"{GridPath}/exhaustedActions/{playerId}", WriteDelivery.BestEffort, ct);
    }

    public Task ClearPlayerExhaustedGridAction(
        string playerId,
        string roomId,
        string objectId,
        string actionId,
        CancellationToken ct = default)
    {
        EnsureConnected();
        var actionKey = GridSkillCheckMemory.PlayerActionWireKey(roomId, objectId, actionId);
        var patch = new Dictionary<string, object>
        {
            [actionKey] = null
        };
        // Patching the key to null deletes just that entry.
        return restClient.PatchAsync($"{GridPath}/exhaustedActions/{playerId}", patch, WriteDelivery.BestEffort, ct);
    }

    public Task SetCharacterDownedState(
        string characterId,
        bool downed,
        bool dead,
        CancellationToken ct = default)
    {
        EnsureConnected();

        // Both fields are sent on every call, and false becomes null so the PATCH removes that
        // field.
        var characterData = new Dictionary<string, object>
        {
            ["downed"] = downed ? true : (object)null,
            ["dead"] = dead ? true : (object)null
        };
        return restClient.PatchAsync($"{GridPath}/characters/{characterId}", characterData, WriteDelivery.BestEffort, ct);
    }

    public Task SetCharacterHeldState(
        string characterId,
        bool held,
        CancellationToken ct = default)
    {
        EnsureConnected();

        var characterData = new Dictionary<string, object>
        {
            ["held"] = held ? true : (object)null
        };
        return restClient.PatchAsync($"{GridPath}/characters/{characterId}", characterData, WriteDelivery.BestEffort, ct);
    }

    public Task SetCharacterCombatMeta(
        string characterId,
        string team,
        string visualCharacterId,
        int hp,
        int maxHp,
        int[] size = null,
        string name = null,
        string drawingUrl = null,
        CancellationToken ct = default)
    {
        EnsureConnected();

        // These four fields are always written. "characterId" here holds the visual id, not the
        // path id.
        var characterData = new Dictionary<string, object>
        {
            ["team"] = team,
            ["characterId"] = visualCharacterId,
            ["hp"] = hp,
            ["maxHp"] = maxHp
        };

        // Size is written only when a dimension exceeds 1, e.g. [1,1] is skipped and [2,1] is
        // sent. Because this is a PATCH, a size stored earlier is left in place when it is
        // skipped.
        if (size != null && size.Length >= 2)
        {
            if (size[0] > 1 || size[1] > 1)
                characterData["size"] = size;
        }
        // Empty name or drawing URL values are not sent, which keeps whatever is already stored.
        if (!string.IsNullOrEmpty(name))
            characterData["name"] = name;
        if (!string.IsNullOrEmpty(drawingUrl))
            characterData["drawingUrl"] = drawingUrl;

        return restClient.PatchAsync($"{GridPath}/characters/{characterId}", characterData, WriteDelivery.BestEffort, ct);
    }

    public Task SetCharacterHp(
        string characterId,
        int hp,
        int maxHp,
        CancellationToken ct = default)
    {
        EnsureConnected();

        var characterData = new Dictionary<string, object>
        {
            ["hp"] = hp,
            ["maxHp"] = maxHp
        };
        return restClient.PatchAsync($"{GridPath}/characters/{characterId}", characterData, WriteDelivery.BestEffort, ct);
    }

    public Task SetCharacterHostile(
        string characterId,
        bool hostile,
        CancellationToken ct = default)
    {
        EnsureConnected();

        var characterData = new Dictionary<string, object>
        {
            ["hostile"] = hostile ? true : (object)null
        };
        return restClient.PatchAsync($"{GridPath}/characters/{characterId}", characterData, WriteDelivery.BestEffort, ct);
    }

    public Task SetCharacterHiddenState(
        string characterId,
        bool hidden,
        CancellationToken ct = default)
    {
        EnsureConnected();

        var characterData = new Dictionary<string, object>
        {
            ["hidden"] = hidden ? true : (object)null
        };
        return restClient.PatchAsync($"{GridPath}/characters/{characterId}", characterData, WriteDelivery.BestEffort, ct);
    }

    public Task SetCharacterInsideObject(
        string characterId,
        string insideObjectId,
        CancellationToken ct = default)
    {
        EnsureConnected();

        // An empty string is treated like null, so the field is removed.
        var characterData = new Dictionary<string, object>
        {
            ["insideObjectId"] = string.IsNullOrEmpty(insideObjectId) ? null : insideObjectId
        };
        return restClient.PatchAsync($"{GridPath}/characters/{characterId}", characterData, WriteDelivery.BestEffort, ct);
    }

    public Task SetCharacterJumpReach(
        string characterId,
        int distance,
        int height,
        CancellationToken ct = default)
    {
        EnsureConnected();

        // Stored as [distance, height].
        var characterData = new Dictionary<string, object>
        {
            ["jump"] = new List<object> { distance, height }
        };
        return restClient.PatchAsync($"{GridPath}/characters/{characterId}", characterData, WriteDelivery.BestEffort, ct);
    }

    public Task ClearPlayerRestVotes(string playerId, CancellationToken ct = default)
    {
        EnsureConnected();
        // Nulls delete the three vote flags, which RestVoteSnapshot then reads as false.
        var patch = new Dictionary<string, object>
        {
            ["votedToNap"] = null,
            ["votedToCamp"] = null,
            ["votedToSleep"] = null
        };
        return restClient.PatchAsync($"{SubmissionsPath}/restVotes/{playerId}", patch, WriteDelivery.BestEffort, ct);
    }

    public Task PublishDungeonMap(
        Dictionary<string, object> payload,
        CancellationToken ct = default)
    {
        EnsureConnected();
        // The dungeon map lives at the room root, outside the grid node.
        return restClient.PutAsync($"games/{RoomCode}/dungeonMap", payload, WriteDelivery.BestEffort, ct);
    }

    public Task PublishCustomItems(
        Dictionary<string, object> items,
        CancellationToken ct = default)
    {
        EnsureConnected();
        // Null or empty items are sent as null, so the customItems node is deleted.
        return restClient.PutAsync($"games/{RoomCode}/customItems", items != null && items.Count > 0 ? items : null, WriteDelivery.BestEffort, ct);
    }

    public Task SetRestCounters(int campsRemaining, int napsRemaining, CancellationToken ct = default)
    {
        EnsureConnected();
        var data = new Dictionary<string, object>
        {
            ["campsRemaining"] = campsRemaining,
            ["napsRemaining"] = napsRemaining
        };
        // A PATCH lets this method and SetCampActive share shared/rest without overwriting each
        // other's fields.
        return restClient.PatchAsync($"games/{RoomCode}/shared/rest", data, WriteDelivery.BestEffort, ct);
    }

    public Task SetCampActive(bool active, CancellationToken ct = default)
    {
        EnsureConnected();
        var data = new Dictionary<string, object>
        {
            ["campActive"] = active ? true : (object)null
        };
        return restClient.PatchAsync($"games/{RoomCode}/shared/rest", data, WriteDelivery.BestEffort, ct);
    }

    public Task PublishPlayerGridActions(
        string playerId,
        List<string> actions,
        Dictionary<string, int> charges,
        CancellationToken ct = default)
    {
        EnsureConnected();
        // An empty player id writes nothing, because the path would otherwise lose its player
        // segment.
        if (string.IsNullOrEmpty(playerId))
            return Task.CompletedTask;
        // Null actions become an empty list, and null or empty charges are sent as null to remove
        // stored charges.
        var data = new Dictionary<string, object>
        {
            ["actions"] = actions ?? new List<string>(),
            ["charges"] = (charges != null && charges.Count > 0) ? (object)charges : null
        };
        return restClient.PutAsync(
            $"games/{RoomCode}/playerGameData/{playerId}/gridActions",
            data,
            WriteDelivery.BestEffort,
            ct);
    }

    public Task SetPlayerPortalPair(
        string playerId,
        Dictionary<string, object> pair,
        CancellationToken ct = default)
    {
        EnsureConnected();
        if (string.IsNullOrEmpty(playerId))
            return Task.CompletedTask;
        return restClient.PutAsync($"games/{RoomCode}/playerGameData/{playerId}/portalPair", pair, WriteDelivery.BestEffort, ct);
    }

    public Task SetPartyProgression(long partyXp, CancellationToken ct = default)
    {
        EnsureConnected();
        var data = new Dictionary<string, object>
        {
            ["partyXp"] = partyXp
        };
        return restClient.PatchAsync(
            $"games/{RoomCode}/shared/progression",
            data,
            WriteDelivery.BestEffort,
            ct);
    }

    public Task PublishPlayerProgression(
        string playerId,
        Dictionary<string, object> progression,
        CancellationToken ct = default)
    {
        EnsureConnected();
        // Unlike equipment, a null progression writes nothing rather than clearing the node.
        if (string.IsNullOrEmpty(playerId) || progression == null)
            return Task.CompletedTask;
        return restClient.PutAsync(
            $"games/{RoomCode}/playerGameData/{playerId}/progression",
            progression,
            WriteDelivery.BestEffort,
            ct);
    }

    public Task PublishPlayerEquipment(
        string playerId,
        Dictionary<string, string> equipped,
        CancellationToken ct = default)
    {
        EnsureConnected();
        if (string.IsNullOrEmpty(playerId))
            return Task.CompletedTask;
        // Null or empty equipment deletes the node.
        if (equipped == null || equipped.Count == 0)
            return restClient.DeleteAsync($"games/{RoomCode}/playerGameData/{playerId}/equipment", WriteDelivery.BestEffort, ct);

        // The values are copied into an object-valued dictionary for the client call. The PUT
        // replaces the node, so slots missing from the argument are removed.
        var patch = new Dictionary<string, object>();
        foreach (var kvp in equipped)
            patch[kvp.Key] = kvp.Value;
        return restClient.PutAsync(
            $"games/{RoomCode}/playerGameData/{playerId}/equipment",
            patch,
            WriteDelivery.BestEffort,
            ct);
    }

    // ==================== Turn-based combat ====================

    public Task PublishTurnState(Dictionary<string, object> state, CancellationToken ct = default)
    {
        EnsureConnected();
        // The PATCH merges top-level keys into turnBased. A null or empty state makes no request.
        if (state == null || state.Count == 0)
            return Task.CompletedTask;
        return restClient.PatchAsync($"{GridPath}/turnBased", state, WriteDelivery.BestEffort, ct);
    }

    public Task ClearTurnState(CancellationToken ct = default)
    {
        EnsureConnected();
        return restClient.DeleteAsync($"{GridPath}/turnBased", WriteDelivery.BestEffort, ct);
    }

    /// <summary>
    /// Dispose just disconnects, which cancels any durable writes in flight.
    /// </summary>
    public void Dispose()
    {
        Disconnect();
    }

    // ==================== Helpers ====================

    private void EnsureConnected()
    {
        // Message sent with the exception thrown whenever a write runs before Connect or after
        // Disconnect.
        if (!IsConnected)
            throw new InvalidOperationException("[RestGrid] Not connected");
    }

    /// <summary>
    /// A null list gives an empty list. Each cell becomes [x, y] from its first two entries, and
    /// any extra entries are dropped.
    /// </summary>
    private static List<object> SerializeCellList(List<int[]> cells)
    {
        var list = new List<object>();
        if (cells == null) return list;
        foreach (var c in cells)
            list.Add(new List<object> { c[0], c[1] });
        return list;
    }

    /// <summary>Sparse [x,y,level] triples for cells with a non-zero elevation level.</summary>
    private static List<object> SerializeElevation(List<int[]> cells)
    {
        var list = new List<object>();
        if (cells == null) return list;
        foreach (var c in cells)
        {
            // Null, short or level-0 entries are skipped, e.g. [2,3,0] is dropped and [2,3,1] is
            // kept as [2,3,1].
            if (c == null || c.Length < 3 || c[2] == 0) continue;
            list.Add(new List<object> { c[0], c[1], c[2] });
        }
        return list;
    }

    private static Dictionary<string, object> SerializeObjects(Dictionary<string, object> objects)
    {
        var result = new Dictionary<string, object>();
        if (objects == null) return result;
        foreach (var kvp in objects)
        {
            // RoomObjectState values are converted with ToFirebaseDict, and any other value is
            // passed through as given.
            if (kvp.Value is RoomObjectState roomObjectState)
                result[kvp.Key] = RoomObjectState.ToFirebaseDict(roomObjectState);
            else
                result[kvp.Key] = kvp.Value;
        }
        return result;
    }

}
