using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Addressables wrapper for prefabs: many instances can share one loaded prefab.
    /// </summary>
    public class AddressablePrefabService : SyretecAddressableService<GameObject>
    {
        /// <summary>
        /// Created lazily on first access and never reset, so the cache outlives scene loads until
        /// ReleaseAll is called.
        /// </summary>
        private static AddressablePrefabService _instance;

        public static AddressablePrefabService Instance => _instance ?? (_instance = new AddressablePrefabService());

        /// <summary>
        /// In-flight loads by address, so concurrent callers share one load instead of each
        /// starting their own; an entry stays after completion until Release or ReleaseAll.
        /// </summary>
        private readonly Dictionary<string, Task<GameObject>> _loadTasks =
            new Dictionary<string, Task<GameObject>>();

        /// <summary>
        /// At most one tracked singleton instance per address; an entry whose GameObject was
        /// destroyed elsewhere compares equal to null and is replaced on the next request.
        /// </summary>
        private readonly Dictionary<string, GameObject> _singletons = new Dictionary<string, GameObject>();

        public AddressablePrefabService()
        {
        }

        /// <summary>
        /// Lets a different loader be supplied in place of the default one.
        /// </summary>
        internal AddressablePrefabService(IAddressableLoader<GameObject> loader) : base(loader)
        {
        }

        /// <summary>
        /// Starts loading a prefab, or returns the load already running for that address. When the
        /// prefab is already cached the returned task completes at once with null; read the prefab
        /// from the cache afterwards.
        /// </summary>
        public Task<GameObject> LoadAsync(string address)
        {
            // A cache hit deliberately returns a null result, so callers must read the prefab
            // through TryGetCached rather than the task's value.
            if (TryGetCached(address, out _))
            {
                return Task.FromResult<GameObject>(null);
            }

            if (_loadTasks.TryGetValue(address, out Task<GameObject> existingLoad))
            {
                return existingLoad;
            }

            // The task is stored before it is awaited anywhere, so a second caller in the same
            // frame finds it and does not start a duplicate load.
            var task = LoadAndCacheAsync(address);
            _loadTasks[address] = task;
            return task;
        }

        /// <summary>
        /// Returns the existing singleton instance of this prefab if one is still alive, otherwise
        /// instantiates a fresh one under <paramref name="parent"/> (or at the root when none is given)
        /// and keeps it as the singleton.
        /// </summary>
        public async Task<GameObject> GetOrInstantiateAsync(string address, Transform parent = null)
        {
            if (_singletons.TryGetValue(address, out GameObject existing) && existing != null)
            {
                return existing;
            }

            // The awaited result is ignored: it is null on a cache hit, so the prefab is always
            // read from the cache afterwards.
            await LoadAsync(address);
            if (!TryGetCached(address, out GameObject prefab) || prefab == null)
            {
                Debug.LogError($"[AddressablePrefabService] Failed to load prefab at '{address}'.");
                return null;
            }

            // Checked again after the await, because another caller may have created the singleton
            // while this one was waiting on the load.
            if (_singletons.TryGetValue(address, out existing) && existing != null)
            {
                return existing;
            }

            GameObject instance = parent != null ? Object.Instantiate(prefab, parent) : Object.Instantiate(prefab);
            _singletons[address] = instance;
            return instance;
        }

        public async Task<GameObject> InstantiateAsync(string address, Transform parent = null)
        {
            await LoadAsync(address);
            if (!TryGetCached(address, out GameObject prefab) || prefab == null)
            {
                Debug.LogError($"[AddressablePrefabService] Failed to load prefab at '{address}'.");
                return null;
            }

            // Every call makes a new instance, and none of them is tracked as a singleton.
            return parent != null ? Object.Instantiate(prefab, parent) : Object.Instantiate(prefab);
        }

        public async Task<T> InstantiateAsync<T>(string address, Transform parent = null) where T : Component
        {
            GameObject instance = await InstantiateAsync(address, parent);
            if (instance == null)
            {
                return null;
            }

            T component = instance.GetComponent<T>();
            // On a missing component the instance is destroyed and null is returned, so the caller
            // never holds a half-valid object.
            if (component == null)
            {
                Debug.LogError($"[AddressablePrefabService] Prefab at '{address}' has no {typeof(T).Name} on its root.");
                Object.Destroy(instance);
            }

            return component;
        }

        public void Release(string address)
        {
            // Removes the in-flight task first, so a later LoadAsync starts a fresh load instead
            // of reusing a task for a released asset.
            _loadTasks.Remove(address);
            ReleaseOne(address);
        }

        internal bool Holds(string address)
        {
            return _loadTasks.ContainsKey(address) || TryGetCached(address, out _);
        }

        /// <summary>
        /// Destroys and forgets the singleton instance without releasing the prefab handle.
        /// </summary>
        public void DestroySingleton(string address)
        {
            // Only the instance is destroyed; the cached prefab stays loaded for further
            // instantiation.
            if (_singletons.Remove(address, out GameObject instance) && instance != null)
            {
                SyretecObjectUtil.DestroySafely(instance);
            }
        }

        public void ReleaseAll()
        {
            // Singletons are destroyed before the base releases the prefabs they were instantiated
            // from.
            foreach (KeyValuePair<string, GameObject> kvp in _singletons)
            {
                if (kvp.Value != null)
                {
                    SyretecObjectUtil.DestroySafely(kvp.Value);
                }
            }

            _singletons.Clear();
            _loadTasks.Clear();
            base.ReleaseAll();
        }
    }
}
