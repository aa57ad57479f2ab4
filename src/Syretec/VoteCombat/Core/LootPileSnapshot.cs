/*
 * A read-only capture of gold and item counts, as LootPile.ToSnapshot produces. A null map becomes
 * empty, and IsEmpty uses the same test as the live pile.
 */
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    public sealed class LootPileSnapshot
    {
        public LootPileSnapshot(int gold, IReadOnlyDictionary<string, int> items)
        {
            Gold = gold;
            Items = items ?? new Dictionary<string, int>();
        }

        public int Gold { get; }
        public IReadOnlyDictionary<string, int> Items { get; }
        public bool IsEmpty => Gold <= 0 && Items.Count == 0;
    }
}
