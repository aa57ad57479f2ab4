/*
 * Builds a 100-face die on its GameObject and plays a scripted roll that always comes to rest on a
 * chosen number. Build must run once before any other public method, because every other method
 * reads the generated geometry. DropAndRoll samples RandomEventDieMotion each frame through
 * ApplyPose, which also places the shadow. It fires the impact, heartbeat and settle callbacks at
 * fixed points of the roll. The roll camera is kept so that LateUpdate can refresh the feed and
 * OnDestroy can restore the camera settings the roll changed.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Syretec
{
    public class MysticalD100Die : MonoBehaviour
    {
        public const float DefaultInradius = 2.4f;

        [SerializeField] private Color bodyColor = new Color(1.0f, 0.98f, 0.94f);

        [Tooltip("Ivory, bronze and engraving material for the beveled panels.")]
        [SerializeField] private Material bodyMaterialTemplate;
        [SerializeField] private Material shadowMaterialTemplate;
        [SerializeField] private Material outlineMaterialTemplate;
        [SerializeField] private Material feedResolveMaterial;

        /// <summary>
        /// Stays null until Build, and Build uses it to refuse a second call.
        /// </summary>
        private D100MeshGenerator.Result geometry;
        /// <summary>
        /// The meshes and the material instance are created here and destroyed in OnDestroy.
        /// </summary>
        private Mesh ownedMesh;
        private Mesh ownedOutlineMesh;
        private Material ownedMaterial;
        private GameObject shadow;
        private Camera activeCamera;
        /// <summary>
        /// The largest distance of any unscaled vertex from the mesh origin, which sets the
        /// shadow's size.
        /// </summary>
        private float visualRadius;
        private Color cameraBackground;
        private CameraClearFlags cameraClearFlags;
        /// <summary>
        /// Set once, when the camera's background is first replaced. It keeps later rolls from
        /// overwriting the saved values with Color.clear, and it tells OnDestroy whether to restore
        /// them.
        /// </summary>
        private bool restoreCameraBackground;
        private RandomEventDieFeed presentationFeed;

        public void Build(int faceCount, int layer, float inradius = DefaultInradius)
        {
            if (geometry != null)
                throw new InvalidOperationException("The die has already been built.");
            gameObject.layer = layer;
            // A mystical event die is always a proper D100.
            if (faceCount != 100)
                throw new ArgumentOutOfRangeException(nameof(faceCount), "The mystical event die has exactly 100 faces.");
            // visualRadius starts at 0, so it ends as the largest vertex magnitude.
            geometry = BeveledD100MeshGenerator.Generate(inradius);
            foreach (Vector3 vector in geometry.Vertices)
                visualRadius = Mathf.Max(visualRadius, vector.magnitude);

            ownedMesh = BeveledD100MeshGenerator.BuildMesh(geometry, bodyColor);
            gameObject.AddComponent<MeshFilter>().sharedMesh = ownedMesh;
            MeshRenderer body = gameObject.AddComponent<MeshRenderer>();
            // The template is copied so that SetResult's _ResultFace writes affect only this die.
            // With no template, ownedMaterial stays null and SetResult does nothing.
            if (bodyMaterialTemplate != null)
            {
                ownedMaterial = new Material(bodyMaterialTemplate) { name = "Mystical event die (instance)" };
                body.sharedMaterial = ownedMaterial;
            }

            if (shadowMaterialTemplate != null)
            {
                shadow = GameObject.CreatePrimitive(PrimitiveType.Quad);
                shadow.name = "Soft shadow over the board";
                shadow.layer = layer;
                shadow.transform.SetParent(transform, false);
                // The primitive quad comes with a collider, which the shadow plane does not need.
                Destroy(shadow.GetComponent<Collider>());
                MeshRenderer shadowRenderer = shadow.GetComponent<MeshRenderer>();
                shadowRenderer.sharedMaterial = shadowMaterialTemplate;
                shadowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                shadowRenderer.receiveShadows = false;
                // Stays hidden until UpdateShadow sees a scale above 0.001.
                shadow.SetActive(false);
            }

            if (outlineMaterialTemplate != null)
            {
                GameObject outline = new GameObject("Painted silhouette", typeof(MeshFilter), typeof(MeshRenderer)) { layer = layer };
                outline.transform.SetParent(transform, false);
                // The 1.002 scale puts the silhouette just outside the body's surface.
                outline.transform.localScale = Vector3.one * 1.002f;
                ownedOutlineMesh = geometry.ToMesh("D100 silhouette hull");
                outline.GetComponent<MeshFilter>().sharedMesh = ownedOutlineMesh;
                MeshRenderer renderer = outline.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = outlineMaterialTemplate;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }

        /// <summary>Rolls the die with three contacts, then settles it on the given number's face.</summary>
        public IEnumerator DropAndRoll(
            int number,
            float rollSeconds,
            Action onFirstImpact,
            Action onSettled,
            Action onHeartbeat = null,
            float heartbeatIntervalSeconds = 1.0f,
            Camera rollCamera = null,
            Action onSideImpact = null)
        {
            if (rollCamera == null) throw new ArgumentNullException(nameof(rollCamera));
            activeCamera = rollCamera;
            // The feed is created at most once, and only for a camera that renders to a texture
            // when a resolve material is set.
            if (presentationFeed == null && rollCamera.targetTexture != null && feedResolveMaterial != null)
                presentationFeed = new RandomEventDieFeed(rollCamera, feedResolveMaterial);
            if (!restoreCameraBackground && shadow != null && rollCamera.targetTexture != null && rollCamera.backgroundColor.a < 0.001f)
            {
                cameraBackground = rollCamera.backgroundColor;
                cameraClearFlags = rollCamera.clearFlags;
                restoreCameraBackground = true;
                rollCamera.backgroundColor = Color.clear;
                rollCamera.clearFlags = CameraClearFlags.SolidColor;
            }
            // Passing false writes -1, so no face is highlighted while the die tumbles.
            SetResult(number, false);
            // Detaching while keeping the world pose lets the motion's poses apply directly.
            transform.SetParent(null, true);
            RandomEventDieMotion motion = new RandomEventDieMotion(rollCamera, geometry, number);
            // The 0.1 floor keeps elapsed / duration finite.
            float duration = Mathf.Max(0.1f, rollSeconds);
            float elapsed = 0f;
            float nextHeartbeat = 0f;
            int impact = 0;
            float[] contacts = { 0.22f, 0.46f, 0.72f };
            while (elapsed < duration)
            {
                float progress = elapsed / duration;
                bool contacted = false;
                // Fires each contact exactly once and in order, catching up when one frame skips
                // several. If progress jumps from 0.20 to 0.50, both 0.22 and 0.46 fire here, and
                // the pose left in place is the 0.46 one.
                while (impact < contacts.Length && progress >= contacts[impact])
                {
                    ApplyPose(motion, contacts[impact]);
                    if (impact == 0) onFirstImpact?.Invoke();
                    else onSideImpact?.Invoke();
                    impact++;
                    contacted = true;
                }
                // On a contact frame the pose stays at the exact contact progress, not the current
                // one.
                if (!contacted) ApplyPose(motion, progress);
                PlayDueHeartbeats(elapsed, ref nextHeartbeat, duration, heartbeatIntervalSeconds, onHeartbeat);
                yield return null;
                // The clamp makes the loop exit with elapsed == duration, so progress 1 is never
                // seen inside it.
                elapsed = Mathf.Min(duration, elapsed + Time.deltaTime);
            }

            // Covers contacts the loop left out. If the last frame jumps from progress 0.70 to
            // 1.0, the loop exits before reaching 0.72, and that impact fires here.
            while (impact < contacts.Length)
            {
                ApplyPose(motion, contacts[impact]);
                if (impact == 0) onFirstImpact?.Invoke();
                else onSideImpact?.Invoke();
                impact++;
            }
            // nextHeartbeat must be below duration, so no beat lands exactly at the end.
            PlayDueHeartbeats(duration, ref nextHeartbeat, duration, heartbeatIntervalSeconds, onHeartbeat);
            ApplyPose(motion, 1f);
            SetResult(number);
            onSettled?.Invoke();
        }

        private void ApplyPose(RandomEventDieMotion motion, float progress)
        {
            motion.Sample(progress, out Vector3 position, out Quaternion rotation, out float scale);
            transform.SetPositionAndRotation(position, rotation);
            transform.localScale = Vector3.one * scale;
            UpdateShadow(scale);
        }

        private void UpdateShadow(float scale)
        {
            if (shadow == null || activeCamera == null) return;
            shadow.SetActive(scale > 0.001f);
            if (scale <= 0.001f) return;
            Transform camera = activeCamera.transform;
            float radius = visualRadius * scale;
            // The depth along the view direction is floored at 1, which keeps the scale below
            // finite when the die is near or behind the camera.
            float distance = Mathf.Max(1.0f, Vector3.Dot(transform.position - camera.position, camera.forward));
            // The shadow sits one radius behind the die, offset 0.13 radii right and 0.16 radii
            // down, and faces the same way as the camera.
            shadow.transform.SetPositionAndRotation(
                transform.position + camera.forward * radius + (camera.right * 0.13f - camera.up * 0.16f) * radius,
                camera.rotation);
            // The quad is a child of the die, so the die's scale multiplies this value. With
            // visualRadius 2.6, radius 2.6 and distance 10, the local scale is 2.6 × 2.3 × 12.6 /
            // 10 ≈ 7.53.
            shadow.transform.localScale = Vector3.one * (visualRadius * 2.3f * (distance + radius) / distance);
        }

        private void SetResult(int number, bool highlight = true)
        {
            if (ownedMaterial != null)
                ownedMaterial.SetFloat("_ResultFace", highlight ? Mathf.Clamp(number - 1, 0, geometry.Faces.Count - 1) : -1f);
        }

        /// <summary>Fires every <paramref name="interval"/> seconds until <paramref name="rollSeconds"/>.</summary>
        private static void PlayDueHeartbeats(float elapsed, ref float nextHeartbeat, float rollSeconds, float interval, Action onHeartbeat)
        {
            // A non-positive interval returns here; without this check the loop below would never
            // advance.
            if (onHeartbeat == null || interval <= 0f) return;
            // nextHeartbeat starts at 0, so the first beat fires at once. With an interval of 1.1
            // s and a 2.5 s roll, beats fire at 0, 1.1 and 2.2 s.
            while (nextHeartbeat < rollSeconds && elapsed >= nextHeartbeat)
            {
                onHeartbeat();
                nextHeartbeat += interval;
            }
        }

        public Quaternion SettleRotationFor(int number)
        {
            D100MeshGenerator.Face face = geometry.Faces[Mathf.Clamp(number - 1, 0, geometry.Faces.Count - 1)];
            // The inverse of the look rotation turns the face's normal to world up and its Up
            // vector to world forward (+Z).
            return Quaternion.Inverse(Quaternion.LookRotation(face.Up, face.Normal));
        }

        public void SnapToFace(int number, Vector3 restCenter)
        {
            SetResult(number);
            transform.position = restCenter;
            // Jumps straight to the rest pose with the face highlighted, with no animation.
            transform.rotation = SettleRotationFor(number);
        }

        private void OnDestroy()
        {
            presentationFeed?.Dispose();
            if (ownedMesh != null) Destroy(ownedMesh);
            if (ownedOutlineMesh != null) Destroy(ownedOutlineMesh);
            if (ownedMaterial != null) Destroy(ownedMaterial);
            if (restoreCameraBackground && activeCamera != null)
            {
                activeCamera.backgroundColor = cameraBackground;
                activeCamera.clearFlags = cameraClearFlags;
            }
        }

        /// <summary>
        /// Refreshes the feed after all Update calls in each frame.
        /// </summary>
        private void LateUpdate() => presentationFeed?.Refresh();

        /// <summary>Shrinks and turns the die, then destroys it.</summary>
        public IEnumerator Vanish(float seconds)
        {
            Vector3 startScale = transform.localScale;
            Quaternion startRotation = transform.rotation;
            float t = 0f;
            while (t < seconds)
            {
                t += Time.deltaTime;
                float u = Mathf.Clamp01(t / seconds);
                // Scale falls as 1 − u², so it shrinks slowly at first; at half time it is 0.75.
                transform.localScale = startScale * (1f - u * u);
                transform.rotation = startRotation * Quaternion.Euler(0f, u * 180f, 0f);
                UpdateShadow(transform.localScale.x);
                yield return null;
            }
            // Destroying the object runs OnDestroy, which frees the meshes and the material and
            // restores the camera. When seconds is 0 or less, the loop is skipped and this runs at
            // once.
            Destroy(gameObject);
        }
    }
}
