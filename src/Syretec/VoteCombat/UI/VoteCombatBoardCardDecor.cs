using System.Globalization;
using DG.Tweening;
using Syretec.VoteCombat.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// The board card's decoration and the doorway to it. <see cref="VoteCardView"/> only holds the
    /// instance; the stage language lives here — the card shadow (or a soft fallback shadow), the
    /// order medallion and its twinkling sparkles, whichever belong to the card's current mode.
    ///
    /// <para>Nothing here runs until asked for: a view that never attaches the decor renders
    /// exactly as before. The medallion carries only the number the board already assigned, and its
    /// tilt is a pure function of the card id, so it never shifts and never re-rolls.</para>
    /// </summary>
    public sealed class VoteCombatBoardCardDecor : MonoBehaviour
    {
        /// <summary>A Callout card's shadow: an offset hard cut.</summary>
        public static readonly Vector2 HardShadowOffset = new Vector2(8f, -10f);

        /// <summary>The soft shadow's downward offset.</summary>
        public const float ShadowOffset = 6f;
        /// <summary>How far the soft shadow sprite's margin is pulled back in.</summary>
        public const float ShadowInset = 5f;

        /// <summary>The soft shadow sprite's halo margin around a card.</summary>
        public const float ShadowSpriteMargin = 26f;

        // Sparkle sizes: the big and the small sparkle of a card.
        public const float BigSparkle = 52f;
        public const float SmallSparkle = 42f;

        /// <summary>The order medallion's size.</summary>
        public const float OrderMedallionSize = 60f;
        /// <summary>The medallion's digit size.</summary>
        public const float OrderDigitsSize = 42f;
        /// <summary>The medallion's inset from a player card's edge.</summary>
        public const float OrderMedallionInset = 38f;
        /// <summary>The medallion's inset from an enemy card's edge.</summary>
        public const float EnemyOrderMedallionInset = 29f;
        /// <summary>How far the paper tab reaches beyond the medallion on each side.</summary>
        public const float OrderTabWidth = 5f;
        /// <summary>The paper tab's ring thickness.</summary>
        public const float OrderTabInk = 3f;

        /// <summary>A sparkle's size on the order medallion.</summary>
        public const float OrderSparkleSize = 24f;
        /// <summary>The muted medallion material's desaturation.</summary>
        public const float MutedDesaturation = 0.85f;
        static Material mutedMaterial;
        static Material mutedSource;
        /// <summary>The unlit disc's alpha.</summary>
        public const float UnlitDiscAlpha = 0.75f;
        /// <summary>The medallion's vertical drop; the medallion sits this far above the card's centre line.</summary>
        public const float OrderMedallionDrop = -8f;

        // The sparkle's offset on the order medallion.
        public static readonly Vector2 OrderSparkleOffset = new Vector2(-0.4f, 0.38f);

        // The paper tab's fill behind the medallion.
        public static readonly Color PartyPaper = new Color32(0xE9, 0xDA, 0xBE, 0xFF);

        // An unlit disc's tint under the muted material, and an unlit medallion's digits.
        public static readonly Color MutedTint = new Color(0.8f, 0.78f, 0.75f, 1f);
        public static readonly Color UnlitDigits = new Color32(0x4E, 0x3F, 0x37, 0xFF);

        VoteCombatBoardArt art;
        Image shadow;
        Image cardShadow;
        RectTransform order;
        VoteCombatDiscGraphic orderTab;
        Image orderDisc;
        TextMeshProUGUI orderDigits;
        Image frame;
        Image sparkleA;
        Image sparkleB;
        Tween twinkle;
        bool motion;
        Color ink;
        Material muted;

        static Material MutedMaterial(VoteCombatUiKit kit)
        {
            var ghost = kit != null ? kit.GhostPortraitMaterial : null;
            if (ghost == null) return null;
            // One muted copy is shared by every decor and rebuilt only when the kit's ghost
            // material changes. DontSave keeps the runtime copy out of saved scenes.
            if (mutedMaterial == null || mutedSource != ghost)
            {
                mutedSource = ghost;
                mutedMaterial = new Material(ghost)
                {
                    name = ghost.name + " (muted medallion)",
                    hideFlags = HideFlags.DontSave
                };
                // The desaturation is set only on shaders that expose the property; otherwise the
                // copy is left as the ghost material.
                if (mutedMaterial.HasProperty("_Desaturation"))
                    mutedMaterial.SetFloat("_Desaturation", MutedDesaturation);
            }
            return mutedMaterial;
        }

        /// <summary>Is the twinkle sticker in play right now.</summary>
        public bool SparklesShown => sparkleA != null && sparkleA.gameObject.activeSelf;

        /// <summary>Is this card's order medallion in play right now.</summary>
        public bool OrderShown => order != null && order.gameObject.activeSelf;

        /// <summary>The medallion's digit text — the board's now-order, never an invented glyph.</summary>
        public string OrderText => OrderShown ? orderDigits.text : string.Empty;

        /// <summary>Will this card's badge count toward the order when the queue resolves.</summary>
        public bool OrderLit { get; private set; }

        /// <summary>The medallion's rectangle in its own parent's coordinates; an empty rect when
        /// there is no medallion.</summary>
        public Rect OrderRect => order != null
            ? new Rect(order.anchoredPosition - order.sizeDelta / 2f, order.sizeDelta)
            : new Rect();

        /// <summary>The medallion's own rect. Null when no medallion was built.</summary>
        public RectTransform OrderMedallion => order;

        /// <summary>Attach the decoration to a card, once. Returns null when the card or kit cannot decorate,
        /// or when no board art is supplied — the view then renders exactly as before.
        /// <para>The <c>motion</c> flag decides whether the sparkles twinkle.</para></summary>
        public static VoteCombatBoardCardDecor Attach(VoteCardView card, VoteCombatUiKit kit, bool motion)
        {
            var boardArt = kit != null ? kit.BoardArt : null;
            if (card == null || boardArt == null) return null;

            // Attach is idempotent: a card that already has a decor returns it unchanged, and the
            // new motion flag is ignored.
            var existing = card.GetComponent<VoteCombatBoardCardDecor>();
            if (existing != null) return existing;

            var decor = card.gameObject.AddComponent<VoteCombatBoardCardDecor>();
            decor.motion = motion;
            decor.art = boardArt;
            decor.ink = boardArt.Ink;
            decor.muted = MutedMaterial(kit);

            var parent = card.RectTransform;
            var body = parent.Find("Body");
            var frameTransform = body != null ? body.Find("Frame") : null;
            decor.frame = frameTransform != null ? frameTransform.GetComponent<Image>() : null;
            // The body-level card shadow needs the frame image for its pixels-per-unit multiplier
            // and both shadow sprites. Without them the soft shadow is used instead, and only one
            // of the two is ever built.
            if (decor.frame != null && boardArt.CardShadowPlayers != null && boardArt.CardShadowEnemies != null)
            {
                decor.cardShadow = VoteCombatBoardShadow.Create("CardShadow", body,
                    boardArt.CardShadowPlayers, boardArt, 0.72f);
                decor.cardShadow.transform.SetAsFirstSibling();
            }
            else if (boardArt.SoftShadow != null)
            {
                decor.shadow = VoteCombatUiFactory.Image("BoardShadow", parent, boardArt.SoftShadow, 1f, raycastTarget: false);
                decor.shadow.color = boardArt.Shadow;

                // The soft fallback shadow, dropped below the card.
                var shadowRect = decor.shadow.rectTransform;
                VoteCombatUiFactory.Stretch(shadowRect);
                // Example: 26 - 5 = 21 px of outward reach on each side. The whole rect is then
                // dropped 6 px, so it spans 27 px below the card and 15 px above it.
                var inset = ShadowSpriteMargin - ShadowInset;
                shadowRect.offsetMin = new Vector2(-inset, -inset - ShadowOffset);
                shadowRect.offsetMax = new Vector2(inset, inset - ShadowOffset);
                shadowRect.SetAsFirstSibling();
            }

            if (boardArt.Sparkle != null)
            {
                decor.sparkleA = VoteCombatUiFactory.Image("SparkleA", parent, boardArt.Sparkle,
                    raycastTarget: true);
                decor.sparkleB = VoteCombatUiFactory.Image("SparkleB", parent, boardArt.Sparkle,
                    raycastTarget: true);
                decor.sparkleA.gameObject.SetActive(false);
                decor.sparkleB.gameObject.SetActive(false);
            }

            // The order medallion: a paper tab, the disc and the number. It needs the kit's body font.
            if (boardArt.MedallionDisc != null && kit.BodyFont != null)
            {
                decor.order = VoteCombatUiFactory.Rect("OrderMedallion", parent);
                decor.orderTab = VoteCombatUiFactory.Add<VoteCombatDiscGraphic>("PaperTab", decor.order);
                decor.orderTab.raycastTarget = false;
                VoteCombatUiFactory.Stretch(decor.orderTab.rectTransform);
                decor.orderTab.rectTransform.offsetMin = -Vector2.one * OrderTabWidth;
                decor.orderTab.rectTransform.offsetMax = Vector2.one * OrderTabWidth;
                decor.orderDisc = VoteCombatUiFactory.Image("Disc", decor.order, boardArt.MedallionDisc);
                VoteCombatUiFactory.Stretch(decor.orderDisc.rectTransform);
                decor.orderDigits = VoteCombatUiFactory.Text("Number", decor.order, kit.BodyFont,
                    OrderDigitsSize, boardArt.Ink, TextAlignmentOptions.Center);
                decor.orderDigits.textWrappingMode = TextWrappingModes.NoWrap;

                decor.orderDigits.extraPadding = true;

                // Optical centre, not the measured glyph box's: the digits are nudged up one canvas px.
                VoteCombatUiFactory.Stretch(decor.orderDigits.rectTransform);
                // Moving both offsets by the same amount shifts the text rect without resizing it.
                decor.orderDigits.rectTransform.offsetMin = new Vector2(0f, 1f);
                decor.orderDigits.rectTransform.offsetMax = new Vector2(0f, 1f);

                // Hidden until a mode asks for it.
                decor.order.gameObject.SetActive(false);
            }

            return decor;
        }

        /// <summary>
        /// Lay the decoration on the card for its current mode. The Rail hides the shadows; the
        /// order medallion shows only on a Callout card that has a badge number.
        /// <para><paramref name="showOrder"/> says whether the medallion may be shown at all.</para></summary>
        public void Apply(VoteCardView card, bool showOrder = false)
        {
            if (card == null || card.Model == null) return;

            // Keep the soft shadow beneath the card's own graphics.
            if (shadow != null) shadow.transform.SetAsFirstSibling();

            var model = card.Model;
            var overlay = model.Overlay;
            var size = card.DesignSize;
            var halfWidth = size.x / 2f;
            var halfHeight = size.y / 2f;

            var onRail = card.Mode == VoteCardViewMode.Rail;
            if (cardShadow != null) VoteCombatUiFactory.SetActive(cardShadow, !onRail);
            if (shadow != null) VoteCombatUiFactory.SetActive(shadow, !onRail);
            // The card shadow is laid only when off the Rail, so a shadow hidden on the Rail keeps
            // its last layout.
            if (!onRail) ApplyCardShadow(card, model, size);

            ApplyOrder(card, model, showOrder, halfWidth);

            // With no sparkle sprite, both sparkle images are null and the sparkle and twinkle
            // steps are skipped.
            if (sparkleA == null) return;

            // Sparkles mark a Callout card that is activated or executing; a resting card is quiet.
            var live = card.Mode == VoteCardViewMode.Callout
                       && (overlay == VoteCardOverlayState.Activated || overlay == VoteCardOverlayState.Executing);
            VoteCombatUiFactory.SetActive(sparkleA, live);
            VoteCombatUiFactory.SetActive(sparkleB, live);
            if (!live)
            {
                // The twinkle is killed whenever the card stops being live, so the next live state
                // starts a fresh sequence.
                twinkle?.Kill();
                twinkle = null;
                return;
            }

            // The big sparkle near the bottom-right corner, the small one near the bottom-left.
            Place(sparkleA.rectTransform, new Vector2(halfWidth - 14f, -halfHeight + 12f), BigSparkle, 12f);
            Place(sparkleB.rectTransform, new Vector2(-halfWidth + ShadowSpriteMargin, -halfHeight + 14f), SmallSparkle, -10f);
            sparkleA.transform.SetAsLastSibling();
            sparkleB.transform.SetAsLastSibling();

            // Only one sequence runs per card. It loops forever, ignores time scale, and is linked
            // to this object so it dies with it.
            if (motion && twinkle == null)
            {
                // Translation-free twinkle: scale 1 ↔ 1.18 / 0.82.
                twinkle = DOTween.Sequence()
                    .Append(sparkleA.rectTransform.DOScale(1.18f, 0.6f).SetEase(Ease.InOutSine))
                    .Join(sparkleB.rectTransform.DOScale(0.82f, 0.6f).SetEase(Ease.InOutSine))
                    .SetLoops(-1, LoopType.Yoyo)
                    .SetUpdate(true)
                    .SetLink(gameObject);
            }
        }

        /// <summary>Lay the card shadow: a hard offset silhouette on a Callout card (wider while it is
        /// activated or executing), the shared <see cref="VoteCombatBoardShadow"/> card offset otherwise.</summary>
        void ApplyCardShadow(VoteCardView card, VoteCardViewModel model, Vector2 size)
        {
            if (cardShadow == null || frame == null) return;

            var enemy = model.Side == CombatSide.Enemy;
            // Shadow offsets are divided by the card's own scale so they keep the same on-screen
            // distance. The 0.05 floor avoids dividing by zero on a collapsed card.
            var root = Mathf.Max(0.05f, Mathf.Abs(card.RectTransform.localScale.x));
            var silhouette = enemy ? art.CardSilhouetteEnemies : art.CardSilhouettePlayers;
            // The Callout hard shadow: the card's silhouette, 20 canvas px wider while activated or executing.
            if (card.Mode == VoteCardViewMode.Callout && silhouette != null)
            {
                cardShadow.sprite = silhouette;
                cardShadow.color = VoteCombatBoardShadow.ColorFor(art, 0.5f);
                // Example: a 20 px swell grows both width and height by 20, adding 10 px on each
                // side around the card's centre.
                var swell = model.Overlay == VoteCardOverlayState.Executing || model.Overlay == VoteCardOverlayState.Activated ? 20f : 0f;
                VoteCombatBoardShadow.Lay(cardShadow, Vector2.zero, size + new Vector2(swell, swell),
                    frame.pixelsPerUnitMultiplier, 0f, HardShadowOffset / root, 0.5f);
                cardShadow.transform.SetAsFirstSibling();
                return;
            }

            cardShadow.sprite = art.CardShadowFor(enemy);
            cardShadow.color = VoteCombatBoardShadow.ColorFor(art, 0.72f);
            VoteCombatBoardShadow.Lay(cardShadow, Vector2.zero, size,
                frame.pixelsPerUnitMultiplier, art.CardShadowPad,
                VoteCombatBoardShadow.CardOffset / root, 0.5f);
            cardShadow.transform.SetAsFirstSibling();
        }

        /// <summary>The card shadow image, if any.</summary>
        public Image CardShadow => cardShadow;

        /// <summary>True when this badge will play toward the queue: activated, executing or executed
        /// cards play; blocked, skipped or fizzled ones do not; otherwise a non-enemy card plays when it
        /// is automatic or its condition is met, an enemy card when it is not blocked.</summary>
        public static bool WillPlay(VoteCardViewModel model)
        {
            if (model == null) return false;
            switch (model.Overlay)
            {
                case VoteCardOverlayState.Activated:
                case VoteCardOverlayState.Executing:
                case VoteCardOverlayState.Executed:
                    return true;

                case VoteCardOverlayState.Blocked:
                case VoteCardOverlayState.Skipped:
                case VoteCardOverlayState.Fizzled:
                    return false;
            }
            // Overlays not listed above fall through to the flags: an automatic or met non-enemy
            // card plays, and an enemy card plays unless blocked.
            return model.Side != CombatSide.Enemy ? model.IsAuto || model.Met : !model.Blocked;
        }

        void ApplyOrder(VoteCardView card, VoteCardViewModel model, bool showOrder, float halfWidth)
        {
            if (order == null) return;

            // A card without a badge has no number, so the medallion is hidden even when showOrder
            // is true.
            int? number = model.Badge != VoteCardBadgeKind.Hidden ? model.BadgeNumber : (int?)null;
            var place = showOrder && card.Mode == VoteCardViewMode.Callout && number.HasValue;
            VoteCombatUiFactory.SetActive(order, place);
            // OrderLit is reset whenever the medallion is hidden, so a hidden medallion never
            // reports as lit.
            if (!place) { OrderLit = false; return; }

            // A player card's medallion sits inside its right edge, an enemy card's inside its left.
            var inset = model.Side == CombatSide.Player ? halfWidth - OrderMedallionInset
                                                        : -halfWidth + EnemyOrderMedallionInset;
            VoteCombatUiFactory.Place(order, new Vector2(inset, -OrderMedallionDrop),
                new Vector2(OrderMedallionSize, OrderMedallionSize));
            order.SetAsLastSibling();

            OrderLit = WillPlay(model);
            var alternate = OrderLit ? art.MedallionBadge : art.MedallionBadgeRest;
            var parchment = alternate != null;

            if (orderTab != null)
            {
                // The paper tab shows only when no badge sprite exists for this lit state. A badge
                // sprite brings its own surround.
                VoteCombatUiFactory.SetActive(orderTab, !parchment);
                orderTab.FillColor = PartyPaper;
                orderTab.color = ink;
                orderTab.RingThickness = OrderTabInk;
            }
            if (parchment)
            {
                // The badge sprite, sized so its disc fills the medallion and tilted by the card id.
                orderDisc.sprite = alternate;
                orderDisc.material = null;
                orderDisc.color = Color.white;
                // Example: 60 / 0.7976 ≈ 75.2 px square, so the sprite's inner disc spans the 60
                // px medallion and its rim overhangs it.
                var pixels = OrderMedallionSize / BadgeDiscFraction;
                var rt = orderDisc.rectTransform;
                // The badge is centred on its own pivot so the tilt turns about the medallion's
                // centre. The plain branch stretches it back.
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                VoteCombatUiFactory.Place(rt, Vector2.zero, new Vector2(pixels, pixels));
                orderDisc.rectTransform.localRotation = Quaternion.Euler(0f, 0f, BadgeTurn(model.CardId));
                orderDigits.color = OrderLit ? ink : UnlitDigits;
            }
            else
            {
                // The plain disc: white when lit or cream, otherwise muted and lighter, never tilted.
                var cream = !OrderLit && art.MedallionDiscCream != null;
                orderDisc.sprite = cream ? art.MedallionDiscCream : art.MedallionDisc;
                // The muted material applies only to an unlit, non-cream disc. When the material
                // is missing, a lerp toward the art's muted colour stands in.
                orderDisc.material = OrderLit || cream ? null : muted;
                var tint = OrderLit || cream ? Color.white
                         : muted != null ? MutedTint : Color.Lerp(Color.white, art.Muted, 0.6f);
                if (!OrderLit) tint.a = UnlitDiscAlpha;
                orderDisc.color = tint;
                VoteCombatUiFactory.Stretch(orderDisc.rectTransform);
                orderDisc.rectTransform.localRotation = Quaternion.identity;
                orderDigits.color = OrderLit ? ink : UnlitDigits;
            }
            // The number is written with the invariant culture, so the digits do not change with
            // the device locale.
            VoteCombatUiFactory.SetText(orderDigits, number.Value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A badge's deterministic tilt in degrees — a pure function of the card id, so the same card
        /// gets the same angle every frame of its life.
        /// </summary>
        public static float BadgeTurn(string cardId)
        {
            if (string.IsNullOrEmpty(cardId)) return 0f;
            unchecked
            {
                // Unchecked arithmetic lets the hash wrap on long ids. The mask then clears the
                // sign bit so the modulo is never negative.
                var hash = 17;
                foreach (var character in cardId) hash = hash * 31 + character;
                // Example: a masked hash of 95 gives 95 % 61 = 34, then 34 - 30 = 4, then 4 / 10 =
                // 0.4°. The result always stays within ±3°.
                return ((hash & 0x7fffffff) % 61 - 30) / PlayingBandReach;
            }
        }

        // Brings the hash's ±30 steps down to a tilt of at most ±3°.
        public const float PlayingBandReach = 10f;

        // The hard shadow's alpha.
        public const float HardShadowAlpha = 0.5f;

        // The share of the badge sprite's width that its disc fills.
        public const float BadgeDiscFraction = 0.7976f;

        static void Place(RectTransform rt, Vector2 center, float size, float angle)
        {
            rt.anchoredPosition = center;
            rt.sizeDelta = new Vector2(size, size);
            rt.localRotation = Quaternion.Euler(0f, 0f, angle);
        }

        /// <summary>Kill this decoration's sparkle tween, so no sequence keeps a reference to the
        /// card after it is torn down.</summary>
        public void KillTweens()
        {
            // The reference is cleared along with the kill, so a later Apply can start a new
            // twinkle.
            twinkle?.Kill();
            twinkle = null;
        }

        void OnDestroy()
        {
            KillTweens();
        }
    }
}
