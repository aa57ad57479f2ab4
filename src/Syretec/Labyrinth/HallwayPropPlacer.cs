/*
 * Places 1x1 obstacle decorations inside a hallway's interior. It puts a barrel into the corner
 * pocket of up to each of the four quadrants, with an optional crate beside it, then adds two or
 * three paper-rock formations against the walls. BuildProps copies the masonry and reserved cells
 * into sets and threads one taken set through both passes, so rocks are placed after the barrels
 * and crates and kept away from them. Every choice follows from the room id and the geometry; no
 * Random is used.
 */
using System;
using System.Collections.Generic;

namespace Syretec.Labyrinth
{
    /// <summary>
    /// Purely environmental hallway decoration: paper-rock formations and barrels/crates in
    /// interior corners, kept clear of masonry and reserved cells.
    /// </summary>
    public static class HallwayPropPlacer
    {
        public const bool Enabled = true;

        /// <summary>
        /// Common start of the barrel, crate and rocks prefixes below; ids end in the cell's x_y,
        /// so each cell yields a distinct id.
        /// </summary>
        public const string ScatterPropIdPrefix = "prop_";
        public const string BarrelIdPrefix = "prop_barrel_";
        public const string CrateIdPrefix = "prop_crate_";
        public const string RocksIdPrefix = "prop_rocks_";

        public const string RocksPrefab = "Shared/PaperRocks";
        public const string BarrelPrefab = "Shared/Barrel";

        public const int MaxBarrels = 4; // One per interior corner.
        public const int MinRocks = 2;
        public const int MaxRocks = 3;
        /// <summary>
        /// Minimum Manhattan distance between rocks; 3 also rules out diagonal contact, whose
        /// Manhattan distance is 2.
        /// </summary>
        public const int RockSpacing = 3;

        /// <summary>
        /// Crate looks, each used at most once per hallway.
        /// </summary>
        public static readonly string[] CratePrefabs =
            { "Shared/Crate", "Shared/CrateDark", "Shared/CrateSmall", "Shared/CrateDarkSmall" };

        /// <summary>
        /// Used when the caller passes null masonry or reserved cells, so null means no such cells.
        /// </summary>
        static readonly (int X, int Y)[] Empty = new (int X, int Y)[0];

        /// <summary>
        /// Returns the decorations as plain RoomObjects.
        /// </summary>
        public static List<RoomObject> BuildProps(
            string roomId,
            int interiorOriginX,
            int interiorOriginY,
            int interiorWidth,
            int interiorHeight,
            ICollection<(int X, int Y)> masonryCells,
            ICollection<(int X, int Y)> reservedCells)
        {
            var props = new List<RoomObject>();
            // A zero or negative size yields no props instead of scanning an inverted rectangle.
            if (interiorWidth <= 0 || interiorHeight <= 0)
            {
                return props;
            }

            var interior = new Rect(interiorOriginX, interiorOriginY, interiorWidth, interiorHeight);
            // Copied into new sets, so the caller's collections are not modified; taken is local
            // to this call and shared by both passes.
            var masonry = new HashSet<(int X, int Y)>(masonryCells ?? Empty);
            var reserved = new HashSet<(int X, int Y)>(reservedCells ?? Empty);
            var taken = new HashSet<(int X, int Y)>();

            // Barrels and crates go first because PlaceRocks rejects cells that touch any taken
            // cell; swapping the calls changes the layout.
            PlaceCornerBarrelsAndCrates(roomId, interior, masonry, reserved, taken, props);
            PlaceRocks(roomId, interior, masonry, reserved, taken, props);
            return props;
        }

        /// <summary>
        /// Builds a 1x1 south-facing obstacle at (x, y); callers build the id from a prefix and the
        /// coordinates.
        /// </summary>
        public static RoomObject Decoration(string id, string prefab, int x, int y)
        {
            return new RoomObject
            {
                id = id,
                type = "obstacle",
                prefab = prefab,
                pos = new[] { x, y },
                size = new[] { 1, 1 },
                facing = "S",
            };
        }

        // At most one barrel per interior corner: the free cell in that corner's quadrant that has
        // masonry beside it on both axes and lies nearest the corner. Next to it goes at most one
        // crate, stepped off along one of the two flanking axes.
        static void PlaceCornerBarrelsAndCrates(
            string roomId,
            Rect interior,
            HashSet<(int X, int Y)> masonry,
            HashSet<(int X, int Y)> reserved,
            HashSet<(int X, int Y)> taken,
            List<RoomObject> props)
        {
            // Quadrant split: with MinX 1 and Width 5, midX is 3, so columns 1 and 2 count as left
            // and 3 to 5 as right; an odd middle column or row falls in the right or bottom half.
            int midX = interior.MinX + interior.Width / 2;
            int midY = interior.MinY + interior.Height / 2;

            // Crate looks are picked deterministically from the hallway's id, each used at most once.
            var cratePool = new List<string>(CratePrefabs);
            for (int corner = 0; corner < 4; corner++)
            {
                // 0:NW (left, top) → 1:NE (right, top) → 2:SW (left, bottom) → 3:SE (right, bottom).
                bool left = (corner & 1) == 0;
                // Bit decoding example: corner 2 gives left = (2 & 1) == 0 = true and top = (2 &
                // 2) == 0 = false, which is SW.
                bool top = (corner & 2) == 0;
                int cornerX = left ? interior.MinX : interior.MaxX;
                int cornerY = top ? interior.MinY : interior.MaxY;

                bool found = false;
                (int X, int Y) bestBarrel = default;
                int bestDist = int.MaxValue;
                // Keeps the qualifying cell nearest the corner by Manhattan distance; the strict <
                // keeps the first one in row-major scan order on a tie.
                for (int cy = interior.MinY; cy <= interior.MaxY; cy++)
                {
                    if ((cy < midY) != top)
                    {
                        continue; // Restrict the search to this corner's quadrant.
                    }

                    for (int cx = interior.MinX; cx <= interior.MaxX; cx++)
                    {
                        if ((cx < midX) != left)
                        {
                            continue;
                        }

                        var cell = (cx, cy);
                        if (masonry.Contains(cell) || reserved.Contains(cell) || taken.Contains(cell))
                        {
                            continue;
                        }

                        // Masonry is required on a horizontal and on a vertical neighbour, so only
                        // inner-corner pockets qualify, and a cell against a single straight wall
                        // is skipped.
                        bool hasX = masonry.Contains((cx - 1, cy)) || masonry.Contains((cx + 1, cy));
                        bool hasY = masonry.Contains((cx, cy - 1)) || masonry.Contains((cx, cy + 1));
                        if (!hasX || !hasY)
                        {
                            continue;
                        }

                        int dist = Math.Abs(cx - cornerX) + Math.Abs(cy - cornerY);
                        if (dist < bestDist)
                        {
                            bestDist = dist;
                            bestBarrel = cell;
                            found = true;
                        }
                    }
                }

                // No pocket in this quadrant means neither a barrel nor a crate for this corner.
                if (!found)
                {
                    continue;
                }

                props.Add(Decoration(
                    $"{BarrelIdPrefix}{bestBarrel.X}_{bestBarrel.Y}", BarrelPrefab, bestBarrel.X, bestBarrel.Y));
                taken.Add(bestBarrel);

                // At most one crate beside the barrel, along one of the two flanking axes.
                var toward = new[]
                {
                    (bestBarrel.X + (left ? 1 : -1), bestBarrel.Y),
                    (bestBarrel.X, bestBarrel.Y + (top ? 1 : -1))
                };
                foreach (var crate in toward)
                {
                    if (!IsFree(crate, interior, masonry, reserved, taken))
                    {
                        continue;
                    }

                    // cratePool starts with four looks and each of the four corners removes at
                    // most one, so the pool is never empty at this call; the corner index salts
                    // the pick.
                    int look = GridDeterministicSelection.Index(cratePool.Count, roomId, "hallwayCrateLook", corner);
                    props.Add(Decoration($"{CrateIdPrefix}{crate.Item1}_{crate.Item2}", cratePool[look], crate.Item1, crate.Item2));
                    cratePool.RemoveAt(look);
                    taken.Add(crate);
                    break;
                }
            }
        }

        // 2-3 paper-rock formations, each touching masonry, at least 3 apart and not touching
        // reserved or already taken cells.
        static void PlaceRocks(
            string roomId,
            Rect interior,
            HashSet<(int X, int Y)> masonry,
            HashSet<(int X, int Y)> reserved,
            HashSet<(int X, int Y)> taken,
            List<RoomObject> props)
        {
            // 2 + Index(2) gives a target of 2 or 3 rocks.
            int target = MinRocks + GridDeterministicSelection.Index(MaxRocks - MinRocks + 1, roomId, "hallwayRockCount");
            var candidates = new List<(int X, int Y)>();
            for (int y = interior.MinY; y <= interior.MaxY; y++)
            {
                for (int x = interior.MinX; x <= interior.MaxX; x++)
                {
                    var cell = (x, y);
                    // A rock cell must touch masonry among its 8 neighbours and must neither be
                    // nor touch a reserved or taken cell.
                    if (!masonry.Contains(cell) && !reserved.Contains(cell) && !taken.Contains(cell)
                        && TouchesAny(cell, masonry) && !TouchesAny(cell, reserved) && !TouchesAny(cell, taken))
                    {
                        candidates.Add(cell);
                    }
                }
            }

            // Orders candidates by a per-cell rank from roomId and coordinates, giving a fixed
            // shuffle per room.
            candidates.Sort((a, b) =>
            {
                int rank = GridDeterministicSelection.Index(int.MaxValue, roomId, "hallwayRockOrder", a.X, a.Y)
                    .CompareTo(GridDeterministicSelection.Index(int.MaxValue, roomId, "hallwayRockOrder", b.X, b.Y));
                if (rank != 0)
                {
                    return rank;
                }

                // A 32-bit hash can collide, and List<T>.Sort is not stable — the fallback keeps the
                // cap's cut deterministic even on a hypothetical rank tie.
                return a.Y == b.Y ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y);
            });

            // Greedy pass: accepts shuffled candidates that keep RockSpacing from every chosen
            // rock until target is reached. If too few qualify, fewer rocks are placed, possibly
            // none; the candidate filter ran before these additions to taken, so spacing alone
            // keeps rocks apart.
            var chosen = new List<(int X, int Y)>();
            foreach (var cell in candidates)
            {
                if (chosen.Count >= target)
                {
                    break;
                }

                bool tooClose = false;
                foreach (var other in chosen)
                {
                    if (Math.Abs(other.X - cell.X) + Math.Abs(other.Y - cell.Y) < RockSpacing)
                    {
                        tooClose = true;
                        break;
                    }
                }

                if (tooClose)
                {
                    continue;
                }

                chosen.Add(cell);
                taken.Add(cell);
                props.Add(Decoration($"{RocksIdPrefix}{cell.X}_{cell.Y}", RocksPrefab, cell.X, cell.Y));
            }
        }

        /// <summary>
        /// Requires bounds plus no masonry, reservation or earlier prop; only the crate step uses
        /// it, since the barrel scan already stays inside the interior.
        /// </summary>
        static bool IsFree((int X, int Y) cell, Rect interior,
            HashSet<(int X, int Y)> masonry, HashSet<(int X, int Y)> reserved, HashSet<(int X, int Y)> taken)
        {
            return interior.Contains(cell) && !masonry.Contains(cell) && !reserved.Contains(cell) && !taken.Contains(cell);
        }

        /// <summary>
        /// Checks the 8 surrounding cells and skips the cell itself.
        /// </summary>
        static bool TouchesAny((int X, int Y) cell, HashSet<(int X, int Y)> cells)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    if (dx == 0 && dy == 0)
                    {
                        continue;
                    }

                    if (cells.Contains((cell.X + dx, cell.Y + dy)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Bounds are inclusive: MinX 1 and Width 5 give MaxX 5.
        /// </summary>
        readonly struct Rect
        {
            public readonly int MinX;
            public readonly int MinY;
            public readonly int Width;
            public readonly int Height;
            public int MaxX => MinX + Width - 1;
            public int MaxY => MinY + Height - 1;

            public Rect(int minX, int minY, int width, int height)
            {
                MinX = minX;
                MinY = minY;
                Width = width;
                Height = height;
            }

            public bool Contains((int X, int Y) cell)
            {
                return cell.X >= MinX && cell.X <= MaxX && cell.Y >= MinY && cell.Y <= MaxY;
            }
        }
    }
}
