using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
    // Drop shadows behind board pieces: a shadow sprite tinted with the art's ink at a flat
    // opacity, grown by the sprite's own padding and moved down-right.
    public static class VoteCombatBoardShadow
    {
        public const float PieceAlpha = 0.66f;
        public const float CardAlpha = 0.72f;   // the stage card's own drop
        public static readonly Vector2 Offset = new Vector2(5f, -8f);
        public static readonly Vector2 CardOffset = new Vector2(7f, -11f);

        public static Image Create(string name, Transform parent, Sprite sprite,
            VoteCombatBoardArt art, float alpha)
        {
            if (sprite == null || art == null || parent == null)
                return null;
            var shadow = VoteCombatUiFactory.Image(name, parent, sprite, 1f, false);
            shadow.color = ColorFor(art, alpha);
            return shadow;
        }

        public static Color ColorFor(VoteCombatBoardArt art, float alpha)
        {
            // Without art the shadow falls back to a fixed dark red ink.
            Color color = art != null ? art.Ink : new Color32(43, 13, 13, 255);
            color.a = alpha;
            return color;
        }

        // Lays the shadow behind a content frame: the piece's slice multiplier scaled by
        // ratio, the frame grown by the shadow sprite's padding on every side, and the
        // whole moved by offset.
        public static void Lay(Image shadow, Vector2 center, Vector2 size,
            float pieceMultiplier, float pad, Vector2 offset, float ratio = 1f)
        {
            if (shadow == null)
                return;
            VoteCombatUiFactory.SetSliceMultiplier(shadow, pieceMultiplier * ratio);
            // Turns the sprite's pad from sprite pixels into layout units; the floor stops a
            // division by zero when pixels per unit is 0.
            float unit = 1f / Mathf.Max(0.0001f, shadow.pixelsPerUnit * shadow.pixelsPerUnitMultiplier);
            float ringPixels = pad * unit;
            VoteCombatUiFactory.Place(shadow.rectTransform, center + offset,
                size + new Vector2(2f * ringPixels, 2f * ringPixels));
        }
    }
}
