using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// Geometry shared by the pictures drawn on a card (portrait stickers, dice): where a sticker's
    /// portrait and stroke sit, and how drawn extents combine. Sticker rects are in the sticker's
    /// own unit space (0..1 of its square), canvas rects in the parent's space.
    /// </summary>
    public static class VoteCardPictogramView
    {
        /// <summary>The tint laid on a fallen combatant's portrait.</summary>
        public static readonly Color FallenTint = new Color(0.55f, 0.55f, 0.6f, 1f);

        /// <summary>The paper colour of a note chip (and of the HP ring's band).</summary>
        public static readonly Color NoteChipPaper = new Color(0.96f, 0.92f, 0.82f, 1f);

        /// <summary>Width over height of a sprite; 1 without one.</summary>
        public static float AspectOf(Sprite sprite)
        {
            if (sprite == null || sprite.rect.height <= 0f) return 1f;
            return sprite.rect.width / sprite.rect.height;
        }

        /// <summary>
        /// The part of a sticker's square a portrait fills, in unit space: the whole square
        /// narrowed to the sprite's aspect and centred; the whole square without a sprite.
        /// </summary>
        public static Rect StickerExtent(Sprite portrait)
        {
            float aspect = AspectOf(portrait);
            if (aspect >= 1f)
            {
                float h = 1f / aspect;
                return new Rect(0f, (1f - h) / 2f, 1f, h);
            }
            return new Rect((1f - aspect) / 2f, 0f, aspect, 1f);
        }

        /// <summary>Where to centre a sticker of <paramref name="size"/> so its drawn silhouette is centred on <paramref name="center"/>.</summary>
        public static Vector2 CanvasCenterFor(Vector2 center, float size, Rect silhouette)
        {
            return center - (silhouette.center - new Vector2(0.5f, 0.5f)) * size;
        }

        /// <summary>A unit-space rect of a sticker centred at <paramref name="center"/> in canvas space.</summary>
        public static Rect CanvasRect(Vector2 center, float size, Rect unit)
        {
            Vector2 corner = center - new Vector2(size, size) / 2f;
            return new Rect(corner + unit.position * size, unit.size * size);
        }

        /// <summary>The smallest rect holding both.</summary>
        public static Rect Union(Rect a, Rect b)
        {
            return Rect.MinMaxRect(
                Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
                Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
        }

        /// <summary>
        /// Draws a portrait sticker: the portrait in <paramref name="tint"/> and, behind it, the same
        /// sprite a little larger as a stroke in <paramref name="strokeColor"/> (grown by
        /// <paramref name="strokeScale"/> of a full stroke width). Both are centred at <paramref name="offset"/>
        /// and sized to <paramref name="size"/>. Returns the portrait's unit-space rect in the stroke.
        /// </summary>
        public static Rect ShowSticker(Image stroke, Image portrait, Sprite sprite, Color strokeColor, Color tint,
            Vector2 offset, float size, float strokeScale)
        {
            Rect extent = StickerExtent(sprite);
            Vector2 drawn = new Vector2(size * extent.width, size * extent.height);
            if (portrait != null)
            {
                portrait.sprite = sprite;
                portrait.color = tint;
                portrait.preserveAspect = true;
                VoteCombatUiFactory.Place(portrait.rectTransform, offset, drawn);
                VoteCombatUiFactory.SetActive(portrait, sprite != null);
            }
            if (stroke != null)
            {
                float grow = 1f + 0.08f * Mathf.Max(0f, strokeScale);
                stroke.sprite = sprite;
                stroke.color = strokeColor;
                stroke.preserveAspect = true;
                VoteCombatUiFactory.Place(stroke.rectTransform, offset, drawn * grow);
                VoteCombatUiFactory.SetActive(stroke, sprite != null);
                float inset = (1f - 1f / grow) / 2f;
                return new Rect(inset, inset, 1f / grow, 1f / grow);
            }
            return new Rect(0f, 0f, 1f, 1f);
        }
    }
}
