/*
 * Declares the write surface a grid host uses to mirror dungeon state into a shared room store. It
 * covers grid setup and blocked or watched cells, character and object state, per-player grants,
 * actions and progression, and rest, cinematic and turn state. Connect takes a room code, which
 * RoomCode then exposes. Every Task-returning method takes an optional CancellationToken, and the
 * interface is IDisposable, so implementations own something to release.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Grid-side database surface used by DungeonGridManager.
/// </summary>
public interface IGridCommunicator : System.IDisposable
{
    bool IsConnected { get; }
    string RoomCode { get; }
    void Connect(string roomCode);
    void Disconnect();
    /// <summary>
    /// Sends the dimensions, three cell lists and the object map in one call, so a room's whole
    /// starting state goes out together.
    /// </summary>
    Task InitializeGrid(string roomId, int gridWidth, int gridHeight,
        List<int[]> blocked, List<int[]> invisible, List<int[]> elevation,
        Dictionary<string, object> objects,
        CancellationToken ct = default);
    Task SetCharacterPosition(string characterId, int x, int y, CancellationToken ct = default);
    Task RemoveCharacter(string characterId, CancellationToken ct = default);
    Task UpdateObject(string objectId, Dictionary<string, object> objectData, CancellationToken ct = default);
    Task PublishCombatFeedEvent(Dictionary<string, object> evt, CancellationToken ct = default);
    /// <summary>
    /// Carries only the blocked list, without the dimensions or the other lists that InitializeGrid
    /// sends.
    /// </summary>
    Task UpdateBlockedCells(List<int[]> blocked, CancellationToken ct = default);
    Task PublishWatchedCells(List<int[]> cells, CancellationToken ct = default);
    /// <summary>
    /// Takes no cell list, unlike PublishWatchedCells, so it works on the watched set as a whole.
    /// </summary>
    Task ClearWatchedCells(CancellationToken ct = default);
    Task RemoveObject(string objectId, CancellationToken ct = default);
    /// <summary>
    /// Takes a free-form update map, unlike the typed setters around it.
    /// </summary>
    Task ApplyGridPatch(Dictionary<string, object> updates, CancellationToken ct = default);
    Task WriteMoveState(string playerId, int x, int y, CancellationToken ct = default);
    Task PushIntentEnvelope(string playerId, string kind, Dictionary<string, object> data,
        CancellationToken ct = default);
    /// <summary>
    /// An exhausted action is keyed by player, room, object and action id.
    /// ClearPlayerExhaustedGridAction takes the same four keys, while
    /// ClearPlayerExhaustedGridActions takes only the player id.
    /// </summary>
    Task MarkPlayerGridActionExhausted(string playerId, string roomId, string objectId,
        string actionId, CancellationToken ct = default);
    Task ClearPlayerExhaustedGridActions(string playerId, CancellationToken ct = default);
    Task ClearPlayerExhaustedGridAction(string playerId, string roomId, string objectId,
        string actionId, CancellationToken ct = default);
    /// <summary>
    /// The grant pairs a player with one object id, and ClearPlayerStealGrant needs only the player
    /// id.
    /// </summary>
    Task SetPlayerStealGrant(string playerId, string objectId, CancellationToken ct = default);
    Task ClearPlayerStealGrant(string playerId, CancellationToken ct = default);
    Task SetWorldHold(bool held, CancellationToken ct = default);
    Task SetCinematicState(bool available, bool active, CancellationToken ct = default);
    /// <summary>
    /// Downed and dead are separate flags, so each combination can be sent.
    /// </summary>
    Task SetCharacterDownedState(string characterId, bool downed, bool dead,
        CancellationToken ct = default);
    Task SetCharacterHeldState(string characterId, bool held, CancellationToken ct = default);
    /// <summary>
    /// Size, name and drawingUrl default to null. Hp and maxHp are sent here and also through
    /// SetCharacterHp on their own.
    /// </summary>
    Task SetCharacterCombatMeta(string characterId, string team, string visualCharacterId,
        int hp, int maxHp, int[] size = null, string name = null, string drawingUrl = null,
        CancellationToken ct = default);
    Task SetCharacterHp(string characterId, int hp, int maxHp, CancellationToken ct = default);
    Task SetCharacterHostile(string characterId, bool hostile, CancellationToken ct = default);
    Task SetCharacterHiddenState(string characterId, bool hidden, CancellationToken ct = default);
    Task SetCharacterInsideObject(string characterId, string insideObjectId, CancellationToken ct = default);
    Task SetCharacterJumpReach(string characterId, int distance, int height, CancellationToken ct = default);
    Task SetPlayerPortalPair(string playerId, Dictionary<string, object> pair, CancellationToken ct = default);
    Task ClearPlayerRestVotes(string playerId, CancellationToken ct = default);
    Task SetRestCounters(int campsRemaining, int napsRemaining, CancellationToken ct = default);
    Task SetCampActive(bool active, CancellationToken ct = default);
    Task PublishDungeonMap(Dictionary<string, object> payload, CancellationToken ct = default);
    Task PublishCustomItems(Dictionary<string, object> items, CancellationToken ct = default);
    /// <summary>
    /// Action ids come as a list, and charges come as a separate map from string to int.
    /// </summary>
    Task PublishPlayerGridActions(string playerId, List<string> actions,
        Dictionary<string, int> charges, CancellationToken ct = default);
    /// <summary>
    /// One long value covers the whole party, while per-player data goes through
    /// PublishPlayerProgression.
    /// </summary>
    Task SetPartyProgression(long partyXp, CancellationToken ct = default);
    Task PublishPlayerProgression(string playerId, Dictionary<string, object> progression,
        CancellationToken ct = default);
    Task PublishPlayerEquipment(string playerId, Dictionary<string, string> equipped,
        CancellationToken ct = default);
    Task PublishTurnState(Dictionary<string, object> state, CancellationToken ct = default);
    /// <summary>
    /// Takes no state, unlike PublishTurnState.
    /// </summary>
    Task ClearTurnState(CancellationToken ct = default);
}
