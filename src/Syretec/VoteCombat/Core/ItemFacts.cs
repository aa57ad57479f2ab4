using System;

namespace Syretec.VoteCombat.Core
{
    /// <summary>
    /// The engine's whole view of an inventory item: a set of classification flags plus an optional
    /// class-default check.
    /// </summary>
    public sealed class ItemFacts
    {
        public bool IsCosmetic { get; }
        public bool IsPartyItem { get; }
        public bool IsEquippable { get; }
        public bool IsConsumable { get; }
        public bool IsSelfConsumable { get; }
        public bool IsRevive { get; }
        public bool IsDice { get; }
        public bool IsQuestOnlyItem { get; }
        public bool IsBlastOrPortal { get; }
        public bool GrantsCombatVotes { get; }
        /// <summary>The item may be hurled as a combat throw.</summary>
        public bool IsThrowable { get; }
        /// <summary>
        /// Null means no item is a class default for anyone; IsClassDefaultFor checks for that
        /// rather than throwing.
        /// </summary>
        private readonly Func<string, bool> isClassDefaultFor;

        /// <summary>
        /// Every flag defaults to false, so callers name only the ones that hold. The flags are
        /// independent and nothing stops contradictory combinations.
        /// </summary>
        public ItemFacts(
            bool isCosmetic = false,
            bool isPartyItem = false,
            bool isEquippable = false,
            bool isConsumable = false,
            bool isSelfConsumable = false,
            bool isRevive = false,
            bool isDice = false,
            bool isQuestOnlyItem = false,
            bool isBlastOrPortal = false,
            bool grantsCombatVotes = false,
            Func<string, bool> isClassDefaultFor = null,
            bool isThrowable = false)
        {
            IsCosmetic = isCosmetic;
            IsPartyItem = isPartyItem;
            IsEquippable = isEquippable;
            IsConsumable = isConsumable;
            IsSelfConsumable = isSelfConsumable;
            IsRevive = isRevive;
            IsDice = isDice;
            IsQuestOnlyItem = isQuestOnlyItem;
            IsBlastOrPortal = isBlastOrPortal;
            GrantsCombatVotes = grantsCombatVotes;
            // isThrowable comes last in the parameter list, after the delegate, so positional
            // callers written before it still compile.
            this.isClassDefaultFor = isClassDefaultFor;
            IsThrowable = isThrowable;
        }

        /// <summary>True if this item is a class default for <paramref name="characterId"/>; false when no check is set.</summary>
        public bool IsClassDefaultFor(string characterId) => isClassDefaultFor != null && isClassDefaultFor(characterId);

        /// <summary>All-false facts.</summary>
        public static readonly ItemFacts Unknown = new ItemFacts();
    }
}
