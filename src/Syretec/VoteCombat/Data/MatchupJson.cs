/*
 * JSON shape for one matchup row: an id, two minimums, player and enemy card lists, and a fillRest
 * flag that stays false when absent.
 */
using System.Collections.Generic;

namespace Syretec.VoteCombat.Data
{
    public sealed class MatchupJson
    {
        public string id;
        public int minVoters;
        public int minLootGold;
        public List<string> playerCards;
        public List<string> enemyCards;
        public bool fillRest = false;
    }
}
