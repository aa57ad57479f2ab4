using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// The Polaroid quest's print: the white card in the frame art, a drawing under a dark mat, and a
    /// caption in the card's band. Everything is a child of one root, so the card moves as a single
    /// cutout.
    ///
    /// Built in code so it never stretches: the size is one number and the width is derived,
    /// see <see cref="SetHeight"/>.
    /// </summary>
    internal sealed partial class Polaroid
    {
        /// <summary>
        /// The frame art's size in pixels; every art-space rect below is a share of these, and the
        /// card's width is its height times 1246/1650.
        /// </summary>
        private const float ArtWidth = 1246f;
        private const float ArtHeight = 1650f;
        private const float ShadowAlpha = 0.32f;

        /// <summary>The PNG's mat, in art pixels from the TOP-left.</summary>
        private static readonly Rect Hole = new Rect(92f, 134f, 1044f, 1012f);

        /// <summary>The caption's band, in art pixels from the TOP-left.</summary>
        private static readonly Rect CaptionBand = new Rect(120f, 1170f, 1020f, 330f);

        private static readonly Color MatColour = new Color32(52, 42, 50, 255);

        private static readonly Color CaptionInk = new Color32(74, 52, 40, 255);

        /// <summary>Where the shadow sits relative to the card, in fractions of the card's height.</summary>
        private static readonly Vector2 ShadowOffset = new Vector2(0.018f, -0.024f);

        private readonly RectTransform shadow;

        private readonly RawImage photo;
        private readonly TMP_Text caption;
        private readonly RawImage[] blurred;

        private Polaroid(RectTransform root, RectTransform shadow,
            RawImage photo, TMP_Text caption, RawImage[] blurred)
        {
            this.Root = root;
            this.shadow = shadow;
            this.photo = photo;
            this.caption = caption;
            this.blurred = blurred;
        }

        public RectTransform Root { get; }

        public RectTransform PhotoRect => this.photo.rectTransform;

        /// <summary>
        /// Keeps the art's proportions, e.g. a height of 1650 gives a width of 1246, and 100 gives
        /// about 75.5.
        /// </summary>
        public static float WidthFor(float height) => height * ArtWidth / ArtHeight;

        public static Rect CaptionShares => Shares(CaptionBand);

        /// <summary>How far below the card its shadow falls, in fractions of the card's height.</summary>
        public static float ShadowFall => -ShadowOffset.y;

        /// <summary>
        /// The print, as a bare RectTransform hierarchy under <paramref name="parent"/>.
        /// </summary>
        /// <param name="parent">Where the card lives.</param>
        /// <param name="name">The root's name.</param>
        /// <param name="frameArt">The frame art: the whole print, drawn over the mat and the photo.</param>
        /// <param name="captionFont">The band's font.</param>
        public static Polaroid Create(Transform parent, string name, Texture frameArt, TMP_FontAsset captionFont)
        {
            var root = NewRect(name, parent);
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);

            // The shadow is the card's own shape -- the frame art tinted black, with its own mat -- faded
            // by a CanvasGroup and offset by SetHeight.
            var shadow = NewRect("Shadow", root);
            Stretch(shadow);
            var shadowGroup = shadow.gameObject.AddComponent<CanvasGroup>();
            shadowGroup.alpha = ShadowAlpha;
            shadowGroup.blocksRaycasts = false;
            AnchorToArt(NewImage("Mat", shadow, Color.black).rectTransform, Hole);
            var frameShade = NewRawImage("Frame", shadow, frameArt, Color.black);
            Stretch(frameShade.rectTransform);

            AnchorToArt(NewImage("Mat", root, MatColour).rectTransform, Hole);

            // The picture, anchored into its place on the card; hidden until a drawing is set.
            var photo = NewRawImage("Photo", root, null, Color.white);
            Anchor(photo.rectTransform, PhotoShares);
            photo.enabled = false;

            // ABOVE the mat and the photo: the print's own frame.
            var frame = NewRawImage("Frame", root, frameArt, Color.white);
            Stretch(frame.rectTransform);

            var caption = new GameObject("Caption", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            caption.rectTransform.SetParent(root, false);
            AnchorToArt(caption.rectTransform, CaptionBand);
            caption.font = captionFont;
            caption.color = CaptionInk;
            // Centred in the band.
            caption.alignment = TextAlignmentOptions.Center;
            // Auto-size: TMP shrinks the text to fit the band, down to 6pt; what still does not fit
            // ends in an ellipsis.
            caption.enableAutoSizing = true;
            caption.fontSizeMin = 6f;
            caption.fontSizeMax = 200f;
            caption.textWrappingMode = TextWrappingModes.Normal;
            caption.overflowMode = TextOverflowModes.Ellipsis;
            caption.raycastTarget = false;
            // Rich text OFF: the caption renders exactly as written.
            caption.richText = false;

            // The frame shade, the frame and the photo are the images SetMaterial swaps; the two
            // mats and the caption keep their own material.
            var card = new Polaroid(root, shadow, photo, caption, new[] { frameShade, frame, photo });
            // A starting size, so the card and its shadow offset are laid out before any caller
            // sets a height.
            card.SetHeight(100f);
            return card;
        }

        /// <summary>Height in Root sizes; the width is DERIVED -- the frame PNG is the card's
        /// proportions.</summary>
        public void SetHeight(float height)
        {
            this.Root.sizeDelta = new Vector2(WidthFor(height), height);
            // The offset scales with the height, so the shadow keeps the same look at any size: at
            // 100 high it sits 1.8 right and 2.4 down.
            this.shadow.anchoredPosition = ShadowOffset * height;
        }

        public void SetPhoto(Texture drawing)
        {
            this.photo.texture = drawing;
            // Resets any crop a previous sprite left, so a plain texture always shows whole.
            this.photo.uvRect = new Rect(0f, 0f, 1f, 1f);
            this.photo.enabled = drawing != null;
        }

        /// <summary>
        /// A SPRITE, cropped out of its atlas texture the way Unity draws a cropped sprite: the UVS narrow
        /// to its bounds, so the rest of the atlas never shows.
        /// </summary>
        public void SetPhoto(Sprite drawing)
        {
            var texture = drawing != null ? drawing.texture : null;
            this.SetPhoto(texture);
            // Null sprite or textureless sprite: the photo is already hidden by the call above,
            // and there are no bounds to crop to.
            if (texture == null) { return; }

            var bounds = drawing.rect;
            // Sprite rect in texture pixels to UVs: a 256x256 sprite at (512, 0) in a 1024x1024
            // atlas gives (0.5, 0, 0.25, 0.25).
            this.photo.uvRect = new Rect(
                bounds.x / texture.width, bounds.y / texture.height,
                bounds.width / texture.width, bounds.height / texture.height);
        }

        public void SetActive(bool active)
        {
            this.Root.gameObject.SetActive(active);
        }

        public void SetCaption(string text)
        {
            // Null becomes empty, so the band shows nothing rather than keeping the old caption.
            this.caption.text = text ?? string.Empty;
        }

        public void SetMaterial(Material material)
        {
            foreach (var image in this.blurred)
            {
                image.material = material;
            }
        }

        /// <summary>
        /// The caption's text component.
        /// </summary>
        public TMP_Text Caption
        {
            get => this.caption;
        }

        internal static RectTransform NewRect(string name, Transform parent)
        {
            // Creating the object with a RectTransform makes the cast succeed; SetParent with
            // false keeps local values, so the rect is laid out in the parent's space.
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }

        internal static RawImage NewRawImage(string name, Transform parent, Texture texture, Color colour)
        {
            var image = NewRect(name, parent).gameObject.AddComponent<RawImage>();
            image.texture = texture;
            image.color = colour;
            image.raycastTarget = false;
            return image;
        }

        private static Image NewImage(string name, Transform parent, Color colour)
        {
            var image = NewRect(name, parent).gameObject.AddComponent<Image>();
            image.color = colour;
            image.raycastTarget = false;
            return image;
        }

        internal static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        private static void AnchorToArt(RectTransform rect, Rect artRect) => Anchor(rect, Shares(artRect));

        private static void Anchor(RectTransform rect, Rect shares)
        {
            rect.anchorMin = shares.min;
            rect.anchorMax = shares.max;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Converts art pixels measured from the top-left into anchor shares measured from the
        /// bottom-left, which is why y is flipped. The mat (92, 134, 1044, 1012) becomes about x
        /// 0.074 to 0.912 and y 0.305 to 0.919.
        /// </summary>
        private static Rect Shares(Rect artRect) => Rect.MinMaxRect(
            artRect.x / ArtWidth,
            1f - (artRect.y + artRect.height) / ArtHeight,
            (artRect.x + artRect.width) / ArtWidth,
            1f - artRect.y / ArtHeight);
    }
}
