using System;
using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
    //THE ORDER PLAYERS APPEAR IN: their scores, highest first.
    public static class PlayerStandings
    {
        //Players in standing order: highest score first, ties broken by join time and then by id.
        public static IReadOnlyList<Player> Rank(IEnumerable<Player> party)
        {
            if (party == null)
            {
                return Array.Empty<Player>();
            }

            // Null entries are dropped. The ordinal id tiebreak makes the order fully
            // deterministic when score and join time are equal.
            return party.Where(player => player != null)
                .OrderByDescending(player => player.Score)
                .ThenBy(player => player.JoinTime)
                .ThenBy(player => player.Id, StringComparer.Ordinal)
                .ToList();
        }

        //The player in first place.
        public static Player First(IEnumerable<Player> party)
        {
            return Rank(party).FirstOrDefault();
        }

        public static Player Last(IEnumerable<Player> party)
        {
            // The lowest score; among ties, the latest joiner or the highest id. Returns null for
            // an empty or null party.
            return Rank(party).LastOrDefault();
        }
    }
}
