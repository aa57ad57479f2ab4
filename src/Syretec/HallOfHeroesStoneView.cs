/*
 * Builds and drives one stone of the prestige wall: a centred root holding a grounded polaroid, a
 * plaque image and an auto-sized numeral, all placed by HallOfHeroesWallLayout constants. Create
 * assembles the hierarchy once. Show then rebinds it to an entry's number, drawing and caption,
 * and Park hides it and resets Number to 0, so the same view can be reused as stones scroll in and
 * out. SetLabelAlpha and SetMaterial pass a fade or a material to the numeral, caption, plaque and
 * polaroid together.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// One bound prestige polaroid + stone plaque, rebound in place as the wall moves.
    /// </summary>
    internal sealed class HallOfHeroesStoneView
    {
        private readonly RawImage plaque;
        private readonly TMP_Text number;

        /// <summary>
        /// The constructor is private, so Create is the only way to get an instance, and every
        /// field refers to a hierarchy that is already built.
        /// </summary>
        private HallOfHeroesStoneView(RectTransform root, RawImage plaque, TMP_Text number, Polaroid polaroid)
        {
            Root = root;
            this.plaque = plaque;
            this.number = number;
            Polaroid = polaroid;
        }

        public RectTransform Root { get; }

        public Polaroid Polaroid { get; }

        /// <summary>Stone number currently shown, 0 while parked.</summary>
        public long Number { get; private set; }

        public static HallOfHeroesStoneView Create(Transform parent, HallOfHeroesStageArt art)
        {
            var root = Polaroid.NewRect("Stone", parent);
            // Centre anchors and pivot with zero size make the root a point, so each child's
            // anchoredPosition is an offset from the stone's centre in reference units.
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = Vector2.zero;

            // Grounded frame first so the plaque and the numeral paint over
            // the paper's border.
            var polaroid = Polaroid.Create(
                root,
                "Polaroid",
                art.Polaroid,
                art.CaptionFont);

            polaroid.SetHeight(HallOfHeroesWallLayout.StonePolaroidHeight);
            polaroid.Root.anchoredPosition = new Vector2(
                0f,
                HallOfHeroesWallLayout.StonePolaroidCentreY);

            var plaque = Polaroid.NewRawImage("Plaque", root, art.Plaque, Color.white);
            plaque.rectTransform.sizeDelta = PlaqueSize;
            plaque.rectTransform.anchoredPosition = new Vector2(
                0f,
                HallOfHeroesWallLayout.PlaqueCentreY);

            var number = new GameObject(
                "Number",
                typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            number.rectTransform.SetParent(root, false);
            // The numeral box is 78% by 62% of the plaque, which is 163.8 by 86.8 units.
            // Auto-sizing between 8 and 62 points with no wrapping keeps long numbers inside that
            // box.
            number.rectTransform.sizeDelta = PlaqueSize * new Vector2(0.78f, 0.62f);
            number.rectTransform.anchoredPosition = new Vector2(
                0f,
                HallOfHeroesWallLayout.PlaqueCentreY);
            number.font = art.NumberFont;
            number.color = NumberInk;
            number.outlineColor = NumberOutline;
            number.outlineWidth = 0.22f;
            number.alignment = TextAlignmentOptions.Center;
            number.enableAutoSizing = true;
            number.fontSizeMin = 8f;
            number.fontSizeMax = 62f;
            number.textWrappingMode = TextWrappingModes.NoWrap;
            number.raycastTarget = false;

            return new HallOfHeroesStoneView(root, plaque, number, polaroid);
        }

        private static Vector2 PlaqueSize => new Vector2(210f, 140f);

        /// <summary>Bind this stone to one entry; revisiting rebinds in place.</summary>
        public void Show(HallOfHeroesStoneContent content)
        {
            Number = content.Number;
            Root.gameObject.SetActive(true);
            var numberText = NumberText(content.Number);
            // The text is assigned only when it changes, which skips a TextMeshPro text update
            // when a stone is rebound to the same number.
            if (number.text != numberText)
            {
                number.text = numberText;
            }

            var hasDrawing = content.Drawing != null;
            Polaroid.Root.gameObject.SetActive(hasDrawing);
            // With no drawing, the polaroid is hidden and keeps its old photo and caption, so only
            // the plaque and numeral show.
            if (!hasDrawing)
            {
                return;
            }

            Polaroid.SetPhoto(content.Drawing);
            Polaroid.SetCaption(content.Caption);
        }

        /// <summary>Hide without disturbing the bound texture.</summary>
        public void Park()
        {
            // Number 0 marks a parked view. Bound stones come from a range that starts at 1.
            Number = 0;
            Root.gameObject.SetActive(false);
        }

        public void SetLabelAlpha(float alpha)
        {
            number.alpha = alpha;
            Polaroid.Caption.alpha = alpha;
        }

        public void SetMaterial(Material material)
        {
            plaque.material = material;
            Polaroid.SetMaterial(material);
        }

        internal static string NumberText(long number)
        {
            return number.ToString(CultureInfo.InvariantCulture);
        }

        private static readonly Color NumberInk = new Color32(243, 226, 184, 255);
        private static readonly Color NumberOutline = new Color32(43, 26, 18, 255);
    }
}
