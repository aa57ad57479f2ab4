using UnityEngine;
using Spine.Unity;

namespace Syretec
{
    /// <summary>Paints a tint onto a rig's skeleton colour, and paints it again after every
    /// rebuild of the renderer.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SkeletonRenderer))]
    public sealed class SkeletonTint : MonoBehaviour
    {
        [SerializeField] private Color tint = Color.white;

        private SkeletonRenderer subscribed;

        public void Configure(Color tint)
        {
            this.tint = tint;
            // A subscription is made only while the component is active; OnEnable subscribes again
            // otherwise.
            if (isActiveAndEnabled)
                Subscribe();
            Apply();
        }

        private void OnEnable()
        {
            Subscribe();
            Apply();
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        private void Subscribe()
        {
            // Unsubscribing first keeps a repeated Subscribe from adding the handler twice.
            Unsubscribe();
            subscribed = GetComponent<SkeletonRenderer>();
            // The renderer is built before subscribing, so Skeleton exists and the first Apply can
            // paint it.
            subscribed.Initialize(false, true);
            subscribed.OnRebuild += HandleRebuild;
        }

        private void Unsubscribe()
        {
            if (subscribed != null)
                subscribed.OnRebuild -= HandleRebuild;
            subscribed = null;
        }

        private void HandleRebuild(SkeletonRenderer rig)
        {
            Apply();
        }

        /// Set AFTER the rebuild: a rebuild initializes the skeleton and resets its colour, so
        /// painting on OnEnable alone would lose the tint to any later rebuild.
        private void Apply()
        {
            var skeleton = GetComponent<SkeletonRenderer>().Skeleton;
            if (skeleton == null)
                return;
            skeleton.SetColor(tint);
        }
    }
}
