using System;
using System.Globalization;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// One vote-circle indicator: a disc fill, an optional portrait and a ring, each a
    /// `VoteCombatDiscGraphic` on disc kits. On ink kits (`HasInkRings`) the rings are
    /// sprites instead, drawn over four layer slots: `InkFill`, `InkHollow`, `InkBand`,
    /// `InkRing`. A circle can also wear a health ring with a numeric chip.
    /// </summary>
    public sealed class VoteCircleView : MonoBehaviour
    {
        /// <summary>The reveal pop duration.</summary>
        public const float PopSeconds = 0.2f;

        /// <summary>Ring thickness as a fraction of the circle's diameter.</summary>
        private const float RingFraction = 0.09f;

        private const int OptionalDashes = 10;

        private RectTransform rect;
        private CanvasGroup group;

        // Disc layers. The keyline is a wider disc created first, so it sits behind
        // the rest.
        private VoteCombatDiscGraphic fill;
        private VoteCombatDiscGraphic shade;
        private VoteCombatPortraitDisc portrait;
        private VoteCombatDiscGraphic ring;
        private VoteCombatDiscGraphic keyline;

        // Ink-ring layers. Drawn only by the ink path; `HideInk` parks them so a disc
        // kit never sees them.
        private Image inkFill;
        private Image inkHollow;
        private Image inkBand;
        private Image inkRing;

        /// <summary>Which of a kit's ring variants this circle bears — picked from the
        /// view's own name, so the same seat wears the same rings across turns.</summary>
        private int inkVariant;

        // The health ring, built lazily the first time a combatant's health is shown.
        private VoteCombatDiscGraphic hpTrack;
        private VoteCombatDiscGraphic hpArcInk;
        private VoteCombatDiscGraphic hpArc;
        private RectTransform hpChip;
        private VoteCombatDiscGraphic hpChipDisc;
        private TextMeshProUGUI hpChipText;

        private Tween pop;
        private Tween hpSweep;
        private float fillBaseInset;
        private string shownHpCombatantId;
        private float shownHpFraction = -1f;

        public const float HpTrackOverlap = 1.5f;
        public const float KeylinePixels = 2f;
        public const float HpArcNotch = 0.035f;
        public const float HpSweepSeconds = 0.35f;
        public const float InkWobble = 0.03f;
        public const float InkWeightWobble = 0.4f;

        private int inkSeed;

        public const float OptionalEmptyScale = 0.9f;
        public const int DottedRingDots = 20;
        public const float DottedRingFill = 0.46f;
        public const float DottedRingFraction = 0.075f;
        public const float OptionalFillAlpha = 0.45f;
        public const float OptionalSeatPaperAlpha = 0.5f;
        public const float FilledRingFraction = 0.075f;
        public const float SocketRingFraction = 0.07f;
        public const float SocketShadeFraction = 0.085f;
        public const float VoteKeylineWidth = 2.2f;
        public const float PendingFaceScale = 0.7f;
        public const int PendingDashes = 10;
        public const float PendingDashFill = 0.55f;
        public const float PendingDashFraction = 0.075f;
        public const float StitchedFaceAlpha = 0.72f;
        public const float StitchedFaceShare = 0.8f;
        public const float OptionalInkAlpha = 0.78f;
        public const float HpChipFraction = 0.42f;
        public const float HpChipDegrees = 146f;
        public const float HpChipMinPixels = 26f;

        public RectTransform RectTransform => rect;

        /// <summary>Creates an idle, hidden circle under <paramref name="parent"/>.</summary>
        /// <param name="name">The object name, also hashed into the draw seed and the
        /// ink variant.</param>
        public static VoteCircleView Create(string name, Transform parent)
        {
            var rect = VoteCombatUiFactory.Rect(name, parent);
            var view = rect.gameObject.AddComponent<VoteCircleView>();
            view.rect = rect;
            view.group = rect.gameObject.AddComponent<CanvasGroup>();
            view.group.interactable = false;
            view.group.blocksRaycasts = false;

            view.keyline = VoteCombatUiFactory.Add<VoteCombatDiscGraphic>("Keyline", rect);
            view.keyline.FillColor = Color.clear;
            view.keyline.raycastTarget = false;
            view.keyline.gameObject.SetActive(false);

            view.fill = VoteCombatUiFactory.Add<VoteCombatDiscGraphic>("Fill", rect);
            VoteCombatUiFactory.Stretch(view.fill.rectTransform);
            view.fill.RingThickness = 0f;
            view.fill.raycastTarget = false;

            view.shade = VoteCombatUiFactory.Add<VoteCombatDiscGraphic>("Shade", rect);
            VoteCombatUiFactory.Stretch(view.shade.rectTransform);
            view.shade.FillColor = Color.clear;
            view.shade.raycastTarget = false;
            view.shade.gameObject.SetActive(false);

            // The ink stack: fill and hollow under the portrait, band and ring over it.
            view.inkFill = InkLayer("InkFill", rect);
            view.inkHollow = InkLayer("InkHollow", rect);
            view.portrait = VoteCombatUiFactory.Add<VoteCombatPortraitDisc>("Portrait", rect);
            VoteCombatUiFactory.Stretch(view.portrait.rectTransform);
            view.portrait.raycastTarget = false;
            view.inkBand = InkLayer("InkBand", rect);
            view.inkRing = InkLayer("InkRing", rect);

            view.ring = VoteCombatUiFactory.Add<VoteCombatDiscGraphic>("Ring", rect);
            VoteCombatUiFactory.Stretch(view.ring.rectTransform);
            view.ring.FillColor = Color.clear;
            view.ring.raycastTarget = false;
            // The seed comes from the name, so the same name always wobbles the same way across
            // rebuilds.
            int seed = VoteCombatDiscGraphic.SeedOf(name);
            // Per-circle, not per-call-site: each circle's rings wear their own wobble.
            view.inkSeed = seed;
            view.fill.SetInk(InkWobble, 0f, seed);
            view.shade.SetInk(InkWobble, 0.2f, seed);
            view.ring.SetInk(InkWobble, InkWeightWobble, seed);
            view.keyline.SetInk(InkWobble, InkWeightWobble, seed);

            view.inkVariant = VariantOf(name, seed);
            return view;
        }

        private static Image InkLayer(string name, RectTransform parent)
        {
            var image = VoteCombatUiFactory.Image(name, parent, null, 0f, preserveAspect: false);
            VoteCombatUiFactory.Stretch(image.rectTransform);
            image.gameObject.SetActive(false);
            return image;
        }

        /// <summary>The kit variant a view bears, off its own name — a trailing number is
        /// used as written ("Ring2" picks variant 2); any other name rides the draw seed.
        /// The pick is only ever an index into kit tuples.</summary>
        internal static int VariantOf(string name, int seed)
        {
            int length = name?.Length ?? 0;
            int digitStart = length;
            // This walks back over trailing digits only. A null name gives length 0, so the loop
            // never indexes it and the seed is used.
            while (digitStart > 0 && char.IsDigit(name[digitStart - 1]))
            {
                digitStart--;
            }
            // A digit run too long for an int fails TryParse and falls back to the seed. Masking
            // with int.MaxValue clears the sign bit, so the seed variant is never negative. A
            // written number is returned as is.
            return digitStart < length && int.TryParse(name.Substring(digitStart), out int written)
                ? written
                : seed & int.MaxValue;
        }

        // `InkVariant` is the resolved variant; `DrawsInkRing` is whether the current
        // state's ring sprite is actually up.
        internal int InkVariant => inkVariant;

        public bool DrawsInkRing => inkRing != null && inkRing.gameObject.activeSelf;

        /// <summary>The ink band's colour, or <see cref="Color.clear"/> when no band
        /// is shown.</summary>
        public Color InkBandColor =>
            inkBand != null && inkBand.gameObject.activeSelf
                ? inkBand.color
                : Color.clear;

        public static readonly Color OptionalSeatPaper = new Color32(216, 208, 192, 255);
        public static readonly Color OptionalSeatInk = new Color32(107, 90, 69, 255);

        // The shade ring drawn around the empty required seat.
        public static readonly Color SocketShade = new Color32(210, 198, 174, 255);

        // The paper tint for the empty ink sockets.
        public static readonly Color InkSocketPaper = new Color32(205, 190, 165, 255);
        private void ShowKeyline(Color ink, float width)
        {
            // A clear colour or a zero width hides the keyline, which is how non-portrait states
            // drop it.
            bool drawn = ink.a > 0f && width > 0f;
            VoteCombatUiFactory.SetActive(keyline, drawn);
            if (!drawn)
            {
                return;
            }

            RectTransform krt = keyline.rectTransform;
            krt.anchorMin = Vector2.zero;
            krt.anchorMax = Vector2.one;
            krt.pivot = new Vector2(0.5f, 0.5f);
            krt.anchoredPosition = Vector2.zero;
            // The keyline reaches `width` beyond the circle on every side, so it peeks out behind
            // the ring.
            krt.offsetMin = new Vector2(-width, -width);
            krt.offsetMax = new Vector2(width, width);
            keyline.RingThickness = width * 1.6f;
            keyline.color = ink;
        }

        // The optional-empty ring: the kit's circle ink at the optional ink alpha.
        public static Color OptionalRing(VoteCombatUiKit kit) => new Color(kit.CircleInk.r, kit.CircleInk.g, kit.CircleInk.b, OptionalInkAlpha);

        public void Apply(
            VoteCircleViewModel model,
            float size,
            VoteCombatUiKit kit,
            VoteCombatPortraitResolver resolver,
            Color? socketFill = null)
        {
            if (model == null || kit == null)
            {
                return;
            }

            rect.sizeDelta = new Vector2(size, size);
            // The scale is reset on every apply because the pending state shrinks the portrait,
            // and without this a later state would inherit the shrink.
            portrait.rectTransform.localScale = Vector3.one;

            Color fillColor = socketFill ?? kit.CircleFill;
            Sprite sprite = model.PortraitKey == null || resolver == null
                ? null
                : resolver.Resolve(model.PortraitKey);
            portrait.Window = VoteCombatPortraitFace.WindowFor(model.PortraitKey);
            Color ringColor = kit.RingColor(model.RingKind, model.ColorKey);
            // True when this state carries a portrait + identity ring + keyline.
            bool portraitRing = false;
            // The shade exists only for the empty *required* seat; clear it otherwise so
            // a state change can't leave last state's shade behind.
            VoteCombatUiFactory.SetActive(shade, false);

            // This is checked before the general ink branch, so the optional empty seat never
            // reaches ApplyInk on ink kits.
            if (kit.HasInkRings && model.State == VoteCircleState.OptionalEmpty)
            {
                // Ink kits still draw the optional empty seat as discs: translucent
                // seat paper under a dashed ring, the whole circle faded.
                HideInk();
                VoteCombatUiFactory.SetActive(keyline, false);
                Color optionalPaper = new Color(OptionalSeatPaper.r, OptionalSeatPaper.g, OptionalSeatPaper.b, OptionalSeatPaperAlpha);
                Draw(optionalPaper, null, Color.white, OptionalSeatInk, Mathf.Max(2.5f, size * RingFraction), OptionalDashes, 0.55f);
                return;
            }

            if (kit.HasInkRings)
            {
                ApplyInk(model, size, kit, sprite, ringColor, fillColor);
                return;
            }

            HideInk();

            switch (model.State)
            {
                case VoteCircleState.RequiredEmpty:
                    // The socket (fill) + its ring, with a solid shade ring just inside
                    // the circle's edge.
                    float stitch = Mathf.Max(2.5f, size * SocketRingFraction);
                    Draw(fillColor, sprite: null, UnityEngine.Color.white, kit.CircleInk, stitch, 0, 1f);
                    VoteCombatUiFactory.SetActive(shade, true);
                    // The shade is inset by 0.45 of the stitch width. It reuses the optional fill
                    // alpha as that factor. For example, a stitch of 4 gives an inset of 1.8.
                    float inset = stitch * OptionalFillAlpha;
                    shade.rectTransform.offsetMin = new Vector2(inset, inset);
                    shade.rectTransform.offsetMax = new Vector2(-inset, -inset);
                    shade.RingThickness = Mathf.Max(2f, size * SocketShadeFraction);
                    shade.color = SocketShade;
                    break;

                case VoteCircleState.OptionalEmpty:
                    // A smaller seat with translucent paper under a dotted ring.
                    float seat = size * OptionalEmptyScale;
                    // The rect itself shrinks, so the health ring, which reads rect.sizeDelta,
                    // follows the smaller seat.
                    rect.sizeDelta = new Vector2(seat, seat);
                    Color seatPaper = new Color(kit.CircleFill.r, kit.CircleFill.g, kit.CircleFill.b, OptionalFillAlpha);
                    Draw(
                        seatPaper,
                        sprite: null,
                        UnityEngine.Color.white,
                        OptionalRing(kit),
                        Mathf.Max(2.5f, seat * DottedRingFraction),
                        DottedRingDots,
                        1f);
                    // This runs after Draw because Draw resets DashFill to 0.62.
                    ring.DashFill = DottedRingFill;
                    break;

                case VoteCircleState.CharacterSlotEmpty:
                    // A seat being filled: a dashed ring around a shrunken portrait.
                    Draw(fillColor, sprite, UnityEngine.Color.white, kit.CircleInk, Mathf.Max(3f, size * PendingDashFraction), PendingDashes, 1f);
                    ring.DashFill = PendingDashFill;
                    portrait.rectTransform.localScale = Vector3.one * PendingFaceScale;
                    break;

                case VoteCircleState.GhostFilled:
                    Draw(kit.CircleFill, sprite, UnityEngine.Color.white, ringColor, Mathf.Max(2.5f, size * FilledRingFraction), 0, 1f, kit.GhostPortraitMaterial);
                    portraitRing = true;
                    break;

                default:
                    // A committed seat.
                    Draw(kit.CircleFill, sprite, UnityEngine.Color.white, ringColor, Mathf.Max(2.5f, size * FilledRingFraction), 0, 1f);
                    portraitRing = true;
                    break;
            }

            ShowKeyline(portraitRing ? kit.BadgeInk : Color.clear, VoteKeylineWidth);
        }

        /// <summary>
        /// The ink-kit path. Rings are sprites picked from the kit by this view's
        /// variant; the band is tinted with the slot's ring colour.
        /// </summary>
        private void ApplyInk(VoteCircleViewModel model, float size, VoteCombatUiKit kit, Sprite sprite, Color ringColor, Color socket)
        {
            int variant = inkVariant;
            // Back to a clean ink stack — the disc path may have left its own layers up.
            VoteCombatUiFactory.SetActive(fill, false);
            VoteCombatUiFactory.SetActive(ring, false);
            VoteCombatUiFactory.SetActive(keyline, false);
            VoteCombatUiFactory.SetActive(shade, false);
            // The disc path's optional state may have faded the group, so ink states start fully
            // opaque.
            group.alpha = 1f;
            portrait.rectTransform.localScale = UnityEngine.Vector3.one;

            float ringSize = size;
            bool drawPortrait = false;
            bool drawIdentityRing = false;
            bool drawBand = false;
            Sprite sheet = null;
            Color plate = socket;
            float fillAlpha = 1f;
            float ringAlpha = 1f;
            // The share of the ring the portrait fills.
            float artShare = 0.864f;
            float portraitAlpha = 1f;
            Material portraitMaterial = null;

            switch (model.State)
            {
                case VoteCircleState.RequiredEmpty:
                    sheet = kit.RingSocket(variant);
                    drawIdentityRing = true;
                    plate = InkSocketPaper;
                    break;

                case VoteCircleState.OptionalEmpty:
                    // A smaller seat, translucent ground, faded ring.
                    ringSize = size * OptionalEmptyScale;
                    rect.sizeDelta = new Vector2(ringSize, ringSize);
                    sheet = kit.RingStitch(variant) != null ? kit.RingStitch(variant) : kit.RingSocket(variant);
                    fillAlpha = OptionalFillAlpha;
                    ringAlpha = OptionalInkAlpha;
                    break;

                case VoteCircleState.CharacterSlotEmpty:
                    // The stitched ring with a smaller, see-through pending face.
                    sheet = kit.RingStitch(variant) != null ? kit.RingStitch(variant) : kit.RingSocket(variant);
                    drawPortrait = sprite != null;
                    artShare = StitchedFaceShare;
                    portraitAlpha = StitchedFaceAlpha;
                    plate = InkSocketPaper;
                    break;

                case VoteCircleState.GhostFilled:
                    // Drawn like a committed seat, with the ghost portrait material.
                    sheet = kit.RingFace(variant);
                    drawPortrait = sprite != null;
                    drawBand = true;
                    plate = kit.CircleFill;
                    portraitMaterial = kit.GhostPortraitMaterial;
                    break;

                default:
                    sheet = kit.RingFace(variant);
                    drawPortrait = sprite != null;
                    drawBand = true;
                    plate = kit.CircleFill;
                    break;
            }

            // Every ink sheet is grown to 1.2x the ring size, keeping the layers aligned.
            float artGrow = (1.2f - 1f) * ringSize / 2f;
            Image[] stack = { inkFill, inkHollow, inkBand, inkRing };
            foreach (Image layer in stack)
            {
                Graphic graphic = layer;
                graphic.rectTransform.offsetMin = new Vector2(-artGrow, -artGrow);
                graphic.rectTransform.offsetMax = new Vector2(artGrow, artGrow);
            }

            inkFill.sprite = kit.RingFill(variant);
            inkFill.color = new Color(plate.r, plate.g, plate.b, fillAlpha);
            VoteCombatUiFactory.SetActive(inkFill, true);

            Sprite hollow = drawIdentityRing ? kit.RingHollow(variant) : null;
            inkHollow.sprite = hollow;
            VoteCombatUiFactory.SetActive(inkHollow, hollow != null);

            // The band is tinted with this view's own ring colour.
            inkBand.sprite = kit.RingBand(variant);
            inkBand.color = new Color(ringColor.r, ringColor.g, ringColor.b, 1f);
            VoteCombatUiFactory.SetActive(inkBand, drawBand);

            inkRing.sprite = sheet;
            inkRing.color = new Color(1f, 1f, 1f, ringAlpha);
            VoteCombatUiFactory.SetActive(inkRing, sheet != null);

            VoteCombatUiFactory.SetActive(portrait, drawPortrait);
            if (drawPortrait)
            {
                portrait.Sprite = sprite;
                portrait.color = new Color(1f, 1f, 1f, portraitAlpha);
                Material resolved = portraitMaterial != null ? portraitMaterial : portrait.defaultMaterial;
                // Unity's Graphic.material falls back to the default material when assigned null,
                // so the portrait returns to its default whenever no special material is asked
                // for. Writing only on a change avoids rebuilding the material each time the state
                // is applied.
                if (portrait.material != resolved)
                {
                    portrait.material = portraitMaterial;
                }
                // The portrait is inset equally on each side so that it covers artShare of the
                // ring. For example, a ring size of 50 with a share of 0.864 gives an inset of
                // 3.4.
                float inset = ringSize * (1f - artShare) / 2f;
                portrait.rectTransform.offsetMin = new Vector2(inset, inset);
                portrait.rectTransform.offsetMax = new Vector2(-inset, -inset);
            }
        }

        private void HideInk()
        {
            Image[] stack = { inkFill, inkHollow, inkBand, inkRing };
            foreach (Image layer in stack)
            {
                if (layer != null)
                {
                    VoteCombatUiFactory.SetActive(layer, false);
                }
            }

            // The ink path turned the disc layers off; the disc path brings them back.
            VoteCombatUiFactory.SetActive(fill, true);
            VoteCombatUiFactory.SetActive(ring, true);
        }

        /// <summary>
        /// Dresses the circle as a committed seat: a portrait over the fill, inside a
        /// ring whose thickness is <paramref name="ringFraction"/> of the size.
        /// </summary>
        public void ShowPortrait(
            Sprite sprite,
            Color ringColor,
            float size,
            Color tint,
            Color fillColor,
            float ringFraction = RingFraction,
            Material portraitMaterial = null)
        {
            rect.sizeDelta = new Vector2(size, size);
            portrait.Window = null;
            portrait.rectTransform.localScale = Vector3.one;
            VoteCombatUiFactory.SetActive(keyline, false);
            // A committed seat is the disc stack.
            HideInk();
            Draw(fillColor, sprite, tint, ringColor, Mathf.Max(2f, size * ringFraction), 0, 1f, portraitMaterial);
        }

        /// <summary>
        /// The portrait's material when it differs from the default one; otherwise null.
        /// </summary>
        public Material PortraitMaterial
        {
            get
            {
                return portrait != null && portrait.material != portrait.defaultMaterial
                    ? portrait.material
                    : null;
            }
        }

        public void Pop()
        {
            pop?.Kill();
            // The pop restarts from 35% scale each time, and any running pop is killed first so
            // two never stack.
            rect.localScale = Vector3.one * 0.35f;
            pop = rect
                .DOScale(1f, PopSeconds)
                .SetEase(Ease.OutBack)
                .SetUpdate(true)
                .SetLink(gameObject);
        }

        public void KillTweens()
        {
            pop?.Kill();
            pop = null;
            // The sweep completes on kill, so the arc lands on its target fraction instead of
            // freezing mid-sweep.
            hpSweep?.Kill(complete: true);
            hpSweep = null;
            if (rect != null)
            {
                rect.localScale = Vector3.one;
            }
        }

        // MARK: Health ring

        /// <summary>What shape the ring wears right now — `None` until a shown
        /// combatant pushes health, and back to `None` when its circle goes dark.</summary>
        public VoteCombatHpRingKind HpRingKind { get; private set; }

        /// <summary>The arc's current (possibly mid-tween) fraction; 0 with the arc hidden.</summary>
        public float HpArcFill =>
            hpArc != null && hpArc.gameObject.activeSelf ? hpArc.FillAmount : 0f;

        public Color HpArcColor =>
            hpArc != null && hpArc.gameObject.activeSelf ? hpArc.color : Color.clear;

        public Color HpTrackColor =>
            hpTrack != null && hpTrack.gameObject.activeSelf ? hpTrack.color : Color.clear;

        /// <summary>The ring's resolved geometry for the current size and zoom.</summary>
        public VoteCombatHpRingGeometry HpGeometry { get; private set; }

        public string HpCombatantId => HpRingKind == VoteCombatHpRingKind.None ? null : shownHpCombatantId;

        /// <summary>Shows, tweens or hides the health ring around this circle.</summary>
        /// <remarks>
        /// The fill tweens only when <paramref name="animate"/> is set and the health of
        /// the <i>same</i> combatant that already wears a ring changes; a new combatant's
        /// ring appears whole.
        /// </remarks>
        public void ShowHealth(VoteCombatHpRing ring, VoteCombatUiKit kit, string combatantId, float screenScale = 1f, bool animate = false)
        {
            bool wearing = ring != null && ring.IsShown && kit != null;
            HpRingKind = wearing ? ring.Kind : VoteCombatHpRingKind.None;
            // This is compared before `shownHpCombatantId` is overwritten below, so it tells
            // whether the ring still belongs to the combatant it showed last time.
            bool replaces = combatantId != null
                && string.Equals(combatantId, shownHpCombatantId, StringComparison.Ordinal);
            shownHpCombatantId = wearing ? combatantId : null;

            fillBaseInset = wearing ? HpTrackOverlap : 0f;
            // This keeps the fill at least half the disc ring's thickness inside the edge, the
            // same rule `Draw` applies, so the health ring can raise the inset without lowering
            // it.
            float fillInset = Mathf.Max(fillBaseInset, this.ring.RingThickness * 0.5f);
            fill.rectTransform.offsetMin = new Vector2(fillInset, fillInset);
            fill.rectTransform.offsetMax = new Vector2(-fillInset, -fillInset);

            if (!wearing)
            {
                hpSweep?.Kill();
                hpSweep = null;
                // A value of -1 marks "nothing shown", so the next showing snaps to its fraction
                // instead of tweening from a stale one.
                shownHpFraction = -1f;
                HpGeometry = null;
                VoteCombatUiFactory.SetActive(hpTrack, false);
                VoteCombatUiFactory.SetActive(hpArc, false);
                VoteCombatUiFactory.SetActive(hpArcInk, false);
                if (hpChip != null)
                {
                    VoteCombatUiFactory.SetActive(hpChip, false);
                }
                return;
            }

            EnsureHpLayers();
            float diameter = Mathf.Min(rect.sizeDelta.x, rect.sizeDelta.y);
            VoteCombatHpRingGeometry geometry = VoteCombatHpRingGeometry.For(diameter, screenScale);
            HpGeometry = geometry;
            // This is one screen pixel in canvas units. The scale is clamped to 0.05, so px never
            // exceeds 20; at a screenScale of 0.5, px is 2.
            float px = 1f / Mathf.Max(0.05f, screenScale);
            this.ring.color = kit.HpRingTrack;
            // Halving the disc ring thins it under the health ring, with a floor of two screen
            // pixels. It compounds on each call, so repeated calls settle at that floor.
            this.ring.RingThickness = Mathf.Max(this.ring.RingThickness * 0.5f, 2f * px);
            float reveal = 2f * px;

            Outset(hpTrack.rectTransform, geometry.Thickness);
            hpTrack.RingThickness = geometry.Thickness + HpTrackOverlap;
            hpTrack.color = ring.Kind == VoteCombatHpRingKind.Dead
                ? kit.HpRingDeadTrack
                : kit.HpRingBand;
            hpTrack.SweepGap = 0f;
            VoteCombatUiFactory.SetActive(hpTrack, true);

            Outset(hpArcInk.rectTransform, geometry.Thickness + reveal);
            hpArcInk.RingThickness = reveal * 1.6f;
            hpArcInk.color = kit.HpRingTrack;
            hpArcInk.SweepGap = 0f;
            hpArcInk.FillAmount = 1f;
            VoteCombatUiFactory.SetActive(hpArcInk, true);

            bool wearsArc = ring.Kind == VoteCombatHpRingKind.Alive && ring.Fraction > 0f;
            VoteCombatUiFactory.SetActive(hpArc, wearsArc);
            // The chip shows only for a living combatant with a positive maximum, so a zero
            // maximum never puts a bare number on screen.
            int? chipHp = ring.Kind == VoteCombatHpRingKind.Alive && ring.MaxHp > 0 ? ring.Hp : (int?)null;
            ShowHpChip(chipHp, kit, diameter, geometry, px);

            if (!wearsArc)
            {
                hpSweep?.Kill();
                hpSweep = null;
                shownHpFraction = -1f;
                return;
            }

            Outset(hpArc.rectTransform, geometry.ArcReach);
            hpArc.RingThickness = geometry.ArcWidth;
            hpArc.SweepGap = HpArcNotch;

            float target = ring.Fraction;
            // Sweep only for the same combatant, with a fraction already shown and a change in
            // value. For example, going from 0.8 to 0.5 on the same id animates, while a new
            // combatant or a first showing snaps straight to the target.
            bool tween = animate
                && replaces
                && shownHpFraction >= 0f
                && !Mathf.Approximately(shownHpFraction, target);

            hpSweep?.Kill();
            hpSweep = null;
            if (tween)
            {
                // Track the tweened value in a local rather than reading it back off
                // `FillAmount`.
                float from = hpArc.FillAmount;
                hpSweep = DOTween.To(
                        () => from,
                        (float value) =>
                        {
                            from = value;
                            hpArc.FillAmount = value;
                            hpArc.color = kit.HpRingColor(value);
                        },
                        target,
                        HpSweepSeconds)
                    .SetEase(Ease.OutQuad)
                    .SetUpdate(true)
                    .SetLink(gameObject);
            }
            else
            {
                hpArc.FillAmount = target;
                hpArc.color = kit.HpRingColor(target);
            }

            shownHpFraction = target;
        }

        /// <summary>The chip with the numeric HP beside the ring — built only when an
        /// alive total is shown.</summary>
        private void ShowHpChip(int? hp, VoteCombatUiKit kit, float size, VoteCombatHpRingGeometry geometry, float px)
        {
            if (hp == null)
            {
                if (hpChip != null)
                {
                    VoteCombatUiFactory.SetActive(hpChip, false);
                }
                return;
            }

            if (hpChip == null)
            {
                hpChip = VoteCombatUiFactory.Rect("HpChip", rect);
                hpChipDisc = VoteCombatUiFactory.Add<VoteCombatDiscGraphic>("Disc", hpChip);
                VoteCombatUiFactory.Stretch(hpChipDisc.rectTransform);
                hpChipDisc.raycastTarget = false;
                // XORing the seed gives the chip disc its own wobble, distinct from the rings,
                // while staying fixed per circle.
                hpChipDisc.SetInk(InkWobble, InkWeightWobble, inkSeed ^ 47);
                hpChipText = VoteCombatUiFactory.Text(
                    "Hp",
                    hpChip,
                    kit.BodyFont,
                    20f,
                    kit.InkLight,
                    TextAlignmentOptions.Center);
                VoteCombatUiFactory.Stretch(hpChipText.rectTransform);
                hpChipText.textWrappingMode = TextWrappingModes.NoWrap;
            }

            VoteCombatUiFactory.SetActive(hpChip, true);
            // Over everything else — the chip carries its own paper.
            hpChip.SetAsLastSibling();
            // The chip is 42% of the diameter but never smaller than 26 screen pixels. For
            // example, a size of 50 at scale 1 gives max(21, 26), which is 26.
            float chipSize = Mathf.Max(size * HpChipFraction, HpChipMinPixels * px);
            // The chip centre sits on the outer edge of the health ring, pulled 30% of a chip
            // inward so it overlaps the ring. At 146°, measured clockwise from the top through sin
            // and cos, it lands low on the right.
            float radius = size / 2f + geometry.Thickness - chipSize * 0.3f;
            float theta = HpChipDegrees * Mathf.Deg2Rad;
            VoteCombatUiFactory.Place(
                hpChip,
                new Vector2(Mathf.Sin(theta) * radius, Mathf.Cos(theta) * radius),
                new Vector2(chipSize, chipSize));

            hpChipDisc.FillColor = VoteCardPictogramView.NoteChipPaper;
            hpChipDisc.RingThickness = Mathf.Max(2f * px, chipSize * 0.1f);
            hpChipDisc.color = kit.HpRingTrack;
            hpChipText.fontSize = chipSize * 0.68f;
            hpChipText.color = kit.InkLight;
            // The invariant culture keeps the number's digits the same whatever the device locale.
            VoteCombatUiFactory.SetText(hpChipText, hp.Value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The health-ring layers, created at first use behind the circle's
        /// other layers: track at the back, then keyline, then arc.</summary>
        private void EnsureHpLayers()
        {
            // All three layers are created together, so hpTrack alone tells whether they exist.
            if (hpTrack != null)
            {
                return;
            }

            hpArc = VoteCombatUiFactory.Add<VoteCombatDiscGraphic>("HpArc", rect);
            hpArc.FillColor = Color.clear;
            hpArc.raycastTarget = false;
            // Each layer is sent to the front of the sibling list in turn, so the one made last,
            // the track, ends up rearmost behind the keyline and the arc, and all three sit behind
            // the circle's own layers.
            hpArc.transform.SetAsFirstSibling();
            hpArc.SetInk(InkWobble, 0.2f, inkSeed);

            hpArcInk = VoteCombatUiFactory.Add<VoteCombatDiscGraphic>("HpKeyline", rect);
            hpArcInk.FillColor = Color.clear;
            hpArcInk.raycastTarget = false;
            hpArcInk.transform.SetAsFirstSibling();
            hpArcInk.SetInk(InkWobble, InkWeightWobble, inkSeed ^ 81);

            hpTrack = VoteCombatUiFactory.Add<VoteCombatDiscGraphic>("HpTrack", rect);
            hpTrack.FillColor = Color.clear;
            hpTrack.raycastTarget = false;
            hpTrack.transform.SetAsFirstSibling();
            hpTrack.SetInk(InkWobble, 0.2f, inkSeed);
        }

        /// <summary>Anchors to the circle and grows the rect by <paramref name="outset"/>
        /// on every side.</summary>
        private static void Outset(RectTransform rt, float outset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.offsetMin = new Vector2(-outset, -outset);
            rt.offsetMax = new Vector2(outset, outset);
        }

        private void Draw(Color fillColor, Sprite sprite, Color portraitTint, Color ringColor, float thickness, int dashes, float groupAlpha, Material portraitMaterial = null)
        {
            group.alpha = groupAlpha;

            fill.FillColor = fillColor;
            fill.color = UnityEngine.Color.white;
            // The fill sits half a ring inside the edge; the health ring raises
            // `fillBaseInset` as a minimum.
            float fillInset = Mathf.Max(fillBaseInset, thickness * 0.5f);
            fill.rectTransform.offsetMin = new Vector2(fillInset, fillInset);
            fill.rectTransform.offsetMax = new Vector2(-fillInset, -fillInset);

            bool picture = sprite != null;
            VoteCombatUiFactory.SetActive(portrait, picture);
            if (picture)
            {
                portrait.Sprite = sprite;
                portrait.color = portraitTint;
                Material resolved = portraitMaterial != null ? portraitMaterial : portrait.defaultMaterial;
                // Same guard as the ink path: assigning null puts the default material back, and
                // skipping an equal assignment avoids marking the graphic dirty on every apply.
                if (portrait.material != resolved)
                {
                    portrait.material = portraitMaterial;
                }
                // The portrait is inset by half the ring thickness so it sits inside the ring's
                // inner edge.
                float gap = thickness * 0.5f;
                portrait.rectTransform.offsetMin = new Vector2(gap, gap);
                portrait.rectTransform.offsetMax = new Vector2(-gap, -gap);
            }

            ring.RingThickness = thickness;
            ring.Dashes = dashes;
            ring.DashFill = 0.62f;
            ring.color = ringColor;
        }

        /// <summary>
        /// Tweens are also linked to the GameObject; killing them here as well stops callbacks from
        /// touching destroyed graphics.
        /// </summary>
        private void OnDestroy()
        {
            pop?.Kill();
            hpSweep?.Kill();
        }
    }
}
