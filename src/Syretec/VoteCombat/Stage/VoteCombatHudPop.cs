/*
 * Builds short-lived world-space popups (damage bursts, heal leaves, gold bursts, dice-total
 * plaques, blocked ribbons, and plain or fizzled text) on the heart HUD layer, then scales,
 * places, animates and destroys each one. Spawn runs the steps in a fixed order. Build first sets
 * the plaque size and numeral size, and the on-screen scale is worked out from those. Placement
 * then either seats the pop on its owning heart by scoring candidate seats, or, when it has no
 * owner, moves it clear of hearts and of other pops. Play reads the delay and rise that placement
 * left behind. Two static lists are shared by every pop: the live pops and the registered obstacle
 * artwork. LateUpdate keeps an owned pop attached to its heart while its rise tween runs.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Syretec.Dungeon;
using Syretec.VoteCombat.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Foreground numerals and ribbons that sit on the heart HUD layer. One transparent
    /// world canvas per popup, 400 by 200 units, with numeral cap height
    /// <see cref="CapShare" />.
    /// </summary>
    [DefaultExecutionOrder(10003)]
    public sealed class VoteCombatHudPop : MonoBehaviour
    {
        // ---- Motion ------------------------------------------------------------------

        public const string TweenId = "VoteCombatHudPop";
        /// <summary>
        /// Canvas units per world unit. Spawn gives the pop a local scale of settled / 100, so an
        /// 84-unit-tall plaque at settled 1 stands 0.84 world units tall.
        /// </summary>
        const float UnitsPerWorld = 100f;
        /// <summary>
        /// Length of the overshoot scale-up in Play. The same value is also used in PlaceOnOwner as
        /// a heading factor for the first dying seat, so changing it moves that seat as well.
        /// </summary>
        const float PopInSeconds = 0.08f;
        /// <summary>
        /// Length of the settle back to full scale. The value is also reused as the lower clamp for
        /// the requested scale in Spawn, and in PlaceOnOwner as a share of heart size (the raised
        /// side seats, the close distance, and the dying lean threshold).
        /// </summary>
        const float SettleSeconds = 0.1f;
        /// <summary>
        /// How long a non-holding pop takes to rise. An owned pop tweens riseT over this time; an
        /// unowned pop tweens its position.
        /// </summary>
        const float RiseSeconds = 0.75f;
        /// <summary>
        /// Pause after the rise ends and before the fade starts, for pops that do not hold.
        /// </summary>
        const float HoldSeconds = 0.25f;
        /// <summary>
        /// How long Blocked and DiceTotal pops hold at full scale before fading.
        /// </summary>
        const float ShoutHoldSeconds = 1.3f;
        /// <summary>
        /// Fade-out length for every pop. The same number is also used as a 0.3 factor in several
        /// seat offsets and seat base costs in PlaceOnOwner.
        /// </summary>
        const float FadeSeconds = 0.3f;
        /// <summary>
        /// An unowned pop rises by this share of its own world height. For example, a
        /// 0.84-unit-tall pop rises 0.546 units.
        /// </summary>
        const float RiseShare = 0.65f;
        /// <summary>
        /// An owned pop rises by this share of its heart's viewport height, unless the heart is
        /// dying. It is also reused as the base cost of the last seat in two seat sets.
        /// </summary>
        public const float RiseHeartShare = 0.4f;

        // Owned numeral geometry is relative to the owner's printed collision bounds.
        const float OwnerOverlap = 0.26f;
        /// <summary>
        /// Viewport-fraction margin. It grows other hearts' rects, pads other heart pops, separates
        /// a stacked pop from the one below it, and sets the gap for Heal seats beside the heart.
        /// </summary>
        const float ApartGap = 0.0111111111f;
        /// <summary>
        /// Horizontal gap between the heart and a gold burst. It is divided by aspect so it matches
        /// the vertical viewport scale.
        /// </summary>
        const float GoldGap = 0.009722223f;
        /// <summary>
        /// The top 45% of a body rect is treated as its head band.
        /// </summary>
        public const float HeadBandShare = 0.45f;
        /// <summary>
        /// Margin added on every side of a head band.
        /// </summary>
        public const float HeadBandAir = 0.0055555557f;
        /// <summary>
        /// Height factor, in heart heights, for the dying seat that sits on the side away from the
        /// heading.
        /// </summary>
        const float DyingUp = 0.78f;
        const float DyingOut = 0.5f;
        /// <summary>
        /// A dying owner shrinks its pop's settled scale to 85%. This is applied after the screen
        /// floor, so the result can end up below that floor.
        /// </summary>
        public const float DyingScale = 0.85f;
        /// <summary>
        /// Canvas sorting order for pops whose owner is dying. It is higher than OwnerSortingOrder,
        /// so fatal pops sort above ordinary owned ones.
        /// </summary>
        const int DyingSortingOrder = 11;
        /// <summary>
        /// Canvas sorting order for pops that ride a live heart.
        /// </summary>
        const int OwnerSortingOrder = 9;
        /// <summary>
        /// Margin around other pops when Clear tests for overlap.
        /// </summary>
        const float PopAir = 0.0111111111f;
        /// <summary>
        /// Margin added to other characters' face rects before they are scored as 60-weight
        /// keep-outs.
        /// </summary>
        const float FaceKeepOut = 0.0138888889f;
        /// <summary>
        /// Margin around raised shields. ClearOfHearts uses it when growing blockers, and
        /// AimShoutTail uses it for the area the tail reaches toward.
        /// </summary>
        const float ShieldKeepOut = 0.0083333334f;

        // ---- Hard shadow ------------------------------------------------------------
        //
        // Every flat plaque gets a copy of its sprite offset below-right, tinted ink at
        // this alpha.
        static readonly Vector2 HardShadowOffset = new(1.4f, -2.4f);
        /// <summary>
        /// Alpha of the ink shadow copy. PlaceOnOwner also reuses this value as the 22% of heart
        /// height that an above seat may overlap the heart.
        /// </summary>
        const float HardShadowAlpha = 0.22f;

        /// <summary>
        /// Clear never lifts a pop by more than 0.9 plate heights. The same factor also places
        /// dying seats and the lowest ordinary seat.
        /// </summary>
        const float MaxClearShare = 0.9f;
        /// <summary>
        /// Entry delay per overlapped pop in Clear. A pop that stacks on a companion gets one
        /// stagger.
        /// </summary>
        const float StaggerSeconds = 0.12f;
        /// <summary>
        /// Canvas-unit reach of a gold burst when the heading is negative. PlaceOnOwner converts it
        /// to viewport width through ownedHalfWorld and aspect.
        /// </summary>
        const float GoldBurstRight = 52f;
        /// <summary>
        /// Negated on use, so a positive heading gives a reach of 56 canvas units against 52 for a
        /// negative one.
        /// </summary>
        const float GoldBurstLeft = -56f;

        const float TailMouth = 0.114f;
        /// <summary>
        /// The tail's drawn width is this share of the plaque width, divided by TailArtMouthShare.
        /// For a 184-wide ribbon that gives 0.12 × 184 / 0.719 ≈ 30.7 units.
        /// </summary>
        const float TailMouthShare = 0.12f;
        /// <summary>
        /// Divisor for the tail width, so the mouth part of the tail art comes out at
        /// TailMouthShare of the plaque width.
        /// </summary>
        const float TailArtMouthShare = 0.719f;
        // Live dice never take more than this share of the viewport height.
        const float CeilingShare = 0.065f;

        /// <summary>
        /// Cap height as a share of numeralSize. With numeral size 46 (Damage), the drawn cap is
        /// 0.667 × 46 / 100 ≈ 0.307 world units at scale 1.
        /// </summary>
        const float CapShare = 0.667f;

        /// <summary>
        /// Canvas-unit height shared by the Damage and Gold burst plaques and the dice-total
        /// plaque.
        /// </summary>
        const float DicePlaqueHeight = 84f;
        /// <summary>
        /// Canvas size of a single die icon. It also sets the label height in the Gold layout.
        /// </summary>
        const float DiceIconUnits = 64f;
        /// <summary>
        /// Dividing this by DicePlaqueHeight gives the slice multiplier for the dice plaque sprite,
        /// about 1.14.
        /// </summary>
        const float PlaqueArtHeight = 96f;
        /// <summary>
        /// Used for the Gold numeral size and for the coin sprite's size.
        /// </summary>
        const float PlaqueCapUnits = 44f;

        /// <summary>
        /// Canvas size of the heal leaf. It also becomes the Heal plaque box.
        /// </summary>
        static readonly Vector2 HealLeafUnits = new(104f, 62f);
        /// <summary>
        /// Offset of the heal label. MirrorLeaf negates its x when the leaf is flipped.
        /// </summary>
        static readonly Vector2 HealLabelAt = new(6f, 0.5f);

        /// <summary>
        /// Stroked label built by Build. Text, SetText and MirrorLeaf all read it.
        /// </summary>
        VoteCombatHudStyle.Label label;

        // A dice total's second die, shown when two dice were summed.
        Sprite secondIcon;

        /// <summary>
        /// CanvasGroup on the popup canvas. Play fades its alpha to zero. Other pops treat a pop as
        /// visible only while this alpha is above 0.05.
        /// </summary>
        CanvasGroup group;
        /// <summary>
        /// Plaque size in canvas units, set by every Build branch. Placement converts it to
        /// viewport fractions: width ÷ 100 × scale ÷ perViewport ÷ aspect, and height the same way
        /// without the aspect term.
        /// </summary>
        Vector2 box;
        /// <summary>
        /// Numeral font size chosen by Build. Spawn turns it into drawnCap to size the pop on
        /// screen.
        /// </summary>
        float numeralSize;
        /// <summary>
        /// Final local scale, assigned just before Play. ViewportRect uses it so that other pops
        /// measure this one at its settled size, even while it is still hidden at zero scale or
        /// popping in at 0.4×.
        /// </summary>
        float settledScale;
        /// <summary>
        /// World offset from the owner heart to the chosen seat. LateUpdate re-adds it every frame.
        /// </summary>
        Vector3 ownerOffset;
        /// <summary>
        /// Rise progress from 0 to 1, tweened by Play for owned pops only.
        /// </summary>
        float riseT;
        /// <summary>
        /// Tail image of a Blocked ribbon. It stays inactive unless AimShoutTail finds a shield
        /// below the ribbon.
        /// </summary>
        Image shoutTail;
        /// <summary>
        /// Shadow image from the most recent Backing call. Backing resets it to null on every call,
        /// so it must be read straight after the call it belongs to.
        /// </summary>
        Image lastShadow;

        // The plaque size in canvas units.
        public Vector2 Box => box;

        /// <summary>
        /// Entry delay in seconds. PlaceOnOwner sets it for a stacked pop and Clear sets it per
        /// overlap. Play reads it once when the pop is spawned.
        /// </summary>
        float delay;
        /// <summary>
        /// World-space rise vector. Spawn sets it for unowned pops, and PlaceOnOwner replaces it
        /// for owned ones.
        /// </summary>
        Vector3 drift;
        /// <summary>
        /// Set only when the pop is seated on a live heart with a camera. A null owner means the
        /// pop moves by tween rather than following anything.
        /// </summary>
        VoteCombatHeart owner;
        public VoteCombatHeart Owner => owner;

        // Artwork registered as a body that popups must not seat themselves on.
        static readonly List<RectTransform> obstacles = new();

        /// <summary>
        /// Adds artwork that owned pops score as a 6-weight obstacle. Destroyed entries are pruned
        /// first, and duplicates or null are ignored.
        /// </summary>
        public static void RegisterObstacle(RectTransform rect)
        {
            // Unity's overloaded == reports destroyed objects as null, so this drops artwork that
            // was destroyed without being unregistered.
            obstacles.RemoveAll(o => o == null);
            if (rect != null && !obstacles.Contains(rect))
            {
                obstacles.Add(rect);
            }
        }

        /// <summary>
        /// Removes the artwork if it is present. Otherwise nothing happens.
        /// </summary>
        public static void UnregisterObstacle(RectTransform rect) => obstacles.Remove(rect);

        /// <summary>
        /// Empty when Build has not created a label.
        /// </summary>
        public string Text => label == null ? string.Empty : label.Text;
        public StageFloatStyle Style { get; private set; }

        // Blocked and dice totals hold in place before fading; the rest rise while fading.
        public bool Holds { get; private set; }
        /// <summary>
        /// Every spawned pop that has not been destroyed. OnDestroy removes entries, and Spawn
        /// prunes destroyed ones. PlaceOnOwner, Clear and other callers read it to avoid overlap.
        /// </summary>
        static readonly List<VoteCombatHudPop> live = new();

        public static IReadOnlyList<VoteCombatHudPop> Live => live;

        /// <returns>The shown popup, or null when the text is empty.</returns>
        public static VoteCombatHudPop Spawn(StageFloatStyle style, string text, Vector3 world,
            float scale, Func<Camera> camera, Transform parent = null, Sprite icon = null,
            VoteCombatHeart owner = null, Sprite secondIcon = null)
        {
            // Empty text creates nothing at all: no canvas, no pop, no entry in live.
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // Prunes pops that were destroyed without OnDestroy running, before any placement
            // reads the list.
            live.RemoveAll(p => p == null);
            VoteCombatUiKit kit = VoteCombatUiKitService.Instance.Cached;
            // With no camera delegate, Camera.main is used. The delegate is evaluated now for
            // placement and is passed on to the canvas and the facer.
            Func<Camera> lens = camera ?? (() => Camera.main);
            const float World = UnitsPerWorld;
            // May be null. Then the viewport ceiling, owner seating, blocked placement and tail
            // aiming are all skipped, and Clear returns the origin unchanged.
            Camera placement = lens();
            RectTransform rect = VoteCombatHudFx.Canvas("VoteCombatHudPop " + text, parent, 40,
                lens, buttons: false);
            GameObject go = rect.gameObject;
            // The canvas is always 400 by 200. The drawn plaque size comes from box instead.
            rect.sizeDelta = new Vector2(400f, 200f);
            Canvas canvas = go.GetComponent<Canvas>();
            VoteCombatHudPop pop = go.AddComponent<VoteCombatHudPop>();
            pop.Style = style;
            // These two styles hold in place, then fade. Every other style rises while it fades.
            pop.Holds = style == StageFloatStyle.Blocked || style == StageFloatStyle.DiceTotal;
            pop.group = go.GetComponent<CanvasGroup>();
            pop.secondIcon = secondIcon;
            // Build must run before the sizing below, because it supplies numeralSize and box.
            pop.Build(kit, style, text, icon);

            // Per-style value passed to ScreenFloorScale along with drawnCap. Blocked uses 0.036,
            // Generic and Fizzled use 0.035, and every other style uses 0.045.
            float cap = style == StageFloatStyle.Blocked
                ? 0.036f
                : style == StageFloatStyle.Generic || style == StageFloatStyle.Fizzled
                    ? 0.035f
                    : 0.045f;
            float drawnCap = CapShare * pop.numeralSize / World;

            // The result acts as a lower bound on settled scale in the next step.
            float fits = VoteCombatHudStyle.ScreenFloorScale(placement, world, drawnCap, cap, 3.5f);
            // The requested scale is clamped to 0.1–1.5, then raised to the floor if the floor is
            // larger. For example, scale 2 with fits 1.8 gives 1.8, because the floor wins over
            // the clamp.
            float settled = Mathf.Max(Mathf.Clamp(scale, SettleSeconds, 1.5f), fits);
            if (owner != null && IsDying(owner))
                settled *= DyingScale;
            if (placement != null)
            {
                // Viewport share of the numeral cap. For example, a cap of 0.307 at settled 1 with
                // 4 world units per viewport gives 0.077. That is above 0.065, so settled becomes
                // 1 × 0.065 / 0.077 ≈ 0.85.
                float drawn = drawnCap * settled / VoteCombatHudStyle.WorldPerViewport(placement, world);
                if (drawn > CeilingShare)
                {
                    settled *= CeilingShare / drawn;
                }
            }

            // World height of the plaque at the settled scale. This height drives the default rise
            // and the initial lift.
            float height = pop.box.y * settled / World;

            Vector3 up = placement != null ? placement.transform.up : Vector3.up;
            // Raises the centre by half a plaque, so the given world point sits at the plaque's
            // lower edge.
            Vector3 origin = world + up * (height * 0.5f);
            pop.drift = up * (RiseShare * height);

            // A bubble rides its own heart.
            if (owner != null && owner.Alpha > 0f && placement != null)
            {
                // Set before PlaceOnOwner, which reads owner for every measurement.
                pop.owner = owner;
                origin = pop.PlaceOnOwner(placement, settled);
                // Stored so LateUpdate can rebuild the position relative to the heart as it moves.
                pop.ownerOffset = origin - owner.transform.position;

                canvas.sortingOrder = IsDying(owner) ? DyingSortingOrder : OwnerSortingOrder;
            }
            else
            {
                // Unowned Blocked ribbons first step off hearts, faces and shields, and only then
                // off other pops.
                if (style == StageFloatStyle.Blocked && placement != null)
                {
                    origin = pop.ClearOfHearts(placement, origin, settled);
                }

                // Clear excludes nothing from the live list. It still works because this pop is
                // only added to live after placement.
                origin = pop.Clear(placement, origin, settled, height);
            }

            // Must happen before AimShoutTail, which measures the ribbon at transform.position.
            rect.position = origin;

            if (style == StageFloatStyle.Blocked && placement != null)
            {
                // Runs before settledScale is set, which is why the tail measures with the
                // explicit scale.
                pop.AimShoutTail(placement, settled);
            }
            go.AddComponent<GridCameraFacer>().Initialize(lens);
            WorldUIAlwaysOnTop.Apply(go);

            VoteCombatHudStyle.OnHudLayer(go);

            // Added only now, so this pop's own placement never measures itself.
            live.Add(pop);
            // Set before Play, so pops spawned later measure this one at its settled size.
            pop.settledScale = settled / World;
            // For owned pops PlaceOnOwner has already replaced drift, and Play tweens riseT
            // instead of the position.
            pop.Play(settled / World, pop.drift);
            return pop;
        }

        /// <summary>
        /// A heart counts as dying when it is fatal, cracking, or at zero or below fraction.
        /// </summary>
        static bool IsDying(VoteCombatHeart heart)
            => heart != null && (heart.Fatal || heart.IsCracking || heart.Fraction <= 0f);

        /// <summary>
        /// Works in viewport space, with x divided by aspect. It builds a list of candidate seats,
        /// each with a base cost, adds overlap and distance penalties for everything nearby, and
        /// keeps the cheapest seat. It also sets drift and possibly delay, and flips the heal leaf
        /// when needed. It returns a world point offset from the heart along the camera axes.
        /// </summary>
        Vector3 PlaceOnOwner(Camera cam, float full)
        {
            VoteCombatHeart heart = owner;
            Vector3 at = heart.transform.position;
            float perViewport = VoteCombatHudStyle.WorldPerViewport(cam, at);
            float aspect = Mathf.Max(0.01f, cam.aspect);
            Vector3 centre = cam.WorldToViewportPoint(at);
            Vector2 owned = new(heart.DrawnWorldSize.x / perViewport / aspect,
                heart.DrawnWorldSize.y / perViewport);
            Vector2 box = new(this.box.x * full / UnitsPerWorld / perViewport / aspect,
                this.box.y * full / UnitsPerWorld / perViewport);

            bool dying = IsDying(heart);

            // Viewport rise of the pop. A dying heart's pop does not rise.
            float rise = dying ? 0f : RiseHeartShare * owned.y;

            // The heart faces away from its character. With no character, a point Side away from
            // the heart stands in. For example, Side 0.3 gives centre.x − facingCentre = 0.3, so
            // heading is +1.
            float facingCentre = heart.Owner != null
                ? cam.WorldToViewportPoint(heart.Owner.transform.position).x
                : centre.x - heart.Side;
            // When the heart sits on its character's x (within 0.0001), the sign of Side decides
            // the heading, and zero counts as +1.
            float heading = Mathf.Abs(centre.x - facingCentre) > 0.0001f
                ? Mathf.Sign(centre.x - facingCentre)
                : (heart.Side >= 0f ? 1f : -1f);

            bool sideBeside = Style == StageFloatStyle.Heal || Style == StageFloatStyle.Gold;
            // Turns canvas units at this scale into a viewport-height fraction. Gold uses it for
            // the burst reach.
            float ownedHalfWorld = full / UnitsPerWorld / perViewport;
            float goldAnchor = Style == StageFloatStyle.Gold
                    ? (heading < 0 ? GoldBurstRight : -GoldBurstLeft) * ownedHalfWorld / aspect
                    : box.x * 0.5f;
            // Heal and Gold seats sit fully beside the heart plus a gap. Other styles overlap the
            // heart by 26% of its width. For example, a heart 0.05 wide with a box 0.08 wide gives
            // 0.025 + 0.04 − 0.013 = 0.052.
            float beside = sideBeside
                ? owned.x * 0.5f + goldAnchor + (Style == StageFloatStyle.Gold ? GoldGap : ApartGap) / aspect
                : owned.x * 0.5f + box.x * 0.5f - OwnerOverlap * owned.x;
            // Height of a seat directly above the heart, overlapping it by 22% of heart height.
            float above = owned.y * 0.5f + box.y * 0.5f - HardShadowAlpha * owned.y;

            // Clearance for Heal and Gold seats above or below the heart, leaving a gap of 10% of
            // heart height.
            float close = owned.y * 0.5f + box.y * 0.5f + SettleSeconds * owned.y;
            // Each seat is paired with a base cost. Later entries start more expensive, so earlier
            // seats win unless they are crowded.
            List<(Vector2 point, float from)> seats = new();

            // Pops on one heart stack rather than scatter.
            VoteCombatHudPop companion = null;
            // Keeps the last matching pop in live order, which is the most recently spawned
            // visible pop on this heart.
            foreach (VoteCombatHudPop other in live)
            {
                if (other != null && other != this && other.owner == heart
                    && other.isActiveAndEnabled && other.group.alpha > 0.05f)
                {
                    companion = other;
                }
            }

            if (companion != null)
            {
                // Reads above the one already in that place.
                Rect below = companion.ViewportRect(cam);
                // This is the only seat in this branch, so it is chosen whatever its score. The
                // scoring below still runs but cannot change the result.
                seats.Add((new Vector2(below.center.x, below.yMax + box.y * 0.5f + ApartGap), 0f));
                delay = StaggerSeconds;
            }
            else if (dying)
            {
                // Dying seats sit above the heart, mostly on the heading side. Base costs run 0,
                // 0.1, 0.15, 0.3 and 0.35.
                seats.Add((new Vector2(centre.x + heading * PopInSeconds * owned.x, centre.y + MaxClearShare * owned.y), 0f));
                seats.Add((new Vector2(centre.x + heading * 0.5f * owned.x, centre.y + MaxClearShare * owned.y), SettleSeconds));
                seats.Add((new Vector2(centre.x + heading * FadeSeconds * owned.x, centre.y + 1.0799999f * owned.y), 0.15f));
                seats.Add((new Vector2(centre.x - heading * 0.5f * owned.x, centre.y + DyingUp * owned.y), FadeSeconds));
                seats.Add((new Vector2(centre.x + heading * MaxClearShare * owned.x, centre.y + FadeSeconds * owned.y), 0.35f));
            }
            else if (sideBeside)
            {
                // Side seats for Heal and Gold, starting level with the heart on the heading side.
                // The seat on the far side costs the most, at 0.4.
                seats.Add((new Vector2(centre.x + heading * beside, centre.y), 0f));
                seats.Add((new Vector2(centre.x + heading * beside, centre.y + 0.2f * owned.y), 0.05f));
                seats.Add((new Vector2(centre.x + heading * FadeSeconds * owned.x, centre.y + close), 0.12f));
                seats.Add((new Vector2(centre.x + heading * beside, centre.y - FadeSeconds * owned.y), 0.16f));
                seats.Add((new Vector2(centre.x + heading * FadeSeconds * owned.x, centre.y - close), FadeSeconds));
                seats.Add((new Vector2(centre.x - heading * beside, centre.y), RiseHeartShare));
            }
            else
            {
                // Ordinary seats start just above level on the heading side, then try above the
                // heart, lower down, and the opposite side.
                seats.Add((new Vector2(centre.x + heading * beside, centre.y + SettleSeconds * owned.y), 0f));
                seats.Add((new Vector2(centre.x + heading * 0.28f * owned.x, centre.y + above), 0.06f));
                seats.Add((new Vector2(centre.x, centre.y + above), SettleSeconds));
                seats.Add((new Vector2(centre.x + heading * beside, centre.y - 0.28f * owned.y), 0.14f));
                seats.Add((new Vector2(centre.x - heading * 0.28f * owned.x, centre.y + above), 0.18f));
                seats.Add((new Vector2(centre.x - heading * beside, centre.y + SettleSeconds * owned.y), FadeSeconds));
                seats.Add((new Vector2(centre.x + heading * 0.55f * owned.x, centre.y + above + 0.15f * owned.y), 0.2f));
                seats.Add((new Vector2(centre.x - heading * beside, centre.y - 0.28f * owned.y), 0.35f));
                seats.Add((new Vector2(centre.x, centre.y - MaxClearShare * above), RiseHeartShare));
            }

            // Every other visible heart.
            List<(Rect rect, Vector2 centre)> hearts = new();
            // Other visible hearts from the last layout pass, each kept with its rect and its
            // viewport centre.
            foreach (KeyValuePair<VoteCombatHeart, Rect> entry in VoteCombatHeartLayout.LastHeartRects)
            {
                if (entry.Key == null || entry.Key == heart || entry.Key.Alpha <= 0f)
                {
                    continue;
                }

                Vector3 theirs = cam.WorldToViewportPoint(entry.Key.transform.position);
                hearts.Add((entry.Value, new Vector2(theirs.x, theirs.y)));
            }

            // The owner's own face is kept apart; other faces are kept out with a margin.
            GridCharacterVisual visual = heart.Owner;
            List<Rect> faces = new();
            Rect ownFace = default;
            bool found = false;
            // Any face rect that belongs to this character is kept as ownFace. All other faces are
            // grown by FaceKeepOut.
            foreach ((GridCharacterVisual visual, Rect rect) entry in VoteCombatHeartLayout.LastOwnedFaceRects)
            {
                if (entry.visual == visual)
                {
                    ownFace = entry.rect;
                    found = true;
                }
                else
                {
                    faces.Add(StageRects.Grow(entry.rect, FaceKeepOut));
                }
            }

            List<Rect> bodies = new();
            List<Rect> heads = new();
            Rect ownerBody = default;
            bool ownerInBounds = false;
            Vector2 neighbourBody = new(float.NaN, float.NaN);
            float nearestBody = float.MaxValue;
            foreach ((GridCharacterVisual visual, Rect rect) entry in VoteCombatHeartLayout.LastOwnedBodyRects)
            {
                // A fatal pop may ride the sprite it announces, so the owner's head is no wall then.
                if (entry.visual != visual || !dying)
                {
                    // Every head band is a 60-weight wall, apart from the owner's own when the
                    // heart is dying.
                    heads.Add(HeadBand(entry.rect));
                }

                if (entry.visual == visual)
                {
                    ownerBody = entry.rect;
                    ownerInBounds = true;
                }
                else
                {
                    bodies.Add(entry.rect);

                    // Distance is measured with x multiplied by aspect, so it is isotropic. Only
                    // the nearest other body is remembered, and only for the dying lean check.
                    float distance = Vector2.Distance(
                        new Vector2(entry.rect.center.x * aspect, entry.rect.center.y),
                        new Vector2(centre.x * aspect, centre.y));
                    if (distance < nearestBody)
                    {
                        nearestBody = distance;
                        neighbourBody = entry.rect.center;
                    }
                }
            }

            List<Rect> lineupBodies = new();
            // The owner's face is a 6-weight obstacle, except for a dying heart, whose pop may sit
            // on it.
            if (found && !dying)
            {
                lineupBodies.Add(ownFace);
            }

            lineupBodies.AddRange(VoteCombatHeartLayout.LastFollowerRects);
            lineupBodies.AddRange(VoteCombatHeartLayout.LastObstacleRects);

            // Registered artwork is still in bounds, or a pop seats itself on top of it.
            obstacles.RemoveAll(o => o == null);
            foreach (RectTransform obstacle in obstacles)
            {
                if (!obstacle.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (VoteCombatBarCover.TryDrawnViewportRect(obstacle, cam, out Rect fair))
                {
                    lineupBodies.Add(fair);
                }
            }

            // Pops of other hearts that are still visible.
            List<Rect> popped = new();
            // Visible pops of other hearts and unowned pops, padded by ApartGap. Pops on this
            // heart are excluded because the companion seat already handles them.
            foreach (VoteCombatHudPop other in live)
            {
                if (other == null || other == this || other.owner == heart
                    || !other.isActiveAndEnabled || other.group.alpha <= 0.05f)
                {
                    continue;
                }

                Rect there = other.ViewportRect(cam);
                popped.Add(new Rect(there.x - ApartGap, there.y - ApartGap,
                    there.width + ApartGap * 2f, there.height + ApartGap * 2f));
            }

            Vector2 chosen = seats[0].point;
            float best = float.MaxValue;
            // Heart width with a floor, so distances can be expressed in heart widths without
            // dividing by zero.
            float across = Mathf.Max(0.0001f, owned.x);
            foreach ((Vector2 point, float from) seat in seats)
            {
                Vector2 anchor = seat.point;

                // Each seat is scored together with the rise that follows it.
                Rect seated = new(anchor.x - box.x * 0.5f, anchor.y - box.y * 0.5f, box.x, box.y);
                // The rect extends upward by the rise, so a seat is charged for anything it will
                // pass over while rising.
                Rect drifted = new(seated.x, seated.y, seated.width, seated.height + rise);
                float area = Mathf.Max(0.000001f, drifted.width * drifted.height);
                float cost = seat.from;
                float facing = float.MaxValue;
                foreach ((Rect rect, Vector2 point) in hearts)
                {
                    // Overlap is divided by the pop's area, so every penalty is weight × fraction
                    // covered. A 25% overlap with a grown heart costs 2.5.
                    cost += 10f * StageRects.Overlap(drifted, StageRects.Grow(rect, ApartGap)) / area;

                    Vector2 measured = new(point.x * aspect, point.y);
                    Vector2 met = new(anchor.x * aspect, anchor.y);
                    float reading = Vector2.Distance(met, measured) / (across * aspect);
                    // A seat within 1.2 heart widths of another heart's centre pays in proportion
                    // to how close it is. At 0.7 widths it pays 2 × 0.5 = 1.0.
                    if (reading < 1.2f)
                    {
                        cost += 2f * (1.2f - reading);
                    }

                    facing = Mathf.Min(facing, reading);
                }

                // A seat must stay nearer its own heart than any other heart.
                float nearestPip = Vector2.Distance(
                    new Vector2(anchor.x * aspect, anchor.y),
                    new Vector2(centre.x * aspect, centre.y)) / (across * aspect);
                // For example, if the nearest other heart is 2 widths away and this heart is 1.4
                // widths away, the seat pays 3 × (1.4 − 1.0) = 1.2.
                if (facing < float.MaxValue && nearestPip > 0.5f * facing)
                {
                    cost += 3f * (nearestPip - 0.5f * facing);
                }

                foreach (Rect card in lineupBodies)
                {
                    // Weights are 6 for lineup artwork, 60 for faces and head bands, 3 for other
                    // bodies, and 8 for other pops.
                    cost += 6f * StageRects.Overlap(drifted, card) / area;
                }

                foreach (Rect occupied in faces)
                {
                    cost += 60f * StageRects.Overlap(drifted, occupied) / area;
                }

                foreach (Rect occupied in heads)
                {
                    cost += 60f * StageRects.Overlap(drifted, occupied) / area;
                }

                foreach (Rect occupied in bodies)
                {
                    cost += 3f * StageRects.Overlap(drifted, occupied) / area;
                }

                if (ownerInBounds && !dying)
                {
                    // Only the seated rect counts here, without the rise. Up to 15% cover of the
                    // owner's body is free. At 35% cover the seat pays 1.5 × 0.2 = 0.3.
                    cost += 1.5f * Mathf.Max(0f,
                        StageRects.Overlap(seated, ownerBody) / Mathf.Max(0.000001f, seated.width * seated.height) - 0.15f);
                }

                // A fatal pop should not lean toward the nearest neighbour's body.
                if (dying && !float.IsNaN(neighbourBody.x)
                    && Mathf.Sign(anchor.x - centre.x) == Mathf.Sign(neighbourBody.x - centre.x)
                    && Mathf.Abs(anchor.x - centre.x) > SettleSeconds * owned.x)
                {
                    // Applies only when the seat leans more than 10% of a heart width toward the
                    // nearest neighbour's side.
                    cost += 1f;
                }

                foreach (Rect other in popped)
                {
                    cost += 8f * StageRects.Overlap(drifted, other) / area;
                }

                // A flat 4 for any part of the risen rect that falls within 1% of the left or
                // right edge or 3% of the top or bottom.
                if (drifted.xMin < 0.01f || drifted.xMax > 0.99f
                    || drifted.yMin < 0.03f || drifted.yMax > 0.97f)
                {
                    cost += 4f;
                }

                // The 0.0001 margin means a near tie keeps the earlier, lower-order seat.
                if (cost < best - 0.0001f)
                {
                    best = cost;
                    chosen = anchor;
                }
            }

            // It rises in the camera's own up, not the world's.
            drift = cam.transform.up * (rise * perViewport);

            // The leaf is a left-facing sprite, so a seat to the right mirrors it.
            if (Style == StageFloatStyle.Heal && chosen.x > centre.x)
            {
                // Runs after Build, so the leaf, its shadow and the label already exist.
                MirrorLeaf();
            }

            // Viewport offsets become world offsets along the camera's right and up axes. The x
            // offset is multiplied by aspect to undo the earlier division. The pop is also pulled
            // 0.05 units toward the camera.
            return at
                + cam.transform.right * ((chosen.x - centre.x) * aspect * perViewport)
                + cam.transform.up * ((chosen.y - centre.y) * perViewport)
                - cam.transform.forward * 0.05f;
        }

        // Moves a blocked ribbon off hearts, heads and raised shields, trying a fixed
        // ladder of offsets measured in plaque sizes.
        Vector3 ClearOfHearts(Camera cam, Vector3 centre, float full)
        {
            // Same viewport conversion as PlaceOnOwner, but centred on the unowned origin.
            float perViewport = VoteCombatHudStyle.WorldPerViewport(cam, centre);
            float aspect = Mathf.Max(0.01f, cam.aspect);
            Vector3 where = cam.WorldToViewportPoint(centre);
            Vector2 size = new(box.x * full / UnitsPerWorld / perViewport / aspect,
                box.y * full / UnitsPerWorld / perViewport);

            List<Rect> blockers = new();
            foreach (KeyValuePair<VoteCombatHeart, Rect> entry in VoteCombatHeartLayout.LastHeartRects)
            {
                if (entry.Key != null && entry.Key.Alpha > 0f)
                {
                    blockers.Add(StageRects.Grow(entry.Value, ApartGap));
                }
            }

            // Unowned faces plus the top 35% of every owned body, all grown by ApartGap, at weight
            // 12.
            List<Rect> faces = new(VoteCombatHeartLayout.LastFaceRects);
            foreach ((GridCharacterVisual visual, Rect rect) entry in VoteCombatHeartLayout.LastOwnedBodyRects)
            {
                Rect body = entry.rect;
                faces.Add(StageRects.Grow(new Rect(body.x, body.yMax - 0.35f * body.height,
                    body.width, 0.35f * body.height), ApartGap));
            }

            foreach (Transform shield in VoteCombatHudFx.RaisedShields)
            {
                // Only raised shields that are active and have a drawn rect block the ribbon,
                // grown by ShieldKeepOut.
                if (shield is RectTransform raised && shield.gameObject.activeInHierarchy
                    && VoteCombatBarCover.TryDrawnViewportRect(raised, cam, out Rect drawn))
                {
                    blockers.Add(StageRects.Grow(drawn, ShieldKeepOut));
                }
            }

            (float across, float up)[] steps =
            {
                (0f, 0f), (0f, 0.4f), (-0.25f, 0f), (0.25f, 0f), (-0.25f, 0.4f), (0.25f, 0.4f),
                (0f, 0.8f), (0f, -0.35f), (-0.45f, 0.2f), (0.45f, 0.2f), (0f, 1.2f),
                (-0.3f, 0.8f), (0.3f, 0.8f), (-0.3f, 1.2f), (0.3f, 1.2f), (0f, 1.6f),
            };

            // The first step, with no offset, wins whenever nothing beats it.
            Vector2 offset = Vector2.zero;
            float best = float.MaxValue;
            foreach ((float across, float up) step in steps)
            {
                Vector2 anchor = new(where.x + step.across * size.x, where.y + step.up * size.y);
                Rect seated = new(anchor.x - size.x * 0.5f, anchor.y - size.y * 0.5f, size.x, size.y);
                float area = Mathf.Max(0.000001f, seated.width * seated.height);
                // Moving away costs more the further it goes. For example, step (0.25, 0.4) starts
                // at 0.075 + 0.1 = 0.175 before any overlap.
                float cost = 0.3f * Mathf.Abs(step.across) + 0.25f * Mathf.Abs(step.up);
                foreach (Rect blocker in blockers)
                {
                    // Blockers weigh 10 and faces 12, both per fraction of the ribbon covered,
                    // plus 4 near the edges.
                    cost += 10f * StageRects.Overlap(seated, blocker) / area;
                }

                foreach (Rect face in faces)
                {
                    cost += 12f * StageRects.Overlap(seated, face) / area;
                }

                if (seated.xMin < 0.01f || seated.xMax > 0.99f
                    || seated.yMin < 0.03f || seated.yMax > 0.97f)
                {
                    cost += 4f;
                }

                if (cost < best - 0.0001f)
                {
                    best = cost;
                    offset = new Vector2(step.across * size.x, step.up * size.y);
                }
            }

            // The offset was measured in viewport fractions and is applied in world units along
            // the camera axes.
            return centre
                + cam.transform.right * (offset.x * aspect * perViewport)
                + cam.transform.up * (offset.y * perViewport);
        }

        /// <summary>
        /// Shared head rect: the top 45% of a body, grown by HeadBandAir. A body 0.2 tall gets a
        /// band 0.09 tall ending at its top.
        /// </summary>
        public static Rect HeadBand(Rect body)
            => StageRects.Grow(new Rect(body.x, body.yMax - HeadBandShare * body.height,
                body.width, HeadBandShare * body.height), HeadBandAir);

        // Lifts an unowned pop above any visible pop it overlaps, then nudges it sideways.
        Vector3 Clear(Camera cam, Vector3 centre, float full, float height)
        {
            // Without a camera there is nothing to measure against, so the pop keeps its origin.
            if (cam == null)
            {
                return centre;
            }

            float perViewport = VoteCombatHudStyle.WorldPerViewport(cam, centre);
            Vector2 size = new(box.x * full / UnitsPerWorld / perViewport / Mathf.Max(0.01f, cam.aspect),
                box.y * full / UnitsPerWorld / perViewport);
            Vector3 where = cam.WorldToViewportPoint(centre);
            Rect plate = new(where.x - size.x * 0.5f, where.y - size.y * 0.5f, size.x, size.y);

            List<Rect> others = new();
            foreach (VoteCombatHudPop other in live)
            {
                // Every visible live pop, owned or not, counts as something to clear.
                if (other == null || !other.isActiveAndEnabled || other.group.alpha <= 0.05f)
                {
                    continue;
                }

                Rect there = other.ViewportRect(cam);
                others.Add(new Rect(there.x - PopAir, there.y - PopAir,
                    there.width + PopAir * 2f, there.height + PopAir * 2f));
            }

            float lift = 0f;
            int hits = 0;
            foreach (Rect other in others)
            {
                // lift becomes the largest rise needed to put this plate's bottom on top of any
                // rect it overlaps.
                if (plate.Overlaps(other))
                {
                    hits++;
                    lift = Mathf.Max(lift, other.yMax - plate.yMin);
                }
            }

            if (hits == 0)
            {
                return centre;
            }

            // Each overlap delays entry by 0.12 s and raises the canvas sorting order by one, so
            // the newer pop draws over the ones it crowds.
            delay = StaggerSeconds * hits;
            GetComponent<Canvas>().sortingOrder += hits;
            // For example, a needed lift of 0.1 on a plate 0.05 tall is capped at 0.045, so some
            // overlap may remain for the sideways step.
            float up = Mathf.Min(lift, MaxClearShare * size.y);
            plate.y += up;

            float aside = 0f;
            foreach (Rect other in others)
            {
                if (plate.Overlaps(other))
                {
                    // Pushes away from each remaining overlap's centre. The largest push by
                    // magnitude wins, and it is then limited to 0.8 plate widths.
                    float push = plate.center.x >= other.center.x
                        ? other.xMax - plate.xMin
                        : -(plate.xMax - other.xMin);
                    if (Mathf.Abs(push) > Mathf.Abs(aside))
                    {
                        aside = push;
                    }
                }
            }

            aside = Mathf.Clamp(aside, -0.8f * size.x, 0.8f * size.x);
            return centre
                + cam.transform.up * (up * perViewport)
                + cam.transform.right * (aside * perViewport * cam.aspect);
        }

        // Moves the pop below or above the given dice rect, away from bodies and hearts.
        public void StandByDice(Camera cam, Rect dice)
        {
            if (cam == null)
            {
                return;
            }

            // The pop's current settled viewport rect. Its size is kept, and only its centre
            // moves.
            Rect own = ViewportRect(cam);
            // Seats are tried in order: below the dice, above it, then further below, each
            // separated from the dice by a gap.
            Vector2[] seats =
            {
                new(dice.center.x, dice.yMin - 0.0375f - own.height * 0.5f),
                new(dice.center.x, dice.yMax + 0.0375f + own.height * 0.5f),
                new(dice.center.x, dice.yMin - 0.075f - own.height * 0.5f),
            };

            List<Rect> blockers = new();
            foreach ((GridCharacterVisual visual, Rect rect) entry in VoteCombatHeartLayout.LastOwnedBodyRects)
            {
                blockers.Add(StageRects.Grow(entry.rect, ApartGap));
            }

            foreach (KeyValuePair<VoteCombatHeart, Rect> entry in VoteCombatHeartLayout.LastHeartRects)
            {
                if (entry.Key != null && entry.Key.Alpha > 0f)
                {
                    blockers.Add(StageRects.Grow(entry.Value, ApartGap));
                }
            }

            Vector2 chosen = own.center;
            float best = float.MaxValue;
            for (int i = 0; i < seats.Length; i++)
            {
                Rect seated = new(seats[i].x - own.width * 0.5f, seats[i].y - own.height * 0.5f,
                    own.width, own.height);
                float area = Mathf.Max(0.000001f, seated.width * seated.height);
                // Later seats start 0.05 dearer, so the first seat wins ties and the order
                // matters.
                float cost = 0.05f * i;
                foreach (Rect blocker in blockers)
                {
                    cost += 4f * StageRects.Overlap(seated, blocker) / area;
                }

                if (seated.yMin < 0.04f || seated.yMax > 0.96f
                    || seated.xMin < 0.01f || seated.xMax > 0.99f)
                {
                    cost += 3f;
                }

                if (cost < best - 0.0001f)
                {
                    best = cost;
                    chosen = seats[i];
                }
            }

            // Only the transform moves. ownerOffset is not changed, and LateUpdate rebuilds an
            // owned pop's position from it every frame.
            float perViewport = VoteCombatHudStyle.WorldPerViewport(cam, transform.position);
            Vector2 move = chosen - own.center;
            transform.position += cam.transform.right * (move.x * cam.aspect * perViewport)
                + cam.transform.up * (move.y * perViewport);
        }

        // Points the ribbon's tail at the nearest raised shield below it, preferring the
        // shield that blocked.
        void AimShoutTail(Camera cam, float full)
        {
            if (shoutTail == null)
            {
                return;
            }

            // Measured at an explicit scale, because settledScale is not yet assigned when Spawn
            // calls this method.
            Rect card = ViewportRectAt(cam, full / UnitsPerWorld);
            Rect best = default;
            float nearest = float.MaxValue;
            Vector2 below = new(card.center.x, card.yMin);
            Transform blocked = VoteCombatStageFloats.BlockedShield;

            foreach (Transform shielded in VoteCombatHudFx.RaisedShields)
            {
                if (shielded is RectTransform shield && shielded.gameObject.activeInHierarchy
                    && VoteCombatBarCover.TryDrawnViewportRect(shield, cam, out Rect drawn))
                {
                    // Aspect-corrected distance from the bottom centre of the ribbon to each
                    // shield.
                    float distance = Vector2.Distance(new Vector2(below.x * cam.aspect, below.y),
                        new Vector2(drawn.center.x * cam.aspect, drawn.center.y));

                    // A shield whose centre is not below the ribbon's bottom edge pays 10 extra.
                    if (drawn.center.y > card.yMin)
                    {
                        distance += 10f;
                    }

                    if (blocked != null && shielded == blocked)
                    {
                        // A distance of −1 means the shield that blocked beats every other
                        // drawable shield.
                        distance = -1f;
                    }

                    if (distance < nearest)
                    {
                        nearest = distance;
                        best = drawn;
                    }
                }
            }

            // No drawable shield, or the best one not below the ribbon, leaves the tail hidden.
            if (nearest == float.MaxValue || best.center.y > card.yMin)
            {
                return;
            }

            float aspect = Mathf.Max(0.01f, cam.aspect);

            // Shield rect plus keep-out, with x divided by aspect so the margin is equal in both
            // directions on screen.
            Rect ward = new(best.x - ShieldKeepOut / aspect, best.y - ShieldKeepOut,
                best.width + 2f * ShieldKeepOut / aspect, best.height + 2f * ShieldKeepOut);

            // The mouth x stays within the middle 44% of the ribbon width (28% in from each edge).
            float mouthX = Mathf.Clamp(Mathf.Clamp(ward.center.x, ward.xMin, ward.xMax),
                card.xMin + 0.28f * card.width, card.xMax - 0.28f * card.width);
            Vector2 mouth = new(mouthX, card.yMin + 0.045f * card.height);
            // Nearest point of the padded shield to the mouth. The tail points there.
            Vector2 target = new(Mathf.Clamp(mouth.x, ward.xMin, ward.xMax),
                Mathf.Clamp(mouth.y, ward.yMin, ward.yMax));
            Vector2 reach = new((target.x - mouth.x) * aspect, target.y - mouth.y);

            // Canvas units per viewport height at the given scale. It converts viewport lengths
            // back into sheet sizes.
            float unitsPerViewport = VoteCombatHudStyle.WorldPerViewport(cam, transform.position)
                / (full / UnitsPerWorld);
            float length = reach.magnitude * unitsPerViewport;
            float plaque = box.y;
            // Tail length is limited to 0.8–3.2 plaque heights. For a ribbon 48 tall that is about
            // 39–155 units.
            length = Mathf.Clamp(length, 0.8f * plaque, 3.2f * plaque);
            float angle = Mathf.Atan2(reach.y, reach.x) * Mathf.Rad2Deg;

            // Brings the ribbon's 5° tilt into the −180 to 180 range.
            float tilt = transform.localEulerAngles.z;
            if (tilt > 180f)
            {
                tilt -= 360f;
            }

            // Unrotates the mouth offset by the tilt, so the anchored position inside the tilted
            // canvas lands on the mouth on screen.
            Vector2 local = (Vector2)(Quaternion.Euler(0f, 0f, -tilt) * new Vector3(
                (mouth.x - card.center.x) * aspect * unitsPerViewport,
                (mouth.y - card.center.y) * unitsPerViewport, 0f));

            RectTransform sheet = shoutTail.rectTransform;
            sheet.anchoredPosition = local;
            // The pivot sits at 0.886 of the height, so the part below the pivot, 0.886 × height,
            // equals the wanted length.
            sheet.sizeDelta = new Vector2(TailMouthShare * box.x / TailArtMouthShare, length / 0.886f);
            // DeltaAngle(-90, angle) is how far the reach turns from straight down. Tilt is
            // subtracted, and the result is limited to ±24°. Reaching straight down gives −5°.
            sheet.localRotation = Quaternion.Euler(0f, 0f,
                Mathf.Clamp(Mathf.DeltaAngle(-90f, angle) - tilt, -24f, 24f));
            shoutTail.gameObject.SetActive(true);
        }

        Rect ViewportRectAt(Camera cam, float scale)
        {
            Vector3 at = cam.WorldToViewportPoint(transform.position);
            float perViewport = VoteCombatHudStyle.WorldPerViewport(cam, transform.position);
            float width = box.x * scale / perViewport / Mathf.Max(0.01f, cam.aspect);
            float height = box.y * scale / perViewport;
            return new Rect(at.x - width * 0.5f, at.y - height * 0.5f, width, height);
        }

        public Rect ViewportRect(Camera cam)
        {
            RectTransform rect = (RectTransform)transform;
            // Before settledScale is set, the transform's current lossy scale is used.
            float scale = settledScale > 0f ? settledScale : rect.lossyScale.x;
            Vector3 at = cam.WorldToViewportPoint(rect.position);
            float perViewport = VoteCombatHudStyle.WorldPerViewport(cam, rect.position);
            float width = box.x * scale / perViewport / Mathf.Max(0.01f, cam.aspect);
            float height = box.y * scale / perViewport;
            return new Rect(at.x - width * 0.5f, at.y - height * 0.5f, width, height);
        }

        void OnDestroy()
        {
            // Keeps the shared list free of this pop once Unity destroys it.
            live.Remove(this);
        }

        void LateUpdate()
        {
            if (owner == null)
            {
                return;
            }

            // Only owned pops follow. The rise is drift scaled by riseT, on top of the heart's
            // current position.
            transform.position = owner.transform.position + ownerOffset + drift * riseT;
        }

        /// <summary>
        /// Each style creates its backing art and label, then sets numeralSize and box. The label
        /// text is set at the end for every style.
        /// </summary>
        void Build(VoteCombatUiKit kit, StageFloatStyle style, string text, Sprite icon)
        {
            RectTransform root = (RectTransform)transform;
            TMP_FontAsset font = VoteCombatHudStyle.NumeralFont(kit);
            switch (style)
            {
                case StageFloatStyle.Damage:
                    // Burst backing with a shadow. The label is limited to 70 units of width.
                    Backing("Burst", kit != null ? kit.HudBurst : null, Vector2.zero,
                        new Vector2(DicePlaqueHeight, DicePlaqueHeight));
                    numeralSize = 46f;
                    label = VoteCombatHudStyle.StrokedLabel("Label", root, font, numeralSize,
                        VoteCombatHudStyle.Cream, 0.34f, new Vector2(1.5f, -2.2f));
                    VoteCombatUiFactory.Place(label.Root, new Vector2(-1f, 1f), new Vector2(120f, 70f));
                    label.SetSpacing(-4f);
                    label.SetFitWidth(70f);
                    box = new Vector2(DicePlaqueHeight, DicePlaqueHeight);
                    break;

                case StageFloatStyle.Heal:
                    // Leaf backing with its label offset. MirrorLeaf can flip both later.
                    Backing("Leaf", kit != null ? kit.HudBurstHeal : null, Vector2.zero, HealLeafUnits);
                    numeralSize = 40f;
                    label = VoteCombatHudStyle.StrokedLabel("Label", root, font, numeralSize,
                        VoteCombatHudStyle.Cream, 0.34f, new Vector2(1.4f, -2f));
                    VoteCombatUiFactory.Place(label.Root, HealLabelAt, new Vector2(100f, 60f));
                    label.SetSpacing(-4f);
                    label.SetFitWidth(58f);
                    box = HealLeafUnits;
                    break;

                case StageFloatStyle.Gold:
                {
                    // The burst sits 10 units right. The coin is drawn only when the kit has one.
                    // The ink label has its stroke and shadow hidden.
                    Backing("Burst", kit != null ? kit.HudBurstGold : null, new Vector2(10f, 0f),
                        new Vector2(DicePlaqueHeight, DicePlaqueHeight));
                    Sprite coin = kit != null ? kit.HudCoin : null;
                    if (coin != null)
                    {
                        Backing("Coin", coin, new Vector2(-34f, -14f), new Vector2(PlaqueCapUnits, PlaqueCapUnits));
                    }

                    numeralSize = PlaqueCapUnits;
                    label = VoteCombatHudStyle.StrokedLabel("Label", root, font, numeralSize,
                        VoteCombatHudStyle.Ink, 0f, new Vector2(1.4f, -2f));
                    label.Stroke.gameObject.SetActive(false);
                    label.Shadow.gameObject.SetActive(false);
                    VoteCombatUiFactory.Place(label.Root, new Vector2(12f, 2f), new Vector2(110f, DiceIconUnits));
                    label.SetSpacing(-4f);
                    label.SetFitWidth(60f);
                    box = new Vector2(104f, DicePlaqueHeight);
                    break;
                }

                case StageFloatStyle.DiceTotal:
                {
                    // Label width is at least 0.9 × 58 = 52.2. For example, with one die and a
                    // narrow number, inner = 70 + 52.2 = 122.2 and the plaque is 219.2 by 84.
                    numeralSize = 58f;
                    label = VoteCombatHudStyle.StrokedLabel("Label", root, font, numeralSize,
                        VoteCombatHudStyle.Ink, 0f, new Vector2(1.9f, -2.1f));
                    label.Stroke.gameObject.SetActive(false);
                    label.Shadow.gameObject.SetActive(false);
                    label.SetSpacing(-4f);
                    label.SetText(text);
                    float width = Mathf.Max(numeralSize * 0.9f, label.Face.GetPreferredValues(text).x);
                    float pad = 38.5f;
                    float inner = (icon == null ? 0f : secondIcon != null ? 105.2f : 70f) + width;
                    Vector2 plaque = new(inner + 2f * (pad + 10f), DicePlaqueHeight);
                    // The backing is made after the label, so it is moved to the back, and its
                    // shadow goes behind it.
                    Image backing = Backing("Plaque", kit != null ? kit.HudPlaque : null, Vector2.zero,
                        plaque, true, PlaqueArtHeight / DicePlaqueHeight);
                    if (backing != null)
                    {
                        backing.transform.SetAsFirstSibling();
                        if (lastShadow != null)
                        {
                            lastShadow.transform.SetAsFirstSibling();
                        }
                    }

                    float left = -inner * 0.5f;
                    if (icon != null && secondIcon != null)
                    {
                        // When two dice were summed, the second die is drawn first, smaller and
                        // offset, so the first die overlaps it.
                        Backing("Die2", secondIcon, new Vector2(left + 67.2f, 5f), new Vector2(53.76f, 53.76f), false);
                        Backing("Die", icon, new Vector2(left + 32f, -1f), new Vector2(DiceIconUnits, DiceIconUnits), false);
                    }
                    else if (icon != null)
                    {
                        Backing("Die", icon, new Vector2(left + 32f, 1f), new Vector2(DiceIconUnits, DiceIconUnits), false);
                    }

                    label.Root.SetAsLastSibling();
                    // The label's right edge sits at the inner area's right edge, to the right of
                    // the dice.
                    VoteCombatUiFactory.Place(label.Root, new Vector2(inner * 0.5f - width * 0.5f, 2f),
                        new Vector2(width + 24f, 80f));
                    box = plaque;
                    break;
                }

                case StageFloatStyle.Blocked:
                {
                    numeralSize = 34f;
                    label = VoteCombatHudStyle.StrokedLabel("Label", root, font, numeralSize,
                        VoteCombatHudStyle.Red, 0.3f, new Vector2(1.2f, -1.8f));
                    label.SetText(text);
                    // The ribbon is at least 120 units wide for its text, plus 64, and keeps the
                    // art's 358:94 proportions. A 120-wide label gives a ribbon of 184 by about
                    // 48.3.
                    float width = Mathf.Max(120f, label.Face.GetPreferredValues(text).x);
                    Vector2 ribbon = new(width + 64f, (width + 64f) * 94f / 358f);
                    Image backing = Backing("Ribbon", kit != null ? kit.HudRibbonShout : null, Vector2.zero, ribbon);
                    // Kept now because lastShadow belongs to the ribbon's Backing call.
                    Image shadow = lastShadow;
                    if (kit != null && kit.HudRibbonTail != null && backing != null)
                    {
                        shoutTail = VoteCombatUiFactory.Image("Tail", root, kit.HudRibbonTail, 0f, false);
                        // A pivot near the top, so the tail rotates and stretches from its mouth.
                        shoutTail.rectTransform.pivot = new Vector2(0.5f, 0.886f);
                        shoutTail.gameObject.SetActive(false);
                    }

                    if (backing != null)
                    {
                        backing.transform.SetAsFirstSibling();
                        if (shadow != null)
                        {
                            shadow.transform.SetAsFirstSibling();
                        }
                    }

                    VoteCombatUiFactory.Place(label.Root, new Vector2(0f, 1f), new Vector2(width + 20f, 50f));
                    if (kit != null && kit.HudSparkle != null && backing != null)
                    {
                        VoteCombatHudFx.Star(root, kit.HudSparkle, new Vector2(ribbon.x * 0.46f, 10f), 30f, 12f);
                    }

                    label.Root.SetAsLastSibling();
                    box = ribbon;
                    // The 5° tilt that AimShoutTail undoes when it places the tail.
                    root.localRotation = Quaternion.Euler(0f, 0f, 5f);
                    break;
                }

                default:
                {
                    // Generic, Fizzled and any other style. The box is 24 units per character, up
                    // to 300, so "Miss" gives 96 by 48.
                    Color tint = style == StageFloatStyle.Fizzled ? VoteCombatHudStyle.Fizzle : VoteCombatHudStyle.Cream;
                    numeralSize = 34f;
                    label = VoteCombatHudStyle.StrokedLabel("Label", root, font, numeralSize,
                        tint, 0.36f, new Vector2(1.4f, -2f));
                    VoteCombatUiFactory.Place(label.Root, Vector2.zero, new Vector2(300f, 60f));
                    box = new Vector2(Mathf.Min(300f, 24f * text.Length), 48f);
                    break;
                }
            }

            label.SetText(text);
        }

        Image Backing(string name, Sprite sprite, Vector2 at, Vector2 size, bool shadow = true,
            float sliceMultiplier = 0f)
        {
            // Cleared first, so a missing sprite or a shadowless call never leaves an older shadow
            // behind.
            lastShadow = null;
            if (sprite == null)
            {
                return null;
            }

            RectTransform root = (RectTransform)transform;
            if (shadow)
            {
                // The shadow is created before the image, so it draws behind it. It is offset 1.4
                // right and 2.4 down, tinted ink.
                lastShadow = VoteCombatUiFactory.Image(name + "Shadow", root, sprite, sliceMultiplier, true);
                VoteCombatUiFactory.Place(lastShadow.rectTransform, at + HardShadowOffset, size);
                lastShadow.color = new Color(VoteCombatHudStyle.Ink.r, VoteCombatHudStyle.Ink.g,
                    VoteCombatHudStyle.Ink.b, HardShadowAlpha);
            }

            Image image = VoteCombatUiFactory.Image(name, root, sprite, sliceMultiplier, true);
            VoteCombatUiFactory.Place(image.rectTransform, at, size);
            return image;
        }

        void MirrorLeaf()
        {
            foreach (Transform child in transform)
            {
                // The leaf and its shadow are found by the names Backing gave them.
                if (child.name == "Leaf" || child.name == "LeafShadow")
                {
                    RectTransform leaf = (RectTransform)child;
                    leaf.localScale = new Vector3(-1f, 1f, 1f);
                    // The shadow gets 2 × 1.4 added back, so after the flip it still sits at +1.4,
                    // keeping the shadow below-right.
                    leaf.anchoredPosition = new Vector2(
                        -leaf.anchoredPosition.x + (child.name == "LeafShadow" ? 2f * HardShadowOffset.x : 0f),
                        leaf.anchoredPosition.y);
                }
            }

            if (label != null)
            {
                label.Root.anchoredPosition = new Vector2(-HealLabelAt.x, HealLabelAt.y);
            }
        }

        void Play(float scale, Vector3 rise)
        {
            Transform t = transform;
            Vector3 full = Vector3.one * scale;
            // A delayed pop is hidden at zero scale until its interval ends. Otherwise it starts
            // at 0.4×.
            t.localScale = delay > 0f ? Vector3.zero : full * 0.4f;
            // The tween is tagged with TweenId and linked to the pop's GameObject.
            Sequence sequence = DOTween.Sequence().SetId(TweenId).SetTarget(t).SetLink(gameObject);
            if (delay > 0f)
            {
                sequence.AppendInterval(delay);
                sequence.AppendCallback(() => t.localScale = full * 0.4f);
            }

            // Rise and fade are inserted at absolute times, so they are shifted by the delay.
            float start = delay;
            // Overshoots to 1.2× for holding styles and 1.3× for the rest, then settles to full
            // scale. With no delay this lasts 0–0.18 s.
            sequence.Append(t.DOScale(full * (Holds ? 1.2f : 1.3f), PopInSeconds).SetEase(Ease.OutQuad));
            sequence.Append(t.DOScale(full, SettleSeconds).SetEase(Ease.InOutQuad));
            if (Holds)
            {
                // Holding pops stay still for 1.3 s, then fade over 0.3 s, ending at 1.78 s with
                // no delay.
                sequence.AppendInterval(ShoutHoldSeconds);
                sequence.Append(DOTween.To(() => group.alpha, a => group.alpha = a, 0f, FadeSeconds));
            }
            else
            {
                if (owner != null)
                {
                    // Owned pops tween riseT, so LateUpdate can apply the rise relative to a
                    // moving heart.
                    sequence.Insert(start + 0.04f,
                        DOTween.To(() => riseT, v => riseT = v, 1f, RiseSeconds).SetEase(Ease.OutQuad));
                }
                else
                {
                    // Unowned pops tween toward a target fixed from the position they have when
                    // Play runs.
                    sequence.Insert(start + 0.04f, t.DOMove(t.position + rise, RiseSeconds).SetEase(Ease.OutQuad));
                }

                // Fading starts at 0.04 + 0.75 + 0.25 = 1.04 s after the delay and ends at 1.34 s.
                sequence.Insert(start + 0.04f + RiseSeconds + HoldSeconds,
                    DOTween.To(() => group.alpha, a => group.alpha = a, 0f, FadeSeconds));
            }

            sequence.OnComplete(() =>
            {
                // Unity's null check skips destruction when the pop has already been destroyed.
                if (this != null)
                {
                    Destroy(gameObject);
                }
            });
        }
    }
}
