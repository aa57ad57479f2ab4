using System.Collections;
using Syretec.Quality;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Shows a small flock of chickens on the scene overlay layer for a random-event beat. The flock's art is
    /// loaded through Addressables and released together with the flock's view.
    /// </summary>
    public sealed class ChickenOverlay : ISceneOverlay
    {
        readonly ISceneOverlayHost host;
        readonly System.Random random;
        readonly IAddressableLoader<SceneOverlayArt> loader;
        ChickenFlockView flock;

        // Counts shows, so art that finishes loading after a later show or a clear began is not used.
        int shows;

        public ChickenOverlay(ISceneOverlayHost host, System.Random random = null, IAddressableLoader<SceneOverlayArt> loader = null)
        {
            this.host = host;
            this.random = random ?? new System.Random();
            this.loader = loader ?? new AddressablesLoader<SceneOverlayArt>();
        }

        public IEnumerator Show(RandomEventEffect effect)
        {
            // Clear bumps the show counter, so this show's number is the counter right after it.
            Clear();
            int show = shows;

            RectTransform layer = host.Layer;
            if (layer == null) yield break;

            IAddressableLoadHandle<SceneOverlayArt> art = loader.StartLoad(SceneOverlayArt.AddressOf(RandomEventOverlay.Chickens));
            while (!art.Task.IsCompleted) yield return null;
            // Art that loaded after a later Show or Clear is rejected, since shows no longer
            // equals this show's number.
            if (!SceneOverlayArt.Lands(art, RandomEventOverlay.Chickens, show == shows)) yield break;

            ChickenFlock simulation = new ChickenFlock(
                CountFor(effect.Count, GameQualityService.Profile), new ChickenYard(layer.rect.size), random);

            ChickenFlockView view = ChickenFlockView.Create(layer, new ChickenSheet(art.Result.Drawings), simulation);
            // The art handle is released when the view's GameObject is destroyed.
            AddressableReleaseOnDestroy.Bind(view.gameObject, art);
            flock = view;

            while (view != null && flock == view && !simulation.HasLanded) yield return null;
        }

        public void Clear()
        {
            shows++;
            // Leave lets the flock exit on its own rather than vanishing.
            if (flock != null) flock.Leave();
            flock = null;
        }

        /// <summary>How many birds to show, held to the quality tier's chicken budget.</summary>
        internal static int CountFor(int? requested, QualityTierProfile profile) =>
            Mathf.Clamp(requested ?? 1, 1, profile.ChickenBudget);
    }
}
