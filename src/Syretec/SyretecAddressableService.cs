using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Reusable async-loading front door for Addressable assets in a Syretec project. Subclasses define which asset(s) to preload and how to resolve a runtime key into an address; this class handles the load-once-cache-forever pattern and the WaitForCompletion-or-await dual entry points.
    /// ## Design notes
    ///
    /// Strong handles every loaded asset for the lifetime of the service (not weak references), cached per Addressable key. This keeps the async load path and the synchronous WaitForCompletion fallback fully symmetric: both go through the same "has this key already completed? return it : wait/resolve" logic.
    ///
    /// A load is registered per key as soon as it starts, so concurrent requests for the same key share one handle.
    /// </summary>
    public abstract class SyretecAddressableService<T> where T : Object
    {
        bool _isPreloaded;
        public bool IsPreloaded
        {
            get => _isPreloaded;
            protected set => _isPreloaded = value;
        }

        readonly IAddressableLoader<T> _loader;

        protected SyretecAddressableService() : this(new AddressablesLoader<T>())
        {
        }

        protected SyretecAddressableService(IAddressableLoader<T> loader)
        {
            _loader = loader;
        }

        readonly Dictionary<string, T> _cache = new Dictionary<string, T>();
        readonly Dictionary<string, IAddressableLoadHandle<T>> _handles = new Dictionary<string, IAddressableLoadHandle<T>>();

        /// <summary>Synchronous entry point: returns immediately if cached, otherwise waits for (or drives) the in-flight/new load, then caches and returns the result.</summary>
        protected T LoadAndCacheImmediate(string address)
        {
            return LoadAndCacheImmediate(address, out _);
        }

        /// <summary>Synchronous entry point that reports whether the Addressable key is absent. A key that exists and fails to load is still a content problem.</summary>
        protected T LoadAndCacheImmediate(string address, out bool addressHasNoAsset)
        {
            addressHasNoAsset = false;

            // A cached null is ignored and goes through a new load.
            if (TryGetCached(address, out T cached) && cached != null)
            {
                return cached;
            }

            var handle = GetOrStartLoad(address);

            // A null handle means the key does not exist, which is distinct from a key that exists
            // but fails to load.
            if (handle == null)
            {
                addressHasNoAsset = true;
                return default;
            }

            // Blocks the calling thread. Safe for the small bundle sizes this service targets; if a future caller needs to warm a huge resource set, keep that case on the async path instead.
            handle.WaitForCompletion();
            return FinalizeLoad(address, handle);
        }

        /// <summary>Async entry point: returns a cached hit immediately, otherwise awaits the in-flight/new load, then caches and returns the result.</summary>
        protected async Task<T> LoadAndCacheAsync(string address)
        {
            if (TryGetCached(address, out T cached) && cached != null)
            {
                return cached;
            }

            var handle = GetOrStartLoad(address);

            if (handle == null)
            {
                return default;
            }

            try
            {
                // Awaiting a shared handle lets several callers finish on the same load;
                // FinalizeLoad runs once per caller and writes the same result.
                await handle.Task;
            }
            // The key turned out to be invalid while loading - return null and release.
            catch (UnityEngine.AddressableAssets.InvalidKeyException)
            {
                ReleaseInFlight(address, handle);
                return default;
            }

            return FinalizeLoad(address, handle);
        }

        /// <summary>Starts a new load for an address, or reuses the one already in flight. Returns null if the key can never resolve, so callers do not hold (or wait on) a handle whose load is doomed to fail.</summary>
        IAddressableLoadHandle<T> GetOrStartLoad(string address)
        {
            // An existing handle is returned even if it has already finished, so concurrent and
            // later callers share it until it is released.
            if (_handles.TryGetValue(address, out var existing))
            {
                return existing;
            }

            // Key existence is checked before a handle is registered, so a missing key never
            // leaves an entry in _handles.
            if (!_loader.KeyExists(address))
            {
                return null;
            }

            var handle = _loader.StartLoad(address);
            _handles[address] = handle;
            return handle;
        }

        /// <summary>Completes a finished load: populates the cache on success, or releases its bookkeeping if the load failed or was abandoned while we waited.</summary>
        T FinalizeLoad(string address, IAddressableLoadHandle<T> handle)
        {
            // If ReleaseOne or ReleaseAll removed or replaced the handle during the wait, the
            // result is dropped and not cached.
            if (!_handles.TryGetValue(address, out var current) || !ReferenceEquals(current, handle))
            {
                return default; // abandoned mid-flight
            }

            if (!handle.Succeeded || handle.Result == null)
            {
                ReleaseInFlight(address, handle);
                return default;
            }

            // The handle stays in _handles after success; it is released only by ReleaseOne or
            // ReleaseAll.
            _cache[address] = handle.Result;
            return handle.Result;
        }

        /// <summary>Drops a handle only if it is still the current one for this address. A stale load can complete after its key was released, and releasing a stale handle would poison the key for the next load that started a fresh one.</summary>
        void ReleaseInFlight(string address, IAddressableLoadHandle<T> handle)
        {
            if (_handles.TryGetValue(address, out var current) && ReferenceEquals(current, handle))
            {
                _handles.Remove(address);
                handle.Release();
            }
        }

        /// <summary>Convenience wrapper that loads and caches every supplied address in parallel and awaits all of them. Useful for a subclass's PreloadAsync implementation.</summary>
        protected async Task LoadAndCacheAllAsync(IEnumerable<string> addresses)
        {
            // One failure other than an invalid key faults Task.WhenAll, although the remaining
            // loads still finish and cache.
            var tasks = new List<Task>();
            foreach (var address in addresses)
            {
                tasks.Add(LoadAndCacheAsync(address));
            }

            await Task.WhenAll(tasks);
        }

        /// <summary>Cached-result lookup for a subclass that wants to short-circuit an extra async hop (e.g. a Get that should be usable synchronously after preload). Returns true and the cached asset if the key has completed before.</summary>
        protected bool TryGetCached(string address, out T asset)
        {
            // Can return true with a null asset; callers here recheck for null.
            return _cache.TryGetValue(address, out asset);
        }

        /// <summary>Releases one address's handle only. Useful for narrow cases; most callers want ReleaseAll() at a broader lifecycle boundary.</summary>
        protected void ReleaseOne(string address)
        {
            // Release follows removal, so a load awaiting this handle sees it as abandoned in
            // FinalizeLoad.
            if (_handles.Remove(address, out var handle))
            {
                handle.Release();
            }

            _cache.Remove(address);
        }

        /// <summary>Releases every handle this service has ever loaded and clears the cache so a subsequent GetX call starts fresh. Only call this at a genuine lifecycle boundary where no other reference to the previously returned assets is still in use: with strong caching, releasing an unreferenced asset is what actually lets it be unloaded from memory.</summary>
        public virtual void ReleaseAll()
        {
            foreach (var handle in _handles.Values)
            {
                handle.Release();
            }

            _handles.Clear();
            _cache.Clear();
            // Subclasses that track IsPreloaded will preload again after this.
            IsPreloaded = false;
        }
    }
}
