using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Loads and caches per-status icon sprites from the StatusIcons addressable group.
    /// Extends <see cref="SyretecAddressableService{Sprite}"/> to reuse load-and-cache infrastructure.
    /// </summary>
    public class StatusIconAddressableService : SyretecAddressableService<Sprite>
    {
        private const string StatusIconsRootAddress = "Assets/MelsaVik/Addressable Groups/StatusIcons";

        private static StatusIconAddressableService _instance;
        public static StatusIconAddressableService Instance => _instance ?? (_instance = new StatusIconAddressableService());

        /// <summary>Constructs the Addressables key for the icon of the given status ailment.</summary>
        public static string BuildAddress(StatusAilmentType status)
        {
            return $"{StatusIconsRootAddress}/{status}.png";
        }

        /// <summary>Preloads and caches all status ailment icons.</summary>
        public async Task PreloadAsync()
        {
            if (IsPreloaded)
            {
                return;
            }

            var addresses = new List<string>();
            foreach (StatusAilmentType status in System.Enum.GetValues(typeof(StatusAilmentType)))
            {
                // None has no icon, so it is left out of the preload.
                if (status == StatusAilmentType.None)
                {
                    continue;
                }

                addresses.Add(BuildAddress(status));
            }

            Debug.Log($"[StatusIconAddressableService] Preloading {addresses.Count} status icon addresses...");
            await LoadAndCacheAllAsync(addresses);
            IsPreloaded = true;
            Debug.Log("[StatusIconAddressableService] Preload complete.");
        }

        /// <summary>
        /// Returns the cached icon for the given status, loading it immediately if not cached.
        /// </summary>
        public Sprite GetIcon(StatusAilmentType status)
        {
            var address = BuildAddress(status);

            // A cached null counts as a miss, so the load is retried instead of returning null.
            if (TryGetCached(address, out var sprite) && sprite != null)
            {
                return sprite;
            }

            // Loads on the calling thread when the icon is missing, so a call before preloading
            // can block.
            return LoadAndCacheImmediate(address);
        }
    }
}
