using System.Collections.Generic;
using System.Linq;

namespace Syretec.Dungeon
{
    /// <summary>Scatters the floor's map-piece item IDs across non-start hallways.</summary>
    public class MapPiecePlacer
    {
        private readonly System.Random rng;

        public MapPiecePlacer(System.Random rng)
        {
            this.rng = rng;
        }

        /// <summary>
        /// Places each ID in <paramref name="pieceItemIds"/> in a non-start hallway, preferring an
        /// unused hallway inside that piece's region of the floor (see
        /// <see cref="DungeonMapRegions"/>). Hallways only. Does nothing if there are no pieces or
        /// no eligible hallways. Adds to existing hallway pickups.
        /// </summary>
        public void PlacePieces(DungeonLayout layout, IReadOnlyList<string> pieceItemIds)
        {
            if (layout == null || pieceItemIds == null || pieceItemIds.Count == 0)
                return;

            List<DungeonSection> candidates = layout.Hallways
                .Where(h => h.Id != layout.StartSectionId)
                .ToList();
            if (candidates.Count == 0)
                return;

            // The bounds are computed once, before any piece is placed, so every piece uses the
            // same regions.
            var bounds = DungeonMapRegions.ComputeBounds(layout);
            HashSet<string> used = new HashSet<string>();

            // The piece's list index is also its region index, so the order of pieceItemIds
            // decides where each piece goes.
            for (int piece = 0; piece < pieceItemIds.Count; piece++)
            {
                // Prefer an unused hallway inside this piece's region; fall back to any unused
                // hallway anywhere on the floor only if that region happens to have none left,
                // then fall back again to plain random choice if every hallway is already used
                // (more pieces than hallways).
                List<DungeonSection> inRegion = candidates
                    .Where(s => !used.Contains(s.Id) && DungeonMapRegions.PieceIndex(s.GridPosition, bounds) == piece)
                    .ToList();
                List<DungeonSection> pool = inRegion.Count > 0 ? inRegion : candidates.Where(s => !used.Contains(s.Id)).ToList();
                if (pool.Count == 0)
                    pool = candidates;

                // Choices come from the seeded RNG, so the same seed and inputs give the same
                // placement.
                DungeonSection target = pool[rng.Next(pool.Count)];
                target.MapPiecesAvailable.Add(pieceItemIds[piece]);
                used.Add(target.Id);
            }
        }
    }
}
