using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Keeps the prompt's page clear of the rigs standing under it. Each frame it measures the page's bottom edge and
    /// the tallest rig's drawn top in the row's parent space. It then moves the row down by the clearance that needs.
    /// The move is smoothed unless motion is reduced. When disabled, the row goes back to its rest position.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class StageHeadroom : MonoBehaviour
    {
        /// <summary>Seconds for the move to arrive.</summary>
        public const float SmoothSeconds = 0.12f;

        [Tooltip("The prompt's page (its container, sized to the page: its rect's bottom is the page's ink).")]
        [SerializeField]
        private RectTransform banner;

        private readonly List<SkeletonGraphic> rigs = new List<SkeletonGraphic>();
        private readonly List<bool> effects = new List<bool>();
        private readonly Vector3[] corners = new Vector3[4];
        private RectTransform row;
        private Vector2 rest;
        private float target;
        private float speed;

        /// <summary>The offset currently applied to the row.</summary>
        public float Drop { get; private set; }

        private void Awake()
        {
            row = (RectTransform) transform;
            rest = row.anchoredPosition;
        }

        private void OnDisable()
        {
            // Zeroing the target and the SmoothDamp speed too means the next enable starts from
            // rest with no leftover velocity.
            Drop = target = speed = 0f;
            if (row != null)
            {
                // Back at rest, so a later open settles from there.
                row.anchoredPosition = rest;
            }
        }

        private void LateUpdate()
        {
            // Positions are measured in the row's parent space, because the row itself moves by
            // Drop and would shift its own frame.
            var space = row.parent;
            if (space == null)
            {
                return;
            }

            var bannerBottom = BannerBottom(space);
            // Rigs are only measured while a page is active; without a page the wanted drop is
            // zero anyway.
            var highestTop = bannerBottom.HasValue ? HighestRestingTop(space) : (float?) null;
            target = StageHeadroomPlan.Drop(bannerBottom, highestTop, target);
            if (HostUi.HostUiMotion.Enabled)
            {
                Drop = Mathf.SmoothDamp(Drop, target, ref speed, SmoothSeconds);
                // Snaps within 0.05 so SmoothDamp's slow tail does not rewrite anchoredPosition
                // every frame.
                if (Mathf.Abs(Drop - target) < 0.05f)
                {
                    Drop = target;
                }
            }
            else
            {
                // Reduced motion: the page stands where the clearance puts it, in the one frame.
                Drop = target;
                speed = 0f;
            }
            var want = rest + Vector2.down * Drop;
            // Writes only on change, so an idle row does not dirty the layout each frame.
            if (row.anchoredPosition != want)
            {
                row.anchoredPosition = want;
            }
        }

        private float? BannerBottom(Transform space)
        {
            if (banner == null || !banner.gameObject.activeInHierarchy)
            {
                return null;
            }

            banner.GetWorldCorners(corners);
            // Corner 0 of GetWorldCorners is bottom-left, so its y is the page's bottom edge.
            return space.InverseTransformPoint(corners[0]).y;
        }

        private float? HighestRestingTop(Transform space)
        {
            // Includes only active rigs (includeInactive false) and reuses the list to avoid
            // allocating per frame.
            GetComponentsInChildren(false, rigs);
            float? top = null;
            foreach (var rig in rigs)
            {
                Rect bounds;
                if (!PaperStandeeSilhouette.TryDrawnBoundsIn(rig, space, effects, out bounds))
                {
                    continue;
                }

                // Rigs are children of the row and moved down by Drop with it; adding Drop back
                // gives where they stand at rest, so the drop does not feed on itself.
                var resting = bounds.yMax + Drop;
                top = top.HasValue ? Mathf.Max(top.Value, resting) : resting;
            }

            return top;
        }
    }

    /// <summary>
    /// The page's headroom as pure arithmetic, with no scene in it.
    /// </summary>
    public static class StageHeadroomPlan
    {
        /// <summary>
        /// The gap kept between the page's bottom edge and the tallest rig's top.
        /// </summary>
        public const float Clearance = 24f;

        /// <summary>
        /// The dead band, in points. An offset that is at most this far past the wanted one is kept, so the page does
        /// not chase the last point.
        /// </summary>
        public const float Slack = 8f;

        /// <summary>
        /// The furthest the page is ever moved down.
        /// </summary>
        public const float MaxDrop = 260f;

        /// <param name="bannerBottom">Where the page's bottom edge now is, in the space the rigs are laid out in; null while there is no page this should answer for.</param>
        /// <param name="highestTop">The top of the tallest rig's resting drawn bounds plus the current offset; null when no rig draws at all.</param>
        /// <param name="current">The offset as it is now - the dead band holds what already fits rather than chasing the last pixel.</param>
        /// <returns>The offset (>= 0) the page should carry.</returns>
        public static float Drop(float? bannerBottom, float? highestTop, float current)
        {
            if (!bannerBottom.HasValue || !highestTop.HasValue)
            {
                return 0f;
            }

            // Example: rig top at 100, page bottom at 110: 100 + 24 - 110 = 14 points down. Never
            // more than 260.
            var wanted = Mathf.Clamp(highestTop.Value + Clearance - bannerBottom.Value, 0f, MaxDrop);
            if (wanted <= 0f)
            {
                return 0f;
            }

            // Example: wanted 14, current 20 is kept since 20 - 14 <= 8; current 10 is too low and
            // becomes 14.
            return current >= wanted && current - wanted <= Slack ? current : wanted;
        }
    }
}
