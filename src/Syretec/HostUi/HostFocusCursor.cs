/*
 * Each enabled cursor registers in a static live list and claims the controls beneath its parent
 * transform; the nearest registered parent up a control's chain wins. Every LateUpdate it resolves
 * the EventSystem selection, or a pinned target, to a HostFocusTarget it owns and decides whether
 * to show. When the target changes, it records the last drawn plate and arrow poses as the start
 * of a slide. Draw builds a rect in the scope's local space from the target's frame and eases the
 * plate, arrow and spark toward it, adding press, wall, bob and breathe offsets. It also raises or
 * lowers the target's lift face, fades every part to the target's inherited alpha, and stores the
 * world area that the static Crowds query reads.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Syretec.HostUi
{
    /// <summary>
    /// The focus cursor: a cream plate with its shadow, an arrow and an
    /// 8-point star spark, drawn over the selected control of its own scope,
    /// chosen by the target's FocusVariant. It slides between controls,
    /// squashes on a press, nudges against walls, and bobs and breathes while
    /// it waits. The waiting motions run on unscaled time, so a paused game
    /// leaves it alive.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HostFocusCursor : MonoBehaviour, IHostMotion
    {
        /// <summary>
        /// Source of metrics and timings; while it is unset, the Metrics and Timings properties
        /// fall back to their Default values.
        /// </summary>
        [SerializeField] private HostUiKit kit;
        [Tooltip("The cream plate (AlbaBox, sliced). Put it behind the menu's content: HostBook's Focus Plate slot.")]
        [SerializeField] private RectTransform plate;
        [Tooltip("Her box sliced at its level columns (FocusPlateLong, drawn lengthened by HostSliceRepeat): the plate wears it once its middle reaches most of that cut's tile, so a plate spanning a whole row keeps her wobble at her scale.")]
        [SerializeField] private Sprite longPlate;
        [Tooltip("The plate's shadow: its own silhouette (FocusPlateShadow, a HostDropShadow following the plate), drawn under it. The cursor sets its alpha and drop.")]
        [SerializeField] private RectTransform plateShadow;
        [Tooltip("Arrow-Purple-OnDark, pointing right. Unset: no arrow (a popover's rows: the plate and spark already sit on its own small page).")]
        [SerializeField] private RectTransform arrow;
        [Tooltip("FocusSpark: her 8-point star in its own purple.")]
        [SerializeField] private RectTransform spark;
        [Tooltip("FocusSparkBody: the spark without its cream halo, worn while the plate's slot holds the halo (a 'SparkHalo' beside the plate, drawn under the plate's ink): the halo never cuts the plate's line at its corner.")]
        [SerializeField] private Sprite sparkBody;

        /// <summary>
        /// Resolve's cache key: the selection and the live-list version it last resolved. The
        /// version starts at -1, and liveVersion is already at least 1 once any cursor is enabled,
        /// so the first Resolve always recomputes.
        /// </summary>
        private GameObject resolvedSelection;
        private int resolvedVersion = -1;
        /// <summary>
        /// The owned target found for resolvedSelection, or null when that selection has no
        /// HostFocusTarget or belongs to another cursor.
        /// </summary>
        private HostFocusTarget resolved;
        /// <summary>
        /// The target currently drawn; LateUpdate compares it with the asked target to detect a
        /// move.
        /// </summary>
        private HostFocusTarget target;
        /// <summary>
        /// shown tracks whether the part graphics are enabled. plateShown tracks the plate and
        /// shadow separately, because only the Plate and Row variants draw them.
        /// </summary>
        private bool shown;
        private bool plateShown;
        /// <summary>
        /// True when the target changed while the cursor was already shown with motion on; the
        /// plate and arrow then ease from plateFrom and arrowFrom instead of snapping.
        /// </summary>
        private bool slide;
        private Rect plateFrom;
        /// <summary>
        /// The last drawn plate rect. A target change copies it into plateFrom, so a slide starts
        /// from wherever the plate was, even in the middle of an earlier slide.
        /// </summary>
        private Rect plateDrawn;
        private Vector2 arrowFrom;
        private Vector2 arrowDrawn;
        /// <summary>
        /// Unscaled time of the last target change. Negative infinity makes age infinite, so every
        /// eased ratio clamps to 1 and the idle phase uses 0.
        /// </summary>
        private float movedAt = float.NegativeInfinity;
        /// <summary>
        /// Timestamps of the press and wall events already played out; an event animates only while
        /// the target's PressedAt or WallAt is newer than these.
        /// </summary>
        private float handledPress = float.NegativeInfinity;
        private float handledWall = float.NegativeInfinity;
        /// <summary>
        /// lift is the face raised for the current target; dropping is the previous face easing
        /// back to rest. There is one slot of each.
        /// </summary>
        private Lift lift;
        private Lift dropping;
        /// <summary>
        /// Each part paired with its graphics, gathered once on the first full Draw and reused for
        /// fading.
        /// </summary>
        private (RectTransform, Graphic[])[] parts;
        private Image plateImage;
        /// <summary>
        /// The plate Image's own sprite, captured on the first WearPlate call and worn whenever
        /// longPlate does not fit.
        /// </summary>
        private Sprite shortPlate;
        private RectTransform sparkHalo;
        private bool haloResolved;
        private bool landed;
        /// <summary>
        /// Unit direction of the current slide. It stays zero until the first slide frame computes
        /// it, and its vertical sign picks the arrival tilt.
        /// </summary>
        private Vector2 travel;
        /// <summary>
        /// PaperLeft's cache: the book layout found above bookFor, looked up again only when the
        /// target changes.
        /// </summary>
        private HostFocusTarget bookFor;
        private HostBookLayout book;
        /// <summary>
        /// World-space union of the drawn plate, arrow and spark from the last Draw, read by
        /// Crowds.
        /// </summary>
        private Rect occupied;

        /// <summary>
        /// All enabled cursors in enable order. OwnerOf scans it, and liveVersion counts its
        /// changes.
        /// </summary>
        private static readonly List<HostFocusCursor> Live = new List<HostFocusCursor>();

        /// <summary>
        /// A target pinned for staged poses, drawn in place of the selection.
        /// </summary>
        internal HostFocusTarget TestPin { get; set; }

        /// <summary>
        /// The control the cursor is drawn on, or null while hidden.
        /// </summary>
        public HostFocusTarget Target => shown ? target : null;

        /// <summary>
        /// True while the cursor is drawn.
        /// </summary>
        public bool IsShown => shown;

        /// <summary>
        /// True once her plate is drawn fully inked on this target.
        /// </summary>
        public bool Frames(HostFocusTarget focusTarget) =>
            shown && landed && focusTarget != null && target == focusTarget;

        /// <summary>
        /// True while a live cursor's drawn area overlaps this world rect by margin.
        /// </summary>
        public static bool Crowds(Rect worldRect, float margin)
        {
            // Only shown cursors count, and each is tested with the area from its last Draw. For
            // example, an occupied rect spanning 0..10 on both axes with margin 2 grows to -2..12,
            // so a world rect starting at x = 11 crowds it.
            foreach (HostFocusCursor cursor in Live)
            {
                if (!cursor.shown)
                {
                    continue;
                }

                Rect rect = cursor.occupied;
                if (Rect.MinMaxRect(
                    rect.xMin - margin, rect.yMin - margin,
                    rect.xMax + margin, rect.yMax + margin).Overlaps(worldRect))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The last selected control this cursor resolved as its own.
        /// </summary>
        public GameObject LastSelection { get; private set; }

        /// <summary>
        /// This cursor's scope: its parent transform.
        /// </summary>
        public Transform Scope => base.transform.parent;

        /// <summary>
        /// Records the selection as the last one when it lies in this cursor's scope.
        /// </summary>
        public void Remember(GameObject selection)
        {
            // Keeps only selections this cursor owns, so a control under a nearer cursor's scope
            // leaves LastSelection unchanged.
            if (selection != null && OwnerOf(selection.transform) == this)
            {
                LastSelection = selection;
            }
        }

        private HostFocusMetrics Metrics =>
            kit != null ? kit.Focus : HostFocusMetrics.Default;

        private HostMotionTimings Timings =>
            kit != null ? kit.Motion : HostMotionTimings.Default;

        /// <summary>
        /// The cursor whose scope contains this control, or null: the nearest
        /// scope up the control's parents wins.
        /// </summary>
        public static HostFocusCursor OwnerOf(Transform control)
        {
            // Walks from the control itself upward and checks every live cursor at each level. The
            // first ancestor that is some cursor's parent wins, so an inner scope beats an outer
            // one; if two cursors share a parent, the one earlier in Live wins.
            for (Transform scope = control; scope != null; scope = scope.parent)
            {
                foreach (HostFocusCursor cursor in Live)
                {
                    if (cursor.Scope == scope)
                    {
                        return cursor;
                    }
                }
            }

            return null;
        }

        private void OnEnable()
        {
            // Bumping the version makes every cursor's Resolve recompute ownership, since a new
            // scope can take controls from an outer one.
            Live.Add(this);
            liveVersion++;
            // Setting shown to true first defeats SetShown's early return, so all parts are
            // disabled whatever state they were left in.
            shown = true;
            SetShown(false);
        }

        /// <summary>
        /// Static counter of live-list changes, shared by all cursors for cache invalidation.
        /// </summary>
        private static int liveVersion;
        /// <summary>
        /// Ink threshold for landed: the target's combined alpha must reach 0.98 before Frames
        /// reports the plate as drawn.
        /// </summary>
        private const float LandedInk = 0.98f;

        private void OnDisable()
        {
            // Deregistering bumps the version too, so controls in this scope fall to the next
            // cursor up.
            Live.Remove(this);
            liveVersion++;
            shown = true;
            SetShown(false);
            // Snaps both the raised face and any falling face straight back to their rest poses.
            Drop(ref lift, true);
            Drop(ref dropping, true);
            // Cleared so that after re-enable the first target counts as a change and captures
            // fresh lift state.
            target = null;
        }

        /// <summary>
        /// Treats the current frame as settled: no pending move, press or wall
        /// nudge, and no falling lift.
        /// </summary>
        public void Settle()
        {
            // Ending the move makes age infinite: the slide, dip, tilt and spark pop all finish at
            // once.
            movedAt = float.NegativeInfinity;
            // Catching the handled stamps up to the target's current ones stops any in-flight
            // squash or wall nudge from playing.
            handledPress = target != null ? target.PressedAt : handledPress;
            handledWall = target != null ? target.WallAt : handledWall;
            Drop(ref dropping, true);
            // A Start of negative infinity makes DrawLift's ratio clamp to 1, so the current face
            // shows fully raised at once.
            if (lift.Face != null)
            {
                lift.Start = float.NegativeInfinity;
            }
        }

        private void LateUpdate()
        {
            // A pinned target bypasses the selection entirely.
            HostFocusTarget asked = TestPin != null ? TestPin : Resolve();
            bool navigating = RewiredInputHandler.Instance != null &&
                              RewiredInputHandler.Instance.IsUINavigationActive;
            // A target shows only when it is active, has a variant other than None, and is reached
            // by UI navigation, hovered, forced or pinned. A plain selection without navigation
            // stays hidden.
            bool active = asked != null &&
                          asked.isActiveAndEnabled &&
                          asked.Variant != HostFocusVariant.None &&
                          (navigating || asked.Hovered || asked.Forced || asked == TestPin);
            // Unscaled time keeps every motion running while timeScale is zero.
            float now = Time.unscaledTime;

            if (!active)
            {
                // While hidden, the raised face is handed to the dropping slot, and its drop keeps
                // animating every frame.
                MoveLiftAway();
                DrawLift(ref dropping, now, false);
                target = null;
                SetShown(false);
                return;
            }

            bool motion = HostUiMotion.Enabled;
            // MoveLiftAway must run before target is replaced, because it returns early when
            // target is null.
            if (asked != target)
            {
                MoveLiftAway();
                // A slide happens only from a cursor that was already drawn; the first appearance
                // snaps into place.
                slide = shown && motion;
                plateFrom = plateDrawn;
                travel = Vector2.zero;
                arrowFrom = arrowDrawn;
                // With motion off, movedAt stays negative infinity, so every eased ratio in Draw
                // starts at 1.
                movedAt = motion ? now : float.NegativeInfinity;
                target = asked;
                // Presses and wall hits that came before focus arrived are treated as handled and
                // do not replay.
                handledPress = asked.PressedAt;
                handledWall = asked.WallAt;

                // Only Plaque and Tab targets with a LiftTarget get a raised face.
                if (asked.Variant == HostFocusVariant.Plaque ||
                    asked.Variant == HostFocusVariant.Tab)
                {
                    if (asked.LiftTarget != null)
                    {
                        // When focus returns to the face that is still dropping, its state is
                        // reused so the original rest pose is kept. Calling Rest there would
                        // capture the half-raised pose as the new rest.
                        bool returning = dropping.Face == asked.LiftTarget;
                        lift = returning ? dropping : Rest(asked);
                        // The raise starts at movedAt; with motion off that is negative infinity,
                        // so the face shows fully raised at once.
                        lift.Start = movedAt;
                        if (returning) dropping = default;
                    }
                }
            }

            // The parts are enabled before Draw so its per-part work acts on visible graphics.
            SetShown(true);
            Draw(now, motion);
        }

        private HostFocusTarget Resolve()
        {
            // With no EventSystem, the selection counts as null and nothing resolves.
            EventSystem current = EventSystem.current;
            GameObject selection = current != null
                ? current.currentSelectedGameObject
                : null;

            // The GetComponent and ownership walk run again only when the selection or the live
            // list changes.
            if (selection != resolvedSelection || resolvedVersion != liveVersion)
            {
                resolvedSelection = selection;
                resolvedVersion = liveVersion;
                HostFocusTarget next = selection != null
                    ? selection.GetComponent<HostFocusTarget>()
                    : null;
                // The HostFocusTarget must sit on the selected object itself, and that object must
                // lie in this cursor's scope.
                resolved = next != null && OwnerOf(selection.transform) == this
                    ? next
                    : null;
                if (resolved != null)
                {
                    LastSelection = selection;
                }
            }

            // Checked on every call, because the object can deactivate without the selection
            // changing.
            return resolved != null && resolved.gameObject.activeInHierarchy
                ? resolved
                : null;
        }

        /// <summary>
        /// Returns without touching any part when the scope is not a RectTransform or the target
        /// has no frame, so the parts keep their previous pose.
        /// </summary>
        private void Draw(float now, bool motion)
        {
            HostFocusMetrics metrics = Metrics;
            HostMotionTimings timings = Timings;
            if (!(Scope is RectTransform scope) ||
                !target.TryGetFrame(out Vector3 world, out Vector3 worldMax, out bool wide))
            {
                return;
            }

            // Both frame corners go into the scope's local space; min and max give a normalized
            // rect however the scope is oriented.
            Vector2 lo = scope.InverseTransformPoint(world);
            Vector2 hi = scope.InverseTransformPoint(worldMax);
            Rect union = Rect.MinMaxRect(
                Mathf.Min(lo.x, hi.x),
                Mathf.Min(lo.y, hi.y),
                Mathf.Max(lo.x, hi.x),
                Mathf.Max(lo.y, hi.y));
            HostFocusVariant variant = target.Variant;
            bool board = variant == HostFocusVariant.Plate ||
                         variant == HostFocusVariant.Row;
            bool row = variant == HostFocusVariant.Row;
            // The target's own MinHeight wins when positive; otherwise the Row or Plate metric
            // applies.
            float minHeight = target.MinHeight > 0f
                ? target.MinHeight
                : row ? metrics.rowPlateHeight : metrics.plateMinHeight;
            // This local shadows the lift field, which is reached below as this.lift.
            float lift = row ? metrics.rowPlateLift : metrics.plateLift;
            Rect rect = union;

            if (board)
            {
                bool grows = variant == HostFocusVariant.Plate;
                // A two-line frame grows down by plateBelowDescender and up by that amount less
                // twice plateLift. With values 6 and 2, yMin drops by 6 and yMax rises by 2.
                if (wide)
                {
                    union = Rect.MinMaxRect(
                        union.xMin,
                        union.yMin - metrics.plateBelowDescender,
                        union.xMax,
                        union.yMax + metrics.plateBelowDescender - 2f * metrics.plateLift);
                }

            // The plate height is the larger of the minimum (raised to plateTwoLineHeight for wide
            // frames) and the frame's own height, centred on the frame.
            float height = Mathf.Max(
                wide
                    ? Mathf.Max(minHeight, metrics.plateTwoLineHeight)
                    : minHeight,
                union.height);
            // Padding is added on the left by moving xMin; on the right the plate extends by
            // padding plus plateTaper, and the taper applies only to Plate. A frame at x 0..100
            // with padding 8 and taper 12 gives a plate from -8 to 120.
            float taper = target.Padding + (grows ? metrics.plateTaper : 0f);
            rect = new Rect(
                union.xMin - target.Padding,
                union.center.y - height / 2f + lift,
                union.width + target.Padding + taper,
                height);
            }
            else if (variant == HostFocusVariant.Plaque)
            {
                // A Plaque's rect is its frame raised by plateLift, matching the height DrawLift
                // raises its face. A Tab keeps the bare frame.
                rect = new Rect(union.x, union.y + metrics.plateLift, union.width, union.height);
            }

            float age = now - movedAt;
            float elapsed = float.IsInfinity(age) ? 0f : age;
            // arrowK waits arrowLag before it grows. Before then it clamps to 0, holding the arrow
            // at its old spot while the plate leaves.
            float moveK = motion ? Mathf.Clamp01(age / timings.plateMove) : 1f;
            float arrowK = motion
                ? Mathf.Clamp01((age - timings.arrowLag) / timings.arrowMove)
                : 1f;

            // OutBack with overshoot 1.2 carries the plate past its goal before it settles;
            // LerpRect is unclamped so the overshoot shows.
            Rect drawn = moveK >= 1f || !slide
                ? rect
                : LerpRect(plateFrom, rect, DOVirtual.EasedValue(0f, 1f, moveK, Ease.OutBack, 1.2f));
            // Computed once, on the first slide frame. A zero-width plateFrom, which means nothing
            // was drawn before, gives no direction.
            if (slide && travel == Vector2.zero && plateFrom.width > 0f)
            {
                travel = (rect.center - plateFrom.center).normalized;
            }
            plateDrawn = drawn;

            // dip is 1 unless a slide is playing. It then shrinks the plate by a sine over move
            // plus arrival; with plateDip 0.1 the scale is 0.9 at the midpoint.
            float dip = 1f;
            float tilt = 0f;
            if (motion && slide && !float.IsInfinity(age))
            {
                float t = Mathf.Clamp01(age / (timings.plateMove + timings.plateArrive));
                dip = 1f - timings.plateDip * Mathf.Sin(Mathf.PI * t);
                float arriving = age - timings.plateMove;
                // Only Plate tilts: during the arrival window it starts at plateArriveTilt, signed
                // by vertical travel, and eases to zero.
                if (variant == HostFocusVariant.Plate &&
                    arriving >= 0f && arriving < timings.plateArrive)
                {
                    float k = DOVirtual.EasedValue(0f, 1f, arriving / timings.plateArrive, Ease.OutCubic);
                    tilt = Mathf.Lerp(
                        timings.plateArriveTilt * Mathf.Sign(travel.y),
                        0f,
                        k);
                }
            }

            // While held, the plate stays squashed and the shadow's alpha and drop are halved,
            // with no animation.
            float squash = target.Held ? timings.pressSquash : 1f;
            float drop = target.Held ? 0.5f : 1f;
            Vector2 push = Vector2.zero;
            if (motion && !target.Held)
            {
                // After release, the press plays as a squash in over pressDown, then a spring back
                // over pressUp. Once both are over, the press is marked handled.
                if (target.PressedAt > handledPress)
                {
                    float k = now - target.PressedAt;
                    if (k < timings.pressDown)
                    {
                        squash = Mathf.Lerp(1f, timings.pressSquash,
                            DOVirtual.EasedValue(0f, 1f, k / timings.pressDown, Ease.InQuad));
                    }
                    else if (k < timings.pressDown + timings.pressUp)
                    {
                        // Unclamped so the OutBack overshoot briefly scales the plate above 1.
                        squash = Mathf.LerpUnclamped(timings.pressSquash, 1f,
                            DOVirtual.EasedValue(0f, 1f, (k - timings.pressDown) / timings.pressUp, Ease.OutBack));
                    }
                    else
                    {
                        handledPress = target.PressedAt;
                    }

                    // The shadow halves only while squash is below 1, not during the overshoot.
                    drop = squash < 1f ? 0.5f : 1f;
                }

                if (target.WallAt > handledWall)
                {
                    // The wall nudge is a sine pulse along the blocked direction: zero at both
                    // ends and wallNudge at half of wallNudgeTime. An unknown direction gives no
                    // push.
                    float k = (now - target.WallAt) / timings.wallNudgeTime;
                    if (k < 1f)
                    {
                        push = Direction(target.WallDirection) *
                               (timings.wallNudge * Mathf.Sin(Mathf.PI * k));
                    }
                    else
                    {
                        handledWall = target.WallAt;
                    }
                }
            }

            // The breathe scale runs from 1 up to 1 + breathe and back over each period, starting
            // at 1. With breathe 0.04 it peaks at 1.04 at half a period.
            float breathe = motion
                ? 1f + timings.breathe * 0.5f *
                  (1f - Mathf.Cos(2f * Mathf.PI * elapsed / timings.breathePeriod))
                : 1f;

            // The plate and shadow toggle only on a change. SetShown resets plateShown, so the
            // first Draw for a Tab or Plaque hides them again.
            if (board != plateShown)
            {
                plateShown = board;
                SetVisible(plate, board);
                SetVisible(plateShadow, board);
            }

            if (board && plate != null)
            {
                // The sprite is chosen for the unscaled width before placing; breathe, squash and
                // dip go into the scale so the slice layout is unaffected.
                WearPlate(drawn.width);
                Place(plate, scope, drawn.center + push, drawn.size, tilt);
                float scale = breathe * squash * dip;
                plate.localScale = new Vector3(scale, scale, 1f);
            }

            if (board && plateShadow != null)
            {
                // The shadow's alpha and downward offset both halve during a press, so the plate
                // looks pressed closer to the page.
                SetAlpha(plateShadow, metrics.plateShadowAlpha * drop);
                HostDropShadow dropShadow = plateShadow.GetComponent<HostDropShadow>();
                if (dropShadow != null)
                {
                    dropShadow.Drop = new Vector2(0f, -metrics.plateShadowOffset * drop);
                }
            }

            bool tab = variant == HostFocusVariant.Tab;
            // The arrow keeps metrics.arrowSize as its height and takes its width from the sprite
            // aspect.
            Vector2 nominal = ArrowSize(arrow, metrics.arrowSize);
            // A Tab's arrow is rotated 90 degrees, so its nominal width becomes the vertical
            // extent and sets the gap below the plate; the other variants sit left of the plate.
            Vector2 centre = tab
                ? new Vector2(drawn.center.x, drawn.yMin - metrics.tabArrowGap - nominal.x / 2f)
                : new Vector2(drawn.xMin - metrics.arrowGap - nominal.x / 2f, drawn.center.y);
            if (!tab)
            {
                // A side arrow may not cross the book paper's left edge plus arrowPaperGap. With
                // no book, PaperLeft is negative infinity and nothing is clamped.
                centre.x = Mathf.Max(centre.x, PaperLeft(scope) + metrics.arrowPaperGap + nominal.x / 2f);
            }

            // The arrow's OutBack overshoot of 1.4 is stronger than the plate's 1.2.
            Vector2 aimed = arrowK >= 1f || !slide
                ? centre
                : Vector2.LerpUnclamped(arrowFrom, centre,
                    DOVirtual.EasedValue(0f, 1f, arrowK, Ease.OutBack, 1.4f));
            arrowDrawn = aimed;

            // The bob runs along the arrow's own axis, away from the plate: x for a side arrow, y
            // for a tab arrow.
            float bob = motion
                ? timings.arrowBob * Mathf.Sin(2f * Mathf.PI * timings.arrowBobHz * elapsed)
                : 0f;
            Vector2 bobPush = tab ? new Vector2(0f, -bob) : new Vector2(-bob, 0f);

            if (arrow != null)
            {
                Place(arrow, scope, aimed + bobPush + push, nominal, tab ? 90f : 0f);
            }

            if (spark != null)
            {
                // The pop grows from 0.6 to 1.1 over the first 60% of sparkPop, then settles to 1.
                // At popK 0.3 the scale is 0.85. It replays on every target change, because age
                // restarts then.
                float popK = motion ? Mathf.Clamp01(age / timings.sparkPop) : 1f;
                float popScale = popK < 0.6f
                    ? Mathf.Lerp(0.6f, 1.1f, popK / 0.6f)
                    : Mathf.Lerp(1.1f, 1f, (popK - 0.6f) / 0.4f);
                // The spark sits at the drawn plate's top-right corner, moved by the variant's
                // inset and the wall push.
                Vector2 sparkAt = new Vector2(drawn.xMax, drawn.yMax) +
                                  (row ? metrics.rowSparkInset : metrics.sparkInset) + push;
                // The twist starts at sparkTwist and unwinds to zero as the pop finishes.
                float startle = timings.sparkTwist * (1f - popK);
                float sparkSize = row && metrics.rowSparkSize > 0f
                    ? metrics.rowSparkSize
                    : metrics.sparkSize;
                // The spark keeps the chosen size as its height; its width follows the sprite's
                // aspect.
                Vector2 star = new Vector2(sparkSize * SpriteAspect(spark), sparkSize);
                Place(spark, scope, sparkAt, star, startle);
                spark.localScale = new Vector3(popScale, popScale, 1f);

                // The halo copies the spark's pose and pop scale exactly, so the two line up.
                RectTransform halo = SparkHalo();
                if (halo != null)
                {
                    Place(halo, scope, sparkAt, star, startle);
                    halo.localScale = spark.localScale;
                }
            }

            // The current face eases up while the previous one eases down, both in the same frame.
            DrawLift(ref this.lift, now, true);
            DrawLift(ref dropping, now, false);

            // ink is the product of CanvasGroup alphas above the target times its own InkAlpha,
            // clamped to 0..1.
            float ink = Mathf.Clamp01(GroupAlpha(target.transform) * target.InkAlpha);
            landed = ink >= LandedInk;

            // The plate counts only for board variants. Hidden or missing parts give Rect.zero,
            // which Union skips.
            occupied = WorldRect(plate, board);
            occupied = Union(occupied, WorldRect(arrow, true));
            occupied = Union(occupied, WorldRect(spark, true));

            // Built once and reused; calling SparkHalo here also resolves the halo and swaps the
            // spark's sprite.
            parts ??= new[] { plate, plateShadow, arrow, spark, SparkHalo() }
                .Where(part => part != null)
                .Select(part => (part, part.GetComponentsInChildren<Graphic>(true)))
                .ToArray();
            // The shadow fades with the fourth power of ink, so it falls away first: ink 0.5
            // leaves the shadow at 0.0625.
            foreach ((RectTransform part, Graphic[] graphics) in parts)
            {
                FadeWith(part, graphics,
                    part == plateShadow ? ink * ink * ink * ink : ink);
            }
        }

        /// <summary>
        /// The left edge of the target's book paper in scope space, or negative
        /// infinity when the target has no active book.
        /// </summary>
        private float PaperLeft(RectTransform scope)
        {
            // The layout lookup runs only when the target changes; GetComponentInParent also
            // checks the target itself.
            if (bookFor != target)
            {
                bookFor = target;
                book = target != null ? target.GetComponentInParent<HostBookLayout>() : null;
            }

            if (book == null || !book.isActiveAndEnabled)
            {
                return float.NegativeInfinity;
            }

            return scope.InverseTransformPoint(book.PaperLeft()).x;
        }

        /// <summary>
        /// A missing or undrawn part yields Rect.zero, which Union treats as empty.
        /// </summary>
        private static Rect WorldRect(RectTransform part, bool drawn)
        {
            if (part == null || !drawn)
            {
                return Rect.zero;
            }

            // Uses diagonal corners 0 and 2 with min and max, so any mirrored axis still gives a
            // normalized rect.
            Vector3[] corners = Corners;
            part.GetWorldCorners(corners);
            return Rect.MinMaxRect(
                Mathf.Min(corners[0].x, corners[2].x),
                Mathf.Min(corners[0].y, corners[2].y),
                Mathf.Max(corners[0].x, corners[2].x),
                Mathf.Max(corners[0].y, corners[2].y));
        }

        /// <summary>
        /// A rect whose width and height are both zero or less counts as empty, so the other rect
        /// is returned unchanged.
        /// </summary>
        private static Rect Union(Rect a, Rect b)
        {
            if (a.width <= 0f && a.height <= 0f)
            {
                return b;
            }

            if (b.width <= 0f && b.height <= 0f)
            {
                return a;
            }

            return Rect.MinMaxRect(
                Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
                Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
        }

        /// <summary>
        /// Shared scratch buffer for GetWorldCorners, reused instead of allocating on each call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// Multiplies CanvasGroup alphas from t upward, stopping after a group that ignores its
        /// parents. Groups of 0.5 and 0.8 give 0.4.
        /// </summary>
        private static float GroupAlpha(Transform t)
        {
            float alpha = 1f;
            for (; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group == null)
                {
                    continue;
                }

                alpha *= group.alpha;
                if (group.ignoreParentGroups)
                {
                    break;
                }
            }

            return alpha;
        }

        /// <summary>
        /// Sets each graphic's renderer alpha so that, after the part's own group alpha, the final
        /// result equals the requested one. Asking for 0.4 under an inherited 0.8 sets 0.5; an
        /// inherited alpha at or below 0.001 sets 0.
        /// </summary>
        private static void FadeWith(RectTransform part, Graphic[] graphics, float alpha)
        {
            float inherited = GroupAlpha(part.parent);
            float own = inherited > 0.001f ? Mathf.Clamp01(alpha / inherited) : 0f;
            foreach (Graphic graphic in graphics)
            {
                // Only changed values are written, which skips redundant renderer updates every
                // frame.
                if (!Mathf.Approximately(graphic.canvasRenderer.GetAlpha(), own))
                {
                    graphic.canvasRenderer.SetAlpha(own);
                }
            }
        }

        /// <summary>
        /// A face's rest pose captured before raising, so the raise is drawn relative to it and can
        /// be restored exactly.
        /// </summary>
        private struct Lift
        {
            public bool Plaque;
            public RectTransform Face;
            public float RestY;
            public Vector3 RestScale;
            public float Start;
            public Graphic Shadow;
            public float ShadowRest;
            public Graphic[] Wood;
            public Color[] WoodRest;
        }

        /// <summary>
        /// Captures the face's current pose as rest, so it must be called while the face is at
        /// rest.
        /// </summary>
        private static Lift Rest(HostFocusTarget target)
        {
            bool plaque = target.Variant == HostFocusVariant.Plaque;
            // Only a Plaque tints its wood; a Tab gets an empty array, so its color loop does
            // nothing.
            Graphic[] wood = plaque
                ? target.LiftTarget.GetComponentsInChildren<Image>(true)
                : System.Array.Empty<Graphic>();
            return new Lift
            {
                Plaque = plaque,
                Face = target.LiftTarget,
                RestY = target.LiftTarget.anchoredPosition.y,
                RestScale = target.LiftTarget.localScale,
                Shadow = target.LiftShadow,
                ShadowRest = target.LiftShadow != null ? target.LiftShadow.color.a : 0f,
                Wood = wood,
                WoodRest = wood.Select(g => g.color).ToArray()
            };
        }

        /// <summary>
        /// A raise eases up with OutCubic over plateMove. A drop runs from fully raised down to
        /// rest with OutQuad over liftDrop. The duration is floored at 0.001 to avoid dividing by
        /// zero.
        /// </summary>
        private void DrawLift(ref Lift state, float now, bool raise)
        {
            if (state.Face == null)
            {
                return;
            }

            HostFocusMetrics metrics = Metrics;
            float duration = raise ? Timings.plateMove : Timings.liftDrop;
            float k = Mathf.Clamp01((now - state.Start) / Mathf.Max(0.001f, duration));
            // A Plaque rises by plateLift and scales toward plaqueFocusScale; a Tab rises by
            // tabLift and keeps its scale.
            float eased = raise
                ? DOVirtual.EasedValue(0f, 1f, k, Ease.OutCubic)
                : 1f - DOVirtual.EasedValue(0f, 1f, k, Ease.OutQuad);
            Vector2 pos = state.Face.anchoredPosition;
            state.Face.anchoredPosition = new Vector2(
                pos.x,
                state.RestY + (state.Plaque ? metrics.plateLift : metrics.tabLift) * eased);
            state.Face.localScale = state.RestScale *
                (state.Plaque ? Mathf.Lerp(1f, metrics.plaqueFocusScale, eased) : 1f);

            if (state.Shadow != null)
            {
                SetAlpha(state.Shadow, Mathf.Clamp01(state.ShadowRest *
                    Mathf.Lerp(1f, metrics.plaqueShadowDeepen, eased)));
            }

            // Each wood color blends from its rest color toward the brightened one as eased grows;
            // alpha stays at rest.
            if (state.Wood != null)
            {
                Color tint = metrics.plaqueRestTint;
                for (int i = 0; i < state.Wood.Length; i++)
                {
                    if (state.Wood[i] == null)
                    {
                        continue;
                    }

                    Color rest = state.WoodRest[i];
                    Color lit = new Color(
                        Lit(rest.r, tint.r), Lit(rest.g, tint.g), Lit(rest.b, tint.b), rest.a);
                    state.Wood[i].color = Color.Lerp(rest, lit, eased);
                }
            }

            // A finished drop forgets the face, so later frames no longer write to it.
            if (!raise && k >= 1f)
            {
                state.Face = null;
            }
        }

        /// <summary>
        /// Divides the rest channel by the tint, undoing a tinted rest look: rest 0.4 over tint 0.8
        /// lights to 0.5. The tint is floored at 0.01.
        /// </summary>
        private static float Lit(float rest, float tint)
        {
            return Mathf.Clamp01(rest / Mathf.Max(0.01f, tint));
        }

        /// <summary>
        /// The first call captures the plate's own sprite as the short one and leaves early if the
        /// plate has no Image.
        /// </summary>
        private void WearPlate(float width)
        {
            if (plateImage == null)
            {
                plateImage = plate.GetComponent<Image>();
                if (plateImage == null)
                {
                    return;
                }
                shortPlate = plateImage.sprite;
            }

            // Pixels per unit including the Image's multiplier; 1 / ppu is the unit size per pixel
            // that Fits receives.
            float ppu = plateImage.pixelsPerUnit * plateImage.pixelsPerUnitMultiplier;
            // The long sprite is worn only when it is set and Fits accepts the width; otherwise
            // the short one is worn.
            Sprite worn = longPlate != null &&
                          ppu > 0f &&
                          HostSliceRepeat.Fits(longPlate, 1f / ppu, width)
                ? longPlate
                : shortPlate;
            if (plateImage.sprite != worn)
            {
                plateImage.sprite = worn;
            }
        }

        /// <summary>
        /// Does nothing without a raised face or a current target.
        /// </summary>
        private void MoveLiftAway()
        {
            if (lift.Face == null || target == null)
            {
                return;
            }

            // There is one dropping slot, so a face still falling snaps to rest before the new one
            // takes its place.
            Drop(ref dropping, true);
            dropping = lift;
            // With motion off, the new drop snaps to rest immediately instead of easing.
            dropping.Start = HostUiMotion.Enabled ? Time.unscaledTime : float.NegativeInfinity;
            lift = default;
            if (!HostUiMotion.Enabled)
            {
                Drop(ref dropping, true);
            }
        }

        /// <summary>
        /// An instant drop restores the captured rest pose; a non-instant drop leaves the face
        /// where it is. Both then clear the state.
        /// </summary>
        private void Drop(ref Lift state, bool instant)
        {
            if (state.Face == null)
            {
                return;
            }

            if (instant)
            {
                Vector2 pos = state.Face.anchoredPosition;
                state.Face.anchoredPosition = new Vector2(pos.x, state.RestY);
                state.Face.localScale = state.RestScale;
                if (state.Shadow != null)
                {
                    SetAlpha(state.Shadow, state.ShadowRest);
                }

                for (int i = 0; state.Wood != null && i < state.Wood.Length; i++)
                {
                    if (state.Wood[i] != null)
                    {
                        state.Wood[i].color = state.WoodRest[i];
                    }
                }
            }

            state = default;
        }

        /// <summary>
        /// Enables or disables the graphics of every part; plateShown follows, so Draw can hide the
        /// plate again for Tab and Plaque.
        /// </summary>
        private void SetShown(bool value)
        {
            if (shown == value)
            {
                return;
            }

            shown = value;
            plateShown = value;
            SetVisible(plate, value);
            SetVisible(plateShadow, value);
            SetVisible(arrow, value);
            SetVisible(spark, value);
            SetVisible(SparkHalo(), value);
        }

        /// <summary>
        /// The 'SparkHalo' beside the plate, resolved once; while it exists the
        /// spark wears its halo-less body. Null when the plate's holder lacks it.
        /// </summary>
        private RectTransform SparkHalo()
        {
            // Resolved once, even when the lookup finds nothing.
            if (haloResolved)
            {
                return sparkHalo;
            }

            haloResolved = true;
            // The halo is a sibling of the plate named "SparkHalo", and it is looked for only when
            // sparkBody is set.
            sparkHalo = plate != null && plate.parent != null && sparkBody != null
                ? plate.parent.Find("SparkHalo") as RectTransform
                : null;
            // When the halo exists, the spark switches to its halo-less body sprite.
            Image star = spark != null ? spark.GetComponent<Image>() : null;
            if (sparkHalo != null && star != null)
            {
                star.sprite = sparkBody;
            }

            return sparkHalo;
        }

        /// <summary>
        /// Toggles Graphic.enabled on the part and all its children, inactive ones included;
        /// GameObjects stay active.
        /// </summary>
        private static void SetVisible(RectTransform part, bool value)
        {
            if (part == null)
            {
                return;
            }

            foreach (Graphic graphic in part.GetComponentsInChildren<Graphic>(true))
            {
                graphic.enabled = value;
            }
        }

        /// <summary>
        /// Writes alpha only to the part's own Graphic, not its children.
        /// </summary>
        private static void SetAlpha(RectTransform part, float alpha)
        {
            SetAlpha(part.GetComponent<Graphic>(), alpha);
        }

        /// <summary>
        /// Keeps the color's RGB and writes the alpha only when it differs.
        /// </summary>
        private static void SetAlpha(Graphic graphic, float alpha)
        {
            if (graphic == null)
            {
                return;
            }

            Color color = graphic.color;
            if (!Mathf.Approximately(color.a, alpha))
            {
                graphic.color = new Color(color.r, color.g, color.b, alpha);
            }
        }

        /// <summary>
        /// Places a part by a centre and size given in scope space, whatever its parent.
        /// </summary>
        private static void Place(
            RectTransform part,
            RectTransform scope,
            Vector2 centre,
            Vector2 size,
            float degrees)
        {
            // The centre goes through the scope's transform to a world position.
            part.position = scope.TransformPoint(centre);
            Vector3 scale = scope.lossyScale;
            // Size is converted to the parent's units by the ratio of lossy scales: a scope at
            // scale 2 under a parent at 1 doubles the size. Parent scales are floored at 1e-5.
            Vector3 parentScale = part.parent != null ? part.parent.lossyScale : Vector3.one;
            part.sizeDelta = new Vector2(
                size.x * scale.x / Mathf.Max(1e-5f, parentScale.x),
                size.y * scale.y / Mathf.Max(1e-5f, parentScale.y));
            // Rotation replaces the local rotation, so the tilt and twist from Draw do not build
            // up over frames.
            part.localRotation = Quaternion.Euler(0f, 0f, degrees);
        }

        /// <summary>
        /// Height is fixed; width follows the sprite.
        /// </summary>
        private static Vector2 ArrowSize(RectTransform part, float height)
        {
            float aspect = SpriteAspect(part);
            return new Vector2(height * aspect, height);
        }

        /// <summary>
        /// Width over height of the sprite's pixel rect, or 1 when there is no Image or sprite.
        /// </summary>
        private static float SpriteAspect(RectTransform part)
        {
            Image image = part != null ? part.GetComponent<Image>() : null;
            if (image == null || image.sprite == null)
            {
                return 1f;
            }

            Rect rect = image.sprite.rect;
            return rect.width / rect.height;
        }

        /// <summary>
        /// Each edge is interpolated separately and unclamped, so k above 1 overshoots past the
        /// goal.
        /// </summary>
        private static Rect LerpRect(Rect from, Rect to, float k)
        {
            return Rect.MinMaxRect(
                Mathf.LerpUnclamped(from.xMin, to.xMin, k),
                Mathf.LerpUnclamped(from.yMin, to.yMin, k),
                Mathf.LerpUnclamped(from.xMax, to.xMax, k),
                Mathf.LerpUnclamped(from.yMax, to.yMax, k));
        }

        /// <summary>
        /// Maps a navigation direction to a unit vector; None and other values give zero, so no
        /// nudge shows.
        /// </summary>
        private static Vector2 Direction(MoveDirection direction)
        {
            switch (direction)
            {
                case MoveDirection.Left: return Vector2.left;
                case MoveDirection.Right: return Vector2.right;
                case MoveDirection.Up: return Vector2.up;
                case MoveDirection.Down: return Vector2.down;
                default: return Vector2.zero;
            }
        }
    }
}
