using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    /// <summary>
    /// Sets a sliced Image's pixelsPerUnitMultiplier so that its borders keep their weight as the rect changes size.
    /// <see cref="Axis.Height"/> and <see cref="Axis.Width"/> scale the sprite against that side of the rect.
    /// <see cref="Axis.Line"/> aims the sprite's outer line at <see cref="LineWeight"/> and keeps the borders inside the rect.
    ///
    /// The multiplier is set on enable, on resize and on hierarchy changes. It is also set whenever the canvas scale relative to the root canvas changes.
    /// </summary>
    [RequireComponent(typeof(Image))]
    [ExecuteAlways]
    public sealed class HostSliceScale : UIBehaviour
    {
        public const float LineWeight = 3.5f;

        public const float MaxReferencePerTexel = 0.5f;

        [Tooltip("Height / Width: draws the borders (and her ink line with them) this many times larger than the rect's proportion: a paper drawn at a " +
                 "third of its size keeps the book's line weight. 1 = her proportions exactly.")]
        [SerializeField, Range(1f, 3f)] private float weight = 1f;

        [SerializeField] private Axis axis;

        [Tooltip("Line: her outer line's width in the sprite's pixels (slices.json 'line'). The borders are drawn so it lands at LineWeight, never larger " +
                 "than the rect holds.")]
        [SerializeField, Min(0f)] private float line;

        private Canvas root;

        // The relative canvas scale the current multiplier was computed under.
        private float scaled = 1f;

        protected override void OnEnable()
        {
            base.OnEnable();
            // The cached root canvas is dropped whenever the hierarchy may have changed, and found
            // again lazily.
            root = null;
            Apply();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            Apply();
        }

        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            root = null;
            Apply();
        }

        protected override void OnCanvasHierarchyChanged()
        {
            base.OnCanvasHierarchyChanged();
            root = null;
            Apply();
        }

        private void LateUpdate()
        {
            // Scale changes raise no layout callback, so the relative canvas scale is polled and
            // reapplied when it moves.
            if (!Mathf.Approximately(RelativeScale(), scaled))
            {
                Apply();
            }
        }

        // This transform's scale relative to the root canvas, taken on the larger axis (1 when there is no canvas).
        private float RelativeScale()
        {
            if (root == null)
            {
                var canvas = GetComponentInParent<Canvas>();
                root = canvas != null ? canvas.rootCanvas : null;
            }

            if (root == null)
            {
                return 1f;
            }

            var lossy = transform.lossyScale;
            var rootLossy = root.transform.lossyScale;
            var byX = Mathf.Abs(rootLossy.x) > 1e-6f ? Mathf.Abs(lossy.x / rootLossy.x) : 1f;
            var byY = Mathf.Abs(rootLossy.y) > 1e-6f ? Mathf.Abs(lossy.y / rootLossy.y) : 1f;
            return Mathf.Max(byX, byY);
        }

        private void Apply()
        {
            var image = GetComponent<Image>();
            // The scale is recorded even when there is no sprite, so LateUpdate does not retry
            // every frame.
            scaled = RelativeScale();
            if (image == null || image.sprite == null)
            {
                return;
            }

            var multiplier = Multiplier(axis, image.sprite, image.pixelsPerUnit, ((RectTransform)transform).rect, weight, line, scaled);
            // A zero result means no usable answer and leaves the existing multiplier untouched.
            if (multiplier > 0f && !Mathf.Approximately(image.pixelsPerUnitMultiplier, multiplier))
            {
                image.pixelsPerUnitMultiplier = multiplier;
            }
        }

        public static float Multiplier(
            Axis axis,
            Sprite sprite,
            float pixelsPerUnit,
            Rect rect,
            float weight,
            float line,
            float scale = 1f)
        {
            if (sprite == null || pixelsPerUnit <= 0f)
            {
                return 0f;
            }

            // The floor: the multiplier never drops below what AtMost allows.
            var texel = AtMost(sprite, pixelsPerUnit, rect, scale);

            // Line: the outer line lands at LineWeight, but the borders on each axis never take up more than the rect.
            if (axis == Axis.Line && line > 0f)
            {
                var borderSum = sprite.border;
                var fitWidth = rect.width > 0.01f
                    ? (borderSum.x + borderSum.z) / pixelsPerUnit / rect.width
                    : 0f;
                var fitHeight = rect.height > 0.01f
                    ? (borderSum.y + borderSum.w) / pixelsPerUnit / rect.height
                    : 0f;
                // Example: a line of 7 px at 100 pixels per unit gives 0.02, so the line draws 7 /
                // 0.02 / 100 = 3.5 units; any larger fit term wins so the borders fit the rect.
                return Mathf.Max(line / pixelsPerUnit / LineWeight, fitWidth, fitHeight, texel);
            }

            var target = axis == Axis.Width ? rect.width : rect.height;
            var natural = axis == Axis.Width ? sprite.rect.width : sprite.rect.height;
            if (target <= 0.01f)
            {
                return 0f;
            }

            // Example: a 300 px sprite at 100 pixels per unit on a 100 unit tall rect gives 0.03,
            // which weight 3 lowers to 0.01, drawing borders three times thicker.
            return Mathf.Max(natural / pixelsPerUnit / target / Mathf.Max(1f, weight), texel);
        }

        private static float AtMost(Sprite sprite, float pixelsPerUnit, Rect rect, float scale)
        {
            var canvasScale = Mathf.Max(1f, scale);
            // The share of half the sprite's height the rect covers, clamped between 1 and the
            // canvas scale.
            var mul = Mathf.Clamp(
                sprite.rect.height > 0f ? (rect.height * canvasScale) / (sprite.rect.height * 0.5f) : 1f,
                1f,
                canvasScale);
            // At scale 1 this is 2 / pixelsPerUnit, so one sprite texel never covers less than
            // half a reference unit.
            return canvasScale / (pixelsPerUnit * 0.5f * mul);
        }

        public enum Axis
        {
            Height,
            Width,
            Line
        }
    }
}
