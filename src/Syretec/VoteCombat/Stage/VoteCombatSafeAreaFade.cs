using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Fades a mark in over 0.15s while every corner of its rect sits inside the vertical safe band of the
    /// viewport, and out over the same time when it stops fitting.
    /// </summary>
    public sealed class VoteCombatSafeAreaFade : MonoBehaviour
    {
        /// <summary>
        /// Top and bottom margin as a share of viewport height, the same value on both sides.
        /// </summary>
        public const float Margin = 0.044444446f;                         // 32/720
        private readonly Vector3[] corners = new Vector3[4];
        private const float FadeSeconds = 0.15f;
        private System.Func<Camera> cameraProvider;
        private CanvasGroup group;
    
        public bool Inside { get; private set; } = true;
    
        public void Initialize(System.Func<Camera> camera)
        {
            cameraProvider = camera;
            group = GetComponent<CanvasGroup>();
        }
    
        private void LateUpdate()
        {
            var cam = cameraProvider?.Invoke();
            if (cam == null || group == null) return;
            ((RectTransform)transform).GetWorldCorners(corners); // bl, tl, tr, br
            bool inside = true;
            foreach (var c in corners)
            {
                var vp = cam.WorldToViewportPoint(c);
                if (vp.z <= 0f || vp.y < Margin || vp.y > 1f - Margin) inside = false;
            }
            Inside = inside;
            float target = inside ? 1f : 0f;
            // Unscaled time keeps the 0.15 s fade the same when game time is paused or slowed.
            group.alpha = Mathf.MoveTowards(group.alpha, target, Time.unscaledDeltaTime / FadeSeconds);
        }
    }
    
    /// <summary>Keeps this object's CanvasGroup alpha equal to a source CanvasGroup's, each frame.</summary>
    [DefaultExecutionOrder(10002)]
    public sealed class VoteCombatAlphaFollow : MonoBehaviour
    {
        private CanvasGroup source;
        private CanvasGroup group;

        public void Initialize(CanvasGroup follow)
        {
            source = follow;
            group = GetComponent<CanvasGroup>();
        }

        private void LateUpdate()
        {
            if (source != null && group != null) group.alpha = source.alpha;
        }
    }
    
    /// <summary>The waiting heap's presence: each child breathes between 60% and 100% scale with a small
    /// rocking tilt, phase-shifted per child.</summary>
    public sealed class VoteCombatHeapTwinkle : MonoBehaviour
    {
        private const float Hz = 1.25f;

        private void LateUpdate()
        {
            for (int i = 0; i < transform.childCount; i++)
            {
                var mite = transform.GetChild(i);
                // The instance id term gives each heap its own phase so several heaps do not
                // breathe in step.
                float phase = Time.time * Hz * 0.5f + i * 0.37f + (transform.GetInstanceID() % 7) * 0.11f;
                // The absolute sine repeats every 2 s at this rate, scaling each child between 0.6
                // and 1.0.
                float breathe = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(phase * Mathf.PI));
                mite.localScale = Vector3.one * breathe;
                // Tilt up to ±6°, at twice the breath's phase rate.
                mite.localRotation = Quaternion.Euler(0f, 0f, 6f * Mathf.Sin(phase * 2f));
            }
        }
    }
}
