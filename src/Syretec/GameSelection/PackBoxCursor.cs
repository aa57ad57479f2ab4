using UnityEngine;

using Syretec.HostUi;

namespace Syretec.GameSelection
{
    /// <summary>
    /// The little hand cursor at a box held up for choosing: a world-space quad
    /// laid by the box's left edge, its tip over the frame, nudging toward the
    /// box and back.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PackBoxCursor : MonoBehaviour
    {
        /// <summary>The camera the boxes are held up to.</summary>
        [SerializeField] private Camera viewCamera;

        /// <summary>The arrow's height, as a share of the screen's height.</summary>
        [Tooltip("The arrow's height, as a share of the screen's height.")]
        [SerializeField, Min(0f)] private float height = 0.09f;
        /// <summary>The arrow art's width over its height (BoxCursorArrow: 494 x 402 px).</summary>
        [Tooltip("The arrow art's width over its height (BoxCursorArrow: 494 x 402 px).")]
        [SerializeField, Min(0.1f)] private float aspect = 1.2288557f;
        /// <summary>The share of the texture the arrow fills across and down (494 x 402 of its 512 px canvas).</summary>
        [Tooltip("The share of the texture the arrow fills across and down (494 x 402 of its 512 px canvas).")]
        [SerializeField] private Vector2 artFill = new Vector2(494f / 512f, 402f / 512f);
        /// <summary>How far the tip reaches over the box's left edge, as a share of the screen's height (the boxes fill the screen, so the arrow sits on the frame).</summary>
        [Tooltip("How far the tip reaches over the box's left edge, as a share of the screen's height (the boxes fill the screen, so the arrow sits on the frame).")]
        [SerializeField] private float overlap = 0.03f;

        /// <summary>How far it nudges toward the box and back, as a share of its own width (the kit's 4 px on 64).</summary>
        [Tooltip("How far it nudges toward the box and back, as a share of its own width (the kit's 4 px on 64).")]
        [SerializeField, Min(0f)] private float bob = 0.0625f;
        /// <summary>The nudge's rate, in hertz.</summary>
        [SerializeField, Min(0f)] private float bobHz = 1.2f;

        /// <summary>How far in front of the box (world units toward the camera) it is drawn, so it stays over the box's frame.</summary>
        [Tooltip("How far in front of the box (world units toward the camera) it is drawn, so it stays over the box's frame.")]
        [SerializeField, Min(0f)] private float lift = 2f;

        /// <summary>The least gap between the arrow's tail and the screen's left edge, as a share of the screen's width: by a box near that edge the tip reaches further over the box instead.</summary>
        [Tooltip("The least gap between the arrow's tail and the screen's left edge, as a share of the screen's width: by a box near that edge the tip reaches further over the box instead.")]
        [SerializeField, Min(0f)] private float screenMargin = 0.012f;

        /// <summary>The pointed-at box.</summary>
        public Transform Box => box;

        /// <summary>
        /// Null until PointAt runs; while null, LateUpdate leaves the cursor where it was.
        /// </summary>
        Transform box;
        /// <summary>
        /// The cursor's centre with no nudge, set by PointAt; the bob swings about it.
        /// </summary>
        Vector3 rest;
        /// <summary>
        /// The arrow's world width; the bob's reach in world units is bob times this.
        /// </summary>
        float width;

        /// <summary>Points at one of the boxes' world-space transforms.</summary>
        public void PointAt(Transform target)
        {
            // Kept even when the layout below is skipped, so Box always reports the last target
            // asked for.
            box = target;
            if (target == null || viewCamera == null
                || !PackBoxPose.TryBounds(target, out Bounds bounds))
                return;
            Camera view = viewCamera;
            // The box's bounds in viewport space, taken from all eight corners so a rotated or
            // perspective box is fully covered.
            Rect shadow = ViewportRect(view, bounds);
            // The view's visible height in world units at the box's depth: fixed for orthographic,
            // 2·d·tan(fov/2) for perspective.
            float viewH = view.orthographic
                ? 2f * view.orthographicSize
                : 2f * Distance(view, bounds.center) * Mathf.Tan(0.5f * view.fieldOfView * Mathf.Deg2Rad);
            // For example, height 0.09 of a 10-unit-tall view gives an arrow 0.9 units high and
            // 0.9 × 1.2288557 ≈ 1.106 wide.
            float h = height * viewH;
            width = h * aspect;
            Transform t = transform;
            t.rotation = view.transform.rotation;
            // The quad is scaled past the arrow's size because the art fills only part of its
            // texture, so the drawn arrow comes out at h by width.
            t.localScale = new Vector3(width / artFill.x, h / artFill.y, 1f);

            // The overlap is a share of the screen's height; dividing by the aspect turns it into
            // viewport x, e.g. 0.03 / (16/9) ≈ 0.0169.
            float graze = overlap / view.aspect; // the tip's overlap in viewport x
            // The arrow's full width plus a bob each side, in viewport x, so the tail stays at
            // least screenMargin in from the edge at the bob's far end.
            float nudge = width * (1f + 2f * bob) / (viewH * view.aspect);
            // The tip normally grazes the box's left edge; near the screen's edge the margin wins
            // and the tip reaches further over the box.
            float x = Mathf.Max(shadow.xMin + graze, screenMargin + nudge);
            Vector3 spot = view.ViewportToWorldPoint(
                new Vector3(x, shadow.center.y, Distance(view, bounds.center) - lift));
            // The tip is the quad's right edge at spot, so the centre sits half a width plus one
            // bob to its left; at nudge +1 the tip is back at spot.
            rest = spot - view.transform.right * (width / 2f + bob * width);
            Place(0f);
        }

        void LateUpdate()
        {
            if (box == null)
                return;
            // Uses unscaled time so the bob keeps moving while the game's time scale is zero; with
            // motion turned off it holds at rest.
            float nudge = HostUiMotion.Enabled
                ? Mathf.Sin(2f * Mathf.PI * bobHz * Time.unscaledTime)
                : 0f;
            Place(nudge);
        }

        void Place(float nudge)
        {
            Vector3 dir = viewCamera != null ? viewCamera.transform.right : Vector3.right;
            transform.position = rest + dir * (bob * width * nudge);
        }

        /// <summary>
        /// The depth along the camera's forward axis, which is the z that ViewportToWorldPoint
        /// expects; this is not the straight-line distance.
        /// </summary>
        static float Distance(Camera view, Vector3 point)
        {
            Transform t = view.transform;
            return Vector3.Dot(point - t.position, t.forward);
        }

        static Rect ViewportRect(Camera view, Bounds bounds)
        {
            // Starting from the extreme values, the first corner sets both min and max.
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            Vector3 c = bounds.center, e = bounds.extents;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, which visits all eight
                // corners.
                Vector3 corner = c + Vector3.Scale(e, new Vector3(
                    (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                Vector3 v = view.WorldToViewportPoint(corner);
                min = Vector2.Min(min, v);
                max = Vector2.Max(max, v);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }
}
