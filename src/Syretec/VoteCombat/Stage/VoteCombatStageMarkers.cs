using System;
using System.Collections.Generic;
using DG.Tweening;
using Syretec.Dungeon;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Current-target marks: a flat combat ring under the actor and each target, and a target arrow above
    /// each living target. The ring takes the side colour: red for the enemy camp, the actor colour otherwise.
    /// </summary>
    public sealed class VoteCombatStageMarkers
    {
        private Func<UnityEngine.Camera> Camera => VoteCombatStageFloats.CameraOf(context);
        public IReadOnlyList<GameObject> Marks => marks;
    
        public const float RingAcross = 1f;
        public const float WideRingAcross = 1.7f;
        private const float WideRingDepthShare = 0.5f;       // ellipse depth = width × this for wide bodies
        private const float RingDepthShare = 0.7f;          // top-down foreshortening of the combat ring
        public const float ArrowHeartShare = 0.72f;          // its height vs the picked heart
        public const float ArrowTipInset = 0.054f;
        public const float ArrowHeartAir = 0.30f;       // arrow height when no heart shows; padding share around hearts
        public const float ArrowClearShare = 10f / 720f;  // clear gap above the head top
        public const float FramedArrowExtra = 17f / 720f; // + a framed rig's extra clearance
        public const float ArrowBobShare = 3f / 720f;   // sine amplitude riding the clear gap
        public const float ArrowBobHz = 1.4f;              // arrow bob; ring pulse keeps its own tempo
        public const float TargetHeartEmphasis = 1.12f;    // the picked heart gets a touch more presence
        private readonly VoteCombatStageContext context;
        private readonly List<GameObject> marks = new List<GameObject>();
        private readonly List<VoteCombatHeart> emphasized = new List<VoteCombatHeart>();
        private readonly List<VoteCombatHeart> bystanders = new List<VoteCombatHeart>();
        private readonly List<Rect> dockedCovers = new List<Rect>();
        private int dockedCoversFrame = -1;
        private readonly List<Rect> coverScratch = new List<Rect>();
    
        public VoteCombatStageMarkers(VoteCombatStageContext context)
        {
            this.context = context;
        }
    
        /// <summary>The actor and any targets; each living target gets a ring and an arrow.</summary>
        public void Show(string actorId, IReadOnlyList<string> targetIds)
        {
            // Clear first so marks, emphasis and bystander flags from a previous call never stack
            // up.
            Clear();
            var kit = VoteCombatUiKitService.Instance.Cached;
            // Without the UI kit or a live stage nothing is drawn, but the earlier marks are
            // already gone.
            if (kit == null || !context.IsUp()) return;
            var actorBody = context.Rigs.VisualOf(actorId);
            if (actorBody != null)
                Ring(actorBody, actorId, SideRing(actorId, kit), kit, IsEnemy(actorId));
            foreach (var id in targetIds ?? Array.Empty<string>())
            {
                // An actor that is also listed as a target keeps its single ring and gets no
                // arrow.
                if (id == actorId) continue;
                var body = context.Rigs.VisualOf(id);
                // Downed targets get no ring, arrow or emphasis.
                if (body == null || body.IsInDownedPose) continue;
                Ring(body, id, SideRing(id, kit), kit, IsEnemy(id));
                Arrow(body, kit);
                var heart = VoteCombatHeart.Of(body);
                if (heart != null)
                {
                    heart.Emphasis = TargetHeartEmphasis;
                    emphasized.Add(heart);
                }
            }
            // Every other heart recedes while the target is specific, even the actor's.
            // The ghost is the combat record, not a present body - skipped.
            foreach (var id in context.Registry.Ids)
            {
                if (id == actorId) continue;
                // Targets keep their emphasis and never become bystanders; a null target list
                // makes every non-actor a bystander.
                if (targetIds != null && System.Linq.Enumerable.Contains(targetIds, id)) continue;
                if (context.Registry.IsGhost(id)) continue;
                var heart = VoteCombatHeart.Of(context.Rigs.VisualOf(id));
                if (heart == null) continue;
                heart.Bystander = true;
                // Passes the method itself, so each heart reads the docked covers lazily and gets
                // at most one rebuild per frame.
                heart.DockedCovers = DockedCovers;   // a docked panel is intentional cover
                bystanders.Add(heart);
            }
        }
    
        public void Clear()
        {
            foreach (var mark in marks)
                if (mark != null) UnityEngine.Object.Destroy(mark);
            marks.Clear();
            // Emphasis and bystander state are reset on the hearts themselves, so Clear must run
            // before a new Show or teardown.
            foreach (var h in emphasized) if (h != null) h.Emphasis = 1f;
            emphasized.Clear();
            foreach (var h in bystanders) if (h != null) { h.Bystander = false; h.DockedCovers = null; }
            bystanders.Clear();
        }

        /// <summary>Geometry of the first placed arrow: pixels above the head top and off its centre.</summary>
        public bool TryArrowClearance(UnityEngine.Camera camera, out float tipAbovePixels, out float offCentrePixels)
        {
            tipAbovePixels = 0f;
            offCentrePixels = 0f;
            foreach (var mark in marks)
            {
                // Rings are in the same list and have no ArrowBobber, so only arrows can answer.
                var bobber = mark != null ? mark.GetComponent<ArrowBobber>() : null;
                if (bobber != null && bobber.TryGeometry(camera, out tipAbovePixels, out offCentrePixels))
                    return true;
            }
            return false;
        }

        private IVoteCombatHostView Board()
        {
            var v = context.BarCover != null ? context.BarCover.Board : null;
            // The Unity null check catches a destroyed view behind the interface reference, which
            // a plain null test misses.
            if (v == null || (v is UnityEngine.Object uo && uo == null) || !v.IsVisible) return null;
            return v;
        }

        /// <summary>Only a DOCKED panel is cover for the stage.</summary>
        private bool BoardDocked()
        {
            var board = Board();
            if (board == null) return false;
            coverScratch.Clear();
            // TryGetVotingCover returning false is read as docked; a true result means the panel
            // floats and is not stage cover.
            return !board.TryGetVotingCover(coverScratch);
        }

        /// <summary>The live panel's covered viewport rects while docked, cached per frame.</summary>
        private IReadOnlyList<Rect> DockedCovers()
        {
            // Several hearts ask every frame, so the board is queried at most once per frame.
            if (dockedCoversFrame == UnityEngine.Time.frameCount) return dockedCovers;
            dockedCoversFrame = UnityEngine.Time.frameCount;
            dockedCovers.Clear();
            if (BoardDocked() && Board() is VoteCombatHostView v)
                dockedCovers.AddRange(v.CoverViewportRects());
            return dockedCovers;
        }

        /// <summary>The room-code strip the docked panel occupies, margin-inflated so a ring never grazes
        /// it. False when not docked or without a dock layout.</summary>
        private bool TryStripRect(out Rect strip)
        {
            strip = default;
            if (!BoardDocked() || !(Board() is VoteCombatHostView v) || v.DockLayout == null) return false;
            var room = v.RoomCodeRect;
            if (room.width <= 0f || room.height <= 0f) return false;
            // Inflates the room-code rect by 24 units on each side in dock-layout space before it
            // is turned into viewport space.
            var flat = Rect.MinMaxRect(room.xMin - 24f,
                room.yMin - 24f, room.xMax + 24f,
                room.yMax + 24f);
            strip = v.DockLayout.ToViewport(flat);
            return true;
        }
    
        /// <summary>The ground mark takes the side palette: the target ring for the enemy's camp, the actor
        /// ring otherwise. Targeting is conveyed by the arrow alone.</summary>
        private Sprite SideRing(string id, VoteCombatUiKit kit)
        {
            return IsEnemy(id) ? kit.HudRingTarget : kit.HudRingActor;
        }
    
        private bool IsEnemy(string id)
        {
            var combatant = context.Registry.CombatantOf(id);
            return combatant != null && combatant.Side == CombatSide.Enemy;
        }
    
        /// <summary>Flat ground ring at a character's feet, pulsing gently; red rings also carry gapped
        /// variants so they can open toward a covering panel.</summary>
        private void Ring(GridCharacterVisual body, string id, Sprite sprite, VoteCombatUiKit kit,
            bool red)
        {
            if (sprite == null) return;
            var wide = context.IsWideBody(id);
            // Ring width in world units: 1 for normal bodies, 1.7 for wide ones.
            var across = wide ? WideRingAcross : 1f;
            var depth = wide ? WideRingDepthShare : RingDepthShare;
            var ring = VoteCombatHudFx.Canvas("VoteCombatMarkRing", body.transform, 1, Camera, false);
            // Sits 0.02 above the heap ground so the flat ring does not z-fight with the floor.
            ring.position = new Vector3(body.transform.position.x, context.HeapGround.y + 0.02f, body.transform.position.z);
            ring.rotation = Quaternion.Euler(90f, 0f, 0f);   // ring plane = XZ (ground), not the always-facing pointer plane
            // The canvas is scaled to 1/100, so a 100-unit image is one world unit; the image size
            // below is multiplied by 100 to match.
            ring.localScale = Vector3.one / 100f;
            var image = VoteCombatUiFactory.Image("Ring", ring, sprite, 0f, false);
            // Ellipse size: for example a normal ring is 1 × 0.7 world units, a wide one 1.7 ×
            // 0.85.
            VoteCombatUiFactory.Place(image.rectTransform, Vector2.zero, new Vector2(across, across * depth) * 100f);
            var handle = ring.gameObject.AddComponent<RingPulse>();
            // Red rings collect the kit's gapped variants, one per gap angle the kit has art for.
            var gapped = new List<(int, Sprite)>();
            // Only enemy rings get gapped variants; other rings can only shrink or hide.
            if (red)
                foreach (var degrees in RingPulse.GapAngles)
                {
                    var g = kit.HudRingTargetGap(degrees);
                    if (g != null) gapped.Add((degrees, g));
                }
            // Half-extents for rim sampling: normal 0.5 wide by 0.35 deep.
            handle.Initialize(Camera, depth * across * 0.5f, across * 0.5f, TryStripRect, image, gapped);
            marks.Add(ring.gameObject);
        }
    
        /// <summary>The target arrow above a single intended victim, gently bobbing.</summary>
        private void Arrow(GridCharacterVisual body, VoteCombatUiKit kit)
        {
            if (kit.HudTargetArrow == null) return;
            var canvas = VoteCombatHudFx.Canvas("VoteCombatMarkArrow", body.transform, 12, Camera, true);
            canvas.localScale = Vector3.one / 100f;
            var sprite = kit.HudTargetArrow;
            // Height is fixed at one unit and width follows the sprite's aspect; the max with 1
            // guards a zero-height rect.
            var aspect = sprite.rect.width / Mathf.Max(1f, sprite.rect.height);   // square art reads native
            VoteCombatUiFactory.Place(VoteCombatUiFactory.Image("Arrow", canvas, sprite, 0f, true).rectTransform, Vector2.zero,
                new Vector2(aspect, 1f) * 100f);
            // The target arrow draws over every body.
            WorldUIAlwaysOnTop.Apply(canvas.gameObject);
            VoteCombatHudStyle.OnHudLayer(canvas.gameObject);
            var bob = canvas.gameObject.AddComponent<ArrowBobber>();
            bob.Initialize(body, Camera);
            marks.Add(canvas.gameObject);

            // The arrow is registered as an obstacle for pop-ups; the bobber unregisters it on
            // destroy.
            VoteCombatHudPop.RegisterObstacle(canvas);
        }

        /// <summary>Keeps the arrow's tip a clear gap above the picked head's top edge, stepping up past
        /// overlapping hearts, with a slow sine bob (LateUpdate so layout owns the root).</summary>
        [DefaultExecutionOrder(10001)]
        private sealed class ArrowBobber : MonoBehaviour
        {
            private GridCharacterVisual body;
            private Func<Camera> camera;
            private float height; private Vector3 tip; private bool placed;
            private float headTop;
    
            public void Initialize(GridCharacterVisual target, Func<Camera> cameraProvider)
            {
                body = target;
                camera = cameraProvider;
                // Places the arrow at once so it does not show at the canvas origin for a frame.
                LateUpdate();
            }
    
            private void OnDestroy() => VoteCombatHudPop.UnregisterObstacle((RectTransform)transform);
    
            private bool TryBodyBox(out Rect box)
            {
                foreach (var (b, rect) in VoteCombatHeartLayout.LastOwnedBodyRects)
                    if (b == body) { box = rect; return true; }
                box = default;
                return false;
            }
    
            private void LateUpdate()
            {
                if (body == null) return;
                var cam = camera?.Invoke();
                var heart = VoteCombatHeart.Of(body);
                height = heart != null && heart.Alpha > 0f
                    ? VoteCombatStageMarkers.ArrowHeartShare * heart.DrawnWorldHeight : VoteCombatStageMarkers.ArrowHeartAir;
                transform.localScale = Vector3.one * (height / 100f);
                if (cam == null || !TryBodyBox(out var box))
                {
                    // Before layout's first pass (or without a camera): park over the anchor.
                    var fallback = cam != null ? cam.transform.up : Vector3.up;
                    tip = VoteCombatStageFloats.AnchorOver(body) + fallback * 0.1f;
                    // Tip-to-centre offset of 0.446 × height keeps the arrow's tip, not its
                    // centre, at the target point.
                    transform.position = tip + fallback * (height * 0.446f);
                    // Unplaced arrows report no geometry, so TryGeometry stays false until the
                    // layout has a box.
                    placed = false;
                    return;
                }
                // Camera-space depth of the body, so the tip is unprojected back onto the body's
                // own plane.
                float depth = Vector3.Dot(body.transform.position - cam.transform.position, cam.transform.forward);
                // Viewport space measured on the actor's own plane.
                float perViewport = VoteCombatHudStyle.WorldPerViewport(cam, body.transform.position);
                var heightV = height / perViewport;
                // Half width in viewport x: 90% of height, corrected for aspect since viewport x
                // and y differ in scale.
                var half = 0.5f * heightV * 0.9f / Mathf.Max(0.01f, cam.aspect);
                float top = box.yMax;
                // The body's face rect may reach higher than its box.
                foreach (var (b, rect) in VoteCombatHeartLayout.LastOwnedFaceRects)
                    if (b == body) top = Mathf.Max(top, rect.yMax);
                // Wide rigs: clear the measured art top, capped at two units above the body.
                if (heart != null && heart.Wide &&
                    VoteCombatOverheadLift.TryMeasureArtTop(body.Representation, out var artTop))
                {
                    var bodyPos = body.transform.position;
                    top = Mathf.Max(top, cam.WorldToViewportPoint(new Vector3(bodyPos.x,
                        Mathf.Min(artTop, bodyPos.y + 2f), bodyPos.z)).y);
                }
                headTop = top;  // for TryGeometry
                // Framed rigs get extra clearance.
                var silhouette = heart != null && heart.Wide ? null
                    : body.GetComponentInChildren<Spine.Unity.SkeletonGraphic>();
                bool framed = silhouette != null &&
                    VoteCombatRigSilhouette.TryFramed(silhouette, out _, out _, out _, out _);
                float clout = framed ? VoteCombatStageMarkers.FramedArrowExtra : 0f;
                // Clear gap of 10/720 of the viewport, plus 17/720 more for framed rigs.
                float T = top + VoteCombatStageMarkers.ArrowClearShare + clout;
                // If a visible heart overlaps the arrow, step it up (at most eight times).
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    var candidate = new Rect(box.center.x - half, T, 2f * half, heightV);
                    bool free = true;
                    foreach (var pair in VoteCombatHeartLayout.LastHeartRects)
                    {
                        var h = pair.Key;
                        var rect = pair.Value;
                        if (h == null || h.Alpha <= 0f) continue;
                        var allow = VoteCombatStageMarkers.ArrowHeartAir * rect.width;
                        // Heart padding is 30% of its width; vertical padding is multiplied by
                        // aspect to equal it on screen.
                        var padded = new Rect(rect.x - allow, rect.y - allow * cam.aspect,
                            rect.width + 2f * allow, rect.height + 2f * allow * cam.aspect);
                        if (padded.Overlaps(candidate)) { free = false; break; }
                    }
                    if (free) break;
                    // Each step lifts by a quarter of the arrow's height; after eight tries the
                    // last candidate is used anyway.
                    T += 0.25f * heightV;
                }
                // Keeps the whole arrow below 98.5% of the viewport height, even if that puts it
                // back over a heart.
                T = Mathf.Min(T, 0.985f - heightV);
                float wave = VoteCombatStageMarkers.ArrowBobShare *
                    (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * VoteCombatStageMarkers.ArrowBobHz * Time.time));
                tip = cam.ViewportToWorldPoint(new Vector3(box.center.x, T + wave, depth));
                transform.position = tip + cam.transform.up * (height * 0.446f);
                placed = true;
            }
    
            /// <summary>The live arrow's pixels above the picked head's top edge and its offset right of
            /// that head's centre.</summary>
            public bool TryGeometry(Camera cam, out float tipAbovePixels, out float offCentrePixels)
            {
                tipAbovePixels = 0f;
                offCentrePixels = 0f;
                if (cam == null || !placed || !TryBodyBox(out var box)) return false;
                var p = cam.WorldToViewportPoint(tip);
                // Scaled to a 1440-pixel-high reference; 1440 × aspect gives the matching width.
                tipAbovePixels = (p.y - Mathf.Max(box.yMax, headTop)) * 1440f;
                offCentrePixels = (p.x - box.center.x) * 1440f * cam.aspect;
                return true;
            }

            /// <summary>The pointer's viewport rect.</summary>
            public Rect ViewportRect(Camera cam)
            {
                var p = cam.WorldToViewportPoint(tip);
                float perViewport = VoteCombatHudStyle.WorldPerViewport(cam, transform.position);
                float heightV = height / perViewport;
                float half = 0.5f * heightV * 0.9f / Mathf.Max(0.01f, cam.aspect);
                return new Rect(p.x - half, p.y, half * 2f, heightV);
            }
        }
    
        /// <summary>Ring pulse (scale 100%→104%) that also picks the largest fit whose rim stays inside the
        /// safe viewport and off a docked panel's strip, swapping to a gapped sprite when needed.</summary>
        private sealed class RingPulse : MonoBehaviour
        {
            /// <summary>The docked panel's strip as a viewport rect; false when nothing covers the stage.</summary>
            public delegate bool StripRect(out Rect rect);
            public const float SafeBottom = 0.012f;
            private const float SafeSide = 0.012f;               // same inset both sides
            /// <summary>Half-angle of the rim left unchecked around a gap.</summary>
            public const float GapHalf = 60f;
            private const int RimSamples = 48;      // rim points checked
            private const float DrawnRim = 0.93f;   // drawn art reaches this share of its image rect

            /// <summary>
            /// Ring sizes tried in order; 0.55 is also the floor the visual scale never goes below.
            /// </summary>
            private static readonly float[] Fits = new float[] { 1f, 0.75f, 0.55f };
            /// <summary>
            /// With gaps the full size comes last, so a smaller gapped ring wins over a full one.
            /// </summary>
            private static readonly float[] GapFits = new float[] { 0.75f, 0.55f, 1f };
            public static readonly int[] GapAngles = { 270, 225, 315 };
            /// <summary>
            /// Gap angles tried toward a docked strip; 270 is last, so angled gaps come first.
            /// </summary>
            public static readonly int[] SwooshAngles = { 225, 315, 270 };
            private Vector3 baseScale;
            private Func<Camera> camera;
            private StripRect strip;
            private float halfDepth, halfWidth;
            private CanvasGroup group;
            private Image ring;
            private Sprite whole;
            private List<(int, Sprite)> gaps;

            public float Fit { get; private set; } = 1f;
            public int Gap { get; private set; } = -1;
    
            public void Initialize(Func<Camera> cameraProvider, float halfDepthWorld, float halfWidthWorld,
                StripRect stripRect, Image ringImage, List<(int, Sprite)> gapped)
            {
                camera = cameraProvider;
                halfDepth = halfDepthWorld;
                halfWidth = halfWidthWorld;
                strip = stripRect;
                group = GetComponent<CanvasGroup>();
                ring = ringImage;
                whole = ringImage != null ? ringImage.sprite : null;
                gaps = gapped ?? new List<(int, Sprite)>();
            }
    
            private void Start() => baseScale = transform.localScale;
    
            private void LateUpdate()
            {
                // baseScale is set in Start; until then it is zero and scaling would collapse the
                // ring.
                if (baseScale == Vector3.zero) return;
                // Pulse factor runs 1.00 to 1.04 at 1.5 Hz.
                float bounce = 1f + 0.02f * (1f + Mathf.Sin(3f * Mathf.PI * Time.time));
                var cam = camera?.Invoke();
                if (cam == null || group == null) { transform.localScale = baseScale * bounce; return; }
                Rect stripRect = default;
                bool hasStrip = strip != null && strip(out stripRect);
                float newFit = 0f;
                int newGap = -1;
                if (hasStrip)
                {
                    // A covering panel: first try a gapped rim that turns its gap toward the strip.
                    for (int f = 0; f < Fits.Length && newFit <= 0f; f++)
                    for (int s = 0; s < SwooshAngles.Length; s++)
                    {
                        int angle = SwooshAngles[s];
                        // Checks at 5% over the fit to leave room for the pulse's 4% growth.
                        if (HasGap(angle) && Clear(cam, Fits[f] * 1.05f, hasStrip, stripRect, angle))
                        { newFit = Fits[f]; newGap = angle; break; }
                    }
                }
                // Then a whole ring; with no strip this is the only pass before gaps are used for
                // screen edges.
                if (newFit <= 0f)
                {
                    newGap = -1;
                    for (int f = 0; f < Fits.Length; f++)
                        if (Clear(cam, Fits[f] * 1.05f, hasStrip, stripRect, -1)) { newFit = Fits[f]; break; }
                }
                if (newFit <= 0f)
                {
                    for (int f = 0; f < GapFits.Length && newFit <= 0f; f++)
                    for (int g = 0; g < gaps.Count; g++)
                    {
                        int gapDegrees = gaps[g].Item1;
                        if (Clear(cam, GapFits[f] * 1.05f, hasStrip, stripRect, gapDegrees))
                        { newFit = GapFits[f]; newGap = gapDegrees; break; }
                    }
                }
                Fit = newFit;
                Gap = newGap;
                if (ring != null)
                {
                    var shown = whole;
                    for (int i = 0; i < gaps.Count; i++) if (gaps[i].Item1 == newGap) shown = gaps[i].Item2;
                    if (ring.sprite != shown) ring.sprite = shown;
                }
                // A ring with no clear fit is hidden, not drawn across an edge or the panel.
                group.alpha = newFit > 0f ? 1f : 0f;
                transform.localScale = baseScale * bounce * Mathf.Max(newFit, Fits[Fits.Length - 1]);
            }
    
            /// <summary>Whether a gapped sprite exists for the given angle.</summary>
            private bool HasGap(int degrees)
            {
                for (int i = 0; i < gaps.Count; i++)
                    if (gaps[i].Item1 == degrees && gaps[i].Item2 != null) return true;
                return false;
            }

            /// <summary>The rim stays inside the safe viewport and, when docked, off the strip; samples
            /// inside the gap are skipped.</summary>
            private bool Clear(Camera cam, float scale, bool docked, Rect strip, int gapDegrees)
            {
                var c = transform.position;
                for (int s = 0; s < RimSamples; s++)
                {
                    float degrees = s * 360f / RimSamples;
                    // Samples within ±60° of the gap angle are skipped, so a 120° arc may cross an
                    // edge or the strip.
                    if (gapDegrees >= 0 && Mathf.Abs(Mathf.DeltaAngle(degrees, gapDegrees)) <= GapHalf) continue;
                    float rad = degrees * Mathf.Deg2Rad;
                    // Samples the drawn rim in the XZ ground plane, at 93% of the image's
                    // half-extents where the art ends.
                    var p = c + new Vector3(
                        Mathf.Cos(rad) * halfWidth * scale * DrawnRim, 0f,
                        Mathf.Sin(rad) * halfDepth * scale * DrawnRim);
                    var vp = cam.WorldToViewportPoint(p);
                    // Points behind the camera count as outside.
                    if (vp.z <= 0f || vp.y < SafeBottom || vp.y > 1f - SafeBottom ||
                        vp.x < SafeSide || vp.x > 1f - SafeSide)
                        return false;
                    if (docked && strip.Contains(new Vector2(vp.x, vp.y))) return false;
                }
                return true;
            }
        }
    }
}
