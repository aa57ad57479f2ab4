using System;
using System.Collections.Generic;
using System.Linq;

public class GridLogic
{
    private readonly HashSet<(int x, int y)> blockedCells;
    private readonly HashSet<(int x, int y)> invisibleCells;
    private readonly Dictionary<string, RoomObjectState> objects;
    private readonly Dictionary<string, List<string>> cellOccupancy;
    private readonly Dictionary<string, List<string>> objectCells;
    private readonly Dictionary<string, (int x, int y, string facing)> playerPositions;
    private readonly Dictionary<string, (int width, int height)> entityFootprints;
    private readonly Dictionary<(int x, int y), int> elevations;

    public const int HazardStepCost = 10;

    public int Width { get; }
    public int Height { get; }

    public HashSet<(int x, int y)> BlockedCells { get { return blockedCells; } }
    public HashSet<(int x, int y)> InvisibleCells { get { return invisibleCells; } }

    public GridLogic(
        int width,
        int height,
        IEnumerable<int[]> blocked,
        IEnumerable<int[]> invisible = null,
        IEnumerable<int[]> elevation = null)
    {
        Width = width;
        Height = height;

        blockedCells = new HashSet<(int, int)>();
        invisibleCells = new HashSet<(int, int)>();
        objects = new Dictionary<string, RoomObjectState>();
        cellOccupancy = new Dictionary<string, List<string>>();
        objectCells = new Dictionary<string, List<string>>();
        playerPositions = new Dictionary<string, (int x, int y, string facing)>();
        entityFootprints = new Dictionary<string, (int width, int height)>();
        // Per-cell height offsets: absent cells stay at level 0.
        elevations = GridElevation.ParseCells(elevation);

        if (blocked != null)
        {
            foreach (var b in blocked)
            {
                // Entries shorter than two values or null are silently dropped. Extra values
                // beyond the first two are ignored.
                if (b != null && b.Length >= 2)
                    blockedCells.Add((b[0], b[1]));
            }
        }

        if (invisible != null)
        {
            foreach (var c in invisible)
            {
                if (c != null && c.Length >= 2)
                    invisibleCells.Add((c[0], c[1]));
            }
        }
    }

    public static string CellKey(int x, int y)
    {
        return $"{x}_{y}";
    }

    public bool IsInBounds(int x, int y)
    {
        return x >= 0 && x < Width && y >= 0 && y < Height;
    }

    public bool IsHardBlocked(int x, int y)
    {
        return !IsInBounds(x, y) || blockedCells.Contains((x, y));
    }

    public bool IsInvisible(int x, int y)
    {
        // A blocked cell is never reported as invisible, even if listed in both sets.
        return IsInBounds(x, y)
            && !blockedCells.Contains((x, y))
            && invisibleCells.Contains((x, y));
    }

    /// <summary>
    /// Height offset (vertical level) of the cell, 0 when unset / out of range.
    /// </summary>
    public int ElevationAt(int x, int y)
    {
        // Out-of-bounds cells read as level 0 even if the elevation map holds an entry for them.
        if (!IsInBounds(x, y) || !elevations.TryGetValue((x, y), out int level))
            return 0;
        return level;
    }

    public IReadOnlyDictionary<(int x, int y), int> Elevations { get { return elevations; } }

    /// <summary>
    /// Marks an entity as flying: it ignores <see cref="GridElevation.StepLimit"/>
    /// only. The blocked/enemy occupancy rules are NOT waived (decision 3).
    /// </summary>
    public void SetEntityFlying(string entityId, bool flies)
    {
        if (string.IsNullOrEmpty(entityId))
            return;
        if (flies)
            flyingEntities.Add(entityId);
        else
            flyingEntities.Remove(entityId);
    }

    public bool IsFlying(string entityId)
    {
        return !string.IsNullOrEmpty(entityId) && flyingEntities.Contains(entityId);
    }

    private readonly HashSet<string> flyingEntities = new HashSet<string>();

    // ── Geometry-derived cell walkability ───────────────────────────
    // Only `blocked[]` cells are absolutely impassable now — everything
    // else is walkable by default. Per-object `walkable` flags no longer
    // exist (types derive their own walkability). Cover/exit semantics
    // are conveyed via type or explicit actions.

    /// <summary>
    /// Walkability with the flying rule applied (decision 4): a flying entity may additionally
    /// stand on hole cells. Other visible non-walkable-type objects, hard blocks and bounds still
    /// block it. Non-flying callers (NPC movement, the default AI path) keep the conservative
    /// <see cref="IsWalkable"/> contract.
    /// </summary>
    public bool IsWalkableFor(string entityId, int x, int y)
    {
        // A flyer gets everything a walker gets. The extra leniency covers only cells whose sole
        // visible blockers are holes.
        if (IsWalkable(x, y))
            return true;
        // Hard blocks and bounds stay absolute even for flyers.
        if (!IsFlying(entityId) || !IsInBounds(x, y) || blockedCells.Contains((x, y)))
            return false;
        foreach (RoomObjectState o in GetObjectsAt(x, y))
        {
            // Hidden objects are skipped. A hole type is passable for a flyer even if
            // IsWalkableType rejects it.
            if (o.Hidden || IsWalkableType(o.Type) || GridHoles.IsHole(o.Type))
                continue;
            return false;
        }
        return true;
    }

    public bool IsWalkable(int x, int y)
    {
        if (!IsInBounds(x, y))
            return false;

        if (blockedCells.Contains((x, y)))
            return false;

        // An object's own type decides whether standing on its cell is
        // blocked. Passable types (item / trigger / exit / trap / door / ...)
        // allow the entity to stand there (decision 4) so any action — search,
        // pickup, examine, trigger a door, etc. — fires from the arrival
        // branch. Non-passable occupants (e.g. NPCs) block entry.
        foreach (var o in GetObjectsAt(x, y))
        {
            // Hidden objects never block walking, whatever their type.
            if (o.Hidden)
                continue;
            if (!IsWalkableType(o.Type))
                return false;
        }
        return true;
    }

    /// <summary>
    /// True when any visible object occupies the cell, whatever its type.
    /// </summary>
    public bool IsOccupiedByObject(int x, int y)
    {
        foreach (var o in GetObjectsAt(x, y))
        {
            if (o.Hidden)
                continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// True when an exit (level-exit door) occupies this cell. Exits are the authored tiles that
    /// advance the level; scatter placement (random enemy spawns, pickup drops) avoids them so a
    /// random spawn cannot sit on an exit cell and conceal it.
    /// </summary>
    public bool IsExitCell(int x, int y)
    {
        foreach (var o in GetObjectsAt(x, y))
        {
            if (!o.Hidden && o.Type == "exit")
                return true;
        }
        return false;
    }

    /// <summary>The hole standing on this cell, or null if no hole occupies it.</summary>
    public RoomObjectState HoleAt(int x, int y)
    {
        foreach (var o in GetObjectsAt(x, y))
        {
            if (GridHoles.IsHole(o.Type))
                return o;
        }
        return null;
    }

    public bool IsOccupiedByPlayer(int x, int y, string excludePlayerId = null,
        Func<string, bool> playerBlocksOccupancy = null)
    {
        foreach (var kvp in playerPositions)
        {
            if (kvp.Key == excludePlayerId)
                continue;
            // Occupancy counts the whole footprint, not just the anchor cell. Entities with no
            // stored footprint cover only their anchor.
            if (!CoversCell(kvp.Key, kvp.Value.x, kvp.Value.y, x, y))
                continue;
            // The predicate lets the caller choose which players count as blocking, for example
            // allies that can be passed. A null predicate means all players block.
            if (playerBlocksOccupancy != null && !playerBlocksOccupancy(kvp.Key))
                continue;
            return true;
        }
        return false;
    }

    private bool CoversCell(string entityId, int anchorX, int anchorY, int x, int y)
    {
        // The anchor cell counts as covered even when no footprint is stored.
        if (anchorX == x && anchorY == y)
            return true;
        if (!entityFootprints.TryGetValue(entityId, out (int width, int height) size))
            return false;
        return x >= anchorX && x < anchorX + size.width
            && y >= anchorY && y < anchorY + size.height;
    }

    public void SetObject(RoomObjectState state)
    {
        if (state == null || string.IsNullOrEmpty(state.Id))
            return;

        // Object positions may change after placement (for example, an idle boss
        // can float within a larger cell). Keep the occupancy index position-only:
        // states still store their authored/current coordinates, while the cell
        // map stores each member cell of the object.
        RemoveOccupancyFor(state.Id);

        objects[state.Id] = state;
        AddOccupancyFor(state);
    }

    public void RemoveObject(string objectId)
    {
        // Unknown ids are ignored.
        if (!objects.ContainsKey(objectId))
            return;

        RemoveOccupancyFor(objectId);

        objects.Remove(objectId);
    }

    public bool TryGetObject(string objectId, out RoomObjectState state)
    {
        return objects.TryGetValue(objectId, out state);
    }

    public IReadOnlyDictionary<string, RoomObjectState> AllObjects { get { return objects; } }

    public IReadOnlyList<RoomObjectState> GetObjectsAt(int x, int y)
    {
        string key = CellKey(x, y);
        if (!cellOccupancy.TryGetValue(key, out List<string> ids) || ids.Count == 0)
            return Array.Empty<RoomObjectState>();

        var result = new List<RoomObjectState>(ids.Count);
        // Ids with no stored object are skipped. The result holds live states only.
        foreach (string id in ids)
        {
            if (objects.TryGetValue(id, out RoomObjectState state))
                result.Add(state);
        }
        return result;
    }

    public void SetPlayerPosition(string playerId, int x, int y, string facing)
    {
        playerPositions[playerId] = (x, y, facing);
    }

    public (int x, int y, string facing)? GetPlayerPosition(string playerId)
    {
        if (!playerPositions.TryGetValue(playerId, out var pos))
            return null;
        return pos;
    }

    /// <summary>
    /// Highest elevation over the cells the player or enemy currently spans — a multi-cell actor
    /// stands across several cells, so its level is the peak, not the anchor's. Null when the id
    /// resolves to neither (exported for the enemy-hold rule).
    /// </summary>
    public int? StandingLevelOf(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;

        IEnumerable<(int x, int y)> cells;
        (int x, int y, string facing)? player = GetPlayerPosition(id);
        if (player.HasValue)
        {
            (int pw, int ph) = GetEntityFootprint(id);
            cells = ExpandMultiCellPositions(
                new[] { player.Value.x, player.Value.y },
                new[] { pw, ph });
        }
        else if (TryGetObject(id, out RoomObjectState os) && os.Pos != null && os.Pos.Length >= 2)
        {
            cells = ExpandMultiCellPositions(os.Pos, os.Size);
        }
        else
        {
            return null;
        }

        // A multi-cell actor's level is the maximum over its cells. Example: a 2x1 actor on levels
        // 0 and 2 stands at 2.
        return cells.Max(cell => ElevationAt(cell.x, cell.y));
    }

    public void RemovePlayerPosition(string playerId)
    {
        if (string.IsNullOrEmpty(playerId))
            return;
        playerPositions.Remove(playerId);
    }

    public IReadOnlyDictionary<string, (int x, int y, string facing)> AllPlayerPositions
    {
        get { return playerPositions; }
    }

    public void SetEntityFootprint(string entityId, int width, int height)
    {
        if (string.IsNullOrEmpty(entityId))
            return;
        // A 1x1 or smaller footprint is stored as absent, which the getters treat as (1,1). Larger
        // sizes clamp each side to at least 1. Example: (3,0) is stored as (3,1).
        if (width <= 1 && height <= 1)
        {
            entityFootprints.Remove(entityId);
        }
        else
        {
            entityFootprints[entityId] = (Math.Max(1, width), Math.Max(1, height));
        }
    }

    public (int width, int height) GetEntityFootprint(string entityId)
    {
        // A null id is mapped to an empty key because Dictionary throws on null keys.
        return entityFootprints.TryGetValue(entityId ?? string.Empty, out var size)
            ? size
            : (1, 1);
    }

    public List<(int x, int y)> GetEntityCells(string entityId)
    {
        var pos = GetPlayerPosition(entityId);
        if (pos == null)
            return new List<(int x, int y)>();
        var (w, h) = GetEntityFootprint(entityId);
        return ExpandMultiCellPositions(new[] { pos.Value.x, pos.Value.y }, new[] { w, h });
    }

    public int ChebyshevFromEntity(string entityId, int x, int y)
    {
        var pos = GetPlayerPosition(entityId);
        if (pos == null)
            return int.MaxValue;
        var (w, h) = GetEntityFootprint(entityId);
        // Distance from the point to the footprint rectangle, 0 inside it. Example: an anchor at
        // (2,2) with a 2x2 footprint spans 2..3, so point (5,2) gives dx = max(2-5, 5-3, 0) = 2.
        int dx = Math.Max(Math.Max(pos.Value.x - x, x - (pos.Value.x + w - 1)), 0);
        int dy = Math.Max(Math.Max(pos.Value.y - y, y - (pos.Value.y + h - 1)), 0);
        return Math.Max(dx, dy);
    }

    public bool EntityCovers(string entityId, int x, int y)
    {
        return ChebyshevFromEntity(entityId, x, y) == 0;
    }

    public int ChebyshevBetweenEntities(string entityIdA, string entityIdB)
    {
        var posA = GetPlayerPosition(entityIdA);
        var posB = GetPlayerPosition(entityIdB);
        if (posA == null || posB == null)
            return int.MaxValue;
        var (wA, hA) = GetEntityFootprint(entityIdA);
        var (wB, hB) = GetEntityFootprint(entityIdB);
        // Gap between two footprint rectangles, 0 when they touch or overlap. Example: A at x 0..1
        // and B at x 3..3 give dx = max(0-3, 3-1, 0) = 2.
        int dx = Math.Max(Math.Max(posA.Value.x - (posB.Value.x + wB - 1), posB.Value.x - (posA.Value.x + wA - 1)), 0);
        int dy = Math.Max(Math.Max(posA.Value.y - (posB.Value.y + hB - 1), posB.Value.y - (posA.Value.y + hA - 1)), 0);
        return Math.Max(dx, dy);
    }

    public bool CanEntityOccupy(string entityId, int anchorX, int anchorY, Func<string, bool> playerBlocksOccupancy = null)
    {
        return CanStandAt(entityId, anchorX, anchorY, ignoreOtherPlayers: false, playerBlocksOccupancy: playerBlocksOccupancy);
    }

    public bool CanStandAt(string movingPlayerId, int anchorX, int anchorY, bool ignoreOtherPlayers, Func<string, bool> playerBlocksOccupancy)
    {
        var (width, height) = GetEntityFootprint(movingPlayerId);
        for (int dx = 0; dx < width; dx++)
        {
            for (int dy = 0; dy < height; dy++)
            {
                int cx = anchorX + dx;
                int cy = anchorY + dy;
                // Every cell of the footprint, measured from the anchor toward +x and +y, must be
                // walkable for this entity and free of other players.
                if (!IsWalkableFor(movingPlayerId, cx, cy))
                    return false;
                if (!ignoreOtherPlayers && IsOccupiedByPlayer(cx, cy, movingPlayerId, playerBlocksOccupancy))
                    return false;
            }
        }
        return true;
    }

    public List<(string cellKey, string objectId, string action, bool focus)> GetAvailableActions(string playerId)
    {
        var results = new List<(string, string, string, bool)>();
        var pos = GetPlayerPosition(playerId);
        if (pos == null)
            return results;

        int px = pos.Value.x;
        int py = pos.Value.y;

        // Actions are gathered from the player's own cell and all eight neighbours, measured from
        // the anchor only, not from a multi-cell footprint.
        var neighbors = new[]
        {
            (0, 0), (0, 1), (0, -1), (1, 0), (-1, 0),
            (1, 1), (1, -1), (-1, 1), (-1, -1),
        };
        foreach (var (dx, dy) in neighbors)
        {
            int ax = px + dx;
            int ay = py + dy;
            string key = CellKey(ax, ay);
            foreach (var obj in GetObjectsAt(ax, ay))
            {
                if (obj.Hidden || obj.Actions == null)
                    continue;
                // A door offers actions only from its own cell or from the approach side in front
                // of its facing.
                if (obj.Type == "door")
                {
                    if (!IsPlayerFlankingDoor(px, py, obj))
                        continue;
                }
                else if ((dx != 0 || dy != 0)
                    && (((dx == 0 || dy == 0) && !IsEdgePassable(px, py, ax, ay))
                        || !GridElevation.IsWithinMeleeReach(ElevationAt(px, py), ElevationAt(ax, ay))))
                {
                    // A cardinal step needs the edge open; every neighbour must be within the
                    // meleeReach band.
                    continue;
                }
                foreach (var a in obj.Actions)
                {
                    // A door that passes the flank check can still withhold single arms depending
                    // on lock state and where the player stands.
                    if (obj.Type == "door" && !ShouldOfferDoorAction(obj, a.id, px, py))
                        continue;
                    results.Add((key, obj.Id, a.id, a.focus));
                }
            }
        }
        return results;
    }

    /// <summary>
    /// True when (px,py) stands on a door footprint cell or is one orthogonal step from it along
    /// the facing (the frontal approach side). Behind the door and diagonals return false.
    /// Unknown or empty facing never flanks.
    /// </summary>
    private static bool IsPlayerFlankingDoor(int px, int py, RoomObjectState door)
    {
        if (door?.Pos == null || door.Pos.Length < 2)
            return false;
        if (string.IsNullOrEmpty(door.Facing))
            return false;
        (int odx, int ody) = OrthogonalOffsetFor(door.Facing);
        // An unknown facing gives a zero offset. Without this return, the comparison below would
        // match the door's own cells again.
        if (odx == 0 && ody == 0)
            return false;
        foreach ((int cx, int cy) in ExpandMultiCellPositions(door.Pos, door.Size))
        {
            if (px == cx && py == cy)
                return true; // standing on the door segment itself
            if (px == cx + odx && py == cy + ody)
                return true;
        }
        return false;
    }

    /// <summary>True when (px,py) is one step from <paramref name="door"/> along its facing.</summary>
    public static bool IsPlayerBehindDoor(int px, int py, RoomObjectState door)
    {
        if (door?.Pos == null || door.Pos.Length < 2 || door.Type != "door")
            return false;
        if (string.IsNullOrEmpty(door.Facing))
            return false;
        (int odx, int ody) = OrthogonalOffsetFor(door.Facing);
        if (odx == 0 && ody == 0)
            return false;
        foreach ((int cx, int cy) in ExpandMultiCellPositions(door.Pos, door.Size))
        {
            if (px == cx + odx && py == cy + ody)
                return true;
        }
        return false;
    }

    /// <summary>True when (px,py) stands on a door footprint cell.</summary>
    public static bool IsPlayerInFrontOfDoor(int px, int py, RoomObjectState door)
    {
        if (door?.Pos == null || door.Pos.Length < 2 || door.Type != "door")
            return false;
        foreach ((int cx, int cy) in ExpandMultiCellPositions(door.Pos, door.Size))
        {
            if (px == cx && py == cy)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Door arm filter for locked doors: a seal lock exposes
    /// neither open nor lockpick; lockpick is withheld from the facing-step cell and open is
    /// withheld while standing on the door. Unlocked doors offer every arm.
    /// </summary>
    public static bool ShouldOfferDoorAction(RoomObjectState door, string actionId, int px, int py)
    {
        // Non-door objects and unlocked doors offer every action unchanged.
        if (door == null || door.Type != "door" || !door.Locked)
            return true;
        if (door.SealLocked && (actionId == "open" || actionId == "lockpick"))
            return false;
        if (actionId == "lockpick" && IsPlayerBehindDoor(px, py, door))
            return false;
        if (actionId == "open" && IsPlayerInFrontOfDoor(px, py, door))
            return false;
        return true;
    }

    /// <summary>
    /// Unit offset one cell along the door facing (frontal approach side). Unknown/empty facing
    /// returns (0,0), meaning no legal approach site.
    /// </summary>
    private static (int dx, int dy) OrthogonalOffsetFor(string facing)
    {
        switch (facing)
        {
            // N is +y and S is -y, matching OrthogonalDirection below. The two must agree, or door
            // edges and approach sides would disagree.
            case "N": return (0, 1);
            case "E": return (1, 0);
            case "S": return (0, -1);
            case "W": return (-1, 0);
            default: return (0, 0);
        }
    }

    public bool ValidateMove(string playerId, int targetX, int targetY, Func<string, bool> playerBlocksOccupancy = null)
    {
        // Only the anchor is bounds-checked here. CanStandAt then rejects any footprint cell that
        // is out of bounds.
        if (!IsInBounds(targetX, targetY))
            return false;

        if (!CanStandAt(playerId, targetX, targetY, ignoreOtherPlayers: false, playerBlocksOccupancy: playerBlocksOccupancy))
            return false;

        var pos = GetPlayerPosition(playerId);
        // The edge check runs only if the player has a stored position. The target is not checked
        // for adjacency, so for a distant target this compares unrelated cells, and IsEdgePassable
        // accepts non-unit offsets.
        if (pos != null)
        {
            var (width, height) = GetEntityFootprint(playerId);
            for (int dx = 0; dx < width; dx++)
            {
                for (int dy = 0; dy < height; dy++)
                {
                    // Each footprint cell must cross its own edge, so a door on any member cell's
                    // edge blocks a multi-cell move.
                    if (!IsEdgePassable(pos.Value.x + dx, pos.Value.y + dy, targetX + dx, targetY + dy))
                        return false;
                }
            }
        }
        return true;
    }

    public List<(int x, int y)> FindPath(
        int startX,
        int startY,
        int targetX,
        int targetY,
        string movingPlayerId = null,
        bool ignoreOtherPlayers = false,
        IReadOnlyCollection<(int x, int y)> hazardCells = null,
        Func<string, bool> playerBlocksOccupancy = null)
    {
        return RunAStar(
            startX,
            startY,
            targetX,
            targetY,
            movingPlayerId,
            ignoreOtherPlayers,
            hazardCells,
            playerBlocksOccupancy,
            bestEffort: false);
    }

    /// <summary>
    /// Like <see cref="FindPath"/>, but when the target is unreachable it returns a
    /// partial path to the explored cell closest to the target (by heuristic distance,
    /// then lowest cost), so the caller can make progress instead of stalling. Same
    /// tie-breaking and hazard-cost rules as strict A*. Returns null only when the
    /// start is off-grid.
    /// Used by the enemy-AI scored path so an enemy can close in as far as it can.
    /// </summary>
    public List<(int x, int y)> FindBestEffortPath(
        int startX,
        int startY,
        int targetX,
        int targetY,
        string movingPlayerId = null,
        bool ignoreOtherPlayers = false,
        IReadOnlyCollection<(int x, int y)> hazardCells = null,
        Func<string, bool> playerBlocksOccupancy = null)
    {
        return RunAStar(
            startX,
            startY,
            targetX,
            targetY,
            movingPlayerId,
            ignoreOtherPlayers,
            hazardCells,
            playerBlocksOccupancy,
            bestEffort: true);
    }

    private List<(int x, int y)> RunAStar(
        int startX,
        int startY,
        int targetX,
        int targetY,
        string movingPlayerId,
        bool ignoreOtherPlayers,
        IReadOnlyCollection<(int x, int y)> hazardCells,
        Func<string, bool> playerBlocksOccupancy,
        bool bestEffort)
    {
        if (!IsInBounds(startX, startY))
            return null;
        // Only the strict search rejects an off-grid or unstandable target up front. Best-effort
        // must still run so it can return the closest partial path.
        if (!bestEffort)
        {
            if (!IsInBounds(targetX, targetY))
                return null;
            if (!CanStandAt(movingPlayerId, targetX, targetY, ignoreOtherPlayers, playerBlocksOccupancy))
                return null;
        }

        // Open-set order: lowest f, then smallest cross-product tie-break, then larger g first
        // (item 3 compares b to a), then x, then y. The last two keys keep entries with equal f,
        // tie-break and g distinct, since a SortedSet drops items that compare equal.
        var open = new SortedSet<(int f, int tieBreak, int g, int x, int y)>(
            Comparer<(int, int, int, int, int)>.Create((a, b) =>
            {
                int c = a.Item1.CompareTo(b.Item1);
                if (c != 0) return c;
                c = a.Item2.CompareTo(b.Item2);
                if (c != 0) return c;
                // Reversed on purpose: among equal f and tie-break, the node deeper along its path
                // (larger g) pops first, which pushes the search toward the goal.
                c = b.Item3.CompareTo(a.Item3);
                if (c != 0) return c;
                c = a.Item4.CompareTo(b.Item4);
                if (c != 0) return c;
                return a.Item5.CompareTo(b.Item5);
            }));
        var cameFrom = new Dictionary<(int, int), (int, int)>();
        var gScore = new Dictionary<(int, int), int>();
        var start = (startX, startY);
        var goal = (targetX, targetY);

        gScore[start] = 0;
        var initialH = Heuristic(startX, startY, targetX, targetY);
        open.Add((initialH, 0, 0, startX, startY));

        // Best-effort: track the popped cell with the smallest heuristic (then
        // smallest g-cost), starting at the start cell.
        var bestCell = start;
        int bestHeuristic = initialH;
        int bestG = 0;

        while (open.Count > 0)
        {
            var cur = open.Min;
            open.Remove(cur);

            // The goal test is done on pop, not on push, so the path returned is the cheapest once
            // hazard costs make step costs unequal.
            if (cur.x == targetX && cur.y == targetY)
                return ReconstructPath(cameFrom, goal);

            if (bestEffort)
            {
                int curHeuristic = Heuristic(cur.x, cur.y, targetX, targetY);
                // The gScore lookup is read fresh here, not cur.g, because a stale entry may be
                // popped after its cell was improved. The recorded value is the best known cost.
                int curG = gScore[(cur.x, cur.y)];
                // Best-effort keeps the explored cell nearest the target by Chebyshev distance,
                // preferring the cheaper cell on ties. Example: with the target at (5,0), a cell
                // at (3,0) with g=3 beats one at (4,4), since h=2 is less than h=4.
                if (curHeuristic < bestHeuristic
                    || (curHeuristic == bestHeuristic && curG < bestG))
                {
                    bestHeuristic = curHeuristic;
                    bestG = curG;
                    bestCell = (cur.x, cur.y);
                }
            }

            foreach (var (nx, ny) in EightNeighbors(cur.x, cur.y))
            {
                if (!IsStepAllowed(cur.x, cur.y, nx, ny, movingPlayerId, ignoreOtherPlayers, playerBlocksOccupancy))
                    continue;

                // Every step costs 1, diagonals included, which matches the Chebyshev heuristic. A
                // hazard cell costs HazardStepCost to enter instead, not in addition. Example: a
                // straight run of 3 cells with the middle one a hazard costs 1+10+1 = 12.
                int extraCost = 1;
                if (hazardCells != null && hazardCells.Contains((nx, ny)))
                    extraCost = HazardStepCost;

                int tentativeG = gScore[(cur.x, cur.y)] + extraCost;
                var next = (nx, ny);
                // Stale open-set entries are not removed when a cheaper g is found. The old tuple
                // stays in the set and is expanded later with a worse g. That is harmless because
                // gScore and cameFrom already hold the better values, but the extra expansion
                // still costs time.
                if (!gScore.ContainsKey(next) || tentativeG < gScore[next])
                {
                    cameFrom[next] = (cur.x, cur.y);
                    gScore[next] = tentativeG;
                    int h = Heuristic(nx, ny, targetX, targetY);
                    int tieBreak = CrossProductTieBreak(nx, ny, startX, startY, targetX, targetY);
                    open.Add((tentativeG + h, tieBreak, tentativeG, nx, ny));
                }
            }
        }

        if (!bestEffort)
            return null;
        // Even when nothing beyond the start was reachable, this returns a one-cell path holding
        // just the start, so the best-effort caller never gets null for an on-grid start.
        return ReconstructPath(cameFrom, bestCell);
    }

    private static readonly (int dx, int dy)[] EightNeighborOffsets =
    {
        (0, 1), (0, -1), (1, 0), (-1, 0),
        (1, 1), (1, -1), (-1, 1), (-1, -1),
    };

    private static IEnumerable<(int x, int y)> EightNeighbors(int x, int y)
    {
        foreach (var (dx, dy) in EightNeighborOffsets)
            yield return (x + dx, y + dy);
    }

    private bool IsStepAllowed(
        int fromX,
        int fromY,
        int toX,
        int toY,
        string movingPlayerId,
        bool ignoreOtherPlayers,
        Func<string, bool> playerBlocksOccupancy)
    {
        var (width, height) = GetEntityFootprint(movingPlayerId);
        // Every footprint cell is shifted by the same offset. A multi-cell entity moves only if
        // each member cell could make that step on its own, including walls, elevation and
        // occupancy.
        for (int dx = 0; dx < width; dx++)
        {
            for (int dy = 0; dy < height; dy++)
            {
                if (!IsCellStepAllowed(
                        fromX + dx,
                        fromY + dy,
                        toX + dx,
                        toY + dy,
                        movingPlayerId,
                        ignoreOtherPlayers,
                        playerBlocksOccupancy))
                    return false;
            }
        }
        return true;
    }

    private bool IsCellStepAllowed(
        int fromX,
        int fromY,
        int toX,
        int toY,
        string movingPlayerId,
        bool ignoreOtherPlayers,
        Func<string, bool> playerBlocksOccupancy)
    {
        if (!IsInBounds(toX, toY))
            return false;
        // On a diagonal step, both orthogonal corner cells must be free of hard blocks, so units
        // cannot cut a blocked corner. Objects on the corners do not count here.
        bool isDiag = toX != fromX && toY != fromY;
        if (isDiag)
        {
            if (IsHardBlocked(fromX, toY) || IsHardBlocked(toX, fromY))
                return false;
        }

        // Enforce walls: movement from (fromX,fromY) → (toX,toY) must clear the edge
        // directly. For diagonal steps both routes through the cardinal corners must
        // be open.
        if (isDiag)
        {
            // A diagonal must be passable through both cardinal routes around the corner, so a
            // closed door on either route blocks the whole diagonal.
            if (!IsEdgePassable(fromX, fromY, fromX, toY)
                || !IsEdgePassable(fromX, toY, toX, toY)
                || !IsEdgePassable(fromX, fromY, toX, fromY)
                || !IsEdgePassable(toX, fromY, toX, toY))
            {
                return false;
            }
        }
        if (!isDiag && !IsEdgePassable(fromX, fromY, toX, toY))
        {
            return false;
        }

        // The elevation rule: the step's level difference must stay within
        // StepLimit, and diagonal corner seams must not block the step. Flyers ignore ONLY
        // this — blocked, hole, door, trigger/trap and enemy occupancy below are untouched.
        if (!IsFlying(movingPlayerId) && !IsElevationStepAllowed(fromX, fromY, toX, toY, isDiag))
        {
            return false;
        }

        // Use the flying-aware check: a flier may additionally pass over hole cells.
        // Non-flyers are exactly the old conservative IsWalkable contract.
        if (!IsWalkableFor(movingPlayerId, toX, toY))
        {
            return false;
        }
        // The mover is excluded from its own occupancy test, so a multi-cell unit's footprint
        // overlapping its old cells does not block itself.
        if (!ignoreOtherPlayers && IsOccupiedByPlayer(toX, toY, movingPlayerId, playerBlocksOccupancy))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Elevation rule for one step's endpoints: the level difference must stay within
    /// <see cref="GridElevation.StepLimit"/>, and a diagonal additionally needs neither cardinal
    /// corner seam to block it. No-op while every cell is level 0.
    /// </summary>
    private bool IsElevationStepAllowed(int fromX, int fromY, int toX, int toY, bool isDiag)
    {
        int from = ElevationAt(fromX, fromY);
        int to = ElevationAt(toX, toY);
        if (!GridElevation.IsWalkableStep(from, to))
        {
            return false;
        }
        if (isDiag)
        {
            int corner1 = ElevationAt(fromX, toY);
            int corner2 = ElevationAt(toX, fromY);
            if (GridElevation.CornerBlocksDiagonal(corner1, from, to)
                || GridElevation.CornerBlocksDiagonal(corner2, from, to))
            {
                return false;
            }
        }
        return true;
    }

    public List<(int x, int y)> GetReachableCells(
        int startX,
        int startY,
        int maxCost,
        string movingPlayerId = null,
        IReadOnlyCollection<(int x, int y)> hazardCells = null,
        Func<string, bool> playerBlocksOccupancy = null)
    {
        var all = GetReachableCellCosts(startX, startY, maxCost, movingPlayerId, hazardCells, playerBlocksOccupancy);
        var list = new List<(int x, int y)>();
        foreach (var kvp in all)
        {
            // The start cell is left out of the reachable list.
            if (kvp.Key.x != startX || kvp.Key.y != startY)
                list.Add(kvp.Key);
        }
        return list;
    }

    public Dictionary<(int x, int y), int> GetReachableCellCosts(
        int startX,
        int startY,
        int maxCost,
        string movingPlayerId = null,
        IReadOnlyCollection<(int x, int y)> hazardCells = null,
        Func<string, bool> playerBlocksOccupancy = null)
    {
        var dist = new Dictionary<(int x, int y), int>();
        // A zero or negative budget yields an empty map, not even the start cell.
        // GetReachableCells then returns an empty list either way.
        if (!IsInBounds(startX, startY) || maxCost <= 0)
            return dist;

        dist[(startX, startY)] = 0;
        // (cost, x, y) ordered by cost ascending; Dijkstra with the same step rules as
        // FindPath, including the hazard step cost.
        var pq = new SortedSet<(int dist, int x, int y)>(
            Comparer<(int, int, int)>.Create((a, b) =>
            {
                int c = a.Item1.CompareTo(b.Item1);
                if (c != 0) return c;
                c = a.Item2.CompareTo(b.Item2);
                if (c != 0) return c;
                return a.Item3.CompareTo(b.Item3);
            }));
        pq.Add((0, startX, startY));

        while (pq.Count > 0)
        {
            var cur = pq.Min;
            pq.Remove(cur);

            // Lazy deletion: the entry is skipped if a cheaper cost was recorded for this cell
            // after the entry was queued.
            if (dist.TryGetValue((cur.x, cur.y), out var recorded) && recorded < cur.dist)
                continue;

            foreach (var (nx, ny) in EightNeighbors(cur.x, cur.y))
            {
                if (!IsStepAllowed(cur.x, cur.y, nx, ny, movingPlayerId, ignoreOtherPlayers: false, playerBlocksOccupancy: playerBlocksOccupancy))
                    continue;

                int stepCost = (hazardCells != null && hazardCells.Contains((nx, ny))) ? HazardStepCost : 1;
                int next = cur.dist + stepCost;
                // Cells whose cost would exceed maxCost are never recorded, so every returned cost
                // is within budget. Example: with maxCost 9, a single hazard step (cost 10) is not
                // reachable at all.
                if (next > maxCost)
                    continue;

                var key = (nx, ny);
                if (!dist.TryGetValue(key, out var existing) || next < existing)
                {
                    dist[key] = next;
                    pq.Add((next, nx, ny));
                }
            }
        }
        return dist;
    }

    /// <summary>
    /// Chebyshev-distance heuristic uses (target_x, target_y) as goal. The tie-breaking
    /// cross-product term (|d1.x*d2.y - d2.x*d1.y| where d1 = (nx,ny)-goal, d2 = start-goal)
    /// biases diagonal routes along the straight line between start and goal — prevents the
    /// straight-axis-first ordering from emerging when multiple equal-cost paths tie on f-score. (L3)
    /// </summary>
    private static int CrossProductTieBreak(
        int nx,
        int ny,
        int startX,
        int startY,
        int goalX,
        int goalY)
    {
        // Absolute cross product of (node - goal) and (start - goal). It is 0 on the straight
        // start–goal line and grows with distance from that line. Example: start (0,0), goal
        // (4,2), node (2,1) gives |(-2)(-2) - (-4)(-1)| = 0.
        int dx1 = nx - goalX;
        int dy1 = ny - goalY;
        int dx2 = startX - goalX;
        int dy2 = startY - goalY;
        return Math.Abs(dx1 * dy2 - dx2 * dy1);
    }

    public (int x, int y)? FindClosestWalkableAdjacent(
        int anchorX,
        int anchorY,
        int fromX,
        int fromY,
        string movingPlayerId = null,
        bool ignoreOtherPlayers = false,
        Func<string, bool> playerBlocksOccupancy = null)
    {
        (int x, int y)? best = null;
        int bestDist = int.MaxValue;

        var offsets = new[]
        {
            (0, 1), (0, -1), (1, 0), (-1, 0),
            (1, 1), (1, -1), (-1, 1), (-1, -1),
        };

        foreach (var (dx, dy) in offsets)
        {
            int tx = anchorX + dx;
            int ty = anchorY + dy;
            if (!IsInBounds(tx, ty))
                continue;

            // Candidates are judged by the mover's full footprint anchored at the neighbour. Ties
            // keep the first in offset order, cardinals before diagonals.
            if (!CanStandAt(movingPlayerId, tx, ty, ignoreOtherPlayers, playerBlocksOccupancy))
                continue;

            int d = Math.Max(Math.Abs(tx - fromX), Math.Abs(ty - fromY));
            if (d < bestDist)
            {
                bestDist = d;
                best = (tx, ty);
            }
        }

        return best;
    }

    public (int x, int y) NearestUnoccupiedWalkableCell(int x, int y)
    {
        // If the requested cell is not free, the whole grid is scanned for the nearest free cell
        // by squared Euclidean distance, with ties going to the lowest y, then the lowest x. If no
        // cell is free, the original coordinates come back unchanged.
        if (IsFreeForNpcAppear(x, y))
            return (x, y);

        (int x, int y) best = (x, y);
        int bestDist = int.MaxValue;
        for (int yy = 0; yy < Height; yy++)
        {
            for (int xx = 0; xx < Width; xx++)
            {
                if (!IsFreeForNpcAppear(xx, yy))
                    continue;
                int dx = xx - x;
                int dy = yy - y;
                int dist = dx * dx + dy * dy;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = (xx, yy);
                }
            }
        }
        return best;
    }

    private bool IsFreeForNpcAppear(int x, int y)
    {
        // Spawns avoid hidden cells, exits and any visible object, even walkable ones such as
        // pickups, so a spawn never hides an authored object.
        return IsWalkable(x, y)
            && !IsInvisible(x, y)
            && !IsExitCell(x, y)
            && !IsOccupiedByPlayer(x, y)
            && !IsOccupiedByObject(x, y);
    }

    private static int Heuristic(int ax, int ay, int bx, int by)
    {
        return Math.Max(Math.Abs(ax - bx), Math.Abs(ay - by));
    }

    private static List<(int x, int y)> ReconstructPath(Dictionary<(int, int), (int, int)> cameFrom, (int x, int y) current)
    {
        var path = new List<(int, int)> { current };
        while (cameFrom.ContainsKey(current))
        {
            current = cameFrom[current];
            path.Add(current);
        }
        path.Reverse();
        return path;
    }

    public static List<(int x, int y)> ExpandMultiCellPositions(int[] pos, int[] size)
    {
        // A missing size defaults to 1x1. The pos array must hold at least two values, and callers
        // check this before calling.
        int width = size != null && size.Length >= 1 ? size[0] : 1;
        int height = size != null && size.Length >= 2 ? size[1] : 1;
        var cells = new List<(int x, int y)>(width * height);
        for (int dx = 0; dx < width; dx++)
        {
            for (int dy = 0; dy < height; dy++)
                cells.Add((pos[0] + dx, pos[1] + dy));
        }
        return cells;
    }

    public static List<string> ExpandMultiCell(int[] pos, int[] size)
    {
        var cells = ExpandMultiCellPositions(pos, size);
        var keys = new List<string>(cells.Count);
        foreach (var (x, y) in cells)
            keys.Add(CellKey(x, y));
        return keys;
    }

    /// <summary>
    /// Type default walkability. Pickups / piles / exits / triggers / traps / doors /
    /// stairs / portals are walkable ("object is substantively interactive, not
    /// physically in the way"); every other type, such as NPCs and enemies, is not.
    /// </summary>
    public static bool IsWalkableType(string type)
    {
        return type == "pickup"
            || type == "pile"
            || type == "exit"
            || type == "trigger"
            || type == "trap"
            || type == "door"
            || type == "stairs"
            || type == "portal";
    }

    public static bool IsStepOnSensorType(string type)
    {
        return type == "trigger" || type == "trap";
    }

    public static bool DoorBlocksEdge(RoomObjectState door)
    {
        if (door == null || door.Type != "door" || door.Hidden)
            return false;
        // A locked door blocks its edge even when marked open.
        return door.Locked || !door.IsOpen;
    }

    public bool IsEdgePassable(int fromX, int fromY, int toX, int toY)
    {
        int dx = toX - fromX;
        int dy = toY - fromY;
        // A zero offset passes. Diagonals are handled by IsCellStepAllowed.
        if (dx == 0 && dy == 0)
            return true;
        // Diagonal moves are evaluated per-cell via IsCellStepAllowed, which checks
        // the cardinal edges around the corner; a diagonal edge itself is never
        // rejected here.
        if (dx != 0 && dy != 0)
            return true;

        // A door blocks the edge on its facing side of its own cell. Example: a closed door facing
        // E at (2,3) blocks (2,3)↔(3,3) from either cell. Offsets other than unit steps give a
        // null direction and never match a door with a facing.
        string fromDir = OrthogonalDirection(dx, dy);
        string toDir = OrthogonalDirection(-dx, -dy);
        foreach (var o in GetObjectsAt(fromX, fromY))
        {
            if (DoorBlocksEdge(o) && o.Facing == fromDir) return false;
        }
        foreach (var o in GetObjectsAt(toX, toY))
        {
            if (DoorBlocksEdge(o) && o.Facing == toDir) return false;
        }
        return true;
    }

    public RoomObjectState GetDoorOnEdge(int fromX, int fromY, int toX, int toY)
    {
        int dx = toX - fromX;
        int dy = toY - fromY;
        if (dx == 0 && dy == 0)
            return null;
        if (dx != 0 && dy != 0)
            return null;

        string fromDir = OrthogonalDirection(dx, dy);
        string toDir = OrthogonalDirection(-dx, -dy);
        foreach (var o in GetObjectsAt(fromX, fromY))
        {
            if (o.Type == "door" && !o.Hidden && o.Facing == fromDir) return o;
        }
        foreach (var o in GetObjectsAt(toX, toY))
        {
            if (o.Type == "door" && !o.Hidden && o.Facing == toDir) return o;
        }
        return null;
    }

    private static string OrthogonalDirection(int dx, int dy)
    {
        if (dx == 1 && dy == 0) return "E";
        if (dx == -1 && dy == 0) return "W";
        if (dx == 0 && dy == 1) return "N";
        if (dx == 0 && dy == -1) return "S";
        return null;
    }

    private void AddOccupancyFor(RoomObjectState state)
    {
        if (state.Pos == null || state.Pos.Length < 2)
            return;

        List<string> memberCells = new List<string>();
        foreach ((int cx, int cy) in ExpandMultiCellPositions(state.Pos, state.Size))
        {
            string cellKey = CellKey(cx, cy);
            if (!cellOccupancy.TryGetValue(cellKey, out List<string> ids))
            {
                ids = new List<string>(1);
                cellOccupancy[cellKey] = ids;
            }
            // The object's id is added to the list of every member cell, and those keys are also
            // kept per object so removal can undo exactly these entries even after Pos changes.
            ids.Add(state.Id);
            memberCells.Add(cellKey);
        }

        // Objects with no valid position get no entry and stay invisible to cell lookups.
        if (memberCells.Count > 0)
            objectCells[state.Id] = memberCells;
    }

    private void RemoveOccupancyFor(string objectId)
    {
        if (!objectCells.TryGetValue(objectId, out List<string> memberCells))
            return;

        foreach (string cellKey in memberCells)
        {
            if (!cellOccupancy.TryGetValue(cellKey, out List<string> ids))
                continue;
            ids.Remove(objectId);
            // Empty lists are dropped so GetObjectsAt returns its shared empty result for vacated
            // cells.
            if (ids.Count == 0)
                cellOccupancy.Remove(cellKey);
        }
        objectCells.Remove(objectId);
    }
}
