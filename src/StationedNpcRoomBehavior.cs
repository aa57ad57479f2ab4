using System.Collections;
using System.Collections.Generic;
using Syretec;
using Syretec.Labyrinth;
using UnityEngine;

/// <summary>
/// Hosts stationed NPC controllers inside the room that declares their objects.
/// <see cref="Stationables"/> is the object-id → controller map and the one thing to extend when
/// another stationed NPC joins.
/// </summary>
public class StationedNpcRoomBehavior : IRoomBehavior
{
    private readonly List<IStationedNpc> hosted;
    private GridPileCoordinator subscribedPileCoordinator;

    /// <summary>
    /// Keys are exact object ids; objects with other ids get no controller.
    /// </summary>
    static readonly Dictionary<string, System.Func<IStationedNpc>> Stationables
        = new Dictionary<string, System.Func<IStationedNpc>>
        {
            { "npc_npc_witch_brewer", () => new LabyrinthWitchBrewerNpc() },
            { "npc_npc_professor_nuke", () => new LabyrinthProfessorNukeNpc() },
            { "npc_npc_lost_scholar", () => new LabyrinthLostScholarNpc() },
            { "npc_npc_sir_robin", () => new LabyrinthSirRobinNpc() },
        };

    StationedNpcRoomBehavior(List<IStationedNpc> hosted)
    {
        this.hosted = hosted;
    }

    /// <summary>Returns null when the room hosts no stationable — plain rooms stay behavior-free.</summary>
    public static IRoomBehavior CreateIfHosted(RoomData roomData)
    {
        if (roomData?.objects == null) return null;
        List<IStationedNpc> hosted = null;
        foreach (RoomObject obj in roomData.objects)
        {
            if (obj == null || obj.id == null) continue;
            if (!Stationables.TryGetValue(obj.id, out System.Func<IStationedNpc> create)) continue;
            (hosted ?? (hosted = new List<IStationedNpc>())).Add(create());
        }
        // A null result keeps plain rooms free of behavior, as no empty host is built.
        return hosted != null ? new StationedNpcRoomBehavior(hosted) : null;
    }

    public void ConfigureRoom(RoomData roomData) { }

    public IEnumerator OnRoomEnter(GridExplorationContext context)
    {
        subscribedPileCoordinator = context?.PileCoordinator;
        // This replaces any earlier acceptor, and OnRoomExit sets it back to null.
        if (subscribedPileCoordinator != null)
            subscribedPileCoordinator.GiveAcceptor = RouteOffer;
        foreach (var npc in hosted)
            npc.OnRoomEnter(context);
        yield break;
    }

    /// <summary>Routes a give to the stationed controller that owns the pile's object, so its
    /// acceptance rules travel with it instead of being re-declared in this behavior.</summary>
    internal bool RouteOffer(string playerId, string objectId, string itemId, int qty)
    {
        foreach (var npc in hosted)
            if (npc.StationedObjectId == objectId) return npc.AcceptsOffer(playerId, objectId, itemId, qty);
        return false;
    }

    public void OnPlayerSteppedOnTrigger(string playerId, string triggerId, GridExplorationContext context) { }
    public void OnInteractionResolved(string playerId, InteractionResult result, GridExplorationContext context) { }
    public void OnSkillCheckResolved(string playerId, string objectId, string actionId, SkillCheckResult result, GridExplorationContext context) { }

    public void OnRoomExit(GridExplorationContext context)
    {
        if (subscribedPileCoordinator != null)
        {
            subscribedPileCoordinator.GiveAcceptor = null;
            subscribedPileCoordinator = null;
        }
        foreach (var npc in hosted)
            npc.OnRoomExit(context);
    }
}
