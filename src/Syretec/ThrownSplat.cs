using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// The throw's wreckage, nailed to whatever it hit. Two sprite layers, juice and squash,
    /// follow the shared ThrowSplatTimeline. The wreckage disappears when the timeline ends
    /// or when the surface it hangs on goes away.
    ///
    /// The object sits just off the surface, along its normal, and faces into it. The two
    /// sprite planes sit on top of each other.
    /// </summary>
    public sealed class ThrownSplat : MonoBehaviour
    {
        /// <summary>
        /// Pushes the splat off the surface along its normal so it does not z-fight with what it
        /// hit. Spawn also reuses it as the squared-length cutoff for the up vector.
        /// </summary>
        private const float SurfaceOffset = 0.01f;
        /// <summary>
        /// The squash plane sits this much nearer the viewer than the juice plane, so the two never
        /// share a depth.
        /// </summary>
        private const float LayerGap = 0.002f;
        /// <summary>
        /// Shared by every splat so each new one draws above the ones before it. Each splat claims
        /// two orders, and the counter wraps at 30000.
        /// </summary>
        private static int nextSortingOrder;

        private readonly List<SpriteRenderer> layers = new List<SpriteRenderer>();

        private IReadOnlyList<Sprite> juiceFrames;
        private IReadOnlyList<Sprite> squashFrames;
        private SpriteRenderer juice;
        private SpriteRenderer squash;
        private Transform anchor;
        private bool anchored;
        private float startedAt;

        /// <summary>Which drawing is on the wall right now.</summary>
        internal int Drawing { get; private set; }

        /// <summary>True once whatever we were hung on has been cleaned up.</summary>
        internal bool LostItsSurface => anchored && (anchor == null || !anchor.gameObject.activeInHierarchy);

        /// <summary>
        /// A zero-length normal falls back to world up, so the splat then faces straight down.
        /// </summary>
        public static ThrownSplat Spawn(Thrown item, Thrown.Hit hit, Vector3 viewForward)
        {
            Vector3 normal = hit.Normal.sqrMagnitude > 1e-6f ? hit.Normal.normalized : Vector3.up;
            // Projecting world up onto the surface fails on floors and ceilings. Fall back to
            // the view's forward, then to world forward.
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, normal);
            // A squared length under SurfaceOffset (0.01) means world up is within about 6 degrees
            // of the normal. LookRotation would twist unpredictably there.
            if (up.sqrMagnitude < SurfaceOffset) up = Vector3.ProjectOnPlane(viewForward, normal);
            if (up.sqrMagnitude < 1e-6f) up = Vector3.ProjectOnPlane(Vector3.forward, normal);

            GameObject go = new GameObject(item.name + " Splat") { layer = item.gameObject.layer };
            // LookRotation(-normal) points the object's forward into the surface, so the sprites
            // face back out toward the thrower.
            go.transform.SetPositionAndRotation(hit.Point + normal * SurfaceOffset, Quaternion.LookRotation(-normal, up));
            // Only the x of lossyScale is used, so a non-uniform item still gets a uniformly
            // scaled splat.
            go.transform.localScale = Vector3.one * item.transform.lossyScale.x;

            ThrownSplat splat = go.AddComponent<ThrownSplat>();
            // A hit with no collider leaves the splat unanchored. It then only ever expires
            // through the timeline, never through losing its surface.
            splat.Initialize(item.JuiceFrames, item.SquashFrames, hit.Collider != null ? hit.Collider.transform : null);
            Thrown.PlaySplatSound();
            return splat;
        }

        private void Initialize(IReadOnlyList<Sprite> juice, IReadOnlyList<Sprite> squash, Transform stuckTo)
        {
            juiceFrames = juice;
            squashFrames = squash;
            anchor = stuckTo;
            anchored = stuckTo != null;
            startedAt = Time.time;

            int baseOrder = nextSortingOrder;
            // Advances by two because juice takes baseOrder and squash takes baseOrder + 1. At
            // 30000 it wraps back to 0, and the newest splats can then sort under old ones still
            // on screen.
            nextSortingOrder = (nextSortingOrder + 2) % 30000;
            this.juice = AddLayer("Juice", baseOrder, 0f);
            this.squash = AddLayer("Squash", baseOrder + 1, LayerGap);

            // Runs once here so the first frame already has a sprite and an alpha, rather than
            // waiting for the first Update.
            Show(0f);
        }

        private SpriteRenderer AddLayer(string layerName, int sortingOrder, float depth)
        {
            GameObject go = new GameObject(layerName) { layer = gameObject.layer };
            go.transform.SetParent(transform, false);
            // Negative local z moves the layer toward the viewer, because the object's forward
            // points into the surface.
            go.transform.localPosition = new Vector3(0f, 0f, -depth);

            SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
            renderer.sortingOrder = sortingOrder;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            layers.Add(renderer);
            return renderer;
        }

        private void Update()
        {
            // Checked before the timeline so a splat whose anchor was destroyed or deactivated
            // vanishes on that frame.
            if (LostItsSurface)
            {
                Destroy(gameObject);
                return;
            }

            float elapsed = Time.time - startedAt;
            // Uses the same 3.5 s length that Show passes to AlphaAt. Keep the two values equal or
            // the fade and the removal drift apart.
            if (ThrowSplatTimeline.IsOver(elapsed, 3.5f))
            {
                Destroy(gameObject);
                return;
            }
            Show(elapsed);
        }

        private void Show(float elapsed)
        {
            Drawing = ThrowSplatTimeline.DrawingAt(elapsed);
            juice.sprite = ThrowSplatTimeline.FrameAt(juiceFrames, Drawing);
            squash.sprite = ThrowSplatTimeline.FrameAt(squashFrames, Drawing);

            Color tint = new Color(1f, 1f, 1f, ThrowSplatTimeline.AlphaAt(elapsed, 3.5f));
            // Every layer gets the same alpha, so juice and squash fade together.
            foreach (SpriteRenderer layer in layers) layer.color = tint;
        }
    }
}
