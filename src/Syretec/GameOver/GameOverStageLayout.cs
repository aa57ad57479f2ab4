using System.Collections.Generic;
using Syretec.HostUi;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.GameOver
{
    /// <summary>
    /// The Game Over scene's figures, laid from the PLAN (GameOverStagePlan): the
    /// podium's measured columns, the book and the Wishlist plaque at the plan's
    /// places, the credits and top answers cards at theirs. The host's sticker
    /// steps out, the room code fades, and the winner gets a pool of light, a warm
    /// glow and her gold stars. The fit runs when the scene arranges the stage and
    /// again whenever the viewport's size changes.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public sealed class GameOverStageLayout : MonoBehaviour
    {
        [Tooltip("The verdict book (HostBook root): hung at the plan's place, its Body animated by the entrance.")]
        [SerializeField] private RectTransform book;
        [Tooltip("The demo's Wishlist plaque (its spot: the plaque itself is untouched).")]
        [SerializeField] private RectTransform wishlist;
        [Tooltip("The run's top answers: hung on the book's left when it has any.")]
        [SerializeField] private TopAnswersCard topAnswers;
        [Tooltip("The scrim's pool of light (a dim with a soft hole): centred on the winner's figure.")]
        [SerializeField] private RectTransform pool;
        [Tooltip("Her gold stars for the winner's crown (a template: copied onto the winner's column, behind the figure).")]
        [SerializeField] private RectTransform crownTemplate;
        [Tooltip("The warm light behind the winner (a template: copied behind the podium).")]
        [SerializeField] private RectTransform glowTemplate;

        private const float PoolLift = 20f;
        private const float StickerFade = 0.2f;
        // How far the warm light's centre sits above the plate's top (stage points).
        private const float GlowRise = 70f;
        // a small allowance added around the measured figure
        private const float HeadAllowance = 6f;
        // the warm light behind the winner: warm #FFC46E
        private static readonly Color GlowColour = new Color(1f, 0.76862746f, 0.43137255f, 0.32f);
        // the warm light behind the winner, drawn at this size
        private static readonly Vector2 GlowSize = new Vector2(600f, 460f);

        private PlayerGridUIManager podium;
        private Graphic sticker;
        private string winnerId;
        private CreditsScreen credits;
        private WinnerCelebration celebration;
        private bool wishlistShown;
        private Vector2 fittedFor;
        private RectTransform crown;
        private RectTransform glow;
        private Graphic[] roomCode = System.Array.Empty<Graphic>();

        /// <summary>The measured columns: everything the fit read off the podium.</summary>
        public IReadOnlyList<PodiumColumn> Columns { get; private set; } = new List<PodiumColumn>();

        /// <summary>The last fit's plan: where the book, the Wishlist plaque and the
        /// credits card sit, what showed, and the flags. <c>null</c> before the first
        /// fit.</summary>
        public GameOverStagePlan Plan { get; private set; }

        /// <summary>The winner's crown copy, if one is placed.</summary>
        internal RectTransform Crown => crown;

        private RectTransform Stage => (RectTransform) transform;

        /// <summary>
        /// The scene's mount fit: asks GameOverStagePlan.Podium for the tier tops,
        /// scales and centres, mapped to the podium's own coordinate system (<see
        /// cref="PlayerGridUIManager.PodiumPose"/> lives in the grid's space: its
        /// centreX is grid-local).
        /// </summary>
        public static Dictionary<string, PlayerGridUIManager.PodiumPose> Poses(
            PlayerGridUIManager grid, IReadOnlyList<Player> players, bool demo)
        {
            var poses = new Dictionary<string, PlayerGridUIManager.PodiumPose>();
            if (grid == null || players == null || players.Count == 0)
            {
                return poses;
            }
            var made = new List<(Player player, PlayerSlot slot)>();
            foreach (Player player in players)
            {
                PlayerSlot slot = System.Linq.Enumerable.FirstOrDefault(grid.Slots,
                    s => s != null && s.PlayerId == player.Id);
                if (slot != null)
                {
                    made.Add((player, slot));
                }
            }
            if (made.Count == 0)
            {
                return poses;
            }
            // Coordinates are measured against the root canvas, not the stage, because the poses
            // are computed before the stage fits.
            var frame = (RectTransform) grid.GetComponentInParent<Canvas>().rootCanvas.transform;
            var slotTransform = (RectTransform) made[0].slot.transform;
            var gridRoot = (RectTransform) slotTransform.parent;
            // Bounds returns rects with y measured down from the frame's top, so yMax is the
            // slot's bottom edge.
            Rect slotRect = Bounds(frame, slotTransform);
            Rect gridRect = Bounds(frame, gridRoot);
            // The slot's drawn width over its own width gives its scale relative to the frame. For
            // example, 150 drawn over 200 local gives 0.75. The floor of 1 guards against a
            // zero-width rect.
            float slotWidth = slotRect.width / Mathf.Max(1f, slotTransform.rect.width);
            int[] scores = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(made, s => s.player.Score));
            // On a tied top score, IndexOf picks the first player in list order as the winner.
            int winnerIndex = System.Array.IndexOf(scores, System.Linq.Enumerable.Max(scores));
            float winnerHead = FigureExtent(made[winnerIndex].slot).headroom;
            Vector2 fallbackCanvas = frame.rect.size;
            // The plan lays out in a frame no taller than 16:9 of the width. A 1920×1200 canvas
            // plans in 1920×1080; a 1920×1000 canvas keeps its own height.
            Vector2 frameSize = new Vector2(fallbackCanvas.x,
                Mathf.Min(fallbackCanvas.y, fallbackCanvas.x * 9f / 16f));
            // Spots are read by index in the same order as scores and made, so Podium must return
            // at least made.Count spots.
            PodiumSpot[] spots = GameOverStagePlan.Podium(scores, frameSize, demo, winnerHead);
            for (int i = 0; i < made.Count; i++)
            {
                PodiumSpot spot = spots[i];
                // This turns the spot's top in the 16:9 frame into a canvas y, taking the frame as
                // sitting on the canvas's bottom edge. With a 1200 canvas, a 1080 frame and Top
                // 700, the result is 1200 - 380 = 820.
                float canvasTop = fallbackCanvas.y - (frameSize.y - spot.Top);
                // The gap is divided by the spot's scale times the slot's scale, which expresses
                // it in the slot's own units. The small floors keep a zero scale from dividing by
                // zero.
                float top = (slotRect.yMax - canvasTop) / Mathf.Max(0.01f, spot.Scale * slotWidth);
                float canvasCentreX = (spot.CentreX - gridRect.center.x) / Mathf.Max(0.01f, slotWidth);
                poses[made[i].player.Id] = new PlayerGridUIManager.PodiumPose(
                    spot.Order, Mathf.Max(115f, top), spot.Scale, canvasCentreX);
            }
            return poses;
        }

        /// <summary>
        /// How tall the figure is above the character plate, how wide it reaches to
        /// either side: measured from the skeleton's bounds, clamped to totals that
        /// fit a podium rail.
        /// </summary>
        private static (float headroom, float reachLeft, float reachRight) FigureExtent(PlayerSlot slot)
        {
            // the defaults when the figure cannot be measured
            var analysed = (headroom: 230f, reachLeft: 64f, reachRight: 64f);
            // Any missing link in the slot, its representation or its skeleton falls back to the
            // defaults rather than failing.
            SkeletonGraphic skeleton = slot != null && slot.characterRepresentationSlot != null
                ? slot.characterRepresentationSlot.GetComponentInChildren<SkeletonGraphic>()
                : null;
            if (skeleton == null)
            {
                return analysed;
            }
            RectTransform rect = (RectTransform) slot.transform;
            if (!SkeletonGraphicExtent.TryMeasure(skeleton, rect, out Rect extent))
            {
                return analysed;
            }
            Rect slotRect = rect.rect;
            return (
                Mathf.Clamp(extent.yMax - slotRect.yMax + HeadAllowance, 100f, 270f),
                Mathf.Clamp(slotRect.xMin - extent.xMin + HeadAllowance, 0f, 160f),
                Mathf.Clamp(extent.xMax - slotRect.xMax + HeadAllowance, 0f, 160f));
        }

        /// <summary>
        /// Wires the screen's pieces for the fit: the podium, the winner, the
        /// credits card, the Wishlist plaque's visibility and the celebration.
        /// Rules are GameOverStagePlan's.
        /// </summary>
        public void Arrange(PlayerGridUIManager grid, string winner, CreditsScreen creditsScreen,
            bool wishlistVisible, WinnerCelebration winnerMoment = null)
        {
            podium = grid;
            winnerId = winner;
            credits = creditsScreen;
            wishlistShown = wishlistVisible;
            celebration = winnerMoment;
            // Arrange always fits at once; LateUpdate only re-fits once the podium has been set
            // here.
            Fit();
        }

        private void LateUpdate()
        {
            // The layout settles at first paint (the podium and the book measure, then
            // the viewport): re-fit when the viewport's rect changes.
            if (podium != null && Stage.rect.size != fittedFor)
            {
                Fit();
            }
        }

        /// <summary>
        /// Measures the occupied columns, asks GameOverStagePlan for the fit, places
        /// the book, the Wishlist plaque, the credits and top answers cards, then the
        /// sticker, the winner's light and her crown.
        /// </summary>
        public void Fit()
        {
            RectTransform stage = Stage;
            // The size is recorded before any placing, so a fit that changes nothing leaves
            // LateUpdate quiet.
            fittedFor = stage.rect.size;
            var columns = new List<PodiumColumn>();
            var measuredSlots = new List<PlayerSlot>();
            int winnerIndex = -1;
            if (podium != null)
            {
                foreach (PlayerSlot slot in podium.Slots)
                {
                    // Inactive and empty slots are skipped, so column indices count only occupied,
                    // visible slots. winnerIndex is in that count, not in podium.Slots.
                    if (slot == null || !slot.gameObject.activeInHierarchy
                        || string.IsNullOrEmpty(slot.PlayerId))
                    {
                        continue;
                    }
                    if (slot.PlayerId == winnerId)
                    {
                        // The index is taken before the Add, so it points at the winner's column
                        // once it is added. If no slot matches winnerId it stays -1.
                        winnerIndex = columns.Count;
                    }
                    columns.Add(Measure(slot));
                    measuredSlots.Add(slot);
                }
            }
            Columns = columns;
            if (sticker == null)
            {
                // The search runs only while no sticker is cached; once found, the same Graphic is
                // reused on every re-fit.
                sticker = FindAnyObjectByType<BuildFlavorSprite>()?.GetComponent<Graphic>();
            }
            // A hidden sticker is passed as an empty rect.
            Rect stickerBounds = sticker == null || !sticker.isActiveAndEnabled
                ? default
                : Bounds(stage, sticker.rectTransform);
            Plan = GameOverStagePlan.Fit(columns, stage.rect.size, wishlistShown, winnerIndex,
                stickerBounds, topAnswers != null && topAnswers.HasPages);
            if (book != null)
            {
                Place(book, Plan.Book.position, Plan.Book.size, 1f);
            }
            if (wishlist != null && wishlistShown)
            {
                // The plaque is laid at 0.94 scale, so its size is the plan's size divided by 0.94
                // in child space.
                Place(wishlist, Plan.Wishlist.position, Plan.Wishlist.size, 0.94f);
            }
            if (credits != null)
            {
                credits.PlaceCard(Plan.CreditsShown, Plan.Credits);
            }
            if (topAnswers != null)
            {
                topAnswers.PlaceCard(Plan.TopAnswersShown, Plan.TopAnswers);
            }
            StepAside();
            // With no columns there is no winner to light. The pool, glow and crown are left where
            // the previous fit put them.
            if (columns.Count == 0)
            {
                return;
            }
            // With no winner found, the first column still gets the pool and glow, but the crown
            // goes: CrownAndCast gets a null slot and destroys it.
            PodiumColumn lit = columns[Mathf.Max(0, winnerIndex)];
            Light(lit);
            // the winner's gold stars, then the cast behind her back
            PlayerSlot winnerSlot = winnerIndex >= 0 ? measuredSlots[winnerIndex] : null;
            CrownAndCast(winnerSlot, winnerIndex >= 0 ? columns[winnerIndex] : default,
                measuredSlots, columns);
        }

        /// <summary>
        /// The host's UI steps out: the sticker fades out or back in as the plan
        /// says, and the room code banner's letters fade out.
        /// </summary>
        private void StepAside()
        {
            // With host motion off, fades finish at once (zero duration).
            float motion = HostUiMotion.Enabled ? StickerFade : 0f;
            if (sticker != null)
            {
                // The final true makes the fade ignore Time.timeScale, so a paused game still
                // fades.
                sticker.CrossFadeAlpha(Plan.StickerHidden ? 0f : 1f, motion, true);
            }
            // the room code's letters
            var banner = FindAnyObjectByType<InGameCodeBanner>();
            if (banner != null)
            {
                // Every Graphic under the banner is cached, inactive ones too, so OnDestroy can
                // restore them even after the banner is gone.
                roomCode = banner.GetComponentsInChildren<Graphic>(true);
            }
            foreach (Graphic letter in roomCode)
            {
                if (letter != null)
                {
                    letter.CrossFadeAlpha(0f, motion, true);
                }
            }
        }

        /// <summary>The pool of light on the winner's figure: a dim with a soft hole.</summary>
        private void Light(PodiumColumn lit)
        {
            float stageHeight = Stage.rect.height;
            if (pool != null)
            {
                // Anchoring at the stage's bottom-left turns stage y-down into anchored y-up via
                // stageHeight minus y.
                pool.anchorMin = pool.anchorMax = Vector2.zero;
                pool.pivot = new Vector2(0.5f, 0.5f);
                // Centred 10 right of the column, halfway between the head top and the plate top,
                // then raised by PoolLift.
                pool.anchoredPosition = new Vector2(lit.Centre + 10f,
                    stageHeight - ((lit.HeadTop + lit.Top) / 2f - PoolLift));
            }
            if (glowTemplate == null || podium == null)
            {
                return;
            }
            // the warm light behind the winner, placed just behind the podium
            if (glow == null)
            {
                Transform host = podium.transform;
                glow = Instantiate(glowTemplate, host.parent, false);
                glow.name = "GameOverGlow";
                // The glow takes the podium's sibling index and pushes the podium one later, so it
                // draws just behind the podium. It is made once and only moved after that.
                glow.SetSiblingIndex(host.GetSiblingIndex());
                glow.gameObject.SetActive(true);
                // Requires an Image on the glow template; without one, GetComponent returns null
                // and this line throws.
                glow.GetComponent<Image>().color = GlowColour;
            }
            // In y-down stage points, minus GlowRise lifts the glow above the plate's top.
            PlaceAt(glow, new Vector2(lit.Centre, lit.Top - GlowRise), GlowSize);
        }

        /// <summary>
        /// The winner's gold stars, placed by the plan's points (x, y and size) on a
        /// copy of the crown template that sits first in the winner's slot, so it
        /// draws behind the figure. A rebuilt slot gets a new copy. Then the
        /// celebration is handed the winner, her stars, her head and the other
        /// figures, ordered by their tops.
        /// </summary>
        private void CrownAndCast(PlayerSlot winnerSlot, PodiumColumn winnerColumn,
            List<PlayerSlot> slots, List<PodiumColumn> columns)
        {
            var crownWidgets = new List<RectTransform>();
            Vector2 crownHead = Vector2.zero;
            if (winnerSlot != null && crownTemplate != null)
            {
                // A copy parented to another transform means the winner changed or the slot was
                // rebuilt, so the old copy is destroyed and a fresh one made.
                if (crown == null || crown.parent != winnerSlot.transform)
                {
                    if (crown != null)
                    {
                        Destroy(crown.gameObject);
                    }
                    crown = Instantiate(crownTemplate, winnerSlot.transform, false);
                    crown.name = "GameOverCrown";
                    crown.gameObject.SetActive(true);
                }
                // Re-asserted on every fit, since other children may have been added in front of
                // it.
                crown.SetAsFirstSibling();
                crown.anchorMin = crown.anchorMax = crown.pivot = new Vector2(0.5f, 1f);
                crown.sizeDelta = Vector2.zero;
                crown.anchoredPosition = Vector2.zero;
                // Each entry is x and y in stage points plus z as a side length in stage points.
                IReadOnlyList<Vector3> widgets = Plan.Crown;
                for (int i = 0; i < crown.childCount; i++)
                {
                    var widget = (RectTransform) crown.GetChild(i);
                    bool used = i < widgets.Count;
                    // Template children beyond the plan's count are hidden, so the plan decides
                    // how many stars show.
                    widget.gameObject.SetActive(used);
                    if (!used)
                    {
                        continue;
                    }
                    widget.anchorMin = widget.anchorMax = new Vector2(0.5f, 0.5f);
                    widget.anchoredPosition = Local(crown, new Vector2(widgets[i].x, widgets[i].y));
                    // The stars live inside the winner's scaled slot, so the side is divided by
                    // her scale to draw at the plan's size. A side of 40 at scale 0.8 gives a
                    // sizeDelta of 50.
                    float side = widgets[i].z / Mathf.Max(0.01f, winnerColumn.Scale);
                    widget.sizeDelta = new Vector2(side, side);
                    crownWidgets.Add(widget);
                }
                crownHead = Local(crown, winnerColumn.Head.center);
            }
            else if (crown != null)
            {
                Destroy(crown.gameObject);
                crown = null;
            }
            if (celebration == null)
            {
                return;
            }
            var behind = new List<RectTransform>();
            // Other figures are sorted by plate top, ascending in y-down points, so the
            // highest-standing ones come first.
            foreach (int i in System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Range(0, slots.Count),
                i => columns[i].Top))
            {
                // Figures without a representation slot are left out of the cast.
                if (slots[i] != winnerSlot && slots[i].characterRepresentationSlot != null)
                {
                    behind.Add((RectTransform) slots[i].characterRepresentationSlot.transform);
                }
            }
            RectTransform figure = winnerSlot != null && winnerSlot.characterRepresentationSlot != null
                ? (RectTransform) winnerSlot.characterRepresentationSlot.transform : null;
            celebration.Cast(winnerSlot != null ? (RectTransform) winnerSlot.transform : null, figure,
                crownWidgets, crownHead, behind);
        }

        private void OnDestroy()
        {
            // Instantly restores the host's sticker and room code, since this component's fades
            // would otherwise persist.
            if (sticker != null)
            {
                sticker.CrossFadeAlpha(1f, 0f, true);
            }
            foreach (Graphic letter in roomCode)
            {
                if (letter != null)
                {
                    letter.CrossFadeAlpha(1f, 0f, true);
                }
            }
            if (crown != null)
            {
                Destroy(crown.gameObject);
            }
            if (glow != null)
            {
                Destroy(glow.gameObject);
            }
        }

        private PodiumColumn Measure(PlayerSlot slot)
        {
            // the podium column: the slot's background if it has one, the slot otherwise
            RectTransform column = slot.backgroundImage != null
                ? slot.backgroundImage.rectTransform
                : (RectTransform) slot.transform;
            Rect columnRect = Bounds(Stage, column);
            (float headroom, float reachLeft, float reachRight) = FigureExtent(slot);
            return new PodiumColumn(columnRect.xMin, columnRect.xMax, columnRect.yMin,
                columnRect.width / Mathf.Max(1f, column.rect.width),
                headroom, reachLeft, reachRight);
        }

        /// <summary>
        /// The inverse of Bounds: a y-down stage point from the stage's top-left, returned in the
        /// parent's local space.
        /// </summary>
        private Vector2 Local(RectTransform parent, Vector2 stagePoint)
        {
            Rect stage = Stage.rect;
            Vector3 world = Stage.TransformPoint(new Vector3(
                stage.xMin + stagePoint.x, stage.yMax - stagePoint.y, 0f));
            return parent.InverseTransformPoint(world);
        }

        /// <summary>Centres a part on a stage point in its parent's space, its size
        /// divided by the parent's scale relative to the stage.</summary>
        private void PlaceAt(RectTransform part, Vector2 stagePoint, Vector2 size)
        {
            var parent = (RectTransform) part.parent;
            part.anchorMin = part.anchorMax = new Vector2(0.5f, 0.5f);
            part.pivot = new Vector2(0.5f, 0.5f);
            Vector2 local = Local(parent, stagePoint);
            // The anchors sit at the parent's centre, so the local point is shifted by the
            // parent's rect centre.
            part.anchoredPosition = local - parent.rect.center;
            // This is the parent's scale relative to the stage, floored so it never divides by
            // zero. Sizes are divided by it so the part keeps the given size in stage points.
            float sign = parent.lossyScale.x / Mathf.Max(1e-6f, Stage.lossyScale.x);
            part.sizeDelta = size / Mathf.Max(1e-6f, sign);
        }

        private static Rect Bounds(RectTransform stage, RectTransform rect)
        {
            // All four corners are folded in, so a rotated or flipped rect still yields its
            // axis-aligned stage bounds, with y measured down.
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            Rect stage_ = stage.rect;
            float left = float.MaxValue, right = float.MinValue;
            float top = float.MaxValue, bottom = float.MinValue;
            foreach (Vector3 corner in corners)
            {
                Vector2 point = stage.InverseTransformPoint(corner);
                left = Mathf.Min(left, point.x - stage_.xMin);
                right = Mathf.Max(right, point.x - stage_.xMin);
                top = Mathf.Min(top, stage_.yMax - point.y);
                bottom = Mathf.Max(bottom, stage_.yMax - point.y);
            }
            return Rect.MinMaxRect(left, top, right, bottom);
        }

        /// <summary>
        /// Lay a part from the stage's top-left: sized child space (divided by its
        /// scale), scaled whole (the plan's fit).
        /// </summary>
        internal static void Place(RectTransform part, Vector2 topLeft, Vector2 size, float scale)
        {
            part.anchorMin = part.anchorMax = new Vector2(0f, 1f);
            part.pivot = new Vector2(0f, 1f);
            part.anchoredPosition = new Vector2(topLeft.x, -topLeft.y);
            // The part's own size is divided by its scale, so it is drawn at exactly size. For
            // example, 400×300 at scale 0.94 gives about 425.5×319.1 locally.
            part.sizeDelta = size / Mathf.Max(0.01f, scale);
            part.localScale = new Vector3(scale, scale, 1f);
            // A rebuild is queued so layout groups inside the part adopt the new size.
            UnityEngine.UI.LayoutRebuilder.MarkLayoutForRebuild(part);
        }
    }

    /// <summary>
    /// One occupied spot's measured column: its plate's horizontal extent and top
    /// edge; the scale the mount drew it at; and the extent of the figure above the
    /// plate and either side of it (headroom, then reaches left/right).
    /// </summary>
    public readonly struct PodiumColumn
    {
        public readonly float Left;
        public readonly float Right;
        /// <summary>
        /// Every y in this struct is in stage points measured down from the stage's top, so smaller
        /// is higher.
        /// </summary>
        public readonly float Top;
        public readonly float Scale;
        public readonly float Headroom;
        public readonly float ReachLeft;
        public readonly float ReachRight;

        public PodiumColumn(float left, float right, float top, float scale = 1f,
            float headroom = 230f, float reachLeft = 64f, float reachRight = 64f)
        {
            Left = left;
            Right = right;
            Top = top;
            Scale = scale;
            Headroom = headroom;
            ReachLeft = reachLeft;
            ReachRight = reachRight;
        }

        public float Centre => (Left + Right) / 2f;

        /// <summary>The column's bottom edge (its top plus the 100px plate).</summary>
        public float PlateBottom => Top + 100f * Scale;

        /// <summary>Where the figure's head tops out (above the plate).</summary>
        public float HeadTop => Top - Headroom * Scale;

        /// <summary>
        /// The figure in stage points (x right, y down): the plate widened to either
        /// side; the head's top to the plate's.
        /// </summary>
        public Rect Figure => Rect.MinMaxRect(
            Left - ReachLeft * Scale, HeadTop, Right + ReachRight * Scale, Top);

        /// <summary>The head's box: a face's width around the column's centre, at
        /// most 150 deep from the head's top.</summary>
        public Rect Head => Rect.MinMaxRect(
            Centre - 78f * Scale, HeadTop,
            Centre + 78f * Scale, Mathf.Min(Top, HeadTop + 150f * Scale));

        /// <summary>The column's bounds: from the head's top to the plate's bottom.</summary>
        public Rect Protected => Rect.MinMaxRect(Left, HeadTop, Right, PlateBottom);

        /// <summary>
        /// The column's bounds with a breath either side, over the head and under
        /// the plate.
        /// </summary>
        public Rect Kept => Rect.MinMaxRect(Left - 12f, HeadTop - 24f, Right + 12f, PlateBottom + 24f);
    }

    /// <summary>
    /// One spot of the staircase's mount: its order, rank, centre and tier top
    /// (canvas pixels from the region's top) and its scale.
    /// </summary>
    public readonly struct PodiumSpot
    {
        public readonly int Order;
        public readonly int Rank;
        public readonly float CentreX;
        public readonly float Top;
        public readonly float Scale;

        public PodiumSpot(int order, int rank, float centreX, float top, float scale)
        {
            Order = order;
            Rank = rank;
            CentreX = centreX;
            Top = top;
            Scale = scale;
        }
    }
}
