/*
 * Checks room data and throws InvalidOperationException at the first broken rule. Object rules
 * cover locked exits, enterable objects without leadsTo, and doors with a missing or invalid
 * facing. Elevation rules follow. A null room passes.
 */
using System;
using System.Collections.Generic;

public static class RoomDataValidator
{
  public static void ValidateRoomDataSchema(RoomData data)
  {
    if (data == null)
      return;
    // A null object list counts as empty, and null entries are skipped.
    foreach (RoomObject roomObject in data.objects ?? new List<RoomObject>())
    {
      if (roomObject == null)
        continue;
      if (roomObject.type == "exit" && roomObject.locked)
        throw new InvalidOperationException($"[RoomDataValidator] Room '{data.roomId}': exit '{roomObject.id}' has locked=true. Exits are pure transition triggers and never carry lock state — put a type:door on the threshold cell instead, with the lockpick action on the door.");
      if (roomObject.enterable && string.IsNullOrEmpty(roomObject.leadsTo))
        throw new InvalidOperationException($"[RoomDataValidator] Room '{data.roomId}': enterable object '{roomObject.id}' is missing `leadsTo`. Authored enterable exits (stairs, doorway pads) navigate via the majority vote, so they must declare a target section. (Runtime-spawned portals link via the enterable coordinator's registry instead and never pass through RoomData.)");
      if (roomObject.type == "door")
      {
        if (string.IsNullOrEmpty(roomObject.facing))
          throw new InvalidOperationException($"[RoomDataValidator] Room '{data.roomId}': door '{roomObject.id}' is missing `facing`. Doors gate the edge between their anchor cell and the cell in `facing`; without it there is nothing to block.");
        // The comparison is case-sensitive, so "n" is rejected.
        if (roomObject.facing != "N" && roomObject.facing != "E" && roomObject.facing != "S" && roomObject.facing != "W")
          throw new InvalidOperationException($"[RoomDataValidator] Room '{data.roomId}': door '{roomObject.id}' has invalid facing '{roomObject.facing}'. Door facing must be one of: N, E, S, W.");
      }
    }
    // Runs after the object checks, so an object error is reported before any elevation error.
    RoomDataValidator.ValidateElevation(data);
  }

  private static void ValidateElevation(RoomData data)
  {
    // Without an elevation list, or a grid, there is nothing to check.
    List<int[]> elevation = data.grid?.elevation;
    if (elevation == null)
      return;
    HashSet<ValueTuple<int, int>> blockedCells = ModularGridPlacer.BuildBlockedSet(data.grid);
    HashSet<ValueTuple<int, int>> exitCells = RoomObjectStateFactory.CollectExitCells(data);
    // Hidden exits may sit on blocked cells and still be raised; the blocked-cell check exempts
    // them.
    HashSet<ValueTuple<int, int>> hiddenExitCells = new HashSet<ValueTuple<int, int>>();
    foreach (RoomObject roomObject in data.objects ?? new List<RoomObject>())
    {
      // A position needs at least x and y; the object's size expands it to every cell it covers.
      if (roomObject != null && roomObject.type == "exit" && roomObject.hidden && roomObject.pos != null && roomObject.pos.Length >= 2)
        hiddenExitCells.UnionWith(GridLogic.ExpandMultiCellPositions(roomObject.pos, roomObject.size));
    }
    HashSet<ValueTuple<int, int>> holeCells = new HashSet<ValueTuple<int, int>>();
    foreach (RoomObject roomObject in data.objects ?? new List<RoomObject>())
    {
      if (roomObject?.pos != null && roomObject.pos.Length >= 2 && GridHoles.IsHole(roomObject.type))
        holeCells.UnionWith(GridLogic.ExpandMultiCellPositions(roomObject.pos, roomObject.size));
    }
    for (int index = 0; index < elevation.Count; ++index)
    {
      int[] entry = elevation[index];
      string prefix = $"[RoomDataValidator] Room '{data.roomId}': grid.elevation[{index}]";
      // Each entry is checked in order: shape, negative level, bounds, blocked cell, hole. Level 0
      // on a hole is allowed, since only levels above 0 are rejected there.
      if (entry == null || entry.Length != 3)
        throw new InvalidOperationException(prefix + " is not an [x, y, level] triple.");
      int x = entry[0];
      int y = entry[1];
      if (entry[2] < 0)
        throw new InvalidOperationException($"{prefix} sets ({x},{y}) to level {entry[2]}. Levels start at the floor, 0 — a pit is a hole object.");
      // Valid x runs from 0 to width - 1: in a 10x8 grid, (10,3) is rejected.
      if (x < 0 || y < 0 || x >= data.grid.width || y >= data.grid.height)
        throw new InvalidOperationException($"{prefix} raises ({x},{y}), outside the {data.grid.width}x{data.grid.height} grid.");
      if (blockedCells.Contains(new ValueTuple<int, int>(x, y)) && !hiddenExitCells.Contains(new ValueTuple<int, int>(x, y)))
        throw new InvalidOperationException($"{prefix} raises ({x},{y}), a blocked cell — a wall has no floor to raise.");
      if (entry[2] > 0 && holeCells.Contains(new ValueTuple<int, int>(x, y)))
        throw new InvalidOperationException($"{prefix} raises ({x},{y}) under a hole. A pit is cut into the room's floor, so it stays at level 0.");
    }
    // Once every entry has passed, each exit cell must match the level of the cell it opens onto.
    Dictionary<ValueTuple<int, int>, int> levels = GridElevation.ParseCells(elevation);
    foreach (ValueTuple<int, int> exitCell in exitCells)
    {
      ValueTuple<int, int>? landing = GridDoorwayLevels.LandingOf(exitCell, data.grid.width, data.grid.height);
      // An exit cell with no landing is not compared.
      if (landing.HasValue)
      {
        int exitLevel = GridElevation.LevelAt(levels, exitCell);
        int landingLevel = GridElevation.LevelAt(levels, landing.Value);
        // Example: an exit raised to level 1 whose landing stays at 0 throws here.
        if (exitLevel != landingLevel)
          throw new InvalidOperationException($"[RoomDataValidator] Room '{data.roomId}': exit pad {exitCell} stands at level {exitLevel} but opens onto " + $"{landing.Value} at level {landingLevel}. A doorway is flush with its landing " + "(GridDoorwayLevels.RaiseToLandings).");
      }
    }
  }
}
