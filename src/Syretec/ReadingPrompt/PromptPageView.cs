using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// The banner's height — nothing else. Holds the page's target height and animates the banner's own height toward it.
    /// The link kills a pending growth when the banner is destroyed.
    /// </summary>
    public sealed class PromptPageView : MonoBehaviour, IHostMotion
    {
        public const float GrowSeconds = 0.3f;
        [SerializeField, Tooltip("The banner's root (PromptContainer): top-stretched, its height is the page's.")] private RectTransform frame;
        private Tween growth;

        /// <summary>Fires with the size of every step upward.</summary>
        public event System.Action<float> Grew;
        public float Height => frame.sizeDelta.y;
        public float TargetHeight { get; private set; }

        /// <summary>Sets the target height, easing toward it when <paramref name="animate"/>.</summary>
        public void SetHeight(float height, bool animate)
        {
            // Taken before TargetHeight is overwritten. Grew fires only on the animated path,
            // because a snap returns before it.
            float delta = height - TargetHeight;        // Up rather than down: only growth is reported
            TargetHeight = height;
            growth?.Kill();
            growth = null;
            if (!animate || !HostUiMotion.Enabled || !isActiveAndEnabled || Mathf.Abs(height - Height) < 0.01f)
            {
                frame.sizeDelta = new Vector2(frame.sizeDelta.x, height);
                return;
            }
            growth = DOTween.To(() => frame.sizeDelta.y, h => frame.sizeDelta = new Vector2(frame.sizeDelta.x, h), height, GrowSeconds)
                .SetEase(Ease.OutCubic)
                .SetUpdate(true)                      // Unscaled time
                .SetLink(gameObject);                  // Banner torn down mid-growth: the tween dies with it
            // Reported after the tween starts, so listeners see the growth already underway.
            if (delta > 0) { Grew?.Invoke(delta); }
        }

        /// <summary>Snaps to the target, ending any tween.</summary>
        public void Settle()
        {
            growth?.Kill();
            growth = null;
            frame.sizeDelta = new Vector2(frame.sizeDelta.x, TargetHeight);
        }

        private void OnDisable()
        {
            Settle();                                 // A reopen must not show a half-grown page
        }
    }
}
