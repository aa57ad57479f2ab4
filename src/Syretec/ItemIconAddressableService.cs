using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Syretec
{
    /// <summary>
    /// Async Addressables loader for item icons.
    /// Addresses follow: Assets/MelsaVik/Addressable Groups/ItemIcons/{ItemId}.png
    /// </summary>
    public class ItemIconAddressableService : SyretecAddressableService<Sprite>
    {
        public const string ItemIconsRootAddress =
            "Assets/MelsaVik/Addressable Groups/ItemIcons";

        public const string GenericAddress = ItemIconsRootAddress + "/Generic.png";

        static ItemIconAddressableService _instance;
        public static ItemIconAddressableService Instance
        {
            get
            {
                // Lazy creation, not locked; intended for main-thread access.
                if (_instance == null)
                {
                    _instance = new ItemIconAddressableService();
                }

                return _instance;
            }
        }

        public ItemIconAddressableService() : base() { }
        public ItemIconAddressableService(IAddressableLoader<Sprite> loader) : base(loader) { }

        /// <summary>
        /// The item id is inserted unescaped, so it must match the asset file name exactly.
        /// </summary>
        public static string BuildAddress(string itemId)
        => $"{ItemIconsRootAddress}/{itemId}.png";

        public async Task PreloadAsync()
        {
            await LoadAndCacheAsync(GenericAddress);
        }

        /// <summary>
        /// Returns the art for a catalog item, or the Generic placeholder when the item has no dedicated icon yet.
        /// Async, so loading never blocks the main thread.
        /// </summary>
        public async Task<Sprite> GetOrLoadIconAsync(string itemId)
        {
            if (!string.IsNullOrEmpty(itemId))
            {
                // A missing icon resolves to null without throwing, so falling back to Generic is
                // the normal path.
                var own = await LoadAndCacheAsync(BuildAddress(itemId));
                if (own != null) return own;
            }

            return await LoadAndCacheAsync(GenericAddress);
        }

        /// <summary>Returns the item's own icon but does NOT fall back to Generic. Lets a sprite consumer show its own placeholder until the real art arrives.</summary>
        public Sprite GetCachedOwnIcon(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return null;
            return TryGetCached(BuildAddress(itemId), out var own) ? own : null;
        }

        /// <summary>Synchronous cache-only read with Generic fallback. For callers that can afford to show the placeholder until the real icon is loaded.</summary>
        public Sprite GetCachedIcon(string itemId)
        {
            // The result is null until Generic has been loaded, for example by PreloadAsync.
            if (!string.IsNullOrEmpty(itemId) &&
                TryGetCached(BuildAddress(itemId), out var own) && own != null)
                return own;

            TryGetCached(GenericAddress, out var generic);
            return generic;
        }
    }
}
