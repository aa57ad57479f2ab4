/*
 * Drives the hourglass shown while a server session waits: a caller shows it with ResetAndEnable,
 * feeds it through UpdateProgress and hides it with DeactivateAndDisable. Each frame Update eases
 * the drawn sand toward the clamped target on the unscaled clock, and Draw pushes the sand, clock
 * and flow flag into a per-instance copy of the sand material while rocking the image by a sine of
 * that clock. When host motion is off, Update calls Settle every frame instead, so the sand snaps
 * to the target and the glass stands upright.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Syretec.HostUi;

namespace Syretec.TitleLobby
{
    /// <summary>
    /// An hourglass holding a quiet vigil over a server session's wait. Its
    /// sand uses MainScene's hourglass material (`AnimatedHourglass`): this
    /// page draws its own instance. The drawn sand eases toward the reported
    /// progress while the glass gently rocks.
    /// </summary>
    public sealed class SessionHourglass : MonoBehaviour, IHostMotion
    {
        [SerializeField] private Image hourglass;
        [Tooltip("MainScene's hourglass material (AnimatedHourglass): this page draws its own instance.")]
        [SerializeField] private Material sandMaterial;
        [SerializeField] private TMP_Text status;
        [SerializeField, Range(0f, 8f)] private float rockDegrees = 5f;
        [SerializeField, Min(0.5f)] private float rockPeriod = 3.2f;
        [Tooltip("How quickly the drawn sand catches up with the progress.")]
        [SerializeField, Min(0.01f)] private float sandSmoothTime = 0.25f;

        private static readonly int RemainingId = Shader.PropertyToID("_Remaining");
        private static readonly int ClockId = Shader.PropertyToID("_AnimationTime");
        private static readonly int FlowId = Shader.PropertyToID("_Flow");

        private Material material;
        private float drawn;
        private float target;
        private float velocity;
        private float clock;
        private Tween entrance;

        /// <summary>The progress the session reported — the hourglass's own truth.</summary>
        public float Progress => target;

        public void ResetAndEnable()
        {
            // Zeroing velocity keeps SmoothDamp from carrying speed from an earlier wait into the
            // new one, and a zero clock starts the rock upright.
            drawn = target = velocity = clock = 0f;
            SetStatus(string.Empty);
            gameObject.SetActive(true);
            Draw();
            PlayEntrance();
        }

        public void DeactivateAndDisable()
        {
            // Completing rather than just killing leaves the glass at full size, which matters if
            // the next show has motion off and PlayEntrance returns without touching the scale.
            entrance.Kill(complete: true);
            gameObject.SetActive(false);
        }

        public void UpdateProgress(float progress, string statusText)
        {
            // Out-of-range reports such as 1.3 or -0.2 become 1 and 0.
            target = Mathf.Clamp01(progress);
            SetStatus(statusText);
        }

        public void Settle()
        {
            entrance.Kill(complete: true);
            drawn = target;
            velocity = 0f;
            clock = 0f;
            Draw();
        }

        private void Update()
        {
            if (!HostUiMotion.Enabled)
            {
                Settle();
                return;
            }
            float delta = Time.unscaledDeltaTime;
            clock += delta;
            // An explicit unscaled delta keeps the sand easing even while Time.timeScale is 0.
            drawn = Mathf.SmoothDamp(drawn, target, ref velocity,
                sandSmoothTime, Mathf.Infinity, delta);
            Draw();
        }

        private void Draw()
        {
            if (hourglass == null)
            {
                return;
            }
            if (material == null && sandMaterial != null)
            {
                // Per-instance: the page's hourglass sands on its own clock.
                material = new Material(sandMaterial) { name = sandMaterial.name + " (session)" };
                hourglass.material = material;
            }
            bool flowing = HostUiMotion.Enabled;
            if (material != null)
            {
                // The shader takes sand left rather than progress: drawn 0.25 sends 0.75.
                material.SetFloat(RemainingId, 1f - drawn);
                material.SetFloat(ClockId, clock);
                material.SetFloat(FlowId, flowing ? 1f : 0f);
            }
            float angle = flowing
                ? rockDegrees * Mathf.Sin(2f * Mathf.PI * clock / rockPeriod)
                : 0f;
            hourglass.rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle);
        }

        private void PlayEntrance()
        {
            entrance.Kill(complete: true);
            if (!HostUiMotion.Enabled || hourglass == null)
            {
                return;
            }
            Transform holder = hourglass.transform;
            // OutBack grows the glass from 0.8 to 1 over 0.3 s with a slight overshoot.
            holder.localScale = Vector3.one * 0.8f;
            entrance = holder.DOScale(1f, 0.3f)
                .SetEase(Ease.OutBack)
                .SetUpdate(true);
        }

        private void SetStatus(string text)
        {
            if (status != null && status.text != text)
            {
                status.text = text;
            }
        }

        private void OnDestroy()
        {
            entrance.Kill();
            if (material != null)
            {
                Object.Destroy(material);
            }
        }
    }
}
