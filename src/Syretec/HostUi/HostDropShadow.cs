using System;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    // A piece's silhouette shadow: an Image that, every LateUpdate, takes the shadow sprite
    // mapped to its source's sprite (or the source's own sprite when none is listed), follows
    // the source's slicing, and sizes and seats itself over the frame's rect, padded by the
    // shadow art's overhang and offset by the drop.
    [RequireComponent(typeof(Image)), ExecuteAlways, DefaultExecutionOrder(100)]
    public sealed class HostDropShadow : MonoBehaviour
    {
        [Serializable]
        public struct Shape
        {
            public Sprite piece;    // the source's sprite
            public Sprite shadow;   // its silhouette shadow
        }

        [Tooltip("Where the shadow falls, in reference px (x right, y up).")]
        [SerializeField] Vector2 drop = new Vector2(0, -8);
        [Tooltip("Each piece's silhouette shadow (scripts/art/host_ui). A source sprite not listed is mirrored as is.")]
        [SerializeField] Shape[] shapes = Array.Empty<Shape>();
        [Tooltip("The piece this is the shadow of (its sprite picks the shadow's; its slice scale is the shadow's).")]
        [SerializeField] Image source;
        [Tooltip("The rect the shadow sits under (unset: the source's). A lifting plaque's shadow follows the plaque's resting root, not its face.")]
        [SerializeField] RectTransform frame;

        public Image Source { get => source; set { source = value; Follow(); } }

        // Whether a shadow shape is listed for this sprite.
        public bool Maps(Sprite piece)
        {
            foreach (var shape in shapes)
                if (shape.piece == piece && piece != null && shape.shadow != null) return true;
            return false;
        }

        public Vector2 Drop { get => drop; set => drop = value; }
        readonly Vector3[] corners = new Vector3[4];
        Image image;

        void OnEnable() => Follow();
        void LateUpdate() => Follow();   // the source's sprite and slicing may change at any time

        // Public so it can also be run outside play, where LateUpdate never runs.
        public void Follow()
        {
            if (image == null) image = GetComponent<Image>();
            var board = frame != null ? frame : source != null ? source.rectTransform : null;
            var rect = (RectTransform)transform;
            if (image == null || source == null || board == null || rect.parent == null) return;

            var piece = source.sprite;
            var shown = piece;   // a shape nobody lists is mirrored as is
            foreach (var shape in shapes)
                if (shape.piece == piece && shape.shadow != null) shown = shape.shadow;
            if (image.sprite != shown) image.sprite = shown;
            if (image.preserveAspect != source.preserveAspect) image.preserveAspect = source.preserveAspect;
            if (piece == null || shown == null) return;

            // The pad: how far the shadow art overhangs the piece's art, per side, taken into
            // the source's rect units.
            var padPixels = Mathf.Max(0f, (shown.rect.height / shown.pixelsPerUnit - piece.rect.height / piece.pixelsPerUnit) / 2f);
            float pad;
            if (source.type == Image.Type.Sliced || source.type == Image.Type.Tiled)
            {
                if (image.type != source.type) image.type = source.type;
                var multiplier = source.pixelsPerUnitMultiplier;
                if (!Mathf.Approximately(image.pixelsPerUnitMultiplier, multiplier)) image.pixelsPerUnitMultiplier = multiplier;
                // A sliced rect shows the sprite at referencePixelsPerUnit divided by the
                // multiplier. At 100 and 1, the 0.1 above becomes 10 rect units.
                pad = padPixels * ReferencePixelsPerUnit(source) / multiplier;   // through the source's slicing
            }
            else
            {
                var pieceHeight = piece.rect.height / piece.pixelsPerUnit;
                // A Simple image stretches its art to the rect, so the pad scales by the rect
                // height over the art height.
                pad = pieceHeight > 0f ? padPixels * source.rectTransform.rect.height / pieceHeight : 0f;   // a Simple sprite's rect is its art times its scale
            }

            // The board's corners, in the parent's local space.
            board.GetWorldCorners(corners);
            var parent = (RectTransform)rect.parent;
            var p1 = (Vector2)parent.InverseTransformPoint(corners[0]);
            var p3 = (Vector2)parent.InverseTransformPoint(corners[2]);

            // The shadow's scale tracks the board's, relative to the parent.
            var parentScale = parent.lossyScale;
            // This uses only the y scale, so a board scaled unevenly gets a uniform scale.
            var scale = parentScale.y > 1e-6f ? board.lossyScale.y / parentScale.y : 1f;
            // Both bounds shift by the drop and widen by the pad, in parent units after the
            // board's relative scale.
            var lo = Vector2.Min(p1, p3) - Vector2.one * pad * scale + drop * scale;
            var hi = Vector2.Max(p1, p3) + Vector2.one * pad * scale + drop * scale;
            var center = new Vector2(0.5f, 0.5f);
            // The anchors and pivot sit at the parent's centre, so the position is taken relative
            // to parent.rect.center.
            var localPosition = (lo + hi) / 2f - parent.rect.center;
            // The size is divided back by the scale because localScale applies it again.
            var ourSize = (hi - lo) / Mathf.Max(1e-6f, scale);

            if (rect.anchorMin != center) rect.anchorMin = center;
            if (rect.anchorMax != center) rect.anchorMax = center;
            if (rect.pivot != center) rect.pivot = center;
            var localScale = new Vector3(scale, scale, 1f);
            if (rect.localScale != localScale) rect.localScale = localScale;
            // Each write is skipped when the change is within tolerance, so the every-frame call
            // does not dirty the layout while nothing moves.
            if ((rect.anchoredPosition - localPosition).sqrMagnitude > 1e-6f) rect.anchoredPosition = localPosition;
            if ((rect.sizeDelta - ourSize).sqrMagnitude > 1e-6f) rect.sizeDelta = ourSize;
        }

        static float ReferencePixelsPerUnit(Graphic graphic)
        {
            var canvas = graphic.canvas;
            // With no canvas, 100 is used, which matches uGUI's default reference pixels per unit.
            return canvas != null ? canvas.referencePixelsPerUnit : 100f;
        }
    }
}
