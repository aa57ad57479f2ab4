using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
    /// <summary>
    /// Picks the audience host: the first player in the room's grid order.
    /// Pure so every client derives the same host from the same roster.
    /// </summary>
    public static class AudienceHostSelector
    {
        /// <summary>The id of the first player in grid order, or null when there are none.</summary>
        public static string Select(IEnumerable<Player> players)
        {
            // Every client runs this on the same roster, so all agree on the host without a
            // message.
            return PlayerGridOrder.Order(players).FirstOrDefault()?.Id;
        }
    }
}
