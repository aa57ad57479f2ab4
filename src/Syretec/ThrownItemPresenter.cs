using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Throws an item's visual, loaded by name through the given loader: the flying item's prefab key is
    /// <c>Throwables/{visual}</c>.
    ///
    /// While a grid world is present the throw goes through <see cref="GridThrow"/>; otherwise, or when that launch fails,
    /// through the screen overlay, which is built on the first such throw. The grid world is read through a resolver, so
    /// the presenter always sees the live answer.
    /// </summary>
    public sealed class ThrownItemPresenter
    {
        /// <summary>The folder of the throwable prefabs' keys.</summary>
        public const string PrefabFolder = "Throwables";

        /// <summary>
        /// The key of a visual's throwable prefab.
        /// </summary>
        public static string PrefabKey(string throwVisual) => PrefabFolder + "/" + throwVisual;

        /// <summary>
        /// The presentation stage a throw would go to now: the grid while a grid world is present, the screen otherwise.
        /// </summary>
        internal ThrowStage CurrentStage => gridWorld() != null
            ? ThrowStage.Grid
            : ThrowStage.Screen;

        private readonly Func<GridThrowWorld> gridWorld;
        private readonly Func<string, Task<GameObject>> loadPrefab;
        private readonly Func<ScreenThrowOverlay> createOverlay;
        private ScreenThrowOverlay overlay;

        /// <summary>
        /// Holds only prefabs that loaded and carry Thrown; a failed load leaves no entry, so the
        /// next throw asks again.
        /// </summary>
        private readonly Dictionary<string, GameObject> prefabs = new(StringComparer.Ordinal);
        /// <summary>
        /// Loads still running, keyed by visual; each entry removes itself when its load ends,
        /// success or not.
        /// </summary>
        private readonly Dictionary<string, Task> loads = new(StringComparer.Ordinal);

        /// <summary>
        /// <paramref name="gridWorld"/> answers where a throw stands while a board is shown; its absence is harmless.
        /// <paramref name="loadPrefab"/> loads a prefab by its key. <paramref name="createOverlay"/> builds the screen
        /// overlay, by default <see cref="ScreenThrowOverlay.Create"/>, and is called only on the first overlay throw.
        /// </summary>
        public ThrownItemPresenter(
            Func<GridThrowWorld> gridWorld,
            Func<string, Task<GameObject>> loadPrefab,
            Func<ScreenThrowOverlay> createOverlay = null)
        {
            // A missing resolver is treated as never having a grid world, so every throw goes to
            // the screen.
            this.gridWorld = gridWorld ?? (() => null);
            this.loadPrefab = loadPrefab ?? throw new ArgumentNullException(nameof(loadPrefab));
            this.createOverlay = createOverlay ?? ScreenThrowOverlay.Create;
        }

        /// <summary>The screen overlay, once a throw has built it.</summary>
        internal ScreenThrowOverlay Overlay => overlay;

        /// <summary>
        /// Loads the prefabs of upcoming visuals ahead of their throws. Awaiting it is optional.
        /// </summary>
        public Task PreloadAsync(IEnumerable<string> throwVisuals)
        {
            return throwVisuals == null
                ? Task.CompletedTask
                : Task.WhenAll(throwVisuals.Where(key => !string.IsNullOrEmpty(key)).Distinct(StringComparer.Ordinal).Select(Load).ToList());
        }

        /// <summary>Whether the visual's prefab is loaded and in hand.</summary>
        public bool HasPrefab(string throwVisual)
        {
            return !string.IsNullOrEmpty(throwVisual) && prefabs.TryGetValue(throwVisual, out GameObject prefab) && prefab != null;
        }

        /// <summary>
        /// Throws an instance of the visual's prefab. Returns false, so the item stays in hand, when there is no visual or
        /// its prefab is not loaded yet; a missing prefab is asked for again.
        /// </summary>
        public bool Present(string throwVisual, ThrowParams toss)
        {
            if (string.IsNullOrEmpty(throwVisual))
            {
                return false;
            }

            if (!HasPrefab(throwVisual))
            {
                // The preload has not finished or has failed: ask again.
                Load(throwVisual);
            }

            if (!HasPrefab(throwVisual))
            {
                Debug.LogWarning($"[{nameof(ThrownItemPresenter)}] The '{throwVisual}' prefab ({PrefabKey(throwVisual)}) is not in hand; the throw is refused and the item kept.");
                return false;
            }

            return Throw(prefabs[throwVisual], toss);
        }

        /// <summary>
        /// One load per visual at a time, however many requests arrive: preloads and throws all go through here, so two
        /// requests at once share one load.
        /// </summary>
        private Task Load(string throwVisual)
        {
            if (loads.TryGetValue(throwVisual, out Task existing))
            {
                return existing;
            }

            // The load's finally removes this entry, which is why a load already complete is not
            // stored.
            Task load = LoadAsync(throwVisual);
            // A load that finished synchronously has already removed itself; registering it would leave it in the map for good.
            if (!load.IsCompleted)
            {
                loads[throwVisual] = load;
            }
            return load;
        }

        private async Task LoadAsync(string throwVisual)
        {
            try
            {
                GameObject prefab = await loadPrefab(PrefabKey(throwVisual));
                // A prefab without Thrown is turned away here, so everything in the prefab map can
                // be thrown.
                if (prefab == null || prefab.GetComponent<Thrown>() == null)
                {
                    Debug.LogWarning($"[{nameof(ThrownItemPresenter)}] No throwable prefab for '{throwVisual}' ({PrefabKey(throwVisual)}); nothing can be thrown.");
                    return;
                }
                prefabs[throwVisual] = prefab;
            }
            catch (Exception exception)
            {
                // A failed load is logged and leaves nothing in the map, so the visual is tried
                // again on its next throw.
                Debug.LogException(exception);
            }
            finally
            {
                loads.Remove(throwVisual);
            }
        }

        /// <summary>
        /// Launches through <see cref="GridThrow"/> when a grid world is present, and through the screen overlay otherwise
        /// or when that launch fails, building the overlay if there is none.
        /// </summary>
        private bool Throw(GameObject prefab, ThrowParams toss)
        {
            GridThrowWorld world = gridWorld();
            // A null from the grid launch counts as a failure and falls through to the screen.
            if (world != null && GridThrow.Launch(prefab, world, toss) != null)
            {
                return true;
            }

            if (overlay == null)
            {
                // Built on the first screen throw only; a factory returning null makes that throw
                // and later ones fail.
                overlay = createOverlay();
            }
            return overlay != null && overlay.Throw(prefab, toss);
        }
    }
}
