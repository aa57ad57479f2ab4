using UnityEngine;

namespace Syretec.GameSelection
{
    /// <summary>
    /// The arithmetic of holding a box out to the player and turning it: a pose is a
    /// centre, a rotation and a scale in the scene's own space, so holding a box up
    /// in view is a change of its root transform, and putting it back is the reverse.
    /// </summary>
    public readonly struct PackBoxPose
    {
        public readonly Vector3 Center;
        public readonly Quaternion Rotation;
        public readonly float Scale;

        public PackBoxPose(Vector3 center, Quaternion rotation, float scale)
        {
            Center = center;
            Rotation = rotation;
            Scale = scale;
        }

        /// <summary>
        /// The pose the box is lifted to: its top turned to the camera, its centre at a viewport
        /// point, its size scaled.
        /// </summary>
        public static PackBoxPose Front(PackBoxPose rest, Camera camera, Vector2 viewport, float distance, float scale)
        {
            Transform cam = camera.transform;
            // LookRotation(up, -forward) points the box's forward at the camera's up and its up
            // back at the camera, and this is applied on top of the rest rotation.
            Quaternion rotation = Quaternion.LookRotation(cam.up, -cam.forward) * rest.Rotation;
            return new PackBoxPose(ViewportPoint(camera, viewport, distance), rotation, rest.Scale * scale);
        }

        /// <summary>The pose turned about the view's vertical axis.</summary>
        public static PackBoxPose TurnedOver(PackBoxPose held, Camera camera, float degrees)
        {
            // The turn is about the camera's up axis, so 180 degrees shows the box's other face
            // with no change to its centre.
            Quaternion roll = Quaternion.AngleAxis(degrees, camera.transform.up);
            return new PackBoxPose(held.Center, roll * held.Rotation, held.Scale);
        }

        /// <summary>The union bounds of the box's enabled mesh renderers (false if it has none).</summary>
        public static bool TryBounds(Transform box, out Bounds bounds)
        {
            bounds = default;
            bool any = false;
            // Inactive children are not included; disabled renderers are skipped below.
            MeshRenderer[] renderers = box.GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer r in renderers)
            {
                if (!r.enabled)
                    continue;
                // The first renderer seeds the bounds, because encapsulating into the default
                // bounds would pull the origin in.
                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else
                    bounds.Encapsulate(r.bounds);
            }
            return any;
        }

        /// <summary>
        /// A viewport point (x, y in [0, 1] from the bottom left) projected out to a distance along the view.
        /// </summary>
        public static Vector3 ViewportPoint(Camera camera, Vector2 viewport, float distance)
            => camera.ViewportToWorldPoint(new Vector3(viewport.x, viewport.y, distance));

        /// <summary>
        /// The root's world position at which the box's centre sits at this pose's point, with the
        /// root carrying this pose's rotation and scale.
        /// </summary>
        public Vector3 RootPosition(PackBoxPose rest, Vector3 restOffset)
            => Center - Rotation * Quaternion.Inverse(rest.Rotation) * restOffset * (Scale / rest.Scale);

        /// <summary>
        /// The prompts' canvas rotation, local to the held box's root.
        /// </summary>
        public static Quaternion BackCanvasLocalRotation(Quaternion restRootRotation)
            => Quaternion.Inverse(restRootRotation) * Quaternion.LookRotation(Vector3.up, Vector3.forward);
    }
}
