using System.Collections.Generic;
using Syretec.Dungeon;

/// <summary>
/// DlcGameManager subclass for the Creator Room MVP: one room, no NPCs,
/// no keys. Overrides the required seal count to 0 and never creates a
/// save slot.
/// </summary>
public class CreatorRoomGameManager : DlcGameManager
{
    private readonly List<DungeonRoomDef> roomPool;

    public CreatorRoomGameManager(string campaignRoomId)
    {
        roomPool = new List<DungeonRoomDef>
        {
            // The Creator Room has exactly one room.
            new DungeonRoomDef(campaignRoomId, "", "LionsLabyrinthHallway", true, true, 1),
        };
    }

    protected override List<DungeonRoomDef> RoomPool => roomPool;
    /// <summary>
    /// A new list on each read, so callers adding to it cannot leak NPCs into later reads.
    /// </summary>
    protected override List<DungeonNpcDef> NpcPool => new List<DungeonNpcDef>();

    protected override int RoomCount => 1;
    protected override int NpcCount => 0;
    protected override int KeyCount => 0;
    protected override int GridWidth => 3;
    protected override int GridHeight => 2;

    /// <summary>
    /// Zero seals required, since this room places no keys.
    /// </summary>
    protected override int? RequiredSealCountOverride => 0;

    // Creator Room is a public play area, not a save-backed campaign —
    // never create a save slot for it.
    protected override bool CreatesSaveSlot => false;

    protected override void PreloadPackAssets(EnvironmentManager2D backgroundManager)
    {
        // Intentionally empty: the Creator Room preloads no pack assets.
    }
}
