using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Host
{
    /// <summary>
    /// What the default host view may ask of the game: a cast name for a display name, choosing
    /// and running an item for a combatant, and using a party utility item.
    /// </summary>
    public sealed class VoteCombatHostViewActions
    {
        /// <param name="castNameOf">The name a display name is shown under.</param>
        /// <param name="chooseItem">Receiver id, the item ids on offer, then the item used (null: none).</param>
        /// <param name="useUtility">A utility item id, then whether it was used.</param>
        public VoteCombatHostViewActions(
            Func<string, string> castNameOf = null,
            Action<string, IReadOnlyList<string>, Action<string>> chooseItem = null,
            Action<string, Action<bool>> useUtility = null)
        {
            CastNameOf = castNameOf ?? (name => name);
            ChooseItem = chooseItem;
            UseUtility = useUtility;
        }

        public Func<string, string> CastNameOf { get; }
        public Action<string, IReadOnlyList<string>, Action<string>> ChooseItem { get; }
        public Action<string, Action<bool>> UseUtility { get; }
    }
}
