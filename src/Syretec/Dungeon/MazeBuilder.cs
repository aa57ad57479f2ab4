/*
 * Lays out a dungeon on a width-by-height grid and turns each carved cell into a section. Build
 * reserves a start cell and a centre cell and scatters the room definitions onto free cells.
 * CarveMaze then grows a set of carved cells from the start: up to two opening branches, biased
 * random walks to each room cell in nearest-first order, a last walk into the centre cell, and
 * random dead-end spurs. Each carved cell becomes a final room, room or hallway section, and
 * ConnectSections opens a doorway between every pair of orthogonally adjacent carved cells. All
 * randomness is drawn from the injected generator, in call order.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Generates a maze of <see cref="DungeonSection"/>s (corridors and rooms)
    /// connected by doorways. Every section is reachable from the start.
    ///
    /// Algorithm: place each room on a random free cell, then repeatedly take the
    /// uncarved room nearest to the carved area and carve a biased random walk to it
    /// from the nearest carved cell. The final room at the grid centre is connected
    /// last. Random dead-ends are then carved off existing cells.
    /// </summary>
    public class MazeBuilder
    {
        /// <summary>
        /// Valid cells are x in [0, width) and y in [0, height); IsInBounds enforces this on every
        /// step.
        /// </summary>
        private readonly int _gridWidth;
        private readonly int _gridHeight;
        private readonly System.Random _rng;

        /// <summary>
        /// Chance per step that a walk heads straight for its target; otherwise it steps in a
        /// uniformly random direction, which may leave the grid and is then corrected.
        /// </summary>
        private const float BiasTowardTarget = 0.6f;
        /// <summary>
        /// Lower bound on dead-end attempts; CarveDeadEnds uses the larger of this and the room
        /// count.
        /// </summary>
        private const int DeadEndBranches = 8;
        /// <summary>
        /// Each spur draws a length from 1 to this value inclusive.
        /// </summary>
        private const int DeadEndMaxLength = 4;

        public MazeBuilder(int gridWidth, int gridHeight, System.Random rng)
        {
            _gridWidth = gridWidth;
            _gridHeight = gridHeight;
            _rng = rng;
        }

        /// <summary>
        /// Build a maze. <paramref name="rooms"/> are placed on random grid cells;
        /// the final room sits at the centre of the grid.
        /// <paramref name="startPosition"/> defaults to mid bottom of the grid.
        /// </summary>
        public (Dictionary<string, DungeonSection> sections, string startId, string finalId, List<string> orderedSectionIds) Build(
            List<DungeonRoomDef> rooms,
            Vector2Int? startPosition = null)
        {
            // On a 9x7 grid the default start is (4,0) and the final room is at (4,3); on even
            // sizes integer division picks the upper of the two middle cells.
            Vector2Int startPos = startPosition ?? new Vector2Int(_gridWidth / 2, 0);
            Vector2Int finalRoomPos = new Vector2Int(_gridWidth / 2, _gridHeight / 2);
            // Reserving both cells keeps rooms off them and, through the distance check in
            // PlaceRooms, off their direct neighbours.
            var reserved = new HashSet<Vector2Int> { startPos, finalRoomPos };

            var placements = PlaceRooms(rooms, reserved);

            // The centre cell counts as required even though no definition is placed there, so
            // CarveMaze connects it too.
            var requiredPositions = new HashSet<Vector2Int> { finalRoomPos };
            var roomLookup = new Dictionary<Vector2Int, DungeonRoomDef>();
            foreach (var (def, pos) in placements)
            {
                requiredPositions.Add(pos);
                roomLookup[pos] = def;
            }

            // The room count scales how many dead ends are attempted.
            var (carved, carvePath) = CarveMaze(startPos, requiredPositions, finalRoomPos, rooms.Count);

            var sections = new Dictionary<string, DungeonSection>();
            string startId = SectionId(startPos.x, startPos.y);
            string finalId = SectionId(finalRoomPos.x, finalRoomPos.y);

            foreach (var pos in carved)
            {
                string id = SectionId(pos.x, pos.y);
                SectionType type;
                DungeonRoomDef roomDef = null;
                // The centre cell is checked first so it is the final room; a placed room cell is
                // a room, and any other cell, including the start, is a hallway.
                if (pos == finalRoomPos)
                    type = SectionType.FinalRoom;
                else if (roomLookup.TryGetValue(pos, out roomDef))
                    type = SectionType.Room;
                else
                    type = SectionType.Hallway;

                var section = new DungeonSection(id, type, pos);
                if (roomDef != null)
                    section.RoomDef = roomDef;

                sections[id] = section;
            }

            // Doorways are derived from adjacency after all sections exist, so a lookup of a
            // neighbour id never fails.
            ConnectSections(sections, carved);

            // CarveMaze returns the start branch cells as its path, so these ids are the up to two
            // branches in shuffled order.
            var orderedIds = carvePath.ConvertAll(p => SectionId(p.x, p.y));

            return (sections, startId, finalId, orderedIds);
        }

        /// <summary>
        /// Each room gets up to 200 random tries at a free cell not touching any used cell; failing
        /// that it takes the first free cell found column by column with no spacing rule.
        /// </summary>
        private List<(DungeonRoomDef def, Vector2Int pos)> PlaceRooms(List<DungeonRoomDef> rooms, HashSet<Vector2Int> reserved)
        {
            var placements = new List<(DungeonRoomDef, Vector2Int)>();
            var used = new HashSet<Vector2Int>(reserved);

            foreach (var room in rooms)
            {
                bool placed = false;
                for (int attempt = 0; attempt < 200; attempt++)
                {
                    int x = _rng.Next(0, _gridWidth);
                    int y = _rng.Next(0, _gridHeight);
                    var pos = new Vector2Int(x, y);
                    if (used.Contains(pos)) continue;
                    bool tooClose = false;
                    foreach (var u in used)
                    {
                        // Distance below 2 means the same cell or an orthogonal neighbour, so
                        // randomly placed rooms never touch each other, the start or the final
                        // room edge to edge; diagonal contact is allowed.
                        if (ManhattanDistance(pos, u) < 2)
                        {
                            tooClose = true;
                            break;
                        }
                    }
                    if (tooClose) continue;

                    placements.Add((room, pos));
                    used.Add(pos);
                    placed = true;
                    break;
                }

                if (!placed)
                {
                    // The inner break only leaves the y loop; the placed check in the x loop stops
                    // the scan. With no free cell left, the room gets no placement and is absent
                    // from the maze.
                    for (int x = 0; x < _gridWidth && !placed; x++)
                    {
                        for (int y = 0; y < _gridHeight; y++)
                        {
                            var pos = new Vector2Int(x, y);
                            if (used.Contains(pos)) continue;
                            placements.Add((room, pos));
                            used.Add(pos);
                            placed = true;
                            break;
                        }
                    }
                }
            }

            return placements;
        }

        private (HashSet<Vector2Int> carved, List<Vector2Int> path) CarveMaze(
            Vector2Int startPos,
            HashSet<Vector2Int> requiredPositions,
            Vector2Int finalRoomPos,
            int roomCount)
        {
            var carved = new HashSet<Vector2Int> { startPos };
            var targets = new List<Vector2Int>(requiredPositions);
            // Required cells never include the start, because it is reserved; if the centre equals
            // the start, this removal takes it out and the final room flag becomes false.
            targets.Remove(startPos);
            bool hasFinalRoomTarget = targets.Remove(finalRoomPos);
            // Keeping the final room off-limits stops walks toward rooms from passing through it;
            // it is only entered by its own last walk.
            var forbidden = new HashSet<Vector2Int> { finalRoomPos };

            var startBranches = CarveStartBranches(carved, startPos, forbidden);
            // Forbidden only after the branches are carved, so later walks cannot step back onto
            // the start cell.
            forbidden.Add(startPos);

            while (targets.Count > 0)
            {
                var target = FindNearestTarget(carved, targets);
                targets.Remove(target);

                // A walk toward an earlier target may already have crossed this one.
                if (carved.Contains(target)) continue;

                var startFrom = FindNearestCarved(carved, target);
                CarvePathToward(carved, startFrom, target, forbidden);
            }

            forbidden.Remove(startPos);
            // The start is released and the final walk runs with no forbidden cells, so it may
            // cross the start.
            if (hasFinalRoomTarget && !carved.Contains(finalRoomPos))
            {
                var startFrom = FindNearestCarved(carved, finalRoomPos);
                CarvePathToward(carved, startFrom, finalRoomPos, null);
            }

            // Dead ends still avoid the final room, since the forbidden set holds it.
            CarveDeadEnds(carved, roomCount, forbidden);

            Debug.Log($"[MazeBuilder] Carved {carved.Count}/{_gridWidth * _gridHeight} cells, " +
                      $"{requiredPositions.Count} required positions connected, " +
                      $"start branches: {startBranches.Count}");

            return (carved, startBranches);
        }

        /// <summary>
        /// Carves up to two random in-bound, non-forbidden neighbours of the start; at the bottom
        /// edge only three neighbours exist.
        /// </summary>
        private List<Vector2Int> CarveStartBranches(HashSet<Vector2Int> carved, Vector2Int startPos, HashSet<Vector2Int> forbidden)
        {
            var neighbors = new List<Vector2Int>();
            foreach (Direction dir in DirectionHelper.All)
            {
                var (dx, dy) = DirectionHelper.ToOffset(dir);
                var pos = new Vector2Int(startPos.x + dx, startPos.y + dy);
                if (IsInBounds(pos) && !forbidden.Contains(pos))
                    neighbors.Add(pos);
            }

            // Fisher–Yates shuffle, so the first two entries are a uniform random pair.
            for (int i = neighbors.Count - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                (neighbors[i], neighbors[j]) = (neighbors[j], neighbors[i]);
            }

            var branches = new List<Vector2Int>();
            int count = Mathf.Min(2, neighbors.Count);
            for (int i = 0; i < count; i++)
            {
                carved.Add(neighbors[i]);
                branches.Add(neighbors[i]);
            }

            return branches;
        }

        /// <summary>
        /// Walks from a carved cell to the target, carving every cell stepped on; a forbidden cell
        /// is entered only when it is the target itself.
        /// </summary>
        private void CarvePathToward(
            HashSet<Vector2Int> carved,
            Vector2Int from,
            Vector2Int target,
            HashSet<Vector2Int> forbidden)
        {
            var current = from;
            // Bounds the walk at one step per grid cell so a walk that keeps getting blocked
            // cannot loop forever.
            int stepLimit = _gridWidth * _gridHeight;

            for (int step = 0; step < stepLimit; step++)
            {
                if (current == target) break;

                Vector2Int nextPos;

                if (_rng.NextDouble() < BiasTowardTarget)
                    nextPos = StepToward(current, target);
                else
                    nextPos = RandomStep(current);

                // A blocked or out-of-grid step falls back to the direct step, then to the step
                // along the other axis.
                if (!IsInBounds(nextPos) || (forbidden != null && forbidden.Contains(nextPos) && nextPos != target))
                {
                    nextPos = StepToward(current, target);
                    if (!IsInBounds(nextPos))
                        break;
                    if (forbidden != null && forbidden.Contains(nextPos) && nextPos != target)
                    {
                        nextPos = StepTowardAlt(current, target);
                        // If both fallbacks are blocked the walk stays put for this step, which
                        // still counts toward the limit.
                        if (!IsInBounds(nextPos) || forbidden.Contains(nextPos) && nextPos != target)
                            continue;
                    }
                }

                carved.Add(nextPos);
                current = nextPos;
            }

            carved.Add(target);
        }

        /// <summary>
        /// Moves one cell along the axis with the larger gap, ties broken randomly: from (2,0)
        /// toward (4,1) the gaps are 2 and 1, giving (3,0).
        /// </summary>
        private Vector2Int StepToward(Vector2Int from, Vector2Int target)
        {
            int dx = target.x - from.x;
            int dy = target.y - from.y;

            if (dx == 0 && dy == 0)
                return from;

            bool horizontalFirst;
            int absDx = Mathf.Abs(dx);
            int absDy = Mathf.Abs(dy);

            if (absDx > absDy)
                horizontalFirst = true;
            else if (absDy > absDx)
                horizontalFirst = false;
            else
                horizontalFirst = _rng.Next(2) == 0;

            if (horizontalFirst)
                return new Vector2Int(from.x + (dx > 0 ? 1 : -1), from.y);
            return new Vector2Int(from.x, from.y + (dy > 0 ? 1 : -1));
        }

        /// <summary>
        /// Usually picks the axis StepToward would not: from (3,3) toward (4,6) StepToward gives
        /// (3,4) while this gives (4,3); if only one axis has a gap, that axis is used.
        /// </summary>
        private Vector2Int StepTowardAlt(Vector2Int from, Vector2Int target)
        {
            int dx = target.x - from.x;
            int dy = target.y - from.y;

            if (dx == 0 && dy == 0)
                return from;

            int absDx = Mathf.Abs(dx);
            int absDy = Mathf.Abs(dy);
            bool verticalFirst; 

            if (absDx > absDy)
                verticalFirst = false;
            else if (absDy > absDx)
                verticalFirst = true;
            else
                verticalFirst = _rng.Next(2) == 0;
                    
            if (verticalFirst && dx != 0)
                return new Vector2Int(from.x + (dx > 0 ? 1 : -1), from.y);

            if (dy != 0)
                return new Vector2Int(from.x, from.y + (dy > 0 ? 1 : -1));

            if (dx != 0)
                return new Vector2Int(from.x + (dx > 0 ? 1 : -1), from.y);

            return from;
        }

        private Vector2Int RandomStep(Vector2Int from)
        {
            var dir = DirectionHelper.All[_rng.Next(DirectionHelper.All.Length)];
            var (dx, dy) = DirectionHelper.ToOffset(dir);
            return new Vector2Int(from.x + dx, from.y + dy);
        }

        /// <summary>
        /// Picks the target closest to any carved cell; on equal distance the earlier target in the
        /// list wins, since only a strictly smaller distance replaces it.
        /// </summary>
        private Vector2Int FindNearestTarget(HashSet<Vector2Int> carved, List<Vector2Int> targets)
        {
            Vector2Int best = targets[0];
            int bestDist = int.MaxValue;

            foreach (var target in targets)
            {
                foreach (var c in carved)
                {
                    int dist = ManhattanDistance(target, c);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = target;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Returns the target itself only if nothing is carved; otherwise ties go to the first cell
        /// in set enumeration order.
        /// </summary>
        private Vector2Int FindNearestCarved(HashSet<Vector2Int> carved, Vector2Int target)
        {
            Vector2Int best = target;
            int bestDist = int.MaxValue;

            foreach (var c in carved)
            {
                int dist = ManhattanDistance(c, target);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = c;
                }
            }

            return best;
        }

        /// <summary>
        /// Each attempt starts at a random carved cell and walks a random 1 to 4 cells, stopping
        /// early at the grid edge, a carved cell or a forbidden cell.
        /// </summary>
        private void CarveDeadEnds(HashSet<Vector2Int> carved, int roomCount, HashSet<Vector2Int> forbidden)
        {
            int targetCount = Mathf.Max(DeadEndBranches, roomCount);
            var pool = carved.ToList();

            for (int attempt = 0; attempt < targetCount; attempt++)
            {
                if (pool.Count == 0) break;

                var eligible = pool[_rng.Next(pool.Count)];
                int length = _rng.Next(1, DeadEndMaxLength + 1);
                var current = eligible;

                for (int i = 0; i < length; i++)
                {
                    var nextPos = RandomStep(current);
                    if (!IsInBounds(nextPos) || carved.Contains(nextPos) || (forbidden != null && forbidden.Contains(nextPos)))
                        break;

                    carved.Add(nextPos);
                    // New spur cells join the pool, so later spurs can extend earlier ones.
                    pool.Add(nextPos);
                    current = nextPos;
                }
            }
        }

        /// <summary>
        /// Doorways follow adjacency alone, so two carved cells that touch get an Open doorway even
        /// if no walk moved between them, which can form loops.
        /// </summary>
        private void ConnectSections(Dictionary<string, DungeonSection> sections, HashSet<Vector2Int> carved)
        {
            foreach (var section in sections.Values)
            {
                foreach (Direction dir in DirectionHelper.All)
                {
                    // A direction already set from the neighbour's side is skipped, so each
                    // doorway pair is created once.
                    if (section.Exits.ContainsKey(dir)) continue;

                    var (dx, dy) = DirectionHelper.ToOffset(dir);
                    var neighborPos = new Vector2Int(section.GridPosition.x + dx, section.GridPosition.y + dy);
                    if (!carved.Contains(neighborPos)) continue;

                    string neighborId = SectionId(neighborPos.x, neighborPos.y);
                    if (!sections.ContainsKey(neighborId)) continue;

                    section.Exits[dir] = new DungeonExit(dir, neighborId, DoorType.Open);

                    Direction opposite = DirectionHelper.Opposite(dir);
                    var neighbor = sections[neighborId];
                    if (!neighbor.Exits.ContainsKey(opposite))
                        neighbor.Exits[opposite] = new DungeonExit(opposite, section.Id, DoorType.Open);
                }
            }
        }

        private bool IsInBounds(Vector2Int pos)
        {
            return pos.x >= 0 && pos.x < _gridWidth && pos.y >= 0 && pos.y < _gridHeight;
        }

        /// <summary>
        /// Cell (3,5) becomes "s_3_5"; start, final and path ids all come from this format and must
        /// match the section keys.
        /// </summary>
        public static string SectionId(int x, int y) => $"s_{x}_{y}";

        private static int ManhattanDistance(Vector2Int a, Vector2Int b) =>
            Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y);
    }
}
