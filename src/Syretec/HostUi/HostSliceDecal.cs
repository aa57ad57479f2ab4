using UnityEngine;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    /// <summary>
    /// A decal pinned to one corner of a sliced paper Image. It is placed at <see cref="offset"/> from that corner, measured in the paper sprite's own
    /// pixels, and sized at the sprite's native pixels. It is laid out again whenever the paper's scale or sprite, or its own sprite, changes. When
    /// <see cref="onlyOn"/> is set, the decal shows only while the paper wears that sprite.
    /// </summary>
    [RequireComponent(typeof(Image))]
    [ExecuteAlways]
    public sealed class HostSliceDecal : MonoBehaviour
    {
        [Tooltip("The paper's corner it is pinned to (0 / 1 each: (1, 1) top right).")]
        [SerializeField] private Vector2 corner = Vector2.one;

        [Tooltip("The sliced paper it was lifted off (its parent).")]
        [SerializeField] private Image paper;

        [Tooltip("Its centre from that corner, in the paper sprite's own pixels (x right, y up).")]
        [SerializeField] private Vector2 offset;

        [Tooltip("The height of the paper sprite the offset is measured on (0: whichever the paper wears). A paper wearing a cut of another height moves the decal in proportion.")]
        [SerializeField, Min(0f)] private float paperHeight;

        [Tooltip("Shown only while the paper wears this sprite (a mark lifted off one page of the book: Page 2's hatch arc); unset: always.")]
        [SerializeField] private Sprite onlyOn;

        // The values the current layout was computed for. The layout is redone only when one of them changes.
        private Image image;
        private float placedAt = -1f;
        private Sprite placedPaper;
        private Sprite placedSprite;

        private void OnEnable()
        {
            // Resetting to -1 forces the next LateUpdate to lay the decal out, since no real scale
            // matches it.
            placedAt = -1f;
        }

        private void LateUpdate()
        {
            if (paper == null || paper.sprite == null)
            {
                return;
            }

            if (image == null)
            {
                image = GetComponent<Image>();
            }

            var present = onlyOn == null || paper.sprite == onlyOn;
            if (image.enabled != present)
            {
                image.enabled = present;
            }

            // One reference unit per paper sprite pixel; the floor avoids division by zero when
            // the multiplier is 0.
            var per = 1f / Mathf.Max(0.0001f, paper.pixelsPerUnit * paper.pixelsPerUnitMultiplier);
            // Layout is skipped when nothing it depends on has changed, so the inspector can still
            // move the decal between changes.
            if (Mathf.Approximately(per, placedAt) && placedPaper == paper.sprite && placedSprite == image.sprite)
            {
                return;
            }

            placedAt = per;
            placedPaper = paper.sprite;
            placedSprite = image.sprite;
            // When the paper wears a sprite of another height, the offset scales with it.
            var scale = paperHeight > 0f ? paper.sprite.rect.height / paperHeight : 1f;
            var rect = (RectTransform)transform;
            rect.anchorMin = rect.anchorMax = corner;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = offset * (scale * per);
            // The decal is sized at its sprite's native pixels, on the same scale as the paper.
            var nativeSize = image.sprite != null ? image.sprite.rect.size : Vector2.zero;
            rect.sizeDelta = nativeSize * per;
        }
    }
}
