using System;
using System.Collections.Generic;

namespace Syretec
{
    // Chooses which cosmetic Items (apparel skin, tint) show on a character. It holds no Unity
    // object state.
    public static class EquippedCosmeticsResolver
    {
        // One resolved tint directive, ready to hand to a renderer.
        public class SlotTint
        {
            /// <summary>
            /// Tint target slot name, taken from the skin data as authored.
            /// </summary>
            public string slotName;
            /// <summary>
            /// Hex color string passed through unchanged from ItemSkinData.tintColor.
            /// </summary>
            public string colorHex;
        }

        // The resolved cosmetic set for one character at one moment.
        public class CosmeticsResolution
        {
            // Skin item ids that should be active for this character.
            public List<string> skins = new List<string>();
            // Tints to apply over the resolved skins.
            public List<SlotTint> tints = new List<SlotTint>();
        }

        // Resolves using the character's catalog default items. `equipment` is its worn items
        // keyed by slot.
        public static CosmeticsResolution Resolve(CharacterId characterId, PlayerEquipment equipment)
        {
            // Defaults come from the character's base stats; a null result just means no default
            // kit.
            var defaults = CombatantCatalog.GetBaseStats(characterId.ToString(), true);
            return Resolve(characterId, defaults?.defaultItems, equipment);
        }

        // `characterId` is the character whose skin is being resolved.
        // `defaultItems` is their class's starting kit.
        //
        // An empty slot falls back to the default item for that slot.
        public static CosmeticsResolution Resolve(CharacterId characterId,
                                                  IReadOnlyList<string> defaultItems,
                                                  PlayerEquipment equipment)
        {
            // Each class's starting kit, keyed by the slot it lands in.
            var defaultsBySlot = new Dictionary<string, string>(StringComparer.Ordinal);
            // When two default items map to one slot, the later one in the list wins.
            if (defaultItems != null)
                foreach (var itemId in defaultItems)
                {
                    var slot = SlotNameOf(ItemCatalog.Get(itemId));
                    if (slot != null) defaultsBySlot[slot] = itemId;
                }

            // Nothing worn and no defaults means nothing to resolve, so callers get null rather
            // than an empty resolution.
            if (defaultsBySlot.Count == 0 && (equipment == null || equipment.Count == 0))
                return null;

            var characterKey = characterId.ToString();
            var resolution = new CosmeticsResolution();

            // Walk every slot. A slot with nothing worn falls back to its class default's
            // skinData; if the default carries none either, the slot contributes nothing.
            void ResolveSlot(string slotName)
            {
                string worn = null;
                // TryGetItemFor leaves worn null when equipment is null.
                equipment?.TryGetItemFor(slotName, out worn);
                defaultsBySlot.TryGetValue(slotName, out var defaultItemId);
                // A worn item with no skinData for this character falls through to the default,
                // not to an empty look.
                var skinData = GetSkinDataForCharacter(worn, characterKey)
                             ?? GetSkinDataForCharacter(defaultItemId, characterKey);
                if (skinData == null) return;

                // Skins are appended in slot walk order and are not de-duplicated.
                if (skinData.skins != null) resolution.skins.AddRange(skinData.skins);

                // Tint runs after skin so a renderer applies it on top.
                if (!string.IsNullOrEmpty(skinData.tintColor) && skinData.tintSlots != null)
                    foreach (var tintSlot in skinData.tintSlots)
                        resolution.tints.Add(new SlotTint { slotName = tintSlot, colorHex = skinData.tintColor });
            }

            // Equip slots are walked before skin slots, which fixes the order of skins and tints
            // in the result.
            foreach (EquipPlacement p in Enum.GetValues(typeof(EquipPlacement))) ResolveSlot(p.ToString());
            // A name shared by both enums is resolved twice and its skins and tints added twice.
            foreach (SkinPlacement p in Enum.GetValues(typeof(SkinPlacement))) ResolveSlot(p.ToString());

            // Null when there is nothing to show.
            if (resolution.skins.Count <= 0 && resolution.tints.Count <= 0) return null;
            return resolution;
        }

        // A catalog Item wears its slot as a placement enum; its name is the slot's key. Null when the
        // Item holds no slot.
        private static string SlotNameOf(Item item)
        {
            // placement takes precedence when an item declares both placement kinds.
            if (item?.placement != null) return item.placement.Value.ToString();
            if (item?.skinPlacement != null) return item.skinPlacement.Value.ToString();
            return null;
        }

        // Look up the skinData entry for a single equipped item for a given character id.
        private static ItemSkinData GetSkinDataForCharacter(string itemId, string characterKey)
        {
            if (string.IsNullOrEmpty(itemId)) return null;
            var item = ItemCatalog.Get(itemId);
            if (item?.skinData == null) return null;
            // Keys are CharacterId member names; a character without an entry gets no skin from
            // this item.
            return item.skinData.TryGetValue(characterKey, out var data) ? data : null;
        }
    }
}
