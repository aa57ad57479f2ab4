using System;
using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
    /// <summary>
    /// Maps a seated player to the dice skin of their grid slot.
    /// <see cref="PlayerGridOrder"/> gives the slot order, so a player's grid slot index
    /// picks its per-slot skin. Pure and Unity-free: unit-tested without a scene.
    /// </summary>
    public static class PlayerDiceSlots
    {
        /// <summary>The dice skin for a seated player. Falls back to the global skin
        /// when the player is unknown/not seated or sits past the last slot.</summary>
        public static DiceSkinId SkinOf(string playerId, IEnumerable<Player> seated)
        {
            // An empty id skips the seating scan and goes straight to the fallback skin.
            if (string.IsNullOrEmpty(playerId)) return DiceTextureAddressableService.GlobalFallbackDiceSkinId;
            // The index comes from the grid ordering rather than the order of seated, so it
            // matches the on-screen slot.
            var index = PlayerGridOrder.Order(seated)
                .FindIndex(player => string.Equals(player.Id, playerId, StringComparison.Ordinal));
            // Players sitting past the last configured slot skin get the global fallback skin.
            return index >= 0 && index < PlayerGridUIManager.SlotDiceSkins.Length
                ? PlayerGridUIManager.SlotDiceSkins[index]
                : DiceTextureAddressableService.GlobalFallbackDiceSkinId;
        }
    }
}
