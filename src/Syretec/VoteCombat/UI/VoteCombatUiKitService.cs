using Syretec.VoteCombat.Data;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// Caches <see cref="VoteCombatUiKit"/> so combat presentation never blocks on an asset
    /// load. Preload once on a loading screen; until then <see cref="GetOrLoadImmediate"/>
    /// resolves synchronously.
    /// </summary>
    public sealed class VoteCombatUiKitService : SyretecAddressableService<VoteCombatUiKit>
    {
        private const string KitAddress = "Assets/MelsaVik/Addressable Groups/UIPrefabs/VoteCombatUiKit.asset";

        private static VoteCombatUiKitService instance;
        /// <summary>
        /// Lazily created on first access and not thread-safe; callers on the Unity main thread
        /// share one instance.
        /// </summary>
        public static VoteCombatUiKitService Instance => instance ?? (instance = new VoteCombatUiKitService());

        public VoteCombatUiKitService()
        {
        }

        public VoteCombatUiKitService(IAddressableLoader<VoteCombatUiKit> loader) : base(loader)
        {
        }

        /// <summary>Cached kit, or null before the first load resolves.</summary>
        public VoteCombatUiKit Cached =>
            TryGetCached(KitAddress, out var kit) ? kit : null;

        /// <summary>Preload so <see cref="Cached"/> is non-null for the in-game flow.</summary>
        public async System.Threading.Tasks.Task<VoteCombatUiKit> PreloadAsync()
        {
            var kit = await LoadAndCacheAsync(KitAddress);
            // A failed or null load leaves IsPreloaded false, so callers can still fall back to
            // GetOrLoadImmediate.
            IsPreloaded = kit != null;
            return kit;
        }

        /// <summary>
        /// The cached kit, or a synchronous resolve as fallback.
        /// </summary>
        public VoteCombatUiKit GetOrLoadImmediate()
        {
            // Reading Cached first keeps the synchronous load off the hot path once the kit has
            // been preloaded.
            var cached = Cached;
            return cached != null
                ? cached
                : LoadAndCacheImmediate(KitAddress);
        }
    }
}
