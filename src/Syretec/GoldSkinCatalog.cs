using System;
using System.Collections.Generic;
using System.Linq;

namespace Syretec
{
    /// <summary>
    /// The gilded skins each character's skeleton offers, gathered from the jackpot items of the catalog.
    /// </summary>
    public static class GoldSkinCatalog
    {
        static readonly string[] None = Array.Empty<string>();
        static IReadOnlyDictionary<string, string[]> byCharacter;

        /// <summary>The gilded skins of the character, in catalog order; empty when it has none.</summary>
        public static IReadOnlyList<string> SkinsOf(CharacterId characterId) => SkinsOf(characterId.ToString());

        public static IReadOnlyList<string> SkinsOf(string characterId)
        {
            if (string.IsNullOrEmpty(characterId)) return None;
            // The index is built on first lookup and kept until Reload, so catalog changes made
            // after that are not seen until then.
            byCharacter ??= Index(ItemCatalog.All.Values);
            return byCharacter.TryGetValue(characterId, out var skins) ? skins : None;
        }

        /// <summary>Forget the index built from the catalog; the next lookup rebuilds it.</summary>
        public static void Reload() => byCharacter = null;

        /// <summary>Every jackpot's per-character skins, each skin once per character and sorted ordinally.</summary>
        public static IReadOnlyDictionary<string, string[]> Index(IEnumerable<Item> items)
        {
            // Sorted sets drop a skin listed twice for one character, even across several
            // jackpots, and keep the result in ordinal order.
            var gathered = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
            foreach (var item in items ?? Enumerable.Empty<Item>())
            {
                if (!UnlockableItems.IsJackpot(item) || item.skinData == null) continue;
                foreach (var character in item.skinData)
                {
                    // Characters with an empty key or no skin list are skipped rather than indexed
                    // under an empty name.
                    if (string.IsNullOrEmpty(character.Key) || character.Value?.skins == null) continue;
                    if (!gathered.TryGetValue(character.Key, out var skins))
                        gathered[character.Key] = skins = new SortedSet<string>(StringComparer.Ordinal);
                    foreach (var skin in character.Value.skins)
                        if (!string.IsNullOrEmpty(skin)) skins.Add(skin);
                }
            }
            // A character whose skins were all empty strings gets no entry at all, so lookups fall
            // back to the shared empty array.
            return gathered.Where(character => character.Value.Count > 0)
                .ToDictionary(character => character.Key, character => character.Value.ToArray(), StringComparer.Ordinal);
        }
    }
}
