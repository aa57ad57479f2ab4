/*
 * One recipient's share as produced by LootPile.SplitEvenly: the recipient id, a gold amount and
 * per-item unit counts. A null item map is stored as an empty dictionary.
 */
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>One recipient's share of a split loot pile.</summary>
    public sealed class LootAllocation
    {
        public LootAllocation(string recipientId, int gold, IReadOnlyDictionary<string, int> items)
        {
            RecipientId = recipientId;
            Gold = gold;
            Items = items ?? new Dictionary<string, int>();
        }

        public string RecipientId { get; }
        public int Gold { get; }
        public IReadOnlyDictionary<string, int> Items { get; }
    }
}
