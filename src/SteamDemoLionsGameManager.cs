using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;

/// <summary>
/// Steam demo variant of the lions hunt. The whole track flow comes from
/// <see cref="LionsGameManager"/>; this variant overrides only the room pool, capacities,
/// layout strategy, and save-slot creation.
/// </summary>
public class SteamDemoLionsGameManager : LionsGameManager
{
    readonly List<DungeonRoomDef> roomPool = SteamDemoContent.BuildLabyrinthRoomPool();
    protected override List<DungeonRoomDef> RoomPool => roomPool;
    protected override int RoomCount => roomPool.Count;
    protected override int NpcCount => 0;
    protected override int KeyCount => 0;
    /// <summary>
    /// Zero seals required; BuildLayout reads this same value so the two cannot disagree.
    /// </summary>
    protected override int? RequiredSealCountOverride => 0;
    /// <summary>
    /// Linear layout built northward from the seed, so the same seed gives the same track.
    /// </summary>
    protected override DungeonLayout BuildLayout(int seed, List<DungeonRoomDef> roomPool) =>
        LinearDungeonLayoutBuilder.Build(seed, roomPool, Direction.North,
            RequiredSealCountOverride ?? 0);
    /// <summary>
    /// Null means this variant offers no map pieces.
    /// </summary>
    public override IReadOnlyList<string> MapPieceItemIds => null;
    /// <summary>
    /// A save slot is created only when the local save/load experiment setting is on.
    /// </summary>
    protected override bool CreatesSaveSlot => LocalExperimentSettings.Get_enableSaveLoad();
}
