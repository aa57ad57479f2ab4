using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    // The book's layout, in the art's own px (HostBook.svg). The book is 2135x1384 and its
    // shadow stands off it by a fixed pad on every side, dropped a little. `k` is the book's
    // reference px per art px: the page and the shadow stretch over the rect, and each
    // ornament (plant, brooch, stars, bookmarks) keeps its art offset and size scaled by `k`.
    // Layout reruns on enable and whenever the rect's dimensions change.
    [ExecuteAlways, RequireComponent(typeof(RectTransform))]
    public sealed class HostBookLayout : MonoBehaviour
    {
        const float BookWidth   = 2135f;
        const float BookHeight  = 1384f;
        const float ShadowPad   = 68f;
        const float ShadowDrop  = 14f;

        [SerializeField] HostUiKit kit;

        [Header("Parts (the HostBook prefab's children)")]
        [SerializeField] Image pageImage;
        [SerializeField] Image shadow;
        [SerializeField] RectTransform plant;

        // The brooch: a disc with an arm beside it, hung on the page's right edge.
        [SerializeField] RectTransform brooch;
        [SerializeField] RectTransform broochDisc;
        [SerializeField] RectTransform broochArm;
        readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// NaN never equals any position, so the first LateUpdate always clamps.
        /// </summary>
        Vector3 clampedAt = new Vector3(float.NaN, 0f, 0f);

        DrivenRectTransformTracker tracker;

        public float Scale { get; private set; } = 1f;
        public HostBookPage Page => page;

        // A world-space point on the page's left paper: PaperInset art px in from the page's
        // left edge, at its vertical centre.
        const float PaperInset = 105f;

        public Vector3 PaperLeft()
        {
            var page = pageImage != null ? pageImage.rectTransform : (RectTransform)transform;
            var rect = page.rect;
            return page.TransformPoint(new Vector3(rect.xMin + PaperInset * Scale, rect.center.y, 0f));
        }

        [SerializeField] HostBookPage page = HostBookPage.Page2;
        [SerializeField] HostBookCorners stars = HostBookCorners.TopLeft | HostBookCorners.BottomRight;
        [SerializeField] bool showPlant = true;
        [SerializeField] bool showBrooch = true;
        // Where the brooch hangs: its centre as a share of the page's height from its top,
        // on the page's right edge.
        [Tooltip("The brooch's centre, as a share of the page's height from its top.")]
        [SerializeField, Range(0.1f, 0.9f)] float broochY = 0.40f;
        [Tooltip("Where the bookmarks hang: the centre of their row as a share of the page's width from its left edge (pause 0.83; the title hangs them left of centre, 0.22, clear of its prompt plaque).")]
        [SerializeField, Range(0, 1)] float bookmarksAt = 0.83f;
        // The bookmark row's container; each child is one card.
        [SerializeField] RectTransform bookmarks;

        // Each ornament's offset and size in the art's own px (HostBook.svg).
        static readonly Vector2 PlantPivotFromTopLeft = new Vector2(   69,  880);   // from the book's top-left corner
        static readonly Vector2 PlantSize             = new Vector2(  360,  616);

        // The brooch's parts: the disc, and the arm beside it.
        static readonly Vector2 BroochDiscSize = new Vector2(208, 212);
        static readonly Vector2 BroochArmSize   = new Vector2(180, 212);
        const float BroochDiscInset = 88f;                                 // in from the book's right edge
        const float BroochArmOffset  = 188.5f;                              // the arm's centre, right of the disc's
        const float BookmarkTuck     = 109f;                               // the row's top when the kit gives no book bottom
        const float BookmarkOverlap  = 12f;                                // added to the book bottom the kit gives
        static readonly Vector2 BookmarkSize = new Vector2(160, 236);      // one bookmark card
        const float BookmarkSpan     = 130f;                               // the row's span sampled for the book bottom

        // Each star's centre from its book corner (x in, y in) and its height (z), in art px.
        static readonly Vector3[] Page1Stars = { new Vector3(207, 214, 133),
                                                  new Vector3(229, 225, 166), new Vector3(251, 258, 139),
                                                  new Vector3(212, 256, 161) };
        static readonly Vector3[] Page2Stars = { new Vector3(211, 190, 160), new Vector3(245, 190, 155),
                                                  new Vector3(211, 236, 160), new Vector3(245, 236, 155) };
        [Tooltip("Top left, top right, bottom left, bottom right.")]
        [SerializeField] Image[] starImages = new Image[4];

        void OnEnable() => Layout();
        void OnDisable() => tracker.Clear();

        // The plant may be pushed past the screen's edge when the book moves, so it is
        // clamped again whenever the book's position changed since the last clamp.
        void LateUpdate()
        {
            if (plant == null || !showPlant || transform.position == clampedAt) return;
            ClampPlant();
        }

        const float ActionSafe = 0.035f;   // share of the screen's width kept clear at its left edge

        // Seats the plant at its art offset, then moves it right just enough that its left
        // edge stays inside the root canvas's action-safe margin.
        void ClampPlant()
        {
            // The position is recorded before the early return, so a missing canvas is not retried
            // until the book moves again.
            clampedAt = transform.position;
            var canvas = GetComponentInParent<Canvas>();
            if (plant == null || canvas == null || canvas.rootCanvas == null) return;
            var panel = (RectTransform)canvas.rootCanvas.transform;

            // The plant is reseated at its art offset before each measurement, so a clamp never
            // adds to the push from an earlier clamp.
            var pivot = PlantPivotFromTopLeft.x * Scale;
            plant.anchoredPosition = new Vector2(pivot, plant.anchoredPosition.y);
            // Gauge the seat's own pose, not the sway through it.
            var tilt = plant.rotation;
            // The plant is briefly held at its parent's rotation, so the measured corners are
            // those of the unrotated rect. The sway is then put back.
            plant.rotation = plant.parent != null ? plant.parent.rotation : Quaternion.identity;
            plant.GetWorldCorners(corners);
            plant.rotation = tilt;

            // This is how far the plant's bottom-left corner sits right of the root canvas's left
            // edge, in the canvas's units.
            var past = panel.InverseTransformPoint(corners[0]).x - panel.rect.xMin;
            var safe = ActionSafe * panel.rect.width;
            if (past >= safe) return;
            // The shortfall is converted from root-canvas units into the plant parent's units
            // before it is added to anchoredPosition. The floor of 1e-6 guards against a zero
            // scale.
            var scaleRatio = plant.parent != null ? plant.parent.lossyScale.x / Mathf.Max(1e-6f, panel.lossyScale.x) : 1f;
            plant.anchoredPosition = new Vector2(pivot + (safe - past) / Mathf.Max(1e-6f, scaleRatio), plant.anchoredPosition.y);
        }

        private void OnRectTransformDimensionsChange() => Layout();

        // Sets where the brooch and the bookmarks hang.
        public void Arrange(float brooch, float marks)
        {
            broochY = brooch;
            bookmarksAt = marks;
            Layout();
        }

        public void Configure(HostBookPage kind, HostBookCorners corners)
        {
            page = kind;
            stars = corners;
            Layout();
        }

        public void Layout()
        {
            var size = ((RectTransform)transform).rect.size;
            // A collapsed or unsized rect would give k at or near zero, and 1/k would blow up the
            // slice multipliers.
            if (size.x <= 1f || size.y <= 1f) return;
            // k is capped at 0.5, so the book never draws larger than half its art size. At a
            // 1067.5x692 rect both ratios give 0.5; at 854x692 the width ratio wins with 0.4.
            var k = Mathf.Min(size.x / BookWidth, size.y / BookHeight, 0.5f);
            Scale = k;

            // Release every driven property before placing again.
            tracker.Clear();

            if (pageImage != null)
            {
                if (kit != null && kit.BookPage(page) != null) pageImage.sprite = kit.BookPage(page);
                pageImage.type = Image.Type.Sliced;
                // A sliced sprite's border grows as the multiplier shrinks, so 1/k keeps the
                // page's corners at their art size times k. At k = 0.4 the multiplier is 2.5.
                pageImage.pixelsPerUnitMultiplier = 1f / k;
                Stretch(pageImage.rectTransform, Vector2.zero, Vector2.zero);
            }

            if (shadow != null)
            {
                shadow.type = Image.Type.Sliced;
                shadow.pixelsPerUnitMultiplier = 1f / k;
                var pad = ShadowPad * k;
                // The pad scales with k but the drop does not. Both edges move down by ShadowDrop,
                // so the shadow keeps its height and shifts downward.
                Stretch(shadow.rectTransform, new Vector2(-pad, -pad - ShadowDrop), new Vector2(pad, pad - ShadowDrop));
            }

            // The corner stars: a star the page doesn't wear is off.
            LayoutStars(k);

            if (plant != null)
            {
                plant.gameObject.SetActive(showPlant);
                // The anchor is the book's top-left corner. Art y runs down, so the offset is
                // negated.
                Place(plant, new Vector2(0f, 1f), new Vector2(PlantPivotFromTopLeft.x, -PlantPivotFromTopLeft.y) * k, PlantSize * k);
                ClampPlant();   // keeps the plant inside the action-safe margin
            }
            if (brooch != null)
            {
                brooch.gameObject.SetActive(showBrooch);
                // The brooch anchors on the right edge at broochY down from the top. An anchor y
                // of 1 - 0.40 gives 0.60 up from the bottom.
                Place(brooch, new Vector2(1f, 1f - broochY), new Vector2(-BroochDiscInset * k, 0f), BroochDiscSize * k);
                if (broochDisc != null) Place(broochDisc, new Vector2(0.5f, 0.5f), Vector2.zero, BroochDiscSize * k);
                if (broochArm != null) Place(broochArm, new Vector2(0.5f, 0.5f), new Vector2(BroochArmOffset * k, 0f), BroochArmSize * k);
            }
            if (bookmarks != null)
            {
                // The row hangs at bookmarksAt along the page's foot; its width is left as set,
                // its height and every card's size are the card's.
                tracker.Add(this, bookmarks, DrivenTransformProperties.Anchors | DrivenTransformProperties.Pivot | DrivenTransformProperties.AnchoredPosition | DrivenTransformProperties.SizeDeltaY);
                bookmarks.anchorMin = bookmarks.anchorMax = new Vector2(bookmarksAt, 0f);
                bookmarks.pivot = new Vector2(0.5f, 1f);
                bookmarks.anchoredPosition = new Vector2(0f, BookmarkTop(size) * k);
                bookmarks.sizeDelta = new Vector2(bookmarks.sizeDelta.x, BookmarkSize.y * k);
                foreach (RectTransform card in bookmarks)
                {
                    tracker.Add(this, card, DrivenTransformProperties.SizeDelta);
                    card.sizeDelta = BookmarkSize * k;
                }
            }
        }

        // Where the bookmark row's top edge hangs, in art px: the book's bottom at the row's
        // x (from the kit) plus the overlap, or the tuck when the kit gives none.
        float BookmarkTop(Vector2 size)
        {
            var k = Mathf.Max(1e-4f, Scale);
            // This turns the row's page share into an art x, measured from whichever edge is
            // nearer. The far side then tracks the book's art width even when the rect's aspect
            // differs from the art's.
            var rowX = bookmarksAt <= 0.5f ? bookmarksAt * size.x / k : BookWidth - (1f - bookmarksAt) * size.x / k;
            // Any negative result, including the -1 used when there is no kit, falls back to the
            // fixed tuck.
            var gap = kit != null ? kit.BookBottom(page, Mathf.Clamp01(rowX / BookWidth), BookmarkSpan / BookWidth) : -1f;
            if (gap >= 0f) return gap + BookmarkOverlap;
            return BookmarkTuck;
        }

        void LayoutStars(float k)
        {
            var seats = page == HostBookPage.Page1 ? Page1Stars : Page2Stars;
            // Bits 0 to 3 map to TL, TR, BL, BR. Any slots past the fourth are ignored.
            for (var i = 0; i < starImages.Length && i < 4; i++)
            {
                var star = starImages[i];
                if (star == null) continue;
                var wears = (HostBookCorners)(1 << i);
                star.gameObject.SetActive((stars & wears) != 0);
                if (kit != null && kit.BookStar(page, i) != null) star.sprite = kit.BookStar(page, i);

                var right = i == 1 || i == 3;      // TR, BR
                var bottom = i >= 2;               // BL, BR
                // Anchor at the star's own book corner and centre it off that corner.
                var anchor = new Vector2(right ? 1f : 0f, bottom ? 0f : 1f);
                var at = new Vector2(right ? -seats[i].x : seats[i].x, bottom ? seats[i].y : -seats[i].y) * k;
                // Its own size: the art's height, the width by the sprite's aspect.
                var aspect = star.sprite != null ? star.sprite.rect.width / star.sprite.rect.height : 1f;
                Place(star.rectTransform, anchor, at, new Vector2(seats[i].z * aspect, seats[i].z) * k);
            }
        }

        void Stretch(RectTransform part, Vector2 offsetMin, Vector2 offsetMax)
        {
            tracker.Add(this, part, DrivenTransformProperties.AnchorMin | DrivenTransformProperties.AnchorMax | DrivenTransformProperties.Pivot | DrivenTransformProperties.AnchoredPosition | DrivenTransformProperties.SizeDelta);
            // Scale is reset to one but is not driven, so the page and shadow fill the rect
            // exactly.
            part.localScale = Vector3.one;
            part.anchorMin = Vector2.zero;
            part.anchorMax = Vector2.one;
            part.pivot = new Vector2(0.5f, 0.5f);
            part.offsetMin = offsetMin;
            part.offsetMax = offsetMax;
        }

        void Place(RectTransform part, Vector2 anchor, Vector2 offset, Vector2 size)
        {
            tracker.Add(this, part, DrivenTransformProperties.Anchors | DrivenTransformProperties.AnchoredPosition | DrivenTransformProperties.SizeDelta);
            part.anchorMin = part.anchorMax = anchor;
            part.anchoredPosition = offset;
            part.sizeDelta = size;
        }
    }
}
