using System;
using System.Collections.Generic;
using MelsaVik.FirebaseRest;

/// <summary>
/// Records when a fresh Steam demo run began, as a server timestamp on the room.
/// </summary>
public sealed class SteamDemoRunClock
{
    /// <summary>
    /// Room key holding the run's start as a server timestamp.
    /// </summary>
    public const string NodeKey = "demoRunStartedAt";

    readonly RoomService room;

    public SteamDemoRunClock(RoomService room)
    {
        this.room = room ?? throw new ArgumentNullException(nameof(room));
    }

    /// <summary>
    /// Only a fresh (non-resumed) Steam demo run is stamped.
    /// </summary>
    public static bool StampsOnEnter(DlcGameManager run, string resumeSectionId) =>
        resumeSectionId == null && run is SteamDemoLionsGameManager;

    public static Dictionary<string, object> BuildStamp()
    {
        return new Dictionary<string, object>
        {
            { NodeKey, FirebaseServerValue.Timestamp }
        };
    }

    public void OnGridRunEntered(DlcGameManager run, string resumeSectionId)
    {
        if (!StampsOnEnter(run, resumeSectionId)) return;

        // Sent as a durable write so the start stamp is not dropped like a best-effort update.
        room.ApplyPatch(BuildStamp(), WriteDelivery.Durable);
    }
}
