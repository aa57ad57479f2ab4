/*
 * Maps CombatSide and CardSlotState to the wire strings defined in VoteCombatWireKeys and back.
 * Writing always yields a string, because any value without its own case falls to a default.
 * Reading matches exact, case-sensitive strings and returns null for anything else, so the caller
 * chooses the fallback.
 */
using Syretec.VoteCombat.Core;

namespace Syretec.VoteCombat.Wire
{
    /// <summary>
    /// Wire names for the small enums the vote-combat branch uses.
    ///
    /// <para>
    /// Never persist <c>ToString()</c>: these exist so a wire name survives a rename
    /// (or an obfuscated build) and so producer and consumers cannot disagree
    /// on the spelling.
    /// </para>
    /// </summary>
    public static class VoteCombatWireEnums
    {
        /// <summary>
        /// Any value other than Enemy, including an undefined cast value, is written as player, so
        /// it reads back as Player.
        /// </summary>
        public static string SideToWire(CombatSide side)
        {
            switch (side)
            {
                case CombatSide.Enemy:
                    return VoteCombatWireKeys.SideEnemy;
                default:
                    return VoteCombatWireKeys.SidePlayer;
            }
        }

        public static CombatSide? SideFromWire(string raw)
        {
            switch (raw)
            {
                case VoteCombatWireKeys.SidePlayer:
                    return CombatSide.Player;
                case VoteCombatWireKeys.SideEnemy:
                    return CombatSide.Enemy;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Open and any unlisted value both produce open.
        /// </summary>
        public static string SlotStateToWire(CardSlotState state)
        {
            switch (state)
            {
                case CardSlotState.Optional:
                    return VoteCombatWireKeys.SlotOptional;
                case CardSlotState.Reserved:
                    return VoteCombatWireKeys.SlotReserved;
                case CardSlotState.Filled:
                    return VoteCombatWireKeys.SlotFilled;
                default:
                    return VoteCombatWireKeys.SlotOpen;
            }
        }

        public static CardSlotState? SlotStateFromWire(string raw)
        {
            switch (raw)
            {
                case VoteCombatWireKeys.SlotOpen:
                    return CardSlotState.Open;
                case VoteCombatWireKeys.SlotOptional:
                    return CardSlotState.Optional;
                case VoteCombatWireKeys.SlotReserved:
                    return CardSlotState.Reserved;
                case VoteCombatWireKeys.SlotFilled:
                    return CardSlotState.Filled;
                default:
                    return null;
            }
        }
    }
}
