/*
 * Each frame, works out where vote hearts and the cards that follow them should sit, in viewport
 * space, and moves them there. A hidden Runner component calls Solve from LateUpdate. Solve first
 * measures body, face, obstacle and gold-heap rects. It then places live hearts nearest to the
 * camera first, scoring candidate offsets with Cost and OwnershipCost, and each placed rect
 * becomes something later hearts avoid. SolveFollowers then steps each registered card away from
 * everything placed so far. All state is static: registrations and the last chosen offsets persist
 * between frames, while the per-frame lists are rebuilt on each Solve.
 */
using System.Collections.Generic;
using Spine;
using Spine.Unity;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Keeps vote hearts off each other and off everything the player has to read. Hearts
    /// are placed one at a time, nearest to the camera first, each into the cheapest pocket
    /// around its home. Pockets on the inner side are searched only when every outer pocket
    /// is expensive, and farther pockets only on a crowded side.
    /// </summary>
    public static class VoteCombatHeartLayout
    {
        /// <summary>
        /// Share of a rect's area that may cover its own body before the own-body term in Cost
        /// charges anything.
        /// </summary>
        private const float OwnBodyFree = 0.15f;
        /// <summary>
        /// Fraction of a heart rect's width trimmed from each side, and of its height taken from
        /// the top, to form the band Cost checks against other bodies.
        /// </summary>
        private const float CleftShare = 0.25f;
        /// <summary>
        /// A side with at least this many live votes counts as crowded, which unlocks the FarSteps
        /// search.
        /// </summary>
        private const int DenseLine = 5;
        /// <summary>
        /// Used two ways: as the ratio by which the own-body distance, once multiplied, must not
        /// exceed the nearest other body's distance, and as the cost above which a crowded side
        /// also tries far pockets.
        /// </summary>
        public const float OwnMargin = 1.5f;
        /// <summary>
        /// Viewport distance between a heart rect and its own body that OwnershipCost tolerates
        /// before it starts charging.
        /// </summary>
        public const float AttachGapShare = 1f / 36f;
        public const float TailGapShare = 1f / 96f;
        /// <summary>
        /// Subtracted from the cost of a pocket equal to last frame's choice, so that a heart does
        /// not flicker between pockets of near-equal cost.
        /// </summary>
        public const float KeepCost = 0.7f;

        /// <summary>
        /// Inner pockets are only searched once the best outer pocket costs more than this.
        /// </summary>
        public const float InnerSideRescueAbove = 0.6f;
        /// <summary>
        /// Flat penalty added to every inner-side pocket, so an inner pocket wins only if it is
        /// clearly cheaper.
        /// </summary>
        public const float InnerSideCost = 1f;
        private const float OtherBodyFree = 0.08f;
        /// <summary>
        /// Margin by which the gold-heap rect is grown before hearts test against it.
        /// </summary>
        public const float HeapAir = 1f / 60f;

        /// <summary>
        /// A framed body shorter than this many unscaled heart heights makes its heart shrink to
        /// ShortBodyScale.
        /// </summary>
        private const float ShortBodyHearts = 1.3f;
        public const float ShortBodyScale = 0.8f;
        private const float HeroShoulder = 0.84f;
        public const float WideShoulder = 1.08f;
        private const float HeartAir = 1f / 120f;
        private const float FaceAir = 1f / 240f;
        private const float CoreHalfWidth = 0.58f;
        private const float WideCoreHalfWidth = 0.8f;
        private const float BodyTop = 1.3f;
        private const float BodyTopWide = 1.25f;

        private const float FaceHalfWidth = 0.27f;
        private const float FaceBelowBone = 0.12f;
        private const float FaceAboveBone = 0.4f;
        private const float WideFaceHalfWidth = 0.42f;
        private const float WideFaceBelowBone = 0.28f;
        private const float WideFaceAboveBone = 0.36f;

        private const float FramedFaceBottom = 0.45f;
        private const float FramedFaceTop = 0.95f;

        private const float HeroFaceBottom = 0.82f;
        private const float HeroFaceTop = 1.3f;

        /// <summary>
        /// Rate of the exponential easing. At 60 fps the blend is 1 - e^(-14/60), about 0.21 of the
        /// remaining distance per frame.
        /// </summary>
        private const float Ease = 14f;
        private const float FollowerBodyAir = 1f / 60f;
        private const float FollowerHeadAir = 1f / 120f;
        public const float LabelMaxLift = 1.2f;
        public const float FollowerMinSlide = 0.25f;
        private const float FollowerHeapCost = 2f;
        /// <summary>
        /// Vertical pocket offsets, in heart heights. They are tried in order, so with equal cost
        /// the unmoved row wins.
        /// </summary>
        private static readonly float[] Steps = { 0f, -0.2f, 0.2f, -0.4f, 0.4f };
        /// <summary>
        /// Farther vertical offsets, searched only on a crowded side once the nearer pockets stay
        /// expensive.
        /// </summary>
        private static readonly float[] FarSteps = { -0.8f, 0.8f, 1.2f };
        /// <summary>
        /// Sideways offsets in heart widths, multiplied by the search side's sign. Positive values
        /// move toward that side and negative ones move back across the owner.
        /// </summary>
        private static readonly float[] Across = { 0f, 0.25f, 0.5f, -0.2f, -0.4f, -0.6f };

        /// <summary>
        /// Registered hearts. The list persists across frames, and Solve drops destroyed entries.
        /// </summary>
        private static readonly List<VoteCombatHeart> hearts = new List<VoteCombatHeart>();
        private static Runner runner;
        /// <summary>
        /// Gold-heap rect for this frame, already grown by HeapAir, or null when HeapRect gives
        /// nothing.
        /// </summary>
        private static Rect? heap;

        private static readonly List<RectTransform> obstacles = new List<RectTransform>();
        private static readonly List<Follower> followers = new List<Follower>();
        /// <summary>
        /// Rects of hearts already placed this frame, in nearest-first order, so each later heart
        /// pays to overlap the ones before it.
        /// </summary>
        private static readonly List<Rect> placed = new List<Rect>();
        /// <summary>
        /// Viewport body rect of each live heart's owner, rebuilt every Solve. Cost, Ownership and
        /// OwnAllowance all read it.
        /// </summary>
        private static readonly List<(VoteCombatHeart Heart, Rect Body)> bodies = new List<(VoteCombatHeart, Rect)>();
        /// <summary>
        /// Face rects grown by FaceAir. Any heart that lands on one, its own face included, pays
        /// heavily in Cost.
        /// </summary>
        private static readonly List<(VoteCombatHeart Heart, Rect Frame)> faces = new List<(VoteCombatHeart, Rect)>();
        private static readonly List<Rect> blocked = new List<Rect>();
        /// <summary>
        /// Target rect chosen for each heart on the last Solve. It is where the heart is heading,
        /// not its eased position.
        /// </summary>
        private static readonly Dictionary<VoteCombatHeart, Rect> heartRects = new Dictionary<VoteCombatHeart, Rect>();
        private static readonly List<Rect> faceRects = new List<Rect>();
        private static readonly List<(GridCharacterVisual Owner, Rect Frame)> ownedFaceRects = new List<(GridCharacterVisual, Rect)>();
        private static readonly List<(GridCharacterVisual Owner, Rect Body)> ownedBodyRects = new List<(GridCharacterVisual, Rect)>();
        private static readonly List<Rect> followerRects = new List<Rect>();
        /// <summary>
        /// Per body, the skeleton instance the cached head bone came from, so the lookup repeats
        /// only when the skeleton changes.
        /// </summary>
        private static readonly Dictionary<GridCharacterVisual, (object Skeleton, Bone Head, bool Framed)> headBones = new Dictionary<GridCharacterVisual, (object, Bone, bool)>();
        /// <summary>
        /// Live hearts paired with their depth along the camera's forward axis.
        /// </summary>
        private static readonly List<(VoteCombatHeart Heart, float Depth)> live = new List<(VoteCombatHeart, float)>();
        /// <summary>
        /// Rects already reserved by followers handled earlier this frame.
        /// </summary>
        private static readonly List<Rect> doneFollowers = new List<Rect>();
        /// <summary>
        /// Viewport rect over the head of every follower that reports a Body, rebuilt every frame.
        /// </summary>
        private static readonly List<(Follower Follower, Rect Rect)> labelled = new List<(Follower, Rect)>();
        private static readonly List<Rect> otherLabelled = new List<Rect>();
        /// <summary>
        /// Sorts by ascending depth, so the heart nearest the camera is placed first and gets the
        /// best pocket.
        /// </summary>
        private static readonly System.Comparison<(VoteCombatHeart Heart, float Depth)> NearestFirst = (a, b) => a.Depth.CompareTo(b.Depth);

        /// <summary>
        /// Skeleton graphic per body, cleared on a new frame by GraphicOf. Null results are cached
        /// too, so a body without one is searched only once per frame.
        /// </summary>
        private static readonly Dictionary<GridCharacterVisual, SkeletonGraphic> graphics = new Dictionary<GridCharacterVisual, SkeletonGraphic>();
        private static int graphicsFrame = -1;
        /// <summary>
        /// Last chosen offset per heart, as (dx, lift) in viewport units. Consider compares
        /// candidates against it to grant KeepCost.
        /// </summary>
        private static readonly Dictionary<VoteCombatHeart, Vector2> lastChoice = new Dictionary<VoteCombatHeart, Vector2>();

        /// <summary>Diagnostics: logs each placement; zero cost when off.</summary>
        public static bool Trace { get; set; }

        /// <summary>Hearts take the shrink together, keyed off that side's count.</summary>
        public static float DensityFor(int count)
        {
            // Counts of 5 or fewer, including zero, keep full size. For example, 7 votes on a side
            // give 0.76 and 12 give 0.72.
            switch (count)
            {
                case 6: return 0.86f;
                case 7: return 0.76f;
                default: return count >= 8 ? 0.72f : 1f;
            }
        }
        /// <summary>
        /// Follower results from the last Solve: the root, its reserved rect, the step in card
        /// widths and heights, and its own labelled-body rect or default.
        /// </summary>
        private static readonly List<(RectTransform Root, Rect Rect, Vector2 Offset, Rect Home)> placedFollowers = new List<(RectTransform, Rect, Vector2, Rect)>();

        /// <summary>
        /// Candidate follower steps in card widths (dx) and card heights (dy), tried in order.
        /// Holding still comes first, so it wins any tie.
        /// </summary>
        private static readonly (float dx, float dy)[] FollowerSteps =
        {
            (0f, 0f), (-0.25f, 0f), (0.25f, 0f), (0f, 1.2f),
            (-0.5f, 0f), (0.5f, 0f), (0f, -1.2f), (0f, 2.2f),
            (-0.25f, 1.2f), (0.25f, 1.2f), (-0.75f, -0.6f), (0.75f, -0.6f),
            (-0.5f, 0.6f), (0.5f, 0.6f), (-0.5f, 1.2f), (0.5f, 1.2f),
            (0f, 3.2f)
        };

        public static IReadOnlyList<VoteCombatHeart> Hearts => hearts;
        public static int LastLaidOut { get; private set; }
        public static int LastMoved { get; private set; }
        public static IReadOnlyDictionary<VoteCombatHeart, Rect> LastHeartRects => heartRects;
        public static IReadOnlyList<Rect> LastFaceRects => faceRects;
        public static IReadOnlyList<(GridCharacterVisual Owner, Rect Frame)> LastOwnedFaceRects => ownedFaceRects;
        public static IReadOnlyList<(GridCharacterVisual Owner, Rect Body)> LastOwnedBodyRects => ownedBodyRects;
        public static IReadOnlyList<Rect> LastFollowerRects => followerRects;
        public static IReadOnlyList<(RectTransform Root, Rect Rect, Vector2 DetoursBy, Rect Home)> LastFollowers => placedFollowers;
        public static IReadOnlyList<Rect> LastObstacleRects => blocked;

        /// <summary>
        /// Supplies the gold-heap viewport rect for a camera. When it is unset or returns null, no
        /// heap penalty applies.
        /// </summary>
        public static System.Func<Camera, Rect?> HeapRect { get; set; }

        public static void Register(VoteCombatHeart heart)
        {
            // Null and duplicate registrations are ignored. Creating the runner here means the
            // layout starts running with the first heart.
            if (heart == null || hearts.Contains(heart)) return;
            hearts.Add(heart);
            EnsureRunner();
        }

        public static void Unregister(VoteCombatHeart heart)
        {
            hearts.Remove(heart);
            // Dropping the cached rect and the last choice means a heart registered again starts
            // with no keep bonus.
            heartRects.Remove(heart);
            lastChoice.Remove(heart);
        }

        public static void RegisterObstacle(RectTransform rect)
        {
            // Duplicate and null obstacles are ignored. Inactive or faded ones are filtered out
            // each Solve, not here.
            if (rect != null && !obstacles.Contains(rect)) obstacles.Add(rect);
        }

        public static void UnregisterObstacle(RectTransform rect) => obstacles.Remove(rect);

        /// <summary>
        /// Registers a card that slides out of the way of hearts, faces and obstacles.
        /// Registering the same root again replaces the old registration.
        /// <paramref name="maxSlideWorld"/> caps its sideways slide, in world units at its depth.
        /// </summary>
        public static void RegisterFollower(RectTransform root, System.Func<Vector3> home,
            float maxSlideWorld = float.MaxValue, System.Func<(Vector3 Centre, float Radius)> body = null)
        {
            if (root == null || home == null) return;
            // Also sweeps out followers whose roots were destroyed. The new Follower starts at
            // zero offset, so a repeated registration snaps back to its home.
            followers.RemoveAll(f => f.Root == null || f.Root == root);
            followers.Add(new Follower { Root = root, Home = home, MaxSlide = maxSlideWorld, Body = body });
            EnsureRunner();
        }

        public static void UnregisterFollower(RectTransform root) => followers.RemoveAll(f => f.Root == null || f.Root == root);

        private static void EnsureRunner()
        {
            // Only one runner exists at a time. OnDestroy clears this field, so the next
            // registration builds a new one.
            if (runner != null) return;
            // The runner's object is hidden from the hierarchy.
            var go = new GameObject(nameof(VoteCombatHeartLayout)) { hideFlags = HideFlags.HideInHierarchy };
            runner = go.AddComponent<Runner>();
        }

        /// <summary>
        /// Height above the body's mark where its face begins.
        /// </summary>
        public static float ShoulderLine(GridCharacterVisual body, bool wide)
        {
            // Wide bodies always use the fixed wide shoulder. A null body falls back to a constant
            // as well.
            if (body == null) return wide ? WideShoulder : HeroShoulder;
            if (wide) return WideShoulder;
            float y0 = body.transform.position.y;
            var g = GraphicOf(body);
            // The framed silhouette's slot takes priority. For example, a slot bottom at y 3.9
            // above a mark at y 3.0 gives 0.9, and the result is clamped to 0.3 to 1.4.
            if (g != null && VoteCombatRigSilhouette.TryFramed(g,
                out _, out _, out Vector3 slotMin, out Vector3 slotMax))
                return Mathf.Clamp(Mathf.Min(slotMin.y, slotMax.y) - y0, 0.3f, 1.4f);
            // The head bone is used only for unframed skeletons: the result is the bone height
            // minus FaceBelowBone, clamped to 0.5 to 1.4. TryHeadBone sets framed even when it
            // fails, so the fallback below still tells framed skeletons apart.
            if (TryHeadBone(body, out Vector3 head, out bool framed) && !framed)
                return Mathf.Clamp(head.y - FaceBelowBone - y0, 0.5f, 1.4f);
            return framed ? FramedFaceBottom : HeroShoulder;
        }

        /// <summary>
        /// One lookup per body per frame: the cache flushes each frame.
        /// </summary>
        private static SkeletonGraphic GraphicOf(GridCharacterVisual body)
        {
            // Time.frameCount changing marks a new frame, so every cached lookup is discarded once
            // per frame.
            if (graphicsFrame != Time.frameCount)
            {
                graphics.Clear();
                graphicsFrame = Time.frameCount;
            }
            // Casting to object tests the reference itself, while Unity's == reports a destroyed
            // component as null. Together they refetch entries whose graphic was destroyed.
            if (!graphics.TryGetValue(body, out SkeletonGraphic g) || (object)g != null && g == null)
            {
                g = body.GetComponentInChildren<SkeletonGraphic>();
                graphics[body] = g;
            }
            return g;
        }

        /// <summary>
        /// Solves every registered heart once: measure, order nearest first, and let each
        /// one ease toward the cheapest spot.
        /// </summary>
        public static void Solve(float deltaTime)
        {
            // Clearing here as well forces fresh component lookups for this Solve, even if
            // GraphicOf already ran this frame.
            graphics.Clear();
            hearts.RemoveAll(h => h == null);
            obstacles.RemoveAll(o => o == null);
            // Destroyed bodies are purged from the head-bone cache only once it grows past 48
            // entries, so the scan does not run every frame.
            if (headBones.Count > 48)
            {
                var gone = new List<GridCharacterVisual>();
                foreach (var key in headBones.Keys) if (key == null) gone.Add(key);
                foreach (var key in gone) headBones.Remove(key);
            }
            followers.RemoveAll(f => f.Root == null);
            heartRects.Clear();
            faceRects.Clear();
            ownedFaceRects.Clear();
            ownedBodyRects.Clear();
            followerRects.Clear();
            placedFollowers.Clear();
            // The result lists above are cleared even on this early return, so readers of the Last
            // properties never see stale rects.
            if (hearts.Count == 0 && followers.Count == 0) return;

            // The camera comes from the first heart that has one. With no such heart, nothing
            // below runs, followers included.
            Camera camera = null;
            foreach (var h in hearts)
            {
                camera = h.FacingCamera;
                if (camera != null) break;
            }
            if (camera == null) return;

            live.Clear();
            float near = float.MaxValue, far = float.MinValue;
            int leftVotes = 0, rightVotes = 0;
            foreach (var h in hearts)
            {
                // Hearts without an owner, fully transparent or inactive are left out of
                // placement, depth range and vote counts.
                if (h.Owner == null || h.Alpha <= 0f || !h.isActiveAndEnabled) continue;
                float d = Depth(camera, h.HomeCentre);
                live.Add((h, d));
                near = Mathf.Min(near, d);
                far = Mathf.Max(far, d);
                if (h.Side < 0f) leftVotes++; else rightVotes++;
            }
            // Density is applied to every registered heart, but the counts come from live hearts
            // only, so hidden hearts do not shrink their side.
            foreach (var h in hearts)
                if (h != null) h.DensityScale = DensityFor(h.Side < 0f ? leftVotes : rightVotes);
            live.Sort(NearestFirst);
            bodies.Clear();
            faces.Clear();
            // Body and face rects are measured for all live hearts before any placement, so every
            // heart sees every body and face, including those of farther hearts.
            foreach (var (h, d) in live)
            {
                Rect bodyRect = BodyRect(camera, h);
                bodies.Add((h, bodyRect));
                ownedBodyRects.Add((h.Owner, bodyRect));
                if (TryFaceRect(camera, h, out Rect face))
                {
                    Rect occupiedFace = StageRects.Grow(face, FaceAir);
                    faces.Add((h, occupiedFace));
                    faceRects.Add(occupiedFace);
                    ownedFaceRects.Add((h.Owner, occupiedFace));
                }
            }

            blocked.Clear();
            foreach (var o in obstacles)
            {
                // Obstacles that are inactive, faded through a CanvasGroup alpha of 0.001 or less,
                // or that cannot be measured in viewport space do not block hearts.
                if (!o.gameObject.activeInHierarchy) continue;
                if (o.TryGetComponent(out CanvasGroup group) && group.alpha <= 0.001f) continue;
                if (!VoteCombatBarCover.TryDrawnViewportRect(o, camera, out Rect rect)) continue;
                blocked.Add(rect);
            }

            Rect? goldTrain = HeapRect?.Invoke(camera);
            heap = goldTrain.HasValue ? StageRects.Grow(goldTrain.Value, HeapAir) : (Rect?)null;

            // Outermost home edge on each side: the leftmost xMin of the negative-side hearts and
            // the rightmost xMax of the others. Outer-side pockets may not go beyond them.
            float partyOuter = float.MaxValue, enemyOuter = float.MinValue;
            foreach (var (h, d) in live)
            {
                Rect home = HeartRect(camera, h, h.HomeCentre);
                if (h.Side < 0f) partyOuter = Mathf.Min(partyOuter, home.xMin);
                else enemyOuter = Mathf.Max(enemyOuter, home.xMax);
            }

            foreach (var (h, body) in bodies)
            {
                // Only framed, non-wide bodies can shrink their heart.
                var g = h.Wide ? null : GraphicOf(h.Owner);
                bool framed = g != null && VoteCombatRigSilhouette.TryFramed(
                    g, out _, out _, out _, out _);
                float viewport = VoteCombatHudStyle.WorldPerViewport(camera, h.HomeCentre);
                // Dividing by BodyScale removes the shrink applied last frame, so the test
                // compares against the unscaled height and cannot toggle the scale back and forth.
                float drawnHeight = h.DrawnWorldSize.y / Mathf.Max(0.05f, h.BodyScale) / viewport;
                h.BodyScale = framed && body.height < ShortBodyHearts * drawnHeight
                    ? ShortBodyScale : 1f;
            }

            placed.Clear();
            LastLaidOut = live.Count;
            LastMoved = 0;
            // Frame-rate-independent blend factor. A delta of zero or less snaps straight to the
            // target.
            float k = deltaTime <= 0f ? 1f : 1f - Mathf.Exp(-Ease * deltaTime);
            foreach (var (h, depth) in live)
            {
                // Depth falls to 0..1 across the live range only when that range exceeds one world
                // unit. Farther hearts then shrink to as little as 0.9. For example, near 10, far
                // 14 and depth 12 give 0.95.
                float depthScale = far - near > 1f ? (depth - near) / (far - near) : 0f;
                float extra = Mathf.Lerp(1f, 0.9f, depthScale);

                float viewport = VoteCombatHudStyle.WorldPerViewport(camera, h.HomeCentre);
                Rect homeRect = HeartRect(camera, h, h.HomeCentre);
                bool dense = (h.Side < 0f ? leftVotes : rightVotes) >= DenseLine;
                Vector2 choice = Vector2.zero;
                float cost = float.MaxValue;
                // The same best choice and cost carry through every call, so a later search
                // replaces the result only if it beats everything found so far.
                Consider(h, homeRect, Steps, partyOuter, enemyOuter, false, ref choice, ref cost);
                // Inner pockets are searched only when the outer result is poor. On a side with
                // five or more votes, the far rows on both sides are also searched once the cost
                // is above OwnMargin.
                if (cost > InnerSideRescueAbove)
                    Consider(h, homeRect, Steps, partyOuter, enemyOuter, true, ref choice, ref cost);
                if (dense && cost > OwnMargin)
                {
                    Consider(h, homeRect, FarSteps, partyOuter, enemyOuter, false, ref choice, ref cost);
                    Consider(h, homeRect, FarSteps, partyOuter, enemyOuter, true, ref choice, ref cost);
                }
                lastChoice[h] = choice;
                var own = Ownership(new Rect(homeRect.x + choice.x, homeRect.y + choice.y,
                    homeRect.width, homeRect.height), h, camera.aspect);
                // The tail is wanted once the heart leaves TailGapShare of clearance from its own
                // body, or once another body is nearly as close as its own.
                h.TailWanted = own.Gap > TailGapShare
                    || own.Other < float.MaxValue && own.Own * OwnMargin > own.Other;
                if (Trace)
                {
                    float stayCost = Cost(homeRect, h, OwnAllowance(h, homeRect));
                    Debug.Log($"[{nameof(VoteCombatHeartLayout)}] {h.Owner.EntityId}: home {homeRect} homeCost {stayCost:0.000} move ({choice.x / Mathf.Max(1e-5f, homeRect.width):0.00}w, {choice.y / Mathf.Max(1e-5f, homeRect.height):0.00}h) cost {cost:0.000} own {own.Own:0.000} other {own.Other:0.000} gap {own.Gap * 1440f:0.0}px tail {h.TailWanted}");
                }
                // Converts the viewport choice to world units along camera right and up. Viewport
                // x spans the height times the aspect, so x is also scaled by the aspect. For
                // example, 0.02 × 10 × 1.78 gives 0.356.
                Vector2 motion = new Vector2(choice.x * viewport * camera.aspect, choice.y * viewport);
                if (motion != Vector2.zero) LastMoved++;

                Vector2 eased = Vector2.Lerp(h.LayoutOffset, motion, k);
                // Snaps once within about 0.002 world units of the target, so the easing ends
                // instead of creeping forever.
                if ((eased - motion).sqrMagnitude < 4e-6f) eased = motion;
                h.ApplyLayout(eased, Mathf.Lerp(h.DepthScale, extra, k));
                // The rect placed for later hearts uses the target motion, not the eased offset,
                // so hearts avoid where others are heading.
                Vector3 eyes = h.HomeCentre + camera.transform.right * motion.x + camera.transform.up * motion.y;
                Rect rect = HeartRect(camera, h, eyes);
                placed.Add(rect);
                heartRects[h] = rect;
            }
            // Followers run after every heart is placed, so they can avoid final heart rects.
            SolveFollowers(camera, k);
        }

        /// <summary>
        /// How much of a heart's own body a spot may cover and still be free.
        /// </summary>
        private static float OwnAllowance(VoteCombatHeart heart, Rect home)
        {
            foreach (var (h, body) in bodies)
            {
                if (h != heart) continue;
                // The allowance is at least OwnBodyFree, or however much the home already covers
                // its own body, so staying at home is never charged for that overlap. For example,
                // a 40% home overlap allows 0.4, and a pocket covering 50% then pays 0.8 × 0.1.
                return Mathf.Max(OwnBodyFree,
                    StageRects.Overlap(home, body) / Mathf.Max(1e-6f, home.width * home.height));
            }
            return OwnBodyFree;
        }

        private static void Consider(VoteCombatHeart heart, Rect home, float[] steps,
            float partyOuter, float enemyOuter, bool inner, ref Vector2 best, ref float bestCost)
        {
            float ownAllowance = OwnAllowance(heart, home);
            var camera = heart.FacingCamera;
            float ownX = camera != null
                ? camera.WorldToViewportPoint(heart.Owner.transform.position).x
                : home.center.x;
            float aspect = camera != null ? Mathf.Max(0.01f, camera.aspect) : 1.78f;
            // For inner pockets, the home centre is reflected across the owner's viewport x, and
            // the sideways steps then run toward the opposite side.
            float mirror = inner ? -2f * (home.center.x - ownX) : 0f;
            float side = inner ? -heart.Side : heart.Side;

            bool keep = lastChoice.TryGetValue(heart, out Vector2 held);
            foreach (float across in Across)
            {
                float dx = mirror + side * across * home.width;
                // Outer-side pockets may not go beyond that side's outermost home edge, with 1e-4
                // of slack.
                if (!inner && (heart.Side < 0f ? home.xMin + dx < partyOuter - 1e-4f
                    : home.xMax + dx > enemyOuter + 1e-4f)) continue;
                // Rejects any pocket whose centre is less than 0.2 heart widths from the owner's x
                // on the search side, so a heart never drifts over its owner's middle or across
                // it.
                if (side * (home.center.x + dx - ownX) < 0.2f * home.width) continue;
                foreach (float dy in steps)
                {
                    float lift = dy * home.height;
                    Rect rect = new Rect(home.x + dx, home.y + lift, home.width, home.height);
                    // Movement cost adds 0.35 per heart height lifted and 0.3 per width across.
                    // For example, dy 0.2 with across 0.25 adds 0.07 + 0.075 = 0.145.
                    float cost = Cost(rect, heart, ownAllowance)
                        + 0.35f * Mathf.Abs(dy) + 0.3f * Mathf.Abs(across);
                    if (inner) cost += InnerSideCost;
                    cost += OwnershipCost(rect, heart, aspect);
                    // Pockets reaching within 3% of the top or bottom edge, or 1% of a side edge,
                    // pay a flat 2.
                    if (rect.yMax > 0.97f || rect.yMin < 0.03f || rect.xMin < 0.01f || rect.xMax > 0.99f)
                        cost += 2f;
                    // held is in the same viewport units as dx and lift, so only the exact pocket
                    // chosen last frame gets the discount.
                    if (keep && Mathf.Abs(held.x - dx) < 1e-4f && Mathf.Abs(held.y - lift) < 1e-4f) cost -= KeepCost;
                    // A pocket must beat the best by more than 1e-4. Earlier entries in Across and
                    // steps therefore win near-ties, which favours small moves.
                    if (cost < bestCost - 1e-4f)
                    {
                        bestCost = cost;
                        best = new Vector2(dx, lift);
                    }
                }
            }
        }

        private static float OwnershipCost(Rect rect, VoteCombatHeart heart, float aspect)
        {
            var (own, other, gap) = Ownership(rect, heart, aspect);
            float area = Mathf.Max(1e-4f, rect.width * aspect);
            float cost = 0f;
            // Charges, relative to the rect width in aspect-corrected units, for how far the
            // own-body distance × OwnMargin exceeds the distance to the nearest other body. This
            // only applies when another body exists.
            if (other < float.MaxValue && own * OwnMargin > other) cost += 3f * (own * OwnMargin - other) / area;
            // Charges for clearance beyond AttachGapShare, relative to rect height. For example, a
            // gap of 0.05 against 1/36 on a 0.1-high rect adds 4 × 0.0222 / 0.1, about 0.89.
            if (gap > AttachGapShare) cost += 4f * (gap - AttachGapShare) / Mathf.Max(1e-4f, rect.height);
            return cost;
        }

        /// <summary>
        /// Distance from the centre of <paramref name="rect"/> to <paramref name="heart"/>'s own
        /// body and to the nearest other body, and the gap between the rect and the own body,
        /// in aspect-corrected viewport units.
        /// </summary>
        public static (float Own, float Other, float Gap) Ownership(Rect rect, VoteCombatHeart heart, float aspect)
        {
            // Own stays at float.MaxValue if the heart's body is not in bodies. Other stays at
            // float.MaxValue when no other body exists, and callers test for that value.
            float own = float.MaxValue, other = float.MaxValue, gap = 0f;
            Vector2 attach = rect.center;
            foreach (var (h, body) in bodies)
            {
                float d = PointToRect(attach, body, aspect);
                if (h == heart)
                {
                    own = d;
                    // Gap is the shortest distance between the two rect edges, or zero when they
                    // touch or overlap. x is scaled by aspect so the units match y.
                    float dx = Mathf.Max(0f, Mathf.Max(body.xMin - rect.xMax, rect.xMin - body.xMax)) * aspect;
                    float dy = Mathf.Max(0f, Mathf.Max(body.yMin - rect.yMax, rect.yMin - body.yMax));
                    gap = Mathf.Sqrt(dx * dx + dy * dy);
                }
                else
                {
                    other = Mathf.Min(other, d);
                }
            }
            return (own, other, gap);
        }

        /// <summary>Distance from a point to a rect, with x scaled by the aspect.</summary>
        private static float PointToRect(Vector2 p, Rect r, float aspect)
        {
            // Zero when the point lies inside the rect. Otherwise this is the Euclidean distance
            // to the nearest edge.
            float dx = Mathf.Max(0f, Mathf.Max(r.xMin - p.x, p.x - r.xMax)) * aspect;
            float dy = Mathf.Max(0f, Mathf.Max(r.yMin - p.y, p.y - r.yMax));
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>What the layout last scored for a heart.</summary>
        public static bool TryLastOwnership(VoteCombatHeart heart, float aspect, out float own, out float other, out float gap)
        {
            own = other = gap = 0f;
            // Rescored against the current bodies list, which Solve rebuilds, so it reflects the
            // last Solve only.
            if (heart == null || !heartRects.TryGetValue(heart, out Rect rect)) return false;
            var (o, ot, g) = Ownership(rect, heart, aspect);
            own = o; other = ot; gap = g;
            return true;
        }

        /// <summary>
        /// Each follower starts at its own home, read live every frame, then nudges away from
        /// whatever it landed on: hearts, followers placed before it, faces, other labelled
        /// bodies, obstacles and the gold heap.
        /// </summary>
        private static void SolveFollowers(Camera camera, float blend)
        {
            doneFollowers.Clear();
            // This local shadows the static heap field. Followers test the heap rect as supplied,
            // without the HeapAir growth hearts get.
            System.Nullable<Rect> heap;
            labelled.Clear();
            foreach (var f in followers)
            {
                if (f.Body == null || !f.Root.gameObject.activeInHierarchy) continue;
                // The value pair is used as a head centre and a height. The labelled rect spans
                // 0.45 world units each side of the centre along world x, and runs up from the
                // centre by that height.
                var (head, headHeight) = f.Body();
                if (headHeight <= 0f) continue;
                Vector3 left = camera.WorldToViewportPoint(head + new Vector3(-0.45f, 0f, 0f));
                Vector3 top = camera.WorldToViewportPoint(head + new Vector3(0.45f, headHeight, 0f));
                // Heads behind the camera (z ≤ 0) are not labelled.
                if (left.z <= 0f || top.z <= 0f) continue;
                labelled.Add((f, Rect.MinMaxRect(
                    Mathf.Min(left.x, top.x), Mathf.Min(left.y, top.y),
                    Mathf.Max(left.x, top.x), Mathf.Max(left.y, top.y))));
            }

            heap = HeapRect?.Invoke(camera);
            foreach (var f in followers)
            {
                if (!f.Root.gameObject.activeInHierarchy) continue;
                Vector3 home = f.Home();
                Vector3 right = camera.transform.right, up = camera.transform.up;
                // The root is placed at home plus its current offset before measuring, so the
                // drawn rect below includes that offset. Subtracting the offset afterwards
                // recovers the home rect.
                f.Root.position = home + right * f.Offset.x + up * f.Offset.y;
                if (!VoteCombatBarCover.TryDrawnViewportRect(f.Root, camera, out Rect rect)) continue;
                float viewport = VoteCombatHudStyle.WorldPerViewport(camera, home);
                Vector2 offsetViewport = new Vector2(
                    f.Offset.x / viewport / Mathf.Max(0.01f, camera.aspect),
                    f.Offset.y / viewport);
                Rect home2 = new Rect(
                    rect.x - offsetViewport.x, rect.y - offsetViewport.y, rect.width, rect.height);
                // The world slide limit is converted to viewport-width units with the same aspect
                // scaling as the offset.
                float maxSlide = f.MaxSlide / viewport / Mathf.Max(0.01f, camera.aspect);
                System.Nullable<Rect> own = null;
                otherLabelled.Clear();
                foreach (var (otherFollower, otherRect) in labelled)
                {
                    // A follower's own labelled rect is split out, because it is scored
                    // differently from other bodies.
                    if (otherFollower == f) own = otherRect;
                    else otherLabelled.Add(otherRect);
                }
                var trace = Trace ? new System.Text.StringBuilder() : null;
                var key = FollowerStep(home2, maxSlide, own, placed, doneFollowers, faceRects,
                    otherLabelled, blocked, heap, out float cost, trace);
                // key is in card widths and heights. It is scaled to viewport units, then to world
                // units, the same way hearts convert their choice.
                Vector2 step = new Vector2(key.x * home2.width, key.y * home2.height);
                Vector2 moveTo = new Vector2(step.x * viewport * camera.aspect, step.y * viewport);
                f.Offset = Vector2.Lerp(f.Offset, moveTo, blend);
                if ((f.Offset - moveTo).sqrMagnitude < 4e-6f) f.Offset = moveTo;
                f.Root.position = home + right * f.Offset.x + up * f.Offset.y;
                // The reservation uses the target step, not the eased position, so later followers
                // in list order avoid where this card is heading.
                Rect reserved = new Rect(home2.x + step.x, home2.y + step.y,
                    home2.width, home2.height);
                doneFollowers.Add(reserved);
                followerRects.Add(reserved);
                placedFollowers.Add((f.Root, reserved, key, own ?? default));
                if (trace != null)
                {
                    var at = f.Root.parent;
                    Debug.Log($"[{nameof(VoteCombatHeartLayout)}] ribbon of {(at != null ? at.name : f.Root.name)}: home {home2.ToString("F4")} slide limit {maxSlide / Mathf.Max(1e-6f, home2.width):0.000}w body {own?.ToString("F4") ?? "none"} gold {heap?.ToString("F4") ?? "none"} step ({key.x:0.##}w, {key.y:0.##}h) cost {cost:0.000};{trace}");
                }
            }
        }

        /// <summary>
        /// The step, in card widths and heights, a follower should take from its home: the
        /// cheapest of the fixed steps within the slide limit, where cost is the slide itself
        /// plus weighted overlap with hearts, other followers, faces, other bodies, obstacles,
        /// the gold heap and the face of its own body. The first step wins a tie.
        /// </summary>
        public static Vector2 FollowerStep(
            Rect home, float maxSlide, System.Nullable<Rect> ownBody,
            IReadOnlyList<Rect> hearts, IReadOnlyList<Rect> ribbons, IReadOnlyList<Rect> faces,
            IReadOnlyList<Rect> otherBodies, IReadOnlyList<Rect> plaques, System.Nullable<Rect> gold,
            out float cost, System.Text.StringBuilder trace = null)
        {
            Vector2 best = Vector2.zero;
            cost = float.MaxValue;
            // The slide limit never drops below a quarter card width, so even a zero limit allows
            // the ±0.25 steps.
            maxSlide = Mathf.Max(maxSlide, FollowerMinSlide * home.width);
            foreach ((float dx, float dy) in FollowerSteps)
            {
                if (Mathf.Abs(dx * home.width) > maxSlide + 1e-5f) continue;
                // With an own body, lifts above LabelMaxLift heights are ruled out, which drops
                // the 2.2 and 3.2 rows. The unmoved step always passes both filters, so a result
                // is always found.
                if (ownBody != null && dy > LabelMaxLift + 1e-4f) continue;
                Rect f = new Rect(home.x + dx * home.width, home.y + dy * home.height,
                    home.width, home.height);
                float area = Mathf.Max(1e-6f, f.width * f.height);
                // Movement cost is 0.2 per card width and 0.12 per card height. For example, step
                // (0, 1.2) starts at 0.144.
                float c = 0.2f * Mathf.Abs(dx) + 0.12f * Mathf.Abs(dy);
                if (ownBody != null && f.center.y < ownBody.Value.yMax - 0.35f * ownBody.Value.height)
                    c += 1.5f;
                // Each overlap term divides by the card's own area. Hearts and obstacles weigh 8,
                // earlier cards 4, faces 2 and the heap FollowerHeapCost.
                if (hearts != null) foreach (var r in hearts) c += 8f * StageRects.Overlap(f, StageRects.Grow(r, FollowerHeadAir)) / area;
                if (ribbons != null) foreach (var r in ribbons) c += 4f * StageRects.Overlap(f, StageRects.Grow(r, FaceAir)) / area;
                if (faces != null) foreach (var r in faces) c += 2f * StageRects.Overlap(f, r) / area;
                if (plaques != null) foreach (var r in plaques) c += 8f * StageRects.Overlap(f, r) / area;
                if (gold != null) c += FollowerHeapCost * StageRects.Overlap(f, gold.Value) / area;
                if (ownBody != null)
                {
                    Rect o = ownBody.Value;
                    // The top FramedFaceBottom share of the own body rect, grown by
                    // FollowerHeadAir, stands in for its face. Covering it costs 60 per area,
                    // which outweighs everything else.
                    Rect face = StageRects.Grow(new Rect(o.x,
                        o.yMax - FramedFaceBottom * o.height,
                        o.width, FramedFaceBottom * o.height), FollowerHeadAir);
                    c += 60f * StageRects.Overlap(f, face) / area;
                }
                if (otherBodies != null) foreach (var r in otherBodies) c += 4f * StageRects.Overlap(f, StageRects.Grow(r, FollowerBodyAir)) / area;
                trace?.Append($" ({dx:0.##}w,{dy:0.##}h)={c:0.000}");
                if (c < cost - 1e-4f) { cost = c; best = new Vector2(dx, dy); }
            }
            return best;
        }

        private static float Cost(Rect rect, VoteCombatHeart heart, float ownAllowance = OwnBodyFree)
        {
            float area = Mathf.Max(1e-6f, rect.width * rect.height);
            // Top band of the candidate: for example, a 0.1 by 0.1 rect gives a band from x +
            // 0.025, 0.05 wide, in the top 0.025.
            Rect face = new Rect(rect.x + rect.width * CleftShare, rect.yMax - rect.height * CleftShare,
                rect.width * (1f - 2f * CleftShare), rect.height * CleftShare);
            float faceArea = Mathf.Max(1e-6f, face.width * face.height);
            float cost = 0f;
            foreach (var (h, body) in bodies)
            {
                // The own body is charged only beyond the allowance, at 0.8 per share. None of the
                // other-body terms below apply to it.
                if (h == heart) { cost += 0.8f * Mathf.Max(0f, StageRects.Overlap(rect, body) / area - ownAllowance); continue; }
                float o = StageRects.Overlap(rect, body) / area;
                cost += 3f * o;
                // Other bodies cost 3 per covered share, a further 4 per share beyond
                // OtherBodyFree, and 2 per share of the top band they cover.
                cost += 4f * Mathf.Max(0f, o - OtherBodyFree);
                cost += 2f * StageRects.Overlap(face, body) / faceArea;
            }
            foreach (var (h, frame) in faces)
                cost += 40f * StageRects.Overlap(rect, frame) / area;
            var camera = heart.FacingCamera;
            if (camera != null && heart.Owner != null)
            {
                // The floor is the owner's viewport y minus OwnBodyFree rect heights. A rect whose
                // bottom dips below it pays 2 per rect height of dip.
                float attach = camera.WorldToViewportPoint(heart.Owner.transform.position).y
                    - OwnBodyFree * rect.height;
                float breach = attach - rect.yMin;
                if (breach > 0f) cost += 2f * breach / Mathf.Max(1e-5f, rect.height);
            }
            // Earlier hearts, grown by HeartAir, weigh 6, as do obstacles. The gold heap and faces
            // weigh 40.
            foreach (var f in placed)
                cost += 6f * StageRects.Overlap(rect, StageRects.Grow(f, HeartAir)) / area;
            foreach (var o in blocked)
                cost += 6f * StageRects.Overlap(rect, o) / area;
            if (heap.HasValue)
                cost += 40f * StageRects.Overlap(rect, heap.Value) / area;
            return cost;
        }

        #region Measurement

        /// <summary>
        /// Signed distance along the camera's forward axis. Negative values are behind the camera.
        /// </summary>
        private static float Depth(Camera camera, Vector3 world)
            => Vector3.Dot(world - camera.transform.position, camera.transform.forward);

        private static Rect HeartRect(Camera camera, VoteCombatHeart heart, Vector3 centre)
        {
            Vector3 screen = camera.WorldToViewportPoint(centre);
            float viewport = VoteCombatHudStyle.WorldPerViewport(camera, centre);
            // Height is the drawn world height over world units per viewport height, and width is
            // additionally divided by the aspect. For example, a 0.6 size with viewport 3 and
            // aspect 1.78 gives 0.2 by about 0.1125.
            float halfY = heart.DrawnWorldSize.y / viewport;
            float halfX = heart.DrawnWorldSize.x / viewport / Mathf.Max(0.01f, camera.aspect);
            // With a status count above zero, the rect grows downward by the 'above' amount and
            // leftward by the 'below' amount, while its top and right edges stay fixed. With the
            // example sizes, that is 0.072 and 0.0135.
            float above = heart.StatusCount > 0 ? halfY * WideFaceAboveBone : 0f;
            float below = heart.StatusCount > 0 ? halfX * FaceBelowBone : 0f;
            return new Rect(screen.x - halfX * 0.5f - below, screen.y - halfY * 0.5f - above,
                halfX + below, halfY + above);
        }

        private static Rect BodyRect(Camera camera, VoteCombatHeart heart)
        {
            var body = heart.Owner;
            Vector3 mark = body.transform.position;
            var g = heart.Wide ? null : GraphicOf(body);
            Vector3 frameOrigin = default, frameExtent = default;
            bool framed = g != null && VoteCombatRigSilhouette.TryFramed(
                g, out frameOrigin, out frameExtent, out _, out _);
            if (framed)
            {
                // The bottom is taken as the lower of the frame origin and the mark, so the body
                // always reaches down to the mark.
                Vector3 lo = camera.WorldToViewportPoint(new Vector3(frameOrigin.x, Mathf.Min(frameOrigin.y, mark.y), frameOrigin.z));
                Vector3 hi = camera.WorldToViewportPoint(frameExtent);
                // Min and max are applied per axis, so the rect is valid even if the projection
                // flips an axis.
                return Rect.MinMaxRect(Mathf.Min(lo.x, hi.x), Mathf.Min(lo.y, hi.y),
                    Mathf.Max(lo.x, hi.x), Mathf.Max(lo.y, hi.y));
            }
            // Without a silhouette, the body is a fixed box along world x and y: ±0.58 (wide ±0.8)
            // around the mark and 1.3 (wide 1.25) up.
            float height = heart.Wide ? BodyTopWide : BodyTop;
            float half = heart.Wide ? WideCoreHalfWidth : CoreHalfWidth;
            Vector3 foot = camera.WorldToViewportPoint(mark + new Vector3(-half, 0f, 0f));
            Vector3 head = camera.WorldToViewportPoint(mark + new Vector3(half, height, 0f));
            return Rect.MinMaxRect(Mathf.Min(foot.x, head.x), Mathf.Min(foot.y, head.y),
                Mathf.Max(foot.x, head.x), Mathf.Max(foot.y, head.y));
        }

        private static bool TryFaceRect(Camera camera, VoteCombatHeart heart, out Rect face)
        {
            face = default;
            var body = heart.Owner;
            if (body == null) return false;
            Vector3 mark = body.transform.position;
            Vector3 min, max;
            var g = heart.Wide ? null : GraphicOf(body);
            bool found = TryHeadBone(body, out Vector3 head, out bool framed);
            // The face is chosen by priority: the silhouette slot, then for wide bodies the head
            // bone (with no bone there is no face), then the head bone, then a fixed framed box,
            // then a fixed hero box above the mark.
            if (g != null && VoteCombatRigSilhouette.TryFramed(
                g, out _, out _, out Vector3 slotMin, out Vector3 slotMax))
            {
                min = slotMin;
                max = slotMax;
            }
            else if (heart.Wide)
            {
                if (!found) return false;
                min = new Vector3(head.x - WideFaceHalfWidth, head.y - WideFaceBelowBone, head.z);
                max = new Vector3(head.x + WideFaceHalfWidth, head.y + WideFaceAboveBone, head.z);
            }
            else if (found)
            {
                min = new Vector3(head.x - FaceHalfWidth, head.y - FaceBelowBone, head.z);
                max = new Vector3(head.x + FaceHalfWidth, head.y + FaceAboveBone, head.z);
            }
            else if (framed)
            {
                min = mark + new Vector3(-0.35000002f, FramedFaceBottom, 0f);
                max = mark + new Vector3(0.35000002f, FramedFaceTop, 0f);
            }
            else
            {
                min = mark + new Vector3(-FaceHalfWidth, HeroFaceBottom, 0f);
                max = mark + new Vector3(FaceHalfWidth, HeroFaceTop, 0f);
            }
            Vector3 lo = camera.WorldToViewportPoint(min);
            Vector3 hi = camera.WorldToViewportPoint(max);
            // No face is reported when either corner projects behind the camera.
            if (lo.z <= 0f || hi.z <= 0f) return false;
            face = Rect.MinMaxRect(Mathf.Min(lo.x, hi.x), Mathf.Min(lo.y, hi.y),
                Mathf.Max(lo.x, hi.x), Mathf.Max(lo.y, hi.y));
            return true;
        }

        /// <summary>
        /// The head bone in world space, cached per body and skeleton. Reports whether the
        /// skeleton has an image frame, and fails when the bone sits implausibly far from the
        /// body's mark.
        /// </summary>
        private static bool TryHeadBone(GridCharacterVisual body, out Vector3 head, out bool framed)
        {
            head = default;
            framed = false;
            var graphic = GraphicOf(body);
            if (graphic == null || graphic.Skeleton == null) return false;
            // The cache is keyed by body and refreshed when the graphic's skeleton instance
            // changes. Even a missing head bone is cached, as null.
            if (!headBones.TryGetValue(body, out var cached) || cached.Skeleton != graphic.Skeleton)
            {
                Skeleton skeleton = graphic.Skeleton;
                cached = (skeleton, SpineHeadBone.Find(skeleton), skeleton.FindBone("ImageFrame") != null);
                headBones[body] = cached;
            }
            // framed is set from the cache even when the plausibility test below fails.
            framed = cached.Framed;
            if (cached.Head == null) return false;
            head = cached.Head.GetWorldPosition(graphic.transform,
                graphic.MeshScale, graphic.MeshOffset);
            Vector3 mark = body.transform.position;
            // A bone is plausible only if it lies between OwnBodyFree and 2.4 world units above
            // the mark and within 1.6 sideways.
            return head.y > mark.y + OwnBodyFree && head.y < mark.y + 2.4f
                && Mathf.Abs(head.x - mark.x) < 1.6f;
        }

        #endregion

        private sealed class Follower
        {
            public RectTransform Root;
            public System.Func<Vector3> Home;
            /// <summary>
            /// World-space offset along camera right and up, eased each frame and kept between
            /// frames.
            /// </summary>
            public Vector2 Offset;
            /// <summary>
            /// World-unit slide cap, passed in at registration and converted to viewport units in
            /// each SolveFollowers pass.
            /// </summary>
            public float MaxSlide;
            public System.Func<(Vector3, float)> Body;
        }

        /// <summary>
        /// Drives the layout once a frame, late in LateUpdate.
        /// </summary>
        [DefaultExecutionOrder(10000)]
        private sealed class Runner : MonoBehaviour
        {
            private void LateUpdate() => VoteCombatHeartLayout.Solve(Time.deltaTime);

            private void OnDestroy()
            {
                // Clearing the field lets EnsureRunner build a replacement, but only if this
                // runner is still the current one.
                if (runner == this) runner = null;
            }
        }
    }
}
