/*
 * Declares a room store client. It connects by room id, reads a full snapshot or a single path,
 * and subscribes to the whole room or to a sub-path with dictionary callbacks. It writes by patch
 * or by path, with a separate audience patch and audience read, and it builds stats persistence
 * and dice-roll communicators.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The room's database, as the room sees it.
/// </summary>
public interface IRoomCommunicator : IDisposable
{
    bool UsesLiveBackend { get; }
    bool IsConnected { get; }
    string RoomId { get; }
    void Connect(string roomId);
    void Disconnect();
    Task<Dictionary<string, object>> RetrieveSnapshot(CancellationToken cancellationToken = default);
    void Subscribe(Action<Dictionary<string, object>> onRoomChanged);
    void Unsubscribe(Action<Dictionary<string, object>> onRoomChanged);
    void Subscribe(string subPath, Action<Dictionary<string, object>> onChanged);
    void Unsubscribe(string subPath, Action<Dictionary<string, object>> onChanged);
    /// <summary>
    /// Delivery defaults to BestEffort, and a caller passes another WriteDelivery value to change
    /// it.
    /// </summary>
    Task ApplyPatch(Dictionary<string, object> updates,
        MelsaVik.FirebaseRest.WriteDelivery delivery = MelsaVik.FirebaseRest.WriteDelivery.BestEffort,
        CancellationToken cancellationToken = default);
    Task SetValue(string path, object value, CancellationToken cancellationToken = default);
    Task<object> GetValue(string path, CancellationToken cancellationToken = default);
    Task ApplyAudiencePatch(Dictionary<string, object> updates, CancellationToken cancellationToken = default);
    Task<object> GetAudienceValue(string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a room code, while Connect takes a room id.
    /// </summary>
    Syretec.IPlayerStatsPersistence GeneratePlayerStatsPersistence(string roomCode);
    IDiceRollCommunicator GenerateDiceRollCommunicator(RoomService roomService);
}
