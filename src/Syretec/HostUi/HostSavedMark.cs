using System;
using DG.Tweening;
using UnityEngine;

namespace Syretec.HostUi
{
    /// <summary>
    /// The mark that sits on the row of the saved record. It is pinned to the row's top left corner, offset by <see cref="inset"/> and
    /// <see cref="overhang"/>. When it moves from one row to another it glides there (OutBack). Any other move is instant.
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    [DisallowMultipleComponent]
    public sealed class HostSavedMark : MonoBehaviour, IHostMotion
    {
        [Tooltip("How far the mark's top rises above its row's top (reference px).")]
        [SerializeField] private float overhang = 10f;

        [Tooltip("How far the mark's left edge sits inside its row's left end (reference px; negative: out past it).")]
        [SerializeField] private float inset = 4f;

        [Tooltip("The glide to a newly saved row (seconds, OutBack).")]
        [SerializeField, Min(0.01f)] private float glide = 0.22f;

        private readonly Vector3[] corners = new Vector3[4];
        private RectTransform row;
        private CanvasGroup ink;
        private float startedAt = float.NegativeInfinity;
        private Vector3 from;

        /// <summary>
        /// The row currently wearing the mark (null: no saved record).
        /// </summary>
        public RectTransform Row => row;

        /// <summary>
        /// Raised when a glide ends, either on its last frame or when it is cut short by <see cref="Settle"/>.
        /// </summary>
        public event Action Landed;

        public float Overhang => overhang;

        public void Mark(RectTransform target, bool animate = true)
        {
            // A glide needs a previous row to start from and a different, non-null target; a first
            // mark, an unmark or a re-mark of the same row is instant.
            var glideOn = animate && HostUiMotion.Enabled && row != null && target != null && target != row && gameObject.activeSelf;
            // The start pose is captured before the row changes, so the glide begins wherever the
            // mark currently stands, even mid-glide.
            from = transform.localPosition;
            row = target;
            // Negative infinity makes the elapsed share clamp to 1 in Pose, which means "no glide
            // running".
            startedAt = glideOn ? Time.unscaledTime : float.NegativeInfinity;
            gameObject.SetActive(target != null);
            Pose();
        }

        public void Settle()
        {
            // Landed is raised only when a glide was actually running, so settling an idle mark
            // stays silent.
            var gliding = !float.IsNegativeInfinity(startedAt);
            startedAt = float.NegativeInfinity;
            Pose();
            if (gliding)
            {
                Landed?.Invoke();
            }
        }

        private void LateUpdate()
        {
            // Posed every frame because the row can move, resize or fade under layout without
            // telling the mark.
            Pose();
        }

        private void Pose()
        {
            if (row == null || transform.parent == null)
            {
                return;
            }

            if (ink == null)
            {
                ink = GetComponent<CanvasGroup>();
            }

            // The mark fades together with the canvas groups between its row and its own parent.
            var alpha = RowAlpha(row, transform.parent);
            if (!Mathf.Approximately(ink.alpha, alpha))
            {
                ink.alpha = alpha;
            }

            var target = Spot();
            // With startedAt at negative infinity the division gives positive infinity and the
            // clamp yields 1, so the mark sits on its spot.
            var t = Mathf.Clamp01((Time.unscaledTime - startedAt) / glide);
            var pose = t >= 1f
                ? target
                : Vector3.LerpUnclamped(from, target, DOVirtual.EasedValue(0f, 1f, t, Ease.OutBack));
            if (transform.localPosition != pose)
            {
                transform.localPosition = pose;
            }

            // Landed fires once, on the first frame the glide reaches its end; resetting startedAt
            // stops it firing again.
            if (t < 1f || float.IsNegativeInfinity(startedAt))
            {
                return;
            }

            startedAt = float.NegativeInfinity;
            Landed?.Invoke();
        }

        private Vector3 Spot()
        {
            row.GetWorldCorners(corners);
            // Corner 1 of GetWorldCorners is the top left, brought into the parent's space where
            // localPosition lives.
            var local = transform.parent.InverseTransformPoint(corners[1]);
            var rect = (RectTransform)transform;
            var size = rect.rect.size;
            return new Vector3(
                local.x + inset + rect.pivot.x * size.x,
                local.y + overhang - (1f - rect.pivot.y) * size.y,
                transform.localPosition.z);
        }

        private static float RowAlpha(Transform row, Transform stop)
        {
            var alpha = 1f;
            // The walk stops at the mark's parent, whose own fading already applies to the mark;
            // if the parent is not an ancestor it runs to the root.
            for (var t = row; t != null && t != stop; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    alpha *= group.alpha;
                }
            }

            return alpha;
        }
    }
}
