using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Loads and caches per-stat icon sprites from the StatIcons addressable group.
    /// Extends <see cref="SyretecAddressableService{Sprite}"/> to reuse load-and-cache infrastructure.
    /// </summary>
    public class StatIconAddressableService : SyretecAddressableService<Sprite>
    {
        private const string StatIconsRootAddress = "Assets/MelsaVik/Addressable Groups/StatIcons";

        private static StatIconAddressableService _instance;

        /// <summary>Returns a singleton instance of this service.</summary>
        public static StatIconAddressableService Instance => _instance ?? (_instance = new StatIconAddressableService());

        /// <summary>Constructs the Addressables key for the icon of the given character stat.</summary>
        public static string BuildAddress(CharacterStat stat)
        {
            // Every CharacterStat member must have a matching "{stat}.png" in the StatIcons group.
            return $"{StatIconsRootAddress}/{stat}.png";
        }

        /// <summary>
        /// Constructs the Addressables key for the "+N" sprite
        /// (<c>+1</c> … <c>+6</c>), sourced from the same StatIcons group.
        /// </summary>
        public static string BuildDiceNumberAddress(int value)
        {
            // No range check here; only +1 to +6 are preloaded, so other values miss the cache.
            return $"{StatIconsRootAddress}/+{value}.png";
        }

        /// <summary>Preloads and caches all per-stat icons and the "+N" sprites.</summary>
        public async Task PreloadAsync()
        {
            if (IsPreloaded)
            {
                return;
            }

            var addresses = new List<string>();
            // Every member of the enum is requested, so a new stat needs its icon before
            // preloading succeeds.
            foreach (CharacterStat stat in System.Enum.GetValues(typeof(CharacterStat)))
            {
                addresses.Add(BuildAddress(stat));
            }

            // Matches the +1 to +6 sprites that GetDiceNumberIcon reads back.
            for (var value = 1; value <= 6; value++)
            {
                addresses.Add(BuildDiceNumberAddress(value));
            }

            Debug.Log($"[StatIconAddressableService] Preloading {addresses.Count} stat icon addresses...");
            await LoadAndCacheAllAsync(addresses);
            // Set only after the whole batch has been awaited.
            IsPreloaded = true;
            Debug.Log("[StatIconAddressableService] Preload complete.");
        }

        /// <summary>Returns the cached icon for the given stat, or null if not yet preloaded.</summary>
        public Sprite GetIcon(CharacterStat stat)
        {
            TryGetCached(BuildAddress(stat), out var sprite);
            return sprite;
        }

        /// <summary>Returns the cached "+N" sprite, or null if not yet preloaded.</summary>
        public Sprite GetDiceNumberIcon(int value)
        {
            TryGetCached(BuildDiceNumberAddress(value), out var sprite);
            return sprite;
        }
    }
}
