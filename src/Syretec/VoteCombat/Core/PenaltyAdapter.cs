/*
 * Plain values for inventory penalties. PenaltySubject is the read-only view of one player's
 * inventory and equipment. PenaltyUnequip, PenaltyGoldRemoval and PenaltyItemRemoval each name one
 * change for one player. No code here computes or applies a penalty.
 */
using System.Collections.Generic;

namespace Syretec.VoteCombat.Core
{
    /// <summary>Read-side value for one player's inventory.</summary>
    public sealed class PenaltySubject
    {
        public PenaltySubject(
            string playerId,
            string characterId,
            IReadOnlyDictionary<string, int> inventory,
            IReadOnlyDictionary<string, string> equipped)
        {
            PlayerId = playerId;
            CharacterId = characterId;
            // Null maps become empty dictionaries, so lookups such as Gold work on a subject with
            // no inventory.
            Inventory = inventory ?? new Dictionary<string, int>();
            Equipped = equipped ?? new Dictionary<string, string>();
        }

        public string PlayerId { get; }
        public string CharacterId { get; }
        public IReadOnlyDictionary<string, int> Inventory { get; }
        public IReadOnlyDictionary<string, string> Equipped { get; }
        /// <summary>
        /// Gold is read from the inventory entry keyed "Gold", the same id LootPile.AddItem treats
        /// as currency. A missing entry reads as 0.
        /// </summary>
        public int Gold { get { return Inventory.TryGetValue("Gold", out int gold) ? gold : 0; } }
    }

    public sealed class PenaltyUnequip
    {
        public PenaltyUnequip(string playerId, string itemId)
        {
            PlayerId = playerId;
            ItemId = itemId;
        }

        public string PlayerId { get; }
        public string ItemId { get; }
    }

    public sealed class PenaltyGoldRemoval
    {
        public PenaltyGoldRemoval(string playerId, int gold)
        {
            PlayerId = playerId;
            Gold = gold;
        }

        public string PlayerId { get; }
        public int Gold { get; }
    }

    public sealed class PenaltyItemRemoval
    {
        public PenaltyItemRemoval(string playerId, string itemId, int qty)
        {
            PlayerId = playerId;
            ItemId = itemId;
            Qty = qty;
        }

        public string PlayerId { get; }
        public string ItemId { get; }
        public int Qty { get; }
    }
}
