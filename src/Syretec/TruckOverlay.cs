/*
 * Shows a pickup overlay: the presenter loads the art and calls Build, which places the first
 * drawing above the scene, drops it with a bounce, then loops a slight squat. The sequence ends
 * with the callback that starts the squat, so the presenter's wait covers only the drop, and the
 * squat loop is tied to the truck's object.
 */
using System.Collections;
using DG.Tweening;
using Syretec.VoteCombat.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// A pickup, dropped onto the place at its floor, then idling.
    /// </summary>
    public sealed class TruckOverlay : ISceneOverlay
    {
        /// <summary>
        /// A share of the root's width; the height follows the drawing's aspect.
        /// </summary>
        private const float Width = 0.34f;
        private const float DropSeconds = 0.9f;
        private const float IdleSeconds = 0.35f;

        /// <summary>Put down on the floor, to one side of the middle (the image's pivot sits at its feet).</summary>
        private static readonly Vector2 Parking = new Vector2(0.53f, 0.2f);

        /// <summary>Squats a little.</summary>
        private static readonly Vector3 Squat = new Vector3(1.008f, 0.986f, 1f);

        private readonly SceneOverlayPresenter presenter;

        public TruckOverlay(ISceneOverlayHost host) => presenter = new SceneOverlayPresenter(host, RandomEventOverlay.Truck);

        public IEnumerator Show(RandomEventEffect effect) => presenter.Show(Build);
        public void Clear() => presenter.Clear();

        private static Tween Build(RectTransform root, SceneOverlayArt art)
        {
            // With no drawing nothing is built and null is returned, so the presenter has no tween
            // to wait for.
            if (art.Drawings.Count == 0)
                return null;
            Sprite drawing = art.Drawings[0];
            Image truck = VoteCombatUiFactory.Image("Pickup truck", root, drawing, 0f, true);
            RectTransform rect = truck.rectTransform;
            rect.anchorMin = rect.anchorMax = Parking;
            rect.pivot = new Vector2(0.5f, 0f);
            float width = Width * root.rect.width;
            // For example, a root 1000 wide gives a width of 340, and a 200 by 100 drawing then
            // gives a height of 170.
            rect.sizeDelta = new Vector2(width, width * drawing.rect.height / drawing.rect.width);
            // Starts one root height above its resting point, so the truck falls in from above the
            // scene's top edge.
            rect.anchoredPosition = new Vector2(0f, root.rect.height);
            return DOTween.Sequence()
                .Append(rect.DOAnchorPosY(0f, DropSeconds).SetEase(Ease.OutBounce))
                .AppendCallback(() =>
                    rect.DOScale(Squat, IdleSeconds).SetEase(Ease.InOutSine).SetLoops(-1, LoopType.Yoyo)
                        .SetLink(rect.gameObject));
        }
    }
}
