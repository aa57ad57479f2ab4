/*
 * Plugs one pack's room and NPC catalogs, four map piece items, a two-item starting kit and a
 * tavern environment into the base dungeon manager, which it shows first and switches to during
 * asset preload.
 */
using System.Collections.Generic;
using Syretec;
using UnityEngine;
using Dungeon = Syretec.Dungeon;

public class LionsGameManager : DlcGameManager
{
    // Environment shown first and preloaded for this pack.
    public const string LionsLabyrinthTavernEnvironmentId = "LionsLabyrinthTavern";

    public static LionsGameManager Create()
    {
        // Returns the demo subclass when the settings check on the build flavor returns true,
        // otherwise this class.
        return LocalExperimentSettings.DemoFor_enableFullLabyrinth(BuildFlavors.IsDemo)
            ? new SteamDemoLionsGameManager()
            : new LionsGameManager();
    }

    protected override List<Dungeon.DungeonRoomDef> RoomPool =>
        Dungeon.DungeonRoomCatalog.LionsLabyrinth;

    protected override List<Dungeon.DungeonNpcDef> NpcPool =>
        Dungeon.DungeonNpcCatalog.LionsLabyrinth;

    public override string FirstViewEnvironmentId => LionsLabyrinthTavernEnvironmentId;

    protected override void PreloadPackAssets(EnvironmentManager2D backgroundManager)
    {
        // Runs from both Start and StartFromSave through the base preload, so resumed runs also
        // switch to the tavern.
        backgroundManager.TransitionToEnvironment(LionsLabyrinthTavernEnvironmentId);

        SoundtrackManager.Instance.PreloadPack(TrackMapping.PackId.LionsLabyrinth);
    }

    /// <summary>
    /// The base generator receives these ids in this order.
    /// </summary>
    public override IReadOnlyList<string> MapPieceItemIds { get; } = new[]
    {
        "MapPieceNW", "MapPieceNE", "MapPieceSW", "MapPieceSE",
    };

    public override IReadOnlyList<ItemEntry> StartingKit { get; } = new[]
    {
        new ItemEntry { itemKey = "Gold", qty = 1 },
        new ItemEntry { itemKey = "RevivalPotion", qty = 1 },
    };
}
