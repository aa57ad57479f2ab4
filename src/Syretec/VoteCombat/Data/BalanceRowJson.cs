using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// One authored combat shape: party size, enemy roster, hand sizes and scaling levers.
    /// </summary>
    public sealed class BalanceRowJson
    {
        public int partySize;
        public int enemyCount;
        public List<EnemyTier> tierSlots;
        public int damageBonus;
        public int playerHand;
        public int enemyHand;
        public int matchupChance;
        /// <summary>
        /// Defaults to 1 so rows without this field keep unscaled HP.
        /// </summary>
        public float hpMult = 1f;
    }
}
