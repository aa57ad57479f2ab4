using System;

namespace Syretec
{
    // Inventory entry: either an item id into the item catalog, or an embedded full Item.
    [Serializable]
    public class ItemEntry
    {
        public string itemKey;
        public Item item;
        /// <summary>
        /// Defaults to one when the JSON omits qty.
        /// </summary>
        public int qty = 1;
    }
}
