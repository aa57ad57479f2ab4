/*
 * Computes a fixed, repeatable path for the presentation die as a function of progress from 0 to
 * 1, with no physics or randomness. The constructor caches the camera pose, the die's vertices and
 * a rotation that turns the rolled face toward the camera; each Sample re-reads the camera
 * projection, picks one of four path segments, then moves the die until its projected vertex
 * bounds sit at the segment's target in the viewport. Positions come from the cached pose, so
 * moving the camera after construction is not followed.
 */
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Deterministic tumbling die for the presentation camera. The die bounces off the bottom, hops to
    /// the upper right, then to the upper left, and settles at the centre. Each sample fits the die's
    /// projected vertices inside the viewport.
    /// </summary>
    public sealed class RandomEventDieMotion
    {
        /// <summary>
        /// Progress points at which the die reaches each stop of its path.
        /// </summary>
        public const float BottomImpact = 0.22f;
        public const float RightImpact = 0.46f;
        public const float LeftImpact = 0.72f;

        /// <summary>
        /// Distance in front of the camera at which the die travels; the perspective view extents
        /// are measured at this plane.
        /// </summary>
        private const float Depth = 18f;
        /// <summary>
        /// Viewport fraction kept clear at every edge when placing the die's projected bounds.
        /// </summary>
        private const float Margin = 0.008f;

        private readonly Camera camera;
        private readonly Vector3 cameraPosition;
        private readonly Quaternion cameraRotation;
        private readonly Quaternion faceRotation;
        private readonly Vector3[] vertices;
        private readonly float radius;
        private float halfHeight;
        private float halfWidth;
        private bool orthographic;
        private float rollScale;

        public RandomEventDieMotion(Camera camera, D100MeshGenerator.Result geometry, int number)
        {
            this.camera = camera;
            cameraPosition = camera.transform.position;
            cameraRotation = camera.transform.rotation;
            vertices = geometry.Vertices;
            // Face index is number - 1 clamped to the face list, so out-of-range numbers show the
            // first or last face.
            D100MeshGenerator.Face face = geometry.Faces[Mathf.Clamp(number - 1, 0, geometry.Faces.Count - 1)];
            // Maps the face's normal to the camera-facing direction and its up to Vector3.up, so
            // with identity tumble that face looks straight at the camera, upright.
            faceRotation = Quaternion.LookRotation(Vector3.back, Vector3.up) * Quaternion.Inverse(Quaternion.LookRotation(face.Normal, face.Up));
            foreach (Vector3 vertex in vertices)
            {
                radius = Mathf.Max(radius, vertex.magnitude);
            }
        }

        private void RefreshProjection()
        {
            orthographic = camera.orthographic;
            // Half the visible height at the Depth plane: orthographic size directly, or Depth
            // times tan of half the field of view.
            halfHeight = orthographic ? camera.orthographicSize : Depth * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f);
            halfWidth = halfHeight * camera.aspect;
            float outerRadius = Mathf.Min(halfHeight * 0.94f, halfWidth * 0.94f);
            // Scales the die's bounding radius to 94% of the smaller half extent of the view.
            rollScale = outerRadius / radius;
            if (!orthographic)
            {
                // In perspective, shrinks the scale by sqrt(1 + r²/Depth²); with r = 3 that is
                // about 1.4% smaller.
                rollScale /= Mathf.Sqrt(1f + outerRadius * outerRadius / (Depth * Depth));
            }
        }

        public void Sample(float progress, out Vector3 position, out Quaternion rotation, out float scale)
        {
            RefreshProjection();
            float p = Mathf.Clamp01(progress);
            Vector2 target;
            Quaternion tumble;
            float bounce = 0f;
            // The tumble angles at each segment's end equal those at the next segment's start, as
            // in Euler(300, 115, 30) between the first two, so the rotation has no jumps; changing
            // one end means changing its neighbour.
            if (p < BottomImpact)
            {
                float t = p / BottomImpact;
                target = new Vector2(0.35f, 0f);
                // Extra height, in viewport heights, added after fitting: 1.45 at t = 0, so the
                // die starts above the view and falls to the bottom by t = 1.
                bounce = (1f - t * t) * 1.45f;
                tumble = Quaternion.Euler(300f * t, 25f + 90f * t, -25f + 55f * t);
            }
            else if (p < RightImpact)
            {
                float t = (p - BottomImpact) / (RightImpact - BottomImpact);
                target = Vector2.Lerp(new Vector2(0.35f, 0f), new Vector2(1f, 0.65f), t);
                tumble = Quaternion.Euler(300f + 210f * t, 115f - 170f * t, 30f - 190f * t);
            }
            else if (p < LeftImpact)
            {
                float t = (p - RightImpact) / (LeftImpact - RightImpact);
                target = Vector2.Lerp(new Vector2(1f, 0.65f), new Vector2(0f, 0.42f), t);
                tumble = Quaternion.Euler(510f - 240f * t, -55f + 220f * t, -160f + 330f * t);
            }
            else
            {
                float t = (p - LeftImpact) / (1f - LeftImpact);
                // Cubic ease-out: fast at first, stopping smoothly at the centre with the rolled
                // face squared to the camera.
                float settle = 1f - Mathf.Pow(1f - t, 3f);
                target = Vector2.Lerp(new Vector2(0f, 0.42f), new Vector2(0.5f, 0.5f), settle);
                tumble = Quaternion.Slerp(Quaternion.Euler(270f, 165f, 170f), Quaternion.identity, settle);
                // Small roll about the view axis, at most 9 degrees, over one and a half swings,
                // fading to zero at t = 1.
                tumble = Quaternion.Euler(0f, 0f, Mathf.Sin(t * Mathf.PI * 3f) * 9f * (1f - t)) * tumble;
            }

            // Shrinks the die smoothly to 82% of full size over the final segment.
            scale = rollScale * Mathf.Lerp(1f, 0.82f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(LeftImpact, 1f, p)));
            Quaternion orientation = tumble * faceRotation;
            Vector3 local = new Vector3(0f, 0f, Depth);
            // Target is a 0..1 position of the bounds' lower-left corner inside the space left
            // after the margin and the die's own size. Perspective makes the bounds depend on
            // position, so a fixed eight passes of measure-and-shift converge on it.
            for (int iteration = 0; iteration < 8; iteration++)
            {
                Rect bounds = ProjectBounds(local, orientation, scale);
                Vector2 desired = new Vector2(
                    Margin + target.x * (1f - 2f * Margin - bounds.width),
                    Margin + target.y * (1f - 2f * Margin - bounds.height));
                // A viewport fraction times the full view width (2 × halfWidth) gives the world
                // shift at the Depth plane.
                local.x += (desired.x - bounds.xMin) * 2f * halfWidth;
                local.y += (desired.y - bounds.yMin) * 2f * halfHeight;
            }
            local.y += bounce * 2f * halfHeight;
            position = cameraPosition + cameraRotation * local;
            rotation = cameraRotation * orientation;
        }

        private Rect ProjectBounds(Vector3 center, Quaternion rotation, float scale)
        {
            Vector2 minimum = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 maximum = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 vertex in vertices)
            {
                Vector3 point = center + rotation * vertex * scale;
                // Perspective scale is Depth over each vertex's own depth, so vertices nearer than
                // Depth project larger.
                float projection = orthographic ? 1f : Depth / point.z;
                Vector2 viewport = new Vector2(
                    0.5f + point.x * projection / (2f * halfWidth),
                    0.5f + point.y * projection / (2f * halfHeight));
                minimum = Vector2.Min(minimum, viewport);
                maximum = Vector2.Max(maximum, viewport);
            }
            return Rect.MinMaxRect(minimum.x, minimum.y, maximum.x, maximum.y);
        }
    }
}
