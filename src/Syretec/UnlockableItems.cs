using System;
using System.Collections.Generic;
using System.Linq;
using Syretec.VoteCombat.Core;

namespace Syretec
{
    public static class UnlockableItems
    {
        // The jackpot threshold: 1,000,000 gold.
        public const int JackpotCost = 1000000;

        // Classification is declare-not-infer: an item opts in as a skin by filling skinPlacement.

        // What kind of unlockable `item` is, or None when it is not one.
        public static UnlockableKind KindOf(Item item)
        {
            // Check order decides precedence: a dice style that is also an account item counts as
            // Dice.
            if (item == null) return UnlockableKind.None;
            if (item.IsDiceStyle) return UnlockableKind.Dice;
            if (item.accountItem) return UnlockableKind.Account;
            // A skin that is its character's default kit is not unlockable, since everyone already
            // has it.
            if (item.skinPlacement != null && !IsDefaultLook(item)) return UnlockableKind.Skin;
            return UnlockableKind.None;
        }

        public static bool IsUnlockable(Item item) => KindOf(item) != UnlockableKind.None;

        // A promo item is never host-grantable.
        public static bool IsHostGrantable(Item item) => IsUnlockable(item) && !item.IsPromo;

        // Host-grantable, and for a skin, only one whose character is among the offered
        // player characters.
        public static bool IsOfferable(Item item)
        {
            if (!IsHostGrantable(item)) return false;
            if (KindOf(item) != UnlockableKind.Skin) return true;
            var character = SkinCharacterOf(item);
            // Enum.TryParse here is case-sensitive and also accepts numeric strings.
            return Enum.TryParse(character, out CharacterId id) &&
                   Array.IndexOf(PlayerCharacterRegistry.Offered, id) >= 0;
        }

        // Widens IsOfferable with skins of unlock-locked characters the session actually played.
        public static bool IsStockable(Item item, IReadOnlyCollection<CharacterId> playedClasses)
        {
            if (IsOfferable(item)) return true;
            // Only skins can qualify through played classes; other kinds fail here once not
            // offerable.
            if (playedClasses == null || !IsHostGrantable(item) || KindOf(item) != UnlockableKind.Skin)
                return false;
            var character = SkinCharacterOf(item);
            return Enum.TryParse(character, out CharacterId id) &&
                   CombatantCatalog.RequiresUnlock(id) && playedClasses.Contains(id);
        }

        // True for an item costing at least JackpotCost.
        public static bool IsJackpot(Item item) => item != null && item.cost >= JackpotCost;

        // The character a skin item displays on: the first key of its skinData. Null when none.
        public static string SkinCharacterOf(Item item)
        {
            // The first key follows dictionary enumeration order, which for a freshly deserialized
            // Dictionary is insertion order.
            if (item?.skinData == null) return null;
            foreach (var character in item.skinData.Keys)
                return character;
            return null;
        }

        /// <summary>
        /// The deterministic roll seed for a pick reward: room code hashed with the pick id.
        /// </summary>
        public static int SeedFor(string roomCode, string pickId) =>
            StableHash.Of((roomCode ?? string.Empty) + ":" + pickId);

        // True when the skin item is part of its character's default starting items.
        private static bool IsDefaultLook(Item item)
        {
            string character = SkinCharacterOf(item);
            // A skin with no skinData has no character and so is never treated as a default look.
            var defaults = character != null
                ? CombatantCatalog.GetBaseStats(character, true)?.defaultItems
                : null;
            return defaults != null && defaults.Contains(item.id);
        }
    }
}
