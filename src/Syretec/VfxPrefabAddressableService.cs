using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>Loads and caches VFX prefabs from the VFXPrefabs addressable group.</summary>
    public class VfxPrefabAddressableService : SyretecAddressableService<GameObject>
    {
        public const string AddressRoot = "Assets/MelsaVik/Addressable Groups/VFXPrefabs";
        public const string VfxPrefabFileExtension = ".prefab";

        private static VfxPrefabAddressableService _instance;
        public static VfxPrefabAddressableService Instance => _instance ?? (_instance = new VfxPrefabAddressableService());

        public VfxPrefabAddressableService()
        {
        }

        /// <summary>
        /// This overload takes a loader so the service can run with a substitute loader.
        /// </summary>
        public VfxPrefabAddressableService(IAddressableLoader<GameObject> loader) : base(loader)
        {
        }

        /// <summary>Builds the Addressables key for the given VFX key.</summary>
        public static string BuildAddress(string vfxKey)
        {
            return AddressRoot + "/" + vfxKey + VfxPrefabFileExtension;
        }

        /// <summary>Preloads and caches the given VFX prefabs.</summary>
        public async Task PreloadKeysAsync(IEnumerable<string> vfxKeys)
        {
            if (vfxKeys == null)
            {
                return;
            }

            var addresses = new List<string>();
            foreach (var vfxKey in vfxKeys)
            {
                if (string.IsNullOrEmpty(vfxKey))
                {
                    continue;
                }

                addresses.Add(BuildAddress(vfxKey));
            }

            if (addresses.Count == 0)
            {
                return;
            }

            Debug.Log($"[VfxPrefabAddressableService] Preloading {addresses.Count} VFX prefab addresses...");
            await LoadAndCacheAllAsync(addresses);
            Debug.Log("[VfxPrefabAddressableService] Preload complete.");

            // Warming happens only after the awaited load, so just the prefabs that actually
            // cached are passed on.
            WarmLoadedPrefabs(addresses);
        }

        /// <summary>When set, <see cref="WarmLoadedPrefabs"/> delegates here instead of using the
        /// <see cref="VfxSpawner.Instance"/> singleton.</summary>
        public static Action<IReadOnlyList<GameObject>> WarmPrefabsHook { get; set; }

        /// <summary>Warms <see cref="VfxSpawner"/> with whatever freshly-preloaded prefabs are now
        /// cached - called at the end of <see cref="PreloadKeysAsync"/>. Uses
        /// <see cref="TryGetCached"/> only, so addresses that were not loaded are skipped.</summary>
        private void WarmLoadedPrefabs(List<string> addresses)
        {
            var loaded = new List<GameObject>(addresses.Count);
            foreach (var address in addresses)
            {
                // Addresses that failed, or whose cached value is null, are dropped.
                if (TryGetCached(address, out var prefab) && prefab != null)
                {
                    loaded.Add(prefab);
                }
            }

            if (loaded.Count == 0)
            {
                return;
            }

            // Copied to a local so a change to the hook during the call cannot cause a null
            // invoke.
            var hook = WarmPrefabsHook;
            if (hook != null)
            {
                hook(loaded);
                return;
            }

            // Outside play mode the spawner singleton is not touched.
            if (!Application.isPlaying)
            {
                return;
            }

            VfxSpawner.Instance.WarmPrefabs(loaded);
        }

        /// <summary>Returns the prefab for the given VFX key, loading it if necessary.</summary>
        public Task<GameObject> LoadKeyAsync(string vfxKey)
        {
            if (string.IsNullOrEmpty(vfxKey))
            {
                // An empty key finishes at once with null and never reaches the loader.
                return Task.FromResult<GameObject>(null);
            }

            return LoadAndCacheAsync(BuildAddress(vfxKey));
        }

        /// <summary>Returns the cached prefab for the given VFX key, or null if not yet preloaded.</summary>
        public GameObject GetPrefab(string vfxKey)
        {
            if (string.IsNullOrEmpty(vfxKey))
            {
                return null;
            }

            TryGetCached(BuildAddress(vfxKey), out var prefab);
            return prefab;
        }

        /// <summary>Returns the cached prefab for the given VFX key, or returns false if not yet preloaded.</summary>
        public bool TryGetPrefab(string vfxKey, out GameObject prefab)
        {
            if (string.IsNullOrEmpty(vfxKey))
            {
                prefab = null;
                return false;
            }

            return TryGetCached(BuildAddress(vfxKey), out prefab);
        }
    }
}
