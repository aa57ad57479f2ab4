using System;
using System.Collections.Generic;
using Syretec;

namespace Syretec
{
    /// <summary>
    /// Skin-and-tint payload for one (item, character) pair under
    /// <see cref="Item.skinData"/>.
    ///
    /// JSON-key naming: the catalog stores character names (e.g. <c>"Fox"</c>) on disk and
    /// matches them against <c>CharacterId.ToString()</c> — the enum member name.
    /// </summary>
    [Serializable]
    public class ItemSkinData
    {
        /// <summary>Skin item ids activated along with the parent item for this character.</summary>
        public List<string> skins;

        /// <summary>
        /// Slot names tinted with <see cref="tintColor"/> on top of the resolved skins. Only
        /// meaningful when paired with a non-empty <see cref="tintColor"/>.
        /// </summary>
        public List<string> tintSlots;

        /// <summary>Color applied to each <see cref="tintSlots"/> entry, in HTML hex form (e.g. <c>"#5A4F8A"</c>).</summary>
        public string tintColor;
    }
}
