using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// Builds the plain uGUI pieces the vote-combat board (and the other host overlays that
    /// borrow it) is made of: named RectTransforms, images, labels and stroked labels, and the
    /// few placement and art-scale helpers they share.
    /// </summary>
    public static class VoteCombatUiFactory
    {
        /// <summary>A new child object with a centred RectTransform.</summary>
        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.localScale = Vector3.one;
            return rect;
        }

        /// <summary>A new child object that fills its parent.</summary>
        public static RectTransform Stretch(string name, Transform parent)
        {
            RectTransform rect = Rect(name, parent);
            Stretch(rect);
            return rect;
        }

        /// <summary>Makes the rect fill its parent exactly.</summary>
        public static void Stretch(RectTransform rect)
        {
            if (rect == null) return;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>Makes the rect fill the given fraction of its parent (0..1 on both axes).</summary>
        public static void Stretch(RectTransform rect, UnityEngine.Rect fraction)
        {
            if (rect == null) return;
            rect.anchorMin = fraction.min;
            rect.anchorMax = fraction.max;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>Centres the rect at <paramref name="center"/> (from the parent's centre) at a fixed size.</summary>
        public static void Place(RectTransform rect, Vector2 center, Vector2 size)
        {
            if (rect == null) return;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            rect.anchoredPosition = center;
        }

        /// <summary>A new child object carrying one component of the given kind.</summary>
        public static T Add<T>(string name, Transform parent) where T : Component
        {
            RectTransform rect = Rect(name, parent);
            return rect.gameObject.AddComponent<T>();
        }

        /// <summary>
        /// A new image. A positive <paramref name="sliceMultiplier"/> draws the sprite nine-sliced
        /// with that border multiplier; zero draws it whole.
        /// </summary>
        public static Image Image(string name, Transform parent, Sprite sprite, float sliceMultiplier = 1f,
            bool preserveAspect = false, bool raycastTarget = false)
        {
            Image image = Add<Image>(name, parent);
            image.sprite = sprite;
            image.raycastTarget = raycastTarget;
            image.preserveAspect = preserveAspect;
            if (sliceMultiplier > 0f)
            {
                image.type = UnityEngine.UI.Image.Type.Sliced;
                image.pixelsPerUnitMultiplier = sliceMultiplier;
            }
            else
            {
                image.type = UnityEngine.UI.Image.Type.Simple;
            }
            return image;
        }

        /// <summary>A new label.</summary>
        public static TextMeshProUGUI Text(string name, Transform parent, TMP_FontAsset font, float size, Color color,
            TextAlignmentOptions alignment, bool raycast = false, bool richText = true)
        {
            TextMeshProUGUI label = Add<TextMeshProUGUI>(name, parent);
            if (font != null) label.font = font;
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            label.raycastTarget = raycast;
            label.richText = richText;
            label.text = string.Empty;
            return label;
        }

        /// <summary>
        /// A label drawn over a stroke label of the same text: the stroke sits behind, in the
        /// stroke ink and outline width; the face in front is returned.
        /// </summary>
        public static TextMeshProUGUI StrokedText(string name, Transform parent, TMP_FontAsset font, float size,
            Color face, Color strokeInk, float strokeWidth, TextAlignmentOptions alignment, out TextMeshProUGUI stroke)
        {
            stroke = Text(name + "Stroke", parent, font, size, strokeInk, alignment);
            stroke.outlineWidth = strokeWidth;
            stroke.outlineColor = strokeInk;
            Stretch(stroke.rectTransform);
            TextMeshProUGUI front = Text(name, parent, font, size, face, alignment);
            Stretch(front.rectTransform);
            return front;
        }

        public static void SetText(TMP_Text label, string text)
        {
            if (label == null) return;
            string shown = text ?? string.Empty;
            if (label.text != shown) label.text = shown;
        }

        /// <summary>The same text into the face label and the stroke label behind it.</summary>
        public static void SetStrokedText(TMP_Text face, TMP_Text stroke, string text)
        {
            SetText(face, text);
            SetText(stroke, text);
        }

        /// <summary>Shows or hides a piece; a missing piece is left alone.</summary>
        public static void SetActive(Component piece, bool active)
        {
            if (piece == null) return;
            GameObject go = piece.gameObject;
            if (go.activeSelf != active) go.SetActive(active);
        }

        /// <summary>Nine-slice border multiplier of a sliced image.</summary>
        public static void SetSliceMultiplier(Image image, float multiplier)
        {
            if (image == null) return;
            image.pixelsPerUnitMultiplier = multiplier;
        }

        /// <summary>Draws a sliced image's borders at <paramref name="scale"/> of the art's size.</summary>
        public static void SetArtScale(Image image, float scale)
        {
            if (image == null || scale <= 0f) return;
            image.pixelsPerUnitMultiplier = 1f / scale;
        }

        /// <summary>The art scale that draws the image's sprite at the given height; 1 without a sprite.</summary>
        public static float ArtScaleForHeight(Image image, float height)
        {
            Sprite sprite = image != null ? image.sprite : null;
            if (sprite == null || height <= 0f || sprite.rect.height <= 0f) return 1f;
            return height / sprite.rect.height;
        }

        /// <summary>The art scale that draws the sprite at the given height; 1 without a sprite.</summary>
        public static float ArtScaleForHeight(Sprite sprite, float height)
        {
            if (sprite == null || height <= 0f || sprite.rect.height <= 0f) return 1f;
            return height / sprite.rect.height;
        }
    }
}
