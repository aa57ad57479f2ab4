using System;
using System.Collections.Generic;
using System.Linq;
using Syretec.Dungeon;

namespace Syretec
{
  /// <summary>
  /// Demo / Steam playtest vertical slice only: fixed quests by QuestId plus one custom labyrinth.
  /// Do not use <see cref="GameManager.SelectedPackId"/> or <see cref="GameManager.IsDemoBuild"/> to pick this content.
  /// </summary>
  public static class SteamDemoContent
  {
    /// <summary>
    /// Order here is the default order offered when local settings supply no ids of their own.
    /// </summary>
    public static readonly IReadOnlyList<string> QuestIds = new[]
    {
      "BloodBelfry",
      "EscortHauntedCaravan",
      "Gnome",
      "GuildMixup",
      "HuntMoonlitWolf",
      "LanternThief",
      "MidnightMasquerade",
      "MissingMuffinsMystery",
      "Pirates",
      "RescueMission",
      "ScarlettsFate",
      "SeekingTheCure",
      "TavernRuffians",
      "TheImpossibleShot",
      "TheNightmareCreature",
      "ToadTrouble",
      "TrinketStoreHeist",
      "WishingWell",
    };

    /// <summary>Turn limits cycled by quest index (12 / 15).</summary>
    public static readonly int[] QuestTurnLimits = { 12, 15 };

    /// <summary>
    /// Matches the first entry of QuestTurnLimits.
    /// </summary>
    public const int DefaultQuestTurnLimit = 12;

    /// <summary>Difficulty-2 encounters for the locked demo labyrinth route.</summary>
    public static readonly IReadOnlyList<string> LabyrinthRoomIds = new[]
    {
      "labyrinth_custom_enemy",
    };

    public static DungeonRoomDef LabyrinthExitRoom => DungeonRoomCatalog.SteamDemoExit;

    /// <summary>First labyrinth door leads north.</summary>
    public const Direction LabyrinthTravelDirection = Direction.North;

    /// <summary>
    /// Looks up each listed room in the live and retired catalogs, then appends the exit room last,
    /// so the exit is always the final room in the pool.
    /// </summary>
    public static List<DungeonRoomDef> BuildLabyrinthRoomPool()
    {
      var all = DungeonRoomCatalog.LionsLabyrinth
        .Concat(DungeonRoomCatalog.LionsLabyrinthRetired)
        .ToList();

      var rooms = new List<DungeonRoomDef>();
      foreach (var roomId in LabyrinthRoomIds)
      {
        // Null catalog entries are skipped; with duplicate ids the first match wins, live rooms
        // before retired ones.
        var def = all.FirstOrDefault(d => d != null && d.RoomId == roomId);
        // Throws instead of skipping so a renamed or removed room fails loudly rather than leaving
        // the demo with only the exit.
        if (def == null)
          throw new InvalidOperationException(
            $"[SteamDemoContent] Labyrinth room '{roomId}' is not in DungeonRoomCatalog.LionsLabyrinth or LionsLabyrinthRetired.");
        rooms.Add(def);
      }
      rooms.Add(LabyrinthExitRoom);
      return rooms;
    }
  }
}
