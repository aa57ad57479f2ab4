using System.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;
using TMPro;
using DG.Tweening;
using Syretec.HostUi;

namespace Syretec.GameSelection
{
    /// <summary>
    /// The hold-up: the chosen box is lifted off the table toward the player's eyes
    /// along an arc and turned over to face them — two movements, the turn starting
    /// shortly before the lift lands — and put back the same way reversed. The box is
    /// moved as a whole through its root transform, and a dim plane fades in over the
    /// table while it is up.
    /// </summary>
    public sealed class PackBoxPresenter : MonoBehaviour
    {
        /// <summary>An umber plane over the table, under a box held up: faded in while a box is up.</summary>
        [Tooltip("An umber plane over the table, under a box held up: faded in while a box is up.")]
        [SerializeField] private Renderer dim;
        /// <summary>
        /// Because of URP's linear blending, alpha does not map straight to how much darker the
        /// table looks.
        /// </summary>
        [Tooltip("Blended in linear light: 0.75 takes the table about half way down as the eye sees it.")]
        [SerializeField, Range(0f, 1f)] private float dimAlpha = 0.75f;
        [SerializeField] private Color dimColor = new Color32(26, 15, 10, 255);

        /// <summary>The camera the box is held up to.</summary>
        [SerializeField] private Camera viewCamera;
        /// <summary>Where the box's centre sits on the screen (0..1 from the bottom left): a little above the middle, its prompts under it.</summary>
        [Header("Held up")]
        [Tooltip("Where the box's centre sits on the screen (0..1 from the bottom left): a little above the middle, its prompts under it.")]
        [SerializeField] private Vector2 viewport = new Vector2(0.5f, 0.535f);
        /// <summary>How far along the view the box is held (orthographic: only its depth among the table's things).</summary>
        [Tooltip("How far along the view the box is held (orthographic: only its depth among the table's things).")]
        [SerializeField] private float distance = 10f;
        /// <summary>Its size held up, against its size on the table (1: its lid spans 80 % of the screen's height).</summary>
        [Tooltip("Its size held up, against its size on the table (1: its lid spans 80 % of the screen's height).")]
        [SerializeField] private float scale = 1f;

        [Header("Motion (seconds)")]
        [SerializeField] private float liftSeconds = 0.5f;
        [SerializeField] private float turnSeconds = 0.6f;
        /// <summary>The turn starts this long before the lift lands (one gesture).</summary>
        [Tooltip("The turn starts this long before the lift lands (one gesture).")]
        [SerializeField] private float overlap = 0.12f;
        [SerializeField] private float turnBackSeconds = 0.5f;
        [SerializeField] private float putDownSeconds = 0.45f;

        /// <summary>The box rises this far (world units) above the straight path while it lifts.</summary>
        [Tooltip("The box rises this far (world units) above the straight path while it lifts.")]
        [SerializeField] private float arc = 1.4f;
        /// <summary>Mid-turn it leans this many degrees back about the screen's horizontal, as held in two hands.</summary>
        [Tooltip("Mid-turn it leans this many degrees back about the screen's horizontal, as held in two hands.")]
        [SerializeField] private float turnTilt = 7f;
        /// <summary>Mid-turn it grows by this share (comes toward the eye).</summary>
        [Tooltip("Mid-turn it grows by this share (comes toward the eye).")]
        [SerializeField] private float turnSwell = 0.05f;

        void Awake()
        {
            block = new MaterialPropertyBlock();
            ApplyDim();
        }

        /// <summary>Lifts the box to the eye and turns it over to face the player; ends turned, held up.</summary>
        public IEnumerator Present(Transform target)
        {
            box = target;
            rest = Rest(target, out restOffset);

            // the turn starts this long before the lift lands: two movements read as one gesture
            float turnStart = Mathf.Max(0f, liftSeconds - overlap);
            float total = turnStart + turnSeconds;
            bool turning = false;
            Sfx(SoundEffectCommon.UI_Slide_Quick_1);
            // Driven by scaled time, so a time scale of zero stops the lift.
            for (float t = 0f; t < total; t += Time.deltaTime)
            {
                // A zero duration jumps straight to the end and avoids dividing by zero.
                lift = liftSeconds <= 0f ? 1f : Mathf.Clamp01(t / liftSeconds);
                turn = Mathf.Clamp01((t - turnStart) / Mathf.Max(0.0001f, turnSeconds));
                if (!turning && t >= turnStart)
                {
                    turning = true;
                    Sfx(SoundEffectCommon.UI_Card_Flick_1);
                }
                Pose(true);
                yield return null;
            }
            // Pinned to the end, because the last frame's t stops short of total.
            lift = turn = 1f;
            Pose(true);
        }

        /// <summary>Puts the box back: the turn undone first, then the lift reversed.</summary>
        public IEnumerator Return()
        {
            // With nothing presented, there is nothing to put back.
            if (box == null)
                yield break;
            // the put-down starts this long before the turn back ends
            float liftStart = Mathf.Max(0f, turnBackSeconds - overlap);
            float total = liftStart + putDownSeconds;
            bool lowering = false;
            Sfx(SoundEffectCommon.UI_Card_Flick_1);
            for (float t = 0f; t < total; t += Time.deltaTime)
            {
                if (!lowering && t >= liftStart)
                {
                    lowering = true;
                    Sfx(SoundEffectCommon.UI_Slide_Quick_2);
                }
                turn = turnBackSeconds <= 0f ? 0f : 1f - Mathf.Clamp01(t / turnBackSeconds);
                lift = 1f - Mathf.Clamp01((t - liftStart) / Mathf.Max(0.0001f, putDownSeconds));
                Pose(false);
                yield return null;
            }
            lift = turn = 0f;
            Pose(false);
            // Cleared so that Pose no longer moves this box.
            box = null;
        }

        void Pose(bool rising)
        {
            if (box == null)
                return;
            // Recomputed every frame, so camera moves during the animation are followed.
            PackBoxPose front = PackBoxPose.Front(rest, viewCamera, viewport, distance, scale);
            // The lift eases out so it lands softly, and eases both ways on the way down.
            float l = DOVirtual.EasedValue(0f, 1f, lift, rising ? Ease.OutCubic : Ease.InOutCubic);
            float t = DOVirtual.EasedValue(0f, 1f, turn, Ease.InOutCubic);
            // This is 0 at each end of the turn and 1 at its middle, so the tilt and swell vanish
            // when the box is at rest and when it is fully held.
            float hold = Mathf.Sin(Mathf.PI * t); // peaks mid-turn

            // The control point is raised above the midpoint, and the quadratic curve's top sits
            // at half the arc, about 0.7 units.
            Vector3 control = Vector3.Lerp(rest.Center, front.Center, 0.5f) + Vector3.up * arc;
            Vector3 position = Bezier(rest.Center, control, front.Center, l);
            Quaternion rotation = Quaternion.AngleAxis(-turnTilt * hold, viewCamera.transform.right)
                * Quaternion.Slerp(rest.Rotation, front.Rotation, l);
            float s = Mathf.Lerp(rest.Scale, front.Scale, l) * (1f + turnSwell * hold);

            PackBoxPose pose = PackBoxPose.TurnedOver(new PackBoxPose(position, rotation, s), viewCamera, 180f * t);
            box.SetPositionAndRotation(pose.RootPosition(rest, restOffset), pose.Rotation);
            // Scaled from the stored table scale and never from the current one, so repeating this
            // does not compound.
            box.localScale = restScale * (s / rest.Scale);
            ApplyDim();
        }

        /// <summary>The rest pose's centre and rotation at scale 1, and the offset of its bounds' centre from the root.
        /// The bounds are the box's MeshRenderers'; without any, the root's own position is used.</summary>
        PackBoxPose Rest(Transform target, out Vector3 offset)
        {
            // With no renderers the offset is zero and the root itself is used as the centre.
            Vector3 bottom = PackBoxPose.TryBounds(target, out Bounds bounds) ? bounds.center : target.position;
            offset = bottom - target.position;
            restScale = target.localScale;
            // The scale is stored as 1 and the real local scale is kept in restScale; Pose's
            // ratios depend on this.
            return new PackBoxPose(bottom, target.rotation, 1f);
        }

        void ApplyDim()
        {
            if (dim == null)
                return;
            // faded in with the lift; hidden once all but clear
            float alpha = dimAlpha * DOVirtual.EasedValue(0f, 1f, lift, Ease.InOutCubic);
            // Disabled when nearly clear so that an invisible plane is not drawn.
            dim.enabled = alpha > 0.001f;
            // The block is read first so that other properties already set on it are kept.
            dim.GetPropertyBlock(block);
            block.SetColor(BaseColorId, new Color(dimColor.r, dimColor.g, dimColor.b, alpha));
            dim.SetPropertyBlock(block);
        }

        /// <summary>A hand-on-the-box beat at the gesture's start and turn, at less than full volume.</summary>
        static void Sfx(SoundEffectCommon sound)
            => SoundEffectManager.Instance?.PlaySound(sound.ToSoundEffectKey(), 0.8f, 1f);

        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, float t)
            => Vector3.Lerp(Vector3.Lerp(a, b, t), Vector3.Lerp(b, c, t), t);

        Transform box;
        PackBoxPose rest;
        Vector3 restOffset;
        float lift;
        float turn;
        Vector3 restScale = Vector3.one;
        MaterialPropertyBlock block;
    }
}
