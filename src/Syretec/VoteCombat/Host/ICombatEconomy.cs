/*
 * Declares combat gold and item operations keyed by player id, plus a separate gold purse for each
 * enemy id.
 */
using System.Collections.Generic;

namespace Syretec.VoteCombat.Host
{
    public interface ICombatEconomy
    {
        int GetGold(string pid);
        void GiveGold(IReadOnlyList<string> pids, int amount);
        int RemoveGold(string pid, int amountOrAll);
        void GiveItem(IReadOnlyList<string> pids, string itemId, int qty);
        /// <summary>
        /// Returns pairs of item id and count.
        /// </summary>
        IReadOnlyList<(string id, int count)> TakeLootableItems(string fromPid);
        int GetEnemyPurse(string enemyId);
        void AddEnemyPurse(string enemyId, int delta);
    }
}
