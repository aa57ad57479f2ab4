/*
 * Runs a small chicken animation on a UI layer. ChickenFlock hatches chickens at random spots in a
 * ChickenYard and drops them from above the top edge under gravity. Each chicken then loops
 * through resting, walking, pecking, turning round and fluttering up, until Leave sends it running
 * off the nearer side. ChickenFlockView steps the flock every Update and copies each chicken's
 * position, scale, tilt and pose onto its own UI images, with sprites looked up in a ChickenSheet.
 * The view destroys itself once the flock reports HasLeft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Syretec
{
    public sealed class ChickenFlock
    {
        public ChickenFlock(int count, ChickenYard yard, System.Random random)
        {
            this.yard = yard;
            this.random = random;
            // The gravity is chosen so that a fall from rest at SkyLift takes FallSeconds, from h
            // = g·t²/2. For example, a SkyLift of 500 gives 2·500/0.49 ≈ 2041 units/s². Fall
            // integrates this per frame, so real landing times are only close to 0.7 s.
            gravity = 2f * yard.SkyLift / (FallSeconds * FallSeconds);
            // A count of zero or less still hatches one chicken. Sorting by descending lane puts
            // back-lane chickens first. The view creates images in this order, so front chickens
            // are later siblings and draw over those behind.
            chickens = Hatch(Math.Max(1, count)).OrderByDescending(chicken => chicken.Lane).ToArray();
        }

        /// <summary>
        /// The longest random wait before a chicken starts its drop.
        /// </summary>
        public const float DropSpreadSeconds = 1.2f;
        public const float FallSeconds = 0.7f;
        public const float LeaveSeconds = 0.5f;
        /// <summary>
        /// The lane of a lone chicken. ShadowScale also uses this value as the smallest shadow
        /// scale.
        /// </summary>
        public const float SoloLane = 0.3f;
        public const float MaxStepSeconds = 0.1f;

        /// <summary>
        /// About twelve flap frames a second.
        /// </summary>
        private const float FlapFrameSeconds = 0.083333336f;
        private const float PeckFrameSeconds = 0.07f;
        private const float StepSeconds = 0.2f;
        /// <summary>
        /// The vertical scale just after landing. Step eases it back to 1 at (1 − 0.78)/0.16 per
        /// second, so it recovers fully in 0.16 s.
        /// </summary>
        private const float LandSquash = 0.78f;
        private const float LandRecoverSeconds = 0.16f;
        private const float WaddleDegrees = 5f;

        // Authored in frame heights and yard widths, so the flock scales with the yard.
        private const float HopHeightShare = 0.07f;
        /// <summary>
        /// The peak of a flutter, in frame heights above where it starts.
        /// </summary>
        private const float FlutterHeightShare = 0.6f;
        /// <summary>
        /// Walk speed, in frame heights per second.
        /// </summary>
        private const float WalkSpeedShare = 1.1f;
        private const float MinWalkShare = 0.25f;
        /// <summary>
        /// A walk covers MinWalkShare to MaxWalkShare frame heights. Stand also reuses MaxWalkShare
        /// as the longest rest in seconds.
        /// </summary>
        private const float MaxWalkShare = 1.6f;
        /// <summary>
        /// Running speed while leaving, in yard widths per second.
        /// </summary>
        private const float RunSpeedWidthShare = 1.5f;

        /// <summary>
        /// One peck at PeckFrameSeconds per frame, so five frames last 0.35 s.
        /// </summary>
        private static readonly ChickenPose[] PeckFrames =
        {
            ChickenPose.PeckReach,
            ChickenPose.PeckDown,
            ChickenPose.PeckDown,
            ChickenPose.PeckReach,
            ChickenPose.Stand,
        };

        private readonly ChickenYard yard;
        private readonly System.Random random;
        private readonly Chicken[] chickens;
        private readonly float gravity;
        /// <summary>
        /// Seconds since Leave. It drives Opacity and the timeout in HasLeft.
        /// </summary>
        private float leaveClock;

        public IReadOnlyList<Chicken> Chickens => chickens;
        public ChickenYard Yard => yard;
        /// <summary>
        /// Gone chickens count as landed too, since only Dropping is tested.
        /// </summary>
        public bool HasLanded => chickens.All(chicken => chicken.Activity != ChickenActivity.Dropping);
        /// <summary>True once the flock has been told to leave; the view fades it out.</summary>
        public bool IsLeaving { get; private set; }

        /// <summary>The leave is done: its fade has run out or every chicken is gone.</summary>
        public bool HasLeft => IsLeaving
                               && (leaveClock >= LeaveSeconds
                                   || chickens.All(chicken => chicken.Activity == ChickenActivity.Gone));

        /// <summary>What the flock is painted at — 1 until the leave starts, then
        /// eased out over the leave.</summary>
        public float Opacity
        {
            get
            {
                if (!IsLeaving)
                {
                    return 1f;
                }

                // The elapsed share of the leave. For example, at 0.25 s the share is 0.5 and
                // opacity is 1 − 0.25 = 0.75. At 0.5 s or later opacity is 0.
                float remaining = Mathf.Clamp01(leaveClock / LeaveSeconds);
                return 1f - remaining * remaining;
            }
        }

        private IEnumerable<Chicken> Hatch(int count)
        {
            // A lone chicken stands at the centre in the three-quarter view and drops with no
            // delay.
            if (count == 1)
            {
                yield return Dropping(
                    new Chicken(yard.Centre, SoloLane, ChickenView.ThreeQuarter, RandomFacing()), 0f);
                yield break;
            }

            // A shuffled order of width slices, paired with lanes taken in rank order. Each lane
            // slice and each width slice is then used exactly once.
            var positions = Enumerable.Range(0, count).OrderBy(_ => random.Next()).ToArray();
            for (int rank = 0; rank < count; rank++)
            {
                // One per lane slice and one per width slice, each jittered
                // within its own so the flock spreads over both axes at once.
                float lane = (rank + Next01()) / count;
                // For example, with four chickens, rank 2 gets a lane in [0.5, 0.75). If
                // positions[2] is 1, its x falls 25–50% of the way from Left to Right.
                float x = Mathf.Lerp(yard.Left, yard.Right, (positions[rank] + Next01()) / count);
                var view = (ChickenView)(random.Next(2) == 0 ? ChickenView.Profile : ChickenView.ThreeQuarter);
                // Drop delays are spread over [0, DropSpreadSeconds).
                yield return Dropping(new Chicken(x, lane, view, RandomFacing()), Next01() * DropSpreadSeconds);
            }
        }

        /// <summary>
        /// Timer here is the wait before falling. Lift starts at SkyLift, so the chicken begins
        /// above the top edge.
        /// </summary>
        private Chicken Dropping(Chicken chicken, float delay)
        {
            chicken.Activity = ChickenActivity.Dropping;
            chicken.Timer = delay;
            chicken.Lift = yard.SkyLift;
            chicken.Pose = ChickenPose.Flap;
            return chicken;
        }

        /// <summary>Marks every chicken to run off the side it is nearest; chickens
        /// still dropping are gone at once.</summary>
        public void Leave()
        {
            // A repeat call returns early, so the leave clock and chicken states are not reset.
            if (IsLeaving)
            {
                return;
            }

            IsLeaving = true;
            foreach (Chicken chicken in chickens)
            {
                // This also removes chickens that are mid-fall. A fluttering chicken instead snaps
                // to the ground, because Lift is zeroed.
                if (chicken.Activity == ChickenActivity.Dropping)
                {
                    chicken.Activity = ChickenActivity.Gone;
                }
                else
                {
                    chicken.Activity = ChickenActivity.Leaving;
                    // A chicken exactly at the centre runs right.
                    chicken.Facing = chicken.X < yard.Centre ? -1 : 1;
                    chicken.Clock = 0f;
                    chicken.Lift = 0f;
                }
            }
        }

        /// <summary>Advances every chicken by one frame's worth of simulation,
        /// capped at <see cref="MaxStepSeconds"/> so a hitch does not make
        /// chickens lurch.</summary>
        public void Step(float deltaSeconds)
        {
            // Long frames are capped at 0.1 s. A zero or negative delta, as when paused, leaves
            // everything untouched.
            float dt = Mathf.Min(deltaSeconds, MaxStepSeconds);
            if (dt <= 0f)
            {
                return;
            }

            if (IsLeaving)
            {
                leaveClock += dt;
            }

            foreach (Chicken chicken in chickens)
            {
                Step(chicken, dt);
                // Landing squash recovers here for every activity. It starts in the same step that
                // Fall sets it.
                chicken.Squash = Mathf.MoveTowards(chicken.Squash, 1f, dt * (1f - LandSquash) / LandRecoverSeconds);
                // Computed after the step so the shadow matches this frame's lift.
                chicken.ShadowScale = ShadowScale(chicken);
            }
        }

        private void Step(Chicken chicken, float dt)
        {
            // Gone has no case, so a gone chicken stays frozen.
            switch (chicken.Activity)
            {
                case ChickenActivity.Dropping:
                    // The step that runs the delay past zero does not fall yet, and the overrun is
                    // dropped. Falling begins on the next step.
                    if (chicken.Timer > 0f)
                    {
                        chicken.Timer -= dt;
                        break;
                    }

                    Fall(chicken, dt);
                    break;

                // Fluttering reuses Fall, starting from the upward VelocityY that Decide set.
                case ChickenActivity.Fluttering:
                    Fall(chicken, dt);
                    break;

                // Timer holds the rest length that Stand drew.
                case ChickenActivity.Standing:
                    chicken.Timer -= dt;
                    if (chicken.Timer <= 0f)
                    {
                        Decide(chicken);
                    }
                    break;

                case ChickenActivity.Walking:
                    Hop(chicken, dt, yard.FrameHeight * WalkSpeedShare);
                    // MoveTowards lands exactly on TargetX, so this test holds on arrival. Stand
                    // then clears any hop lift and tilt.
                    if (Mathf.Approximately(chicken.X, chicken.TargetX))
                    {
                        Stand(chicken);
                    }
                    break;

                case ChickenActivity.Pecking:
                    chicken.Clock += dt;
                    // For example, Clock 0.15 gives frame 2 (PeckDown). At 0.35 s or later the
                    // frame is 5, which ends one peck.
                    int frame = Mathf.FloorToInt(chicken.Clock / PeckFrameSeconds);
                    if (frame < PeckFrames.Length)
                    {
                        chicken.Pose = PeckFrames[frame];
                        break;
                    }

                    // The step that ends a peck keeps the previous pose, Stand. Clock restarts for
                    // the next peck.
                    chicken.Clock = 0f;
                    chicken.PecksLeft--;
                    if (chicken.PecksLeft <= 0)
                    {
                        Stand(chicken);
                    }
                    break;

                case ChickenActivity.Leaving:
                    // The exit is re-derived each step from Facing, which Leave fixed.
                    chicken.TargetX = chicken.Facing > 0 ? yard.ExitRight : yard.ExitLeft;
                    Hop(chicken, dt, yard.Width * RunSpeedWidthShare);
                    // The flapping pose overrides any pose; Hop supplies the lift and the waddle.
                    chicken.Pose = Flapping(chicken.Clock);
                    // Reaching the exit can make HasLeft true before the fade finishes.
                    if (Mathf.Approximately(chicken.X, chicken.TargetX))
                    {
                        chicken.Activity = ChickenActivity.Gone;
                    }
                    break;
            }
        }

        private void Fall(Chicken chicken, float dt)
        {
            chicken.Clock += dt;
            // Velocity is updated before position, so this step's gravity already moves the
            // chicken.
            chicken.VelocityY -= gravity * dt;
            chicken.Lift += chicken.VelocityY * dt;
            chicken.Pose = Flapping(chicken.Clock);
            if (chicken.Lift > 0f)
            {
                return;
            }

            // Any undershoot below ground is clamped before the squash and the rest.
            chicken.Lift = 0f;
            chicken.VelocityY = 0f;
            chicken.Squash = LandSquash;
            Stand(chicken);
        }

        /// <summary>One small hop per step with a waddling tilt, moving toward
        /// the target.</summary>
        private void Hop(Chicken chicken, float dt, float speed)
        {
            chicken.Clock += dt;
            // Each StepSeconds interval is one hop. For example, Clock 0.3 gives step 1.5, so lift
            // is sin(π·0.5) = 1 times 0.07 frame heights, the top of the arc. The floor is 1,
            // which is odd, so the tilt is −5°.
            float step = chicken.Clock / StepSeconds;
            chicken.Lift = yard.FrameHeight * HopHeightShare * Mathf.Sin(Mathf.PI * (step - Mathf.Floor(step)));
            chicken.Tilt = (Mathf.FloorToInt(step) % 2 == 0 ? 1f : -1f) * WaddleDegrees;
            // Never overshoots the target.
            chicken.X = Mathf.MoveTowards(chicken.X, chicken.TargetX, speed * dt);
        }

        /// <summary>Set down and still for a random while.</summary>
        private void Stand(Chicken chicken)
        {
            chicken.Activity = ChickenActivity.Standing;
            chicken.Pose = ChickenPose.Stand;
            chicken.Lift = 0f;
            chicken.Tilt = 0f;
            chicken.Clock = 0f;
            // Rests last 0.4 to 1.6 seconds.
            chicken.Timer = Mathf.Lerp(0.4f, MaxWalkShare, Next01());
        }

        /// <summary>Between rests: a walk, a few pecks, a turn round, or a
        /// flutter up.</summary>
        private void Decide(Chicken chicken)
        {
            // Odds: 45% walk, 35% peck, 12% turn round, 8% flutter.
            double roll = random.NextDouble();
            chicken.Clock = 0f;
            if (roll < 0.45)
            {
                // Between 0.25 and 1.6 frame heights.
                float distance = yard.FrameHeight * Mathf.Lerp(MinWalkShare, MaxWalkShare, Next01());
                float x = yard.ClampX(chicken.X + RandomFacing() * distance);
                // For example, a chicken at Left that rolls −1 clamps back to Left. x − Centre is
                // negative, so the retry heads right by the full distance.
                if (Mathf.Approximately(x, chicken.X))
                {
                    // Already against the edge this way: the same distance the
                    // other way.
                    x = yard.ClampX(chicken.X - Mathf.Sign(x - yard.Centre) * distance);
                }

                chicken.TargetX = x;
                // A zero-length walk counts as facing right.
                chicken.Facing = x >= chicken.X ? 1 : -1;
                chicken.Activity = ChickenActivity.Walking;
            }
            else if (roll < 0.8)
            {
                // One to three pecks.
                chicken.PecksLeft = 1 + random.Next(3);
                chicken.Activity = ChickenActivity.Pecking;
            }
            else if (roll < 0.92)
            {
                // Turning round only flips Facing and starts a fresh rest.
                chicken.Facing = -chicken.Facing;
                Stand(chicken);
            }
            else
            {
                // v = √(2gh) makes the flutter peak at 0.6 frame heights above the current lift,
                // which is 0 after Stand. Fall then brings the chicken down and stands it.
                chicken.VelocityY = Mathf.Sqrt(2f * gravity * yard.FrameHeight * FlutterHeightShare);
                chicken.Activity = ChickenActivity.Fluttering;
            }
        }

        private float ShadowScale(Chicken chicken)
        {
            // No shadow while waiting to drop or once gone. && binds before ||.
            if (chicken.Activity == ChickenActivity.Dropping && chicken.Timer > 0f
                || chicken.Activity == ChickenActivity.Gone)
            {
                return 0f;
            }

            // The shadow shrinks linearly from 1 on the ground to 0.3 at two frame heights up and
            // stays there above that. For example, one frame height up gives lerp(1, 0.3, 0.5) =
            // 0.65.
            return Mathf.Lerp(1f, SoloLane, Mathf.Clamp01(chicken.Lift / (2f * yard.FrameHeight)));
        }

        /// <summary>Flapping, alternating the flap and stand poses on the clock.</summary>
        private static ChickenPose Flapping(float clock)
        {
            // For example, clock 0.1 gives floor(1.2) = 1, which is odd, so the pose is Stand.
            return Mathf.FloorToInt(clock / FlapFrameSeconds) % 2 == 0 ? ChickenPose.Flap : ChickenPose.Stand;
        }

        private int RandomFacing()
        {
            return random.Next(2) == 0 ? 1 : -1;
        }

        private float Next01()
        {
            return (float)random.NextDouble();
        }
    }

    /// <summary>
    /// Mirrors a ChickenFlock onto UI images, one shadow and one body per chicken, matched by
    /// index.
    /// </summary>
    public sealed class ChickenFlockView : MonoBehaviour
    {
        /// <summary>
        /// How much a squashed chicken widens. For example, Squash 0.78 gives a width factor of 1 +
        /// 0.22·0.6 = 1.132.
        /// </summary>
        private const float SquashSpread = 0.6f;

        /// <summary>
        /// Shadow size in frame heights.
        /// </summary>
        private static readonly Vector2 ShadowShare = new Vector2(0.75f, 0.14f);

        private ChickenFlock flock;
        private ChickenSheet sheet;
        private CanvasGroup group;
        private RectTransform[] bodies;
        private UnityEngine.UI.Image[] images;
        private RectTransform[] shadows;
        /// <summary>
        /// Null at first, so the first Apply always assigns a sprite.
        /// </summary>
        private ChickenPose?[] shownPoses;

        /// <summary>
        /// A non-interactive CanvasGroup that blocks no raycasts lets pointer input pass through
        /// the flock. The same group carries the fade.
        /// </summary>
        public static ChickenFlockView Create(RectTransform layer, ChickenSheet sheet, ChickenFlock flock)
        {
            RectTransform root = VoteCombat.UI.VoteCombatUiFactory.Stretch("[Chickens]", layer);
            ChickenFlockView view = root.gameObject.AddComponent<ChickenFlockView>();
            view.flock = flock;
            view.sheet = sheet;
            view.group = root.gameObject.AddComponent<CanvasGroup>();
            view.group.interactable = false;
            view.group.blocksRaycasts = false;

            int count = flock.Chickens.Count;
            view.bodies = new RectTransform[count];
            view.images = new UnityEngine.UI.Image[count];
            view.shadows = new RectTransform[count];
            view.shownPoses = new ChickenPose?[count];
            ChickenYard yard = flock.Yard;
            float frameHeight = yard.FrameHeight;
            var footprint = new Vector2(frameHeight * sheet.FrameAspect, frameHeight);
            Sprite shadow = sheet.Shadow;
            // All shadows are created before any body, so every shadow draws beneath every
            // chicken.
            for (int rank = 0; rank < count; rank++)
            {
                UnityEngine.UI.Image shade = VoteCombat.UI.VoteCombatUiFactory.Image("Shadow", root, shadow, 0f, false);
                view.shadows[rank] = shade.rectTransform;
                view.shadows[rank].anchorMin = view.shadows[rank].anchorMax = Vector2.zero;
                view.shadows[rank].sizeDelta = ShadowShare * frameHeight;
            }

            for (int rank = 0; rank < count; rank++)
            {
                UnityEngine.UI.Image image = VoteCombat.UI.VoteCombatUiFactory.Image("Chicken", root, null, 0f, false);
                view.images[rank] = image;
                view.bodies[rank] = image.rectTransform;
                view.bodies[rank].anchorMin = view.bodies[rank].anchorMax = Vector2.zero;
                // With the pivot at the feet, anchoredPosition marks where the chicken stands, and
                // scale and tilt act about its feet.
                view.bodies[rank].pivot = sheet.FootPivot;
                view.bodies[rank].sizeDelta = footprint;
            }

            // Places everything once so the first rendered frame is already right, before any
            // Update.
            view.Apply();
            return view;
        }

        /// <summary>Starts the flock's leave; the view fades it out and then
        /// destroys itself.</summary>
        public void Leave()
        {
            flock.Leave();
        }

        private void Update()
        {
            // HasLeft is checked before Apply, so a finished flock is never drawn again.
            flock.Step(Time.deltaTime);
            if (flock.HasLeft)
            {
                Destroy(gameObject);
                return;
            }

            Apply();
        }

        private void Apply()
        {
            float opacity = flock.Opacity;
            // Alpha is written only when it changes.
            if (!Mathf.Approximately(group.alpha, opacity))
            {
                group.alpha = opacity;
            }

            ChickenYard yard = flock.Yard;
            for (int rank = 0; rank < bodies.Length; rank++)
            {
                Chicken chicken = flock.Chickens[rank];
                float ground = yard.GroundY(chicken.Lane);
                float depth = yard.Depth(chicken.Lane);
                RectTransform body = bodies[rank];
                body.anchoredPosition = new Vector2(chicken.X, ground + chicken.Lift);
                float planeScale = 1f + (1f - chicken.Squash) * SquashSpread;
                // Facing −1 mirrors the chicken. Depth shrinks chickens in back lanes. For
                // example, Facing −1, depth 0.8 and Squash 1 give scale (−0.8, 0.8).
                body.localScale = new Vector3(chicken.Facing * depth * planeScale, depth * chicken.Squash, 1f);
                body.localEulerAngles = new Vector3(0f, 0f, chicken.Tilt);
                // Sprites swap only when the pose changes. A missing frame gives a null sprite.
                if (shownPoses[rank] != chicken.Pose)
                {
                    shownPoses[rank] = chicken.Pose;
                    images[rank].sprite = sheet.Frame(chicken.View, chicken.Pose);
                }

                RectTransform shade = shadows[rank];
                shade.anchoredPosition = new Vector2(chicken.X, ground);
                // A ShadowScale of 0 hides the shadow by scaling it to nothing.
                shade.localScale = Vector3.one * (depth * chicken.ShadowScale);
            }
        }
    }

    /// <summary>The chicken frames by view and pose, plus the shadow sprite every
    /// chicken shares.</summary>
    public sealed class ChickenSheet
    {
        public const string ShadowName = "Shadow";
        /// <summary>
        /// The enum name of the view followed by that of the pose.
        /// </summary>
        public static string SpriteName(ChickenView view, ChickenPose pose) => view + pose.ToString();

        private readonly Sprite[,] frames;

        /// <summary>Sorts the overlay's drawings into frames by <see cref="SpriteName"/> and picks
        /// the shadow by <see cref="ShadowName"/>; a frame with no drawing of its name stays null.</summary>
        public ChickenSheet(IEnumerable<Sprite> drawings)
        {
            // One slot per view and pose, sized by the enum member counts.
            frames = new Sprite[Enum.GetValues(typeof(ChickenView)).Length, Enum.GetValues(typeof(ChickenPose)).Length];
            // With no drawings, every frame and the shadow stay null.
            if (drawings == null) return;
            foreach (Sprite drawing in drawings)
            {
                if (drawing == null) continue;
                // If several drawings share the shadow name, the last one wins. The same holds for
                // frames below.
                if (drawing.name == ShadowName)
                {
                    Shadow = drawing;
                    continue;
                }
                foreach (ChickenView view in Enum.GetValues(typeof(ChickenView)))
                foreach (ChickenPose pose in Enum.GetValues(typeof(ChickenPose)))
                {
                    if (drawing.name == SpriteName(view, pose)) frames[(int)view, (int)pose] = drawing;
                }
            }
        }

        public Sprite Frame(ChickenView view, ChickenPose pose) => frames[(int)view, (int)pose];
        public Sprite Shadow { get; }

        /// <summary>Where a chicken stands: the profile stand frame's pivot,
        /// normalised, or bottom centre when that frame is missing.</summary>
        public Vector2 FootPivot
        {
            get
            {
                Sprite frame = Frame(ChickenView.Profile, ChickenPose.Stand);
                // Sprite.pivot is in pixels within the sprite rect, so dividing by the rect size
                // gives a 0–1 pivot.
                return frame == null ? new Vector2(0.5f, 0f) : frame.pivot / frame.rect.size;
            }
        }

        /// <summary>Width over height of the profile stand frame, or 1 when that
        /// frame is missing.</summary>
        public float FrameAspect
        {
            get
            {
                Sprite frame = Frame(ChickenView.Profile, ChickenPose.Stand);
                return frame == null ? 1f : frame.rect.width / frame.rect.height;
            }
        }
    }

    /// <summary>
    /// Where the flock walks: everything is a share of the layer's size, so the
    /// yard scales with it. Lanes live in [0, 1] from front to back; a lane fixes
    /// the ground height and the standing depth.
    /// </summary>
    public readonly struct ChickenYard
    {
        // Shares of the layer's height where the front and back lanes stand.
        public const float FrontLaneHeight = 0.29f;
        /// <summary>
        /// Lane 0 stands at 29% of the layer's height and lane 1 at 46%.
        /// </summary>
        public const float BackLaneHeight = 0.46f;

        // Share of the width kept clear on either side.
        public const float SideMargin = 0.04f;

        // Scale of a chicken standing in the front and back lanes.
        public const float FrontDepth = 1.15f;
        public const float BackDepth = 0.8f;

        // A chicken frame's height as a share of the layer's height.
        public const float FrameHeightShare = 0.11f;

        /// <summary>
        /// Sizes are floored at 1, so FrameHeight and the flock's gravity never come out zero.
        /// </summary>
        public ChickenYard(Vector2 layerSize)
        {
            Width = Mathf.Max(1f, layerSize.x);
            Height = Mathf.Max(1f, layerSize.y);
        }

        public float Width { get; }
        public float Height { get; }
        public float Left => Width * SideMargin;
        public float Right => Width * (1f - SideMargin);
        public float Centre => Width * 0.5f;
        /// <summary>
        /// For example, Height 1000 gives FrameHeight 110 and SkyLift 710 + 126.5 = 836.5. The
        /// front-lane ground is at 290, so a drop starts 126.5 above the top edge.
        /// </summary>
        public float FrameHeight => Height * FrameHeightShare;

        /// <summary>How high above the ground a dropping chicken starts: off the
        /// top edge by a front-lane frame height.</summary>
        public float SkyLift => Height * (1f - FrontLaneHeight) + FrameHeight * FrontDepth;

        /// <summary>Off-screen either side: where a leaving chicken runs to.</summary>
        public float ExitLeft => -FrameHeight;
        /// <summary>
        /// Each exit is one frame height past its edge, so a chicken is fully off screen before it
        /// turns Gone.
        /// </summary>
        public float ExitRight => Width + FrameHeight;

        /// <summary>
        /// For example, lane 0.5 stands at 0.375 of the height.
        /// </summary>
        public float GroundY(float lane) => Height * Mathf.Lerp(FrontLaneHeight, BackLaneHeight, lane);
        /// <summary>
        /// For example, lane 0.5 gives a scale of 0.975.
        /// </summary>
        public float Depth(float lane) => Mathf.Lerp(FrontDepth, BackDepth, lane);
        /// <summary>
        /// Keeps walk targets within the side margins. Leaving chickens are not clamped, so they
        /// can run past them.
        /// </summary>
        public float ClampX(float x) => Mathf.Clamp(x, Left, Right);
    }
}
