using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Post-pass that carves optional <see cref="SectionType.HiddenPassage"/> shortcuts between two
    /// already-built hallways of the layout. At most <see cref="MaxHiddenPassages"/> are placed per floor.
    /// </summary>
    /// <remarks>
    /// A gap qualifies only when every cell in it is a position that no section currently occupies,
    /// it spans 1–<see cref="MaxPassageLength"/> cells (a straight run, optionally with one
    /// perpendicular turn), and it leads from one hallway to another hallway that is not the start
    /// section. The chosen gap becomes <see cref="DungeonSection"/>s of type
    /// <see cref="SectionType.HiddenPassage"/>. The two hallways' new exits into the passage are
    /// open doors marked <see cref="DungeonExit.Hidden"/>; the exits inside the passage are visible.
    /// The middle section gets <see cref="DungeonSection.HasTreasureChamber"/> as a small reward
    /// for finding the route.
    /// </remarks>
    public class HiddenPassagePlacer
    {
        /// <summary>Max number of hidden shortcuts placed per floor.</summary>
        public const int MaxHiddenPassages = 1;

        /// <summary>Longest eligible gap, in cells, measured from one hallway to the other.</summary>
        public const int MaxPassageLength = 3;

        private readonly System.Random rng;

        public HiddenPassagePlacer(System.Random rng)
        {
            this.rng = rng;
        }

        /// <summary>
        /// Carves up to <see cref="MaxHiddenPassages"/> eligible hidden passages into
        /// <paramref name="layout"/> (adding one new section per gap cell) and returns the new
        /// sections of each, in the order they were carved; empty if none exist this generation.
        /// </summary>
        /// <param name="layout">Layout to carve shortcuts into; mutated in place.</param>
        public List<List<DungeonSection>> PlacePassages(DungeonLayout layout)
        {
            List<List<DungeonSection>> placed = new List<List<DungeonSection>>();
            if (layout == null)
                return placed;

            List<PassageCandidate> candidates = FindCandidates(layout);
            // Shuffling with the injected RNG keeps the choice repeatable for a given seed,
            // because FindCandidates returns a fixed order.
            Shuffle(candidates);

            HashSet<Vector2Int> usedCells = new HashSet<Vector2Int>();
            HashSet<(string, Direction)> usedEndpoints = new HashSet<(string, Direction)>();
            foreach (PassageCandidate candidate in candidates)
            {
                // The cap is checked before the overlap tests, so once it is reached the remaining
                // candidates are never examined.
                if (placed.Count >= MaxHiddenPassages)
                    break;
                // Two passages may never share a cell; a second one would overwrite the first's
                // section at the same id.
                if (candidate.GapCells.Any(usedCells.Contains))
                    continue;
                (string, Direction) startEndpoint = (candidate.StartHallway.Id, candidate.StartDir);
                (string, Direction) endEndpoint = (candidate.EndHallway.Id, candidate.EndDir);
                // An endpoint is a hallway plus the side it opens toward; reusing one would
                // replace that hallway's exit and cut off the earlier passage.
                if (usedEndpoints.Contains(startEndpoint) || usedEndpoints.Contains(endEndpoint))
                    continue;

                placed.Add(CarvePassage(layout, candidate));
                foreach (Vector2Int cell in candidate.GapCells)
                    usedCells.Add(cell);
                usedEndpoints.Add(startEndpoint);
                usedEndpoints.Add(endEndpoint);
            }

            Debug.Log($"[HiddenPassagePlacer] Placed {placed.Count} hidden passage(s) " +
                      $"from {candidates.Count} candidate gap run(s)");
            return placed;
        }

        /// <summary>
        /// Scans every direction from each non-start hallway in <paramref name="layout"/> for runs of
        /// unoccupied positions (straight, or with one perpendicular turn) leading to another
        /// hallway, 1–<see cref="MaxPassageLength"/> cells long; public for testing.
        /// Candidates are returned in discovery order; <see cref="PlacePassages"/> shuffles before
        /// picking, so don't rely on the order here.
        /// </summary>
        public static List<PassageCandidate> FindCandidates(DungeonLayout layout)
        {
            List<PassageCandidate> candidates = new List<PassageCandidate>();
            HashSet<string> seen = new HashSet<string>();
            // Every section is indexed by position, whatever its type, so any occupied cell ends a
            // scan, even one that is not a hallway.
            Dictionary<Vector2Int, DungeonSection> sectionsByPos = new Dictionary<Vector2Int, DungeonSection>();
            foreach (DungeonSection section in layout.Sections.Values)
                sectionsByPos[section.GridPosition] = section;

            // The ordering by x and then y fixes discovery order, which the seeded shuffle relies
            // on to give the same result for the same seed.
            foreach (DungeonSection start in layout.Sections.Values
                         .Where(s => s.Type == SectionType.Hallway && s.Id != layout.StartSectionId)
                         .OrderBy(s => s.GridPosition.x)
                         .ThenBy(s => s.GridPosition.y)
                         .ToList())
            {
                foreach (Direction dir in DirectionHelper.All)
                    AddRunsFrom(layout, sectionsByPos, start, dir, candidates, seen);
            }
            return candidates;
        }

        // Extends `firstLeg` one cell at a time, up to `MaxPassageLength` cells. The first occupied
        // cell along the line ends the scan (and is offered as the straight target). After each free
        // cell, both perpendicular directions are scanned as a one-turn leg with the remaining
        // budget: `budget = MaxPassageLength - straightLength`.
        private static void AddRunsFrom(DungeonLayout layout, Dictionary<Vector2Int, DungeonSection> sectionsByPos, DungeonSection startHallway, Direction firstLeg, List<PassageCandidate> candidates, HashSet<string> seen)
        {
            (int dx, int dy) = DirectionHelper.ToOffset(firstLeg);
            List<Vector2Int> legCells = new List<Vector2Int>();
            Vector2Int cursor = startHallway.GridPosition;
            // Example: with MaxPassageLength 3, a straight run can cover at most 3 free cells, and
            // the hallway found on step 4 is never reached.
            for (int step = 1; step <= MaxPassageLength; step++)
            {
                cursor = new Vector2Int(cursor.x + dx, cursor.y + dy);
                // When a neighbour is occupied on step 1, legCells is empty and TryEmit rejects
                // it, so adjacent hallways produce no candidate.
                if (sectionsByPos.TryGetValue(cursor, out DungeonSection target))
                {
                    TryEmit(layout, startHallway, target, legCells, candidates, seen);
                    // Stop scanning further along this straight line: the occupied cell blocks it.
                    return;
                }
                legCells.Add(cursor);

                foreach (Direction turnDir in DirectionHelper.Perpendicular(firstLeg))
                    ScanTurnLeg(layout, sectionsByPos, startHallway, legCells, turnDir, MaxPassageLength - step, candidates, seen);
            }
        }

        // Steps along `turn` from the last cell of `legCells`, adding at most `budget` free cells,
        // and stops at the first occupied position, offering it as the target.
        private static void ScanTurnLeg(DungeonLayout layout, Dictionary<Vector2Int, DungeonSection> sectionsByPos, DungeonSection startHallway, List<Vector2Int> legCells, Direction turn, int budget, List<PassageCandidate> candidates, HashSet<string> seen)
        {
            (int tdx, int tdy) = DirectionHelper.ToOffset(turn);
            // The turn starts from the end of the straight leg, so the corner cell belongs to both
            // legs and is counted once.
            Vector2Int cursor = legCells[legCells.Count - 1];
            List<Vector2Int> turnCells = new List<Vector2Int>();
            // The loop runs budget+1 times because the last step can only find a target; with
            // budget 0 it just tests the cell beside the corner.
            for (int step = 0; step <= budget; step++)
            {
                cursor = new Vector2Int(cursor.x + tdx, cursor.y + tdy);
                if (sectionsByPos.TryGetValue(cursor, out DungeonSection target))
                {
                    List<Vector2Int> allCells = new List<Vector2Int>(legCells);
                    allCells.AddRange(turnCells);
                    TryEmit(layout, startHallway, target, allCells, candidates, seen);
                    return;
                }
                turnCells.Add(cursor);
            }
        }

        // Emits a candidate only if the gap is non-empty, ends at a hallway other than the floor's
        // start section, and this exact pair/gap hasn't been emitted yet.
        private static void TryEmit(DungeonLayout layout, DungeonSection startHallway, DungeonSection endHallway, List<Vector2Int> gapCells, List<PassageCandidate> candidates, HashSet<string> seen)
        {
            if (gapCells.Count == 0)
                return;
            // A straight or turned run that meets a room or any other non-hallway is dropped
            // rather than searched past.
            if (endHallway.Type != SectionType.Hallway)
                return;
            if (endHallway.Id == layout.StartSectionId)
                return;

            string key = CandidateKey(startHallway, endHallway, gapCells);
            // The same pair of hallways and set of cells is reached from both ends. The key
            // ignores direction, so it is emitted once.
            if (!seen.Add(key))
                return;

            candidates.Add(new PassageCandidate
            {
                StartHallway = startHallway,
                EndHallway = endHallway,
                GapCells = new List<Vector2Int>(gapCells)
            });
        }

        // Canonical both directions: sorted endpoint IDs joined with the gap cells in sorted order.
        private static string CandidateKey(DungeonSection a, DungeonSection b, List<Vector2Int> gapCells)
        {
            // Ordinal comparison makes the key independent of culture and of which hallway was
            // scanned first.
            string lowId = string.CompareOrdinal(a.Id, b.Id) <= 0 ? a.Id : b.Id;
            string highId = string.CompareOrdinal(a.Id, b.Id) <= 0 ? b.Id : a.Id;
            IEnumerable<string> sortedCells = gapCells
                .OrderBy(c => c.x)
                .ThenBy(c => c.y)
                .Select(c => $"{c.x},{c.y}");
            return $"{lowId}|{highId}|{string.Join(";", sortedCells)}";
        }

        // Creates one `HiddenPassage` section per gap cell and wires open exits both ways between
        // each consecutive pair of [startHallway, gap sections..., endHallway]:
        //   1. startHallway's new exit into the first gap section is hidden,
        //   2. the gap sections' own exits are visible,
        //   3. endHallway's new exit into the last gap section is hidden.
        private List<DungeonSection> CarvePassage(DungeonLayout layout, PassageCandidate candidate)
        {
            List<DungeonSection> created = new List<DungeonSection>();
            foreach (Vector2Int cell in candidate.GapCells)
            {
                string id = MazeBuilder.SectionId(cell.x, cell.y);
                DungeonSection section = new DungeonSection(id, SectionType.HiddenPassage, cell);
                layout.Sections[id] = section;
                created.Add(section);
            }

            // Reward lives mid-corridor — roughly centered in a multi-cell gap, the only cell
            // otherwise when the gap is exactly one cell long.
            DungeonSection rewardSection = created[created.Count / 2];
            rewardSection.HasTreasureChamber = true;

            // [startHallway, gap sections..., endHallway] chained head-to-tail, in the same order
            // as `candidate.GapCells`, so consecutive pairs are always grid-adjacent.
            List<DungeonSection> chain = new List<DungeonSection>(created.Count + 2);
            chain.Add(candidate.StartHallway);
            chain.AddRange(created);
            chain.Add(candidate.EndHallway);

            // Wire exits pairwise along the chain; only the two hallways' exits into the passage
            // are `Hidden`.
            for (int i = 0; i < chain.Count - 1; i++)
            {
                DungeonSection a = chain[i];
                DungeonSection b = chain[i + 1];
                // FromOffset gets a unit step here, because each gap cell is grid-adjacent to the
                // one before it.
                Direction dirAtoB = DirectionHelper.FromOffset(b.GridPosition.x - a.GridPosition.x, b.GridPosition.y - a.GridPosition.y);
                Direction dirBtoA = DirectionHelper.Opposite(dirAtoB);
                // With a one-cell gap the chain has 3 entries, so i==0 hides the start hallway's
                // exit and i==1 hides the end hallway's exit.
                bool hiddenEntrance = i == 0;
                bool hiddenExit = i == chain.Count - 2;

                a.Exits[dirAtoB] = new DungeonExit(dirAtoB, b.Id, DoorType.Open) { Hidden = hiddenEntrance };
                // These exits overwrite any earlier exit on the same side of either section.
                b.Exits[dirBtoA] = new DungeonExit(dirBtoA, a.Id, DoorType.Open) { Hidden = hiddenExit };
            }

            string gapDesc = created.Count == 1
                ? created[0].Id
                : string.Join(" -> ", created.Select(s => s.Id));
            Debug.Log($"[HiddenPassagePlacer] Carved hidden passage between hallways {candidate.StartHallway.Id} and {candidate.EndHallway.Id} " +
                      $"(passage section{(created.Count == 1 ? "" : "s")}: {gapDesc})");
            return created;
        }

        // Fisher–Yates shuffle using the injected seeded RNG.
        private void Shuffle(List<PassageCandidate> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        /// <summary>
        /// One eligible gap: from <see cref="StartHallway"/> through each <see cref="GapCells"/> cell
        /// in order, until <see cref="EndHallway"/> is reached (test-visible).
        /// </summary>
        public class PassageCandidate
        {
            /// <summary>Hallway at the start of the gap.</summary>
            public DungeonSection StartHallway;
            /// <summary>Hallway at the end of the gap.</summary>
            public DungeonSection EndHallway;
            /// <summary>
            /// Empty positions between the two hallways, in order from <see cref="StartHallway"/> to
            /// <see cref="EndHallway"/>, each adjacent to the next.
            /// </summary>
            public List<Vector2Int> GapCells;

            /// <summary>
            /// Direction from <see cref="StartHallway"/> toward the gap's first cell — the direction
            /// <see cref="StartHallway"/>'s new exit faces.
            /// </summary>
            public Direction StartDir => DirectionHelper.FromOffset(GapCells[0].x - StartHallway.GridPosition.x, GapCells[0].y - StartHallway.GridPosition.y);

            /// <summary>
            /// Direction from <see cref="EndHallway"/> toward the gap's last cell — the direction
            /// <see cref="EndHallway"/>'s new exit faces.
            /// </summary>
            public Direction EndDir => DirectionHelper.FromOffset(GapCells[GapCells.Count - 1].x - EndHallway.GridPosition.x, GapCells[GapCells.Count - 1].y - EndHallway.GridPosition.y);
        }
    }
}
