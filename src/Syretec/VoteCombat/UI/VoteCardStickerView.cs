/*
 * Draws one square sticker, a frame image with a portrait over it, at a given card position. It
 * records each sticker it draws, with its frame color, in a collection shared with the caller.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// 카드 위에 놓이는 인물 스티커 그림.
    /// </summary>
    internal sealed class VoteCardStickerView
    {
        private readonly VoteCombatUiKit kit;
        private readonly VoteCombatPortraitResolver resolver;
        /// <summary>
        /// Owned by the caller and possibly null; Apply adds one entry per call, so drawing the
        /// same sticker twice adds it twice.
        /// </summary>
        private readonly ICollection<(VoteCardSticker sticker, Color frame)> drawn;
        private readonly RectTransform rect;
        private readonly Image outline;
        private readonly Image portrait;

        public VoteCardStickerView(Transform parent, string name, VoteCombatUiKit kit,
            VoteCombatPortraitResolver resolver, ICollection<(VoteCardSticker sticker, Color frame)> drawn)
        {
            this.kit = kit;
            this.resolver = resolver;
            this.drawn = drawn;
            rect = VoteCombatUiFactory.Rect(name, parent);
            outline = VoteCombatUiFactory.Image("Outline", rect, null, 0f, true);
            portrait = VoteCombatUiFactory.Image("Portrait", rect, null, 0f, true);
        }

        public void Hide()
        {
            VoteCombatUiFactory.SetActive(rect, false);
        }

        public void BringToFront()
        {
            // As the last sibling, this sticker is drawn by Unity UI over the other children of
            // its parent.
            rect.SetAsLastSibling();
        }

        /// <summary>
        /// 놓인 자리에 그린다.
        /// </summary>
        public Rect Apply(VoteCardSticker sticker, Vector2 center, float size)
        {
            VoteCombatUiFactory.SetActive(rect, true);
            VoteCombatUiFactory.Place(rect, center, new Vector2(size, size));
            Color frame = kit.StickerOutline(sticker.Outline);
            // Fallen stickers get FallenTint over the portrait, and every other outline keeps
            // white.
            Color mark = sticker.Outline == VoteCardStickerOutline.Fallen ? VoteCardPictogramView.FallenTint : Color.white;
            // With a null resolver, ShowSticker gets a null portrait.
            Rect portraitRect = VoteCardPictogramView.ShowSticker(outline, portrait,
                resolver?.Resolve(sticker.PortraitKey),
                frame, mark, Vector2.zero, size, 1f);
            drawn?.Add((sticker, frame));
            // The returned rect is in canvas space, built from the portrait rect that ShowSticker
            // reports.
            return VoteCardPictogramView.CanvasRect(center, size, portraitRect);
        }
    }
}
