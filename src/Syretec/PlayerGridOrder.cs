using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
    /// <summary>
    /// The ONE ordering rule for every player card grid in the game (the
    /// in-header claim grid, the in-game mosaic) — UI.md's auto-generated
    /// two-column layout: two columns side by side until the room exceeds
    /// eight players, covered where those grids are built
    /// (<see cref="PlayerRosterManager.UsesSingleColumn"/>). Joins append, so
    /// JoinTime ascending is first-joined first; the id tie-break MUST be
    /// ordinal — a culture-sensitive CompareTo could order ids differently on
    /// different peers (the standing 2026-05-27 determinism lesson), and every
    /// grid in the game is supposed to agree.
    /// </summary>
    public static class PlayerGridOrder
    {
        /// <summary>
        /// Null input gives an empty list, and null entries are dropped. Equal JoinTimes are
        /// ordered by id, so for example "B" sorts before "a" on every peer.
        /// </summary>
        public static List<Player> Order(IEnumerable<Player> players)
        {
            return players?
                .Where(player => player != null)
                .OrderBy(player => player.JoinTime)
                .ThenBy(player => player.Id, System.StringComparer.Ordinal)
                .ToList() ?? new List<Player>();
        }
    }
}
