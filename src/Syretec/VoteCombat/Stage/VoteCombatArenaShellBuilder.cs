/*
 * Builds the arena room: a fixed-width, open grid with no objects or spawn points, its height
 * given by the caller or worked out from the combatants.
 */
using System.Collections.Generic;

namespace Syretec.VoteCombat.Stage {
  public static class VoteCombatArenaShellBuilder {
    /// <summary>
    /// The arena room, its height taken from the combatants.
    /// </summary>
    public static RoomData Build(string stageKey, IReadOnlyList<StageCombatant> combatants)
      => Build(stageKey, VoteCombatArenaLayout.HeightFor(combatants, VoteCombatStageContext.IsSpeciesSized));

    /// <summary>
    /// Width is always 25 and only the height varies; a null or empty stage key falls back to the
    /// LionsLabyrinthHallway scene.
    /// </summary>
    public static RoomData Build(string stageKey, int height) => new RoomData {
      roomId = "votecombat_arena",
      behaviorId = null,
      sceneName = string.IsNullOrEmpty(stageKey) ? "LionsLabyrinthHallway" : stageKey,
      narrationKey = null,
      grid = new GridDimensions {
        width = 25, height = height,
        blocked = new List<int[]>(), invisible = new List<int[]>()
      },
      objects = new List<RoomObject>(),
      spawnPoints = new List<SpawnPoint>(),
      opaqueWalls = false
    };
  }
}
