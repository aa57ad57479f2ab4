using UnityEngine;

namespace Syretec.ReadingPrompt
{
    /// <summary>
    /// Places rects in page coordinates: a frame rect measured from the page's top left, offset by an origin, under top-left anchors.
    /// </summary>
    public static class PromptFrame
    {
        /// <summary>The page's own origin.</summary>
        public static readonly Vector2 PageOrigin = new Vector2(120, 12);

        /// <summary>Places the rect over the frame rect with a top-left pivot.</summary>
        public static void Place(RectTransform rect, Rect frameRect, Vector2 origin) => Place(rect, frameRect, origin, new Vector2(0, 1));

        /// <summary>Places the rect over the frame rect around the given pivot.</summary>
        public static void Place(RectTransform rect, Rect frameRect, Vector2 origin, Vector2 pivot)
        {
            // The frame's y grows downward from the top left, while anchoredPosition's y grows
            // upward. Hence origin.y minus the frame y.
            Vector2 topLeft = new Vector2(0, 1);
            rect.anchorMin = rect.anchorMax = topLeft;
            rect.pivot = pivot;                      // The anchor point is the pivot by Unity's own definition
            // For example, frame (130, 20, 100×40), origin (120, 12) and pivot (0, 1) give x = 10
            // and y = 12 − 60 + 40 = −8.
            rect.anchoredPosition = new Vector2(frameRect.xMin + pivot.x * frameRect.width - origin.x, origin.y - frameRect.yMax + pivot.y * frameRect.height);
            rect.sizeDelta = frameRect.size;
        }
        /// <summary>Moves the rect's anchor point to the frame's own point, leaving its size and pivot.</summary>
        public static void PlaceAt(RectTransform rect, Vector2 framePoint, Vector2 origin)
        {
            Vector2 topLeft = new Vector2(0, 1);
            rect.anchorMin = rect.anchorMax = topLeft;
            rect.anchoredPosition = new Vector2(framePoint.x - origin.x, origin.y - framePoint.y);
        }

        /// <summary>Adopts the sprite's own size and pivot.</summary>
        public static void FitNative(UnityEngine.UI.Image image, Sprite sprite)
        {
            image.sprite = sprite;
            image.rectTransform.pivot = sprite.pivot / sprite.rect.size;   // The sprite's pivot is given in pixels, the rect's in fractions
            image.SetNativeSize();
        }

        /// <summary>The scale that presents a sprite at its own native pixels inside <paramref name="graphic"/>'s canvas.</summary>
        public static float NativeScale(UnityEngine.UI.Graphic graphic, Sprite sprite)
        {
            Canvas canvas = graphic.canvas;
            // A canvas-less graphic assumes 100 reference pixels per unit. A sprite of 200 ppu
            // then scales to 0.5.
            float pixelsPerUnit = canvas != null ? canvas.referencePixelsPerUnit : 100;
            return pixelsPerUnit / sprite.pixelsPerUnit;
        }

        /// <summary>
        /// Places a text on its baseline: a thin rect at the pen's x and the baseline, <paramref name="width"/> across, pivoted by <paramref name="depth"/>.
        /// </summary>
        public static void PlaceText(RectTransform rect, float penX, float baseline, float width, Vector2 origin, float depth = 0)
        {
            // With depth 0 the pivot sits mid-height of the 2-unit rect, which is on the baseline.
            // Larger depth moves the pivot down.
            Vector2 pivot = new Vector2(0, 0.5f - depth / 2);
            Place(rect, Rect.MinMaxRect(penX, baseline - 1, penX + width, baseline + 1), origin, pivot);
        }
    }
}
