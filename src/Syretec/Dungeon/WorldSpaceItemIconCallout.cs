using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Overhead prompt that says "an item is here": a star plus the item's icon. Each
    /// <see cref="Show"/> fades in over <see cref="FadeInDuration"/> (CanvasGroup alpha + small
    /// scale "pop"). The root scale and the icon's authored padding are captured at
    /// <see cref="Awake"/>.
    /// </summary>
    public class WorldSpaceItemIconCallout : MonoBehaviour
    {
        [Header("Refs (assigned in prefab)")]
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private Image starImage;
        [SerializeField] private Image itemIconImage;
        [SerializeField] private RectTransform rootRect;

        internal const float FadeInDuration = 0.3f;
        private const float FadeInScaleStart = 0.85f;

        private Vector3 baseScale = Vector3.one;
        private Vector2 authoredIconOffsetMin;
        private Vector2 authoredIconOffsetMax;
        private bool capturedIconPadding;

        private void Awake()
        {
            if (canvasGroup != null)
            {
                // Starts hidden so nothing flashes before the first Show.
                canvasGroup.alpha = 0f;
            }
            if (rootRect != null)
            {
                // Whatever scale is authored on the prefab is the resting scale; the pop animates
                // back to it, not to one.
                baseScale = rootRect.localScale;
            }
            CaptureAuthoredIconPadding();
        }

        internal static bool UsesZeroIconPadding(string itemId)
        {
            // Only this exact id fills the full icon area; null and every other id keep the
            // authored padding.
            return itemId == "RoaringSeal";
        }

        public void Show(Sprite icon, string itemId = null)
        {
            ApplyIconPadding(itemId);
            if (itemIconImage != null && icon != null)
            {
                itemIconImage.sprite = icon;
            }
            StartCoroutine(FadeIn());
        }

        private RectTransform ItemIconRect => itemIconImage != null ? itemIconImage.rectTransform : null;

        private void CaptureAuthoredIconPadding()
        {
            RectTransform rect = ItemIconRect;
            if (rect == null) return;
            authoredIconOffsetMin = rect.offsetMin;
            authoredIconOffsetMax = rect.offsetMax;
            capturedIconPadding = true;
        }

        private void ApplyIconPadding(string itemId)
        {
            RectTransform rect = ItemIconRect;
            if (rect == null) return;
            // Captured lazily in case Show runs before Awake had an icon to read.
            if (!capturedIconPadding)
            {
                CaptureAuthoredIconPadding();
            }

            // Padding is reapplied on every Show, so a previous zero-padding call never carries
            // over to the next item.
            if (UsesZeroIconPadding(itemId))
            {
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                return;
            }

            // Restores the padding recorded when it was first captured, not the current offsets.
            rect.offsetMin = authoredIconOffsetMin;
            rect.offsetMax = authoredIconOffsetMax;
        }

        private IEnumerator FadeIn()
        {
            if (canvasGroup == null) yield break;

            // Each Show restarts from transparent and 85% scale, so showing again replays the pop.
            canvasGroup.alpha = 0f;
            if (rootRect != null)
            {
                rootRect.localScale = baseScale * FadeInScaleStart;
            }

            if (!Application.isPlaying)
            {
                // Edit-mode safe path: just snap to the "in" state.
                canvasGroup.alpha = 1f;
                if (rootRect != null) rootRect.localScale = baseScale;
                yield break;
            }

            // SetTarget lets DOTween.Kill(gameObject) reap this sequence.
            Sequence seq = DOTween.Sequence().SetTarget(gameObject);
            seq.Append(canvasGroup.DOFade(1f, FadeInDuration));
            if (rootRect != null)
            {
                // OutBack overshoots past the resting scale slightly before settling, giving the
                // pop.
                seq.Join(rootRect.DOScale(baseScale, FadeInDuration).SetEase(Ease.OutBack));
            }
            yield return seq.WaitForCompletion();
        }

        private void OnDestroy()
        {
            // Bulk-kill for teardown. CanvasGroup is killed explicitly because its fade tween
            // targets the CanvasGroup rather than this GameObject.
            DOTween.Kill(gameObject, false);
            if (canvasGroup != null)
            {
                // Killed separately because its fade tween targets the CanvasGroup, not this
                // GameObject.
                DOTween.Kill(canvasGroup, false);
            }
        }
    }
}
