using System.Collections.Generic;

namespace Syretec.VoteCombat.Data
{
    /// <summary>
    /// JSON shape for one tier row (HP, purse, XP).
    /// </summary>
    public sealed class TierJson
    {
        /// <summary>
        /// JSON shape for one tier row; fields are filled by Newtonsoft.Json by name.
        /// </summary>
        public int hp;
        public List<int> purse;
        public int xp;
    }
}
