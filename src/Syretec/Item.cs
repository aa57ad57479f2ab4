using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;

namespace Syretec
{
    // Catalog item record, read from the items JSON. Absent members take their declared
    // defaults.
    [Serializable]
    public class Item
    {
        /// <summary>
        /// Catalog key; lookups compare it ordinally, so case matters.
        /// </summary>
        public string id;
        public int cost;
        public bool shoppable;
        public bool useableFromInventory;
        public bool hiddenEffects;
        // Story/party artifacts.
        public bool partyItem;
        // Null means no explicit color was declared.
        public string color;
        /// <summary>
        /// Nullable so the JSON can leave rarity unset, distinct from a rarity enum default.
        /// </summary>
        public ItemRarity? rarity;
        /// <summary>
        /// Null for non-equipment; the slot name the cosmetics resolver uses is this value's enum
        /// name.
        /// </summary>
        public EquipPlacement? placement;
        /// <summary>
        /// A set value declares the item a skin for unlock classification.
        /// </summary>
        public SkinPlacement? skinPlacement;
        // Combat-action linkage. Non-null only on weapon-class items.
        public string weaponActionId;
        // Visual shown when this item is thrown. Null for items that are not thrown.
        public string throwVisual;
        // Combat action defined by this item (potions, combat blasts).
        public string useActionId;
        /// <summary>
        /// Serialized per kind by CustomItemDefinition.ToWireDict.
        /// </summary>
        public List<EventEffect> effects;
        /// <summary>
        /// Keyed by CharacterId member name; the first key is treated as the skin's character.
        /// </summary>
        public Dictionary<string, ItemSkinData> skinData;
        public bool book;
        public string tongue;
        // Promo identifier; non-null marks a promo item.
        public string promo;
        // For dice-style items: the id of the dice style this item grants.
        public string diceStyle;
        // Account-wide item token.
        public bool accountItem;
        // Seed entries attached to this item.
        public List<ItemEntry> startingItems;

        /// <summary>
        /// Derived from weaponActionId being non-empty, not from any placement.
        /// </summary>
        public bool IsWeapon => !string.IsNullOrEmpty(weaponActionId);

        // True when the item defines a combat action.
        public bool IsCombatBlast => !string.IsNullOrEmpty(useActionId);

        // Helper so callers can ask "is this a promo item?" without string-compare boilerplate.
        public bool IsPromo => !string.IsNullOrEmpty(promo);

        // Helper so callers can ask "is this a dice-style item?" without string-compare boilerplate.
        public bool IsDiceStyle => !string.IsNullOrEmpty(diceStyle);

        // Helper for the item-throw path: distinguishes throwable items from non-throwable ones.
        public bool IsThrowable => !string.IsNullOrEmpty(throwVisual);
    }
}
