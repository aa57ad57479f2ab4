/*
 * Holds the combat stage's shared state and turns seats, arena offsets and shot subjects into
 * world points and framing boxes fitted to the camera. Cut sends each shot to a group hold, a
 * follow, a pan or the overview, moves the camera and then dresses the room to suit the framing.
 * Everything it dims, hides, fades or puts out is recorded in the lists below, and RestoreBars
 * undoes all of it; Cut clears the last shot's dressing before it dresses for the next one. The
 * overview framing is cached under a hash of its inputs, and the measured backdrop is cached until
 * ArenaHeight changes.
 */
using System;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Host;
using Syretec.VoteCombat.UI;
using UnityEngine;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Shared state of the combat stage: the arena's world geometry (seat to world point,
    /// backdrop, floor line), the footprint each body reports, and the dimming, hiding and
    /// framing built on them. Collaborators share one context rather than holding
    /// references to each other.
    /// </summary>
    public sealed class VoteCombatStageContext
    {
        /// <summary>
        /// Missing callbacks are swapped for defaults: a speed of 1, the real-time clock, no player
        /// and no drawings. The registry is assigned before the rig spawner and bar cover are
        /// built, and both of those receive this context.
        /// </summary>
        public VoteCombatStageContext(GridManager grid, GridCameraController camera, StatsService stats, IVoteCombatSfx sfx, Func<float> combatSpeed, Func<float> clock, Func<string, Player> playerOf, Func<QuestDrawingCache> drawings)
        {
            Grid = grid;
            Camera = camera;
            Stats = stats;
            Sfx = sfx;
            // A missing speed source reads as a constant 1.
            CombatSpeed = combatSpeed ?? (() => 1f);
            // realtimeSinceStartup keeps counting when Unity's timeScale is changed, so the stage
            // clock does not follow it.
            Clock = clock ?? (() => Time.realtimeSinceStartup);
            PlayerOf = playerOf ?? (_ => null);
            Drawings = drawings ?? (() => null);
            Registry = new VoteCombatRigRegistry();
            Rigs = new VoteCombatRigSpawner(this);
            BarCover = new VoteCombatBarCover(this);
        }

        /// <summary>The party's slot by participant ID.</summary>
        public Func<string, PlayerSlot> PlayerSlotOf { get; set; } = _ => null;

        /// <summary>
        /// May be null. CellSize, CellToWorldGround and every room lookup fall back or stop when it
        /// is.
        /// </summary>
        public GridManager Grid { get; }
        /// <summary>
        /// May be null, or may have no camera of its own. Cut then does nothing, and Aspect falls
        /// back to 16:9.
        /// </summary>
        public GridCameraController Camera { get; }
        public StatsService Stats { get; }
        public IVoteCombatSfx Sfx { get; }
        /// <summary>The combat-clock rate, read live so a speed change lands on the next pause.</summary>
        public Func<float> CombatSpeed { get; }
        /// <summary>The stage's clock, read live. Seconds.</summary>
        public Func<float> Clock { get; }
        public Func<string, Player> PlayerOf { get; }
        public Func<QuestDrawingCache> Drawings { get; }
        /// <summary>
        /// Kept apart from this context's own dictionaries. All the ID loops below walk
        /// Registry.Ids.
        /// </summary>
        public VoteCombatRigRegistry Registry { get; }
        public VoteCombatRigSpawner Rigs { get; }
        public VoteCombatBarCover BarCover { get; }
        /// <summary>The pause store that freezes the gold floats.</summary>
        public VoteCombatGoldFloatHold GoldFloats { get; } = new VoteCombatGoldFloatHold();
        /// <summary>The stage's effect layer; a null decorator until one is lent.</summary>
        public IStageCastDecorator Cast { get; set; } = NullStageCastDecorator.Instance;
        /// <summary>Whether the overlay over the board is up.</summary>
        public Func<bool> IsUp { get; set; } = () => false;
        /// <summary>The host's pacing epoch.</summary>
        public Func<int> Epoch { get; set; } = () => 0;
        /// <summary>The rigs' transforms under the stage root, null until the first encounter.</summary>
        public Transform StageRoot { get; set; }
        /// <summary>The heap prop and the pile it is currently showing.</summary>
        public VoteCombatLootPileProp Loot { get; set; }
        public LootPileSnapshot ShownPile { get; set; }
        /// <summary>Stops the handled die and its motes on every path out. Null when no die shows.</summary>
        public Action DiceCleanup { get; set; }

        /// <summary>Ticks written in combat-clock time.</summary>
        public float Scaled(float seconds) { return VoteCombatPacing.Scaled(seconds, CombatSpeed()); }

        /// <summary>
        /// Wraps the cue in a try so that a throwing cue only logs a warning and the caller carries
        /// on. A null Sfx plays nothing.
        /// </summary>
        public void PlayCue(VoteCombatSfxCue cue) {
            try
            {
                // Reads the property once into a local, so the null check and the call use the
                // same instance.
                IVoteCombatSfx sfx = Sfx;
                if (sfx != null) { Syretec.VoteCombat.Host.VoteCombatSfxCues.PlayCue(sfx, cue); }
            }
            catch (Exception e) { Debug.LogWarning("[VoteCombatStage] SFX cue " + cue + " failed: " + e.Message); }
        }

        /// <summary>
        /// A null list is ignored. Each cue goes through PlayCue and its own try, so one failing
        /// cue does not stop the ones after it.
        /// </summary>
        public void PlayCues(IReadOnlyList<VoteCombatSfxCue> cues) {
            if (cues == null) { return; }
            foreach (VoteCombatSfxCue cue in cues) { PlayCue(cue); }
        }

        /// <summary>A named effect. A failure is a warning, not an error.</summary>
        public void PlaySound(string soundEffectKey) {
            // Null and empty keys are dropped before Sfx is touched, so they are never logged as
            // failures.
            if (string.IsNullOrEmpty(soundEffectKey)) { return; }
            try { Sfx?.Play(soundEffectKey); }
            catch (Exception e) { Debug.LogWarning("[VoteCombatStage] SFX '" + soundEffectKey + "' failed: " + e.Message); }
        }

        // -------- arena geometry ------------------------------------------------

        int arenaHeight = 15;
        /// <summary>
        /// Defaults to 15 rows. The setter turns zero or a negative value back into 15, so
        /// CenterYFor and the backdrop lines always get a positive height.
        /// </summary>
        public int ArenaHeight
        {
            get { return arenaHeight; }
            // The backdrop offsets are cached per height; a height change has to forget them.
            set { arenaHeight = value > 0 ? value : 15; measuredBackdrop = null; measuredFrontBackdrop = null; }
        }

        /// <summary>
        /// Falls back to 1 when there is no grid or layout, so cell-unit offsets then read directly
        /// as world units.
        /// </summary>
        float CellSize { get { return Grid != null && Grid.WorldLayout != null ? Grid.WorldLayout.CellSize : 1f; } }

        /// <summary>A seat's ground point in world space.</summary>
        public Vector3 SeatToGround((int X, int Z) seat)
        {
            (float dx, float dz) = VoteCombatArenaLayout.SeatOffset(seat);
            // Seat offsets are in cells and are scaled onto the arena centre. For example, an
            // offset of (2, -1) with a cell size of 1.5 lands 3 units along x and -1.5 along z
            // from ArenaCenter.
            return ArenaCenter + new Vector3(dx, 0f, dz) * CellSize;
        }

        /// <summary>A seat's standing point: the ground point plus the visuals' own offset.</summary>
        public Vector3 SeatToWorld((int X, int Z) seat)
        {
            // Differs from SeatToGround only by the visual offset. Positions for drawn bodies use
            // this, and positions on the floor use SeatToGround.
            return SeatToGround(seat) + GridWorldLayout.CharacterVisualOffset;
        }

        /// <summary>A grid cell's ground point in world space.</summary>
        public Vector3 CellToWorldGround((int X, int Z) cell)
        {
            // The layout's own mapping is used when it exists.
            var layout = Grid != null ? Grid.WorldLayout : null;
            if (layout != null) { return layout.GridToWorld(cell.X, cell.Z); }
            // Without a layout, each cell is one unit wide and the point is its middle. For
            // example, cell (3, 4) maps to (3.5, 0, 4.5).
            return new Vector3(cell.X + 0.5f, 0f, cell.Z + 0.5f);
        }

        /// <summary>The middle of the stage: the middle of the arena alley.</summary>
        public Vector3 ArenaCenter
        {
            // The column is fixed at 12, and the row comes from the arena height. It is recomputed
            // on every read, so a height change moves it straight away.
            get { return CellToWorldGround((12, VoteCombatArenaLayout.CenterYFor(ArenaHeight))); }
        }

        /// <summary>Where a side's first line stands for a strike frame.</summary>
        public Vector3 StrikeSpot(CombatSide side, bool wide = false)
        {
            // The spot depends on where the two lines currently meet, so it moves as the lineups
            // change.
            return OffsetToWorld(VoteCombatArenaLayout.StrikeOffset(side, wide, LinesFrontZ));
        }

        /// <summary>Where the two fighting lines meet.</summary>
        public float? LinesFrontZ { get { return VoteCombatArenaLayout.LinesFrontZ(Registry.LineupOf(CombatSide.Player), Registry.LineupOf(CombatSide.Enemy)); } }

        /// <summary>An arena offset's world point.</summary>
        public Vector3 OffsetToWorld((float X, float Z) offset)
        {
            // Adds the visual offset just as SeatToWorld does, so a strike spot and a seated
            // body's standing point share the same footing.
            return ArenaCenter + new Vector3(offset.X, 0f, offset.Z) * CellSize + GridWorldLayout.CharacterVisualOffset;
        }

        /// <summary>World z of the middle of the gap between the two lines, and zero with
        /// no fight in view.</summary>
        public float FightCentreZ
        {
            get
            {
                // Front and back are arena offsets in cells, taken from both lineups.
                float? front = LinesFrontZ;
                float? back = VoteCombatArenaLayout.LinesBackZ(Registry.LineupOf(CombatSide.Player), Registry.LineupOf(CombatSide.Enemy));
                // The mean of the two, scaled by CellSize, is measured from the arena centre and
                // is not an absolute z. For example, a front of 1 and a back of 3 with a cell size
                // of 2 give 4. If either line is missing, the result is 0.
                return front != null && back != null ? (front.Value + back.Value) * 0.5f * CellSize : 0f;
            }
        }

        /// <summary>The die's landing square, in world x and z.</summary>
        public Rect DiceRect
        {
            get
            {
                // The layout's rect is in cells around the centre and depends on where the lines
                // meet.
                Vector3 center = ArenaCenter;
                float s = CellSize;
                (float minX, float minZ, float maxX, float maxZ) = VoteCombatArenaLayout.DiceRect(LinesFrontZ);
                // Each edge is scaled by the cell size and shifted onto the centre. For example, a
                // min x of -1 with a cell size of 2 and a centre x of 10 gives 8.
                return Rect.MinMaxRect(center.x + minX * s, center.z + minZ * s,
                    center.x + maxX * s, center.z + maxZ * s);
            }
        }

        /// <summary>
        /// Body framing boxes in world units. The wide pair is for bodies that occupy a multi-cell
        /// species' seat.
        /// </summary>
        public const float BodyBoxWidth = 1.3f;
        public const float BodyBoxHeight = 2.25f;
        public const float WideBodyBoxWidth = 2.3f;
        public const float WideBodyBoxHeight = 2.9f;
        /// <summary>
        /// Height caps that TryBoxOf applies to a body lying in its downed pose.
        /// </summary>
        public const float DownedBoxHeight = 1.1f;
        public const float DownedWideBoxHeight = 1.35f;
        /// <summary>
        /// Half-width in cells, scaled by CellSize, within which a back-wall piece's centre has to
        /// lie to count in MeasureBackdrop.
        /// </summary>
        public const float BackdropMeasureHalfWidth = 9f;
        /// <summary>
        /// Matched by exact name against every active transform under the room.
        /// </summary>
        public const string WallsRootName = "GridWalls";
        /// <summary>
        /// A corner counts as out of the shot only once its furthest sample lies at least this far
        /// outside the frame edge, in viewport fraction.
        /// </summary>
        public const float CornerClear = 0.01f;
        /// <summary>
        /// Viewport slack a corner-cleared framing may spill past its shot bounds before the slide
        /// is refused.
        /// </summary>
        public const float CornerSlideSlack = 0.02f;
        /// <summary>
        /// Factor applied to the heap's red, green and blue while it is dimmed. Alpha is left as it
        /// was.
        /// </summary>
        public const float HeapHoldPrint = 0.8f;
        /// <summary>
        /// A heap drawn narrower than this fraction of the viewport counts as a speck under a
        /// callout.
        /// </summary>
        public const float HeapSpeckWidth = 0.075f;

        /// <summary>
        /// Shader property IDs are looked up once and then used for the HasProperty checks when
        /// dimming and restoring the heap.
        /// </summary>
        static readonly int HeapBaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int HeapColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Maps each ID to the registry epoch when its bar was hidden. RestoreBars shows the bar
        /// again only if the epoch still matches.
        /// </summary>
        readonly Dictionary<string, int> hiddenBars = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Rigs that ShowBarsOnlyFor dimmed. An entry is made only when SetDimmed reports a change.
        /// </summary>
        readonly Dictionary<string, GridCharacterVisual> dimmed = new Dictionary<string, GridCharacterVisual>(StringComparer.Ordinal);
        /// <summary>
        /// Torch lights put out by HideCutTorches, each paired with a float, and handed to Relight
        /// by RestoreBars.
        /// </summary>
        readonly List<(Light, float)> putOutFires = new List<(Light, float)>();
        /// <summary>
        /// The heap renderers' colours from before dimming, with a flag that tells sprite tint
        /// apart from material colour.
        /// </summary>
        readonly List<(Renderer Renderer, Color Color, bool IsSprite)> dimmedHeap = new List<(Renderer, Color, bool)>();
        /// <summary>
        /// Bystanders hidden by HideCutBystanders, restored in RestoreBars.
        /// </summary>
        readonly Dictionary<string, GridCharacterVisual> hiddenBodies = new Dictionary<string, GridCharacterVisual>(StringComparer.Ordinal);
        /// <summary>
        /// Props switched off by this stage's hides. RestoreBars switches them back on.
        /// </summary>
        readonly List<GameObject> hiddenProps = new List<GameObject>();
        /// <summary>
        /// Renderers disabled for corner sides and cut torches. RestoreBars turns them back on.
        /// </summary>
        readonly List<Renderer> hiddenRenderers = new List<Renderer>();
        /// <summary>
        /// Rigs faded by FadeOutAudience. Keeping them here stops a second fade of the same rig and
        /// lets FadeInAudience reverse them.
        /// </summary>
        readonly Dictionary<string, GridCharacterVisual> faded = new Dictionary<string, GridCharacterVisual>(StringComparer.Ordinal);
        /// <summary>
        /// Reused on every call to DockedCovers. Its contents are only valid for the frame recorded
        /// beside it.
        /// </summary>
        readonly List<Rect> dockedCovers = new List<Rect>();
        /// <summary>
        /// Scratch buffer that the board writes its voting cover into.
        /// </summary>
        readonly List<Rect> votingCoverScratch = new List<Rect>();
        /// <summary>
        /// Starts at -1 so that the first call always recomputes.
        /// </summary>
        int dockedCoversFrame = -1;

        /// <summary>
        /// The heap's place depends on both lineups and on how large each seat's body is drawn,
        /// which DrawnBodyAt supplies.
        /// </summary>
        public (float X, float Z) HeapOffset => VoteCombatArenaLayout.HeapOffset(Registry.LineupOf(CombatSide.Player), Registry.LineupOf(CombatSide.Enemy), DrawnBodyAt);

        /// <summary>How big the body on a seat is drawn: an estimate for an empty seat,
        /// fixed sizes for ghosts and narrow bodies, and a tall or short wide body.</summary>
        (float Width, float Height) DrawnBodyAt((int X, int Z) seat)
        {
            // The seat's occupant is found by mark. An empty seat gets the layout's estimated
            // size.
            string who = OccupantOf(seat);
            if (who == null) { return VoteCombatArenaLayout.EstimatedBody(seat); }
            // Ghosts and narrow bodies get fixed sizes regardless of their art.
            if (Registry.IsGhost(who)) { return (0.62f, 1.95f); }
            if (!IsWideBody(who)) { return (0.45f, 1.65f); }
            var body = Registry.CombatantOf(who);
            // A wide body whose combatant can't be found is treated as tall.
            bool tall = body == null || VoteCombatArenaLayout.StandsTall(body.CharacterId);
            // A short wide body takes BodyBoxWidth, 1.3, as its height, against 2.1 for a tall
            // one.
            return (1.15f, tall ? 2.1f : BodyBoxWidth);
        }

        /// <summary>True when the combatant wears a multi-cell species' seat.</summary>
        public static bool IsSpeciesSized(StageCombatant combatant)
        {
            // Null combatants, ghosts and combatants without a character ID are never counted as
            // species-sized. Everyone else is, if the character's grid presence spans more than
            // one cell.
            return combatant != null && !combatant.IsGhost && !string.IsNullOrEmpty(combatant.CharacterId)
                && CharacterGridPresence.For(combatant.CharacterId).IsMultiCell;
        }

        public bool IsWideBody(string combatantId)
        {
            // Checks the registry's ghost flag as well as the combatant's own, so a ghost stays
            // narrow either way.
            return !Registry.IsGhost(combatantId) && IsSpeciesSized(Registry.CombatantOf(combatantId));
        }

        (float Top, float Front)? measuredBackdrop;
        (float Top, float Front)? measuredFrontBackdrop;

        /// <summary>How far the backdrop rises above the floor and tucks behind the heap,
        /// in world units. Measured by MeasureBackdrop; until that has run, a default
        /// height and the arena's own backdrop line.</summary>
        public (float Top, float Front) Backdrop
        {
            // Until a measurement exists, the top is 5.26 units and the front is the arena's own
            // backdrop line for the current height.
            get { return measuredBackdrop ?? (5.26f, VoteCombatArenaLayout.BackdropTopZFor(ArenaHeight)); }
        }

        /// <summary>Where the back wall's front edge stands. Measured by MeasureBackdrop;
        /// until then the arena's own back floor line.</summary>
        public (float Top, float Front) FrontBackdrop
        {
            // Until measured, the front edge shares Backdrop's top and stands on the back floor
            // line.
            get { return measuredFrontBackdrop ?? (Backdrop.Top, VoteCombatArenaLayout.BackFloorEdgeZ(ArenaHeight)); }
        }

        /// <summary>Reads the room's own wall pieces and caches how far they rise above the
        /// arena floor and how far behind it they stand. Nothing to measure leaves the cached
        /// values standing.</summary>
        public (float Top, float Front) MeasureBackdrop(Transform roomContainer)
        {
            // Without a room, the cached or default backdrop comes back unchanged.
            if (roomContainer == null) { return Backdrop; }
            Vector3 center = ArenaCenter;
            float topWorld = float.MinValue;
            var wallBounds = new List<Bounds>();
            // Only active transforms are searched, including the container itself, and a walls
            // root is picked out by its exact name.
            foreach (Transform parent in roomContainer.GetComponentsInChildren<Transform>(false))
            {
                if (parent.name != WallsRootName) { continue; }
                foreach (Renderer wall in parent.GetComponentsInChildren<Renderer>(false))
                {
                    // Disabled renderers and pieces whose centre lies at or in front of the arena
                    // centre in z are skipped, so only pieces behind the arena are measured.
                    if (!wall.enabled || wall.bounds.center.z <= center.z) { continue; }
                    wallBounds.Add(wall.bounds);
                    topWorld = Mathf.Max(topWorld, wall.bounds.max.y);
                }
            }
            // If no piece qualifies, the existing cache is kept.
            if (wallBounds.Count == 0) { return Backdrop; }
            // The tallest pieces give the backdrop's top and depth; the tall, wide pieces
            // behind the back floor line give the front edge and its height.
            float topZ = float.MinValue;
            float frontZ = float.MaxValue;
            float topY = float.MaxValue;
            // The back floor line in world z, used to pick out the wall that stands behind it.
            float backZ = center.z + VoteCombatArenaLayout.BackFloorEdgeZ(ArenaHeight) * CellSize;
            var backWalls = new List<Bounds>();
            foreach (Bounds box in wallBounds)
            {
                // Any piece whose top is within 0.15 of the tallest sets the depth of the top, so
                // the deepest of the tallest pieces decides it.
                if (box.max.y >= topWorld - 0.15f) { topZ = Mathf.Max(topZ, box.max.z); }
                // A back wall starts no more than 0.3 in front of the floor line, is at least 2
                // tall, is at least half as wide along x as it is deep, and sits within the
                // half-width band around the centre.
                if (box.min.z >= backZ - 0.3f && box.size.y >= 2f && box.size.x >= box.size.z * 0.5f
                    && Mathf.Abs(box.center.x - center.x) <= BackdropMeasureHalfWidth * CellSize)
                { frontZ = Mathf.Min(frontZ, box.min.z); backWalls.Add(box); }
            }
            foreach (Bounds box in backWalls)
            {
                // Of the back walls whose front lies within 0.3 cells of the nearest one, the
                // lowest top becomes the front edge's height.
                if (box.min.z <= frontZ + 0.3f * CellSize) { topY = Mathf.Min(topY, box.max.y); }
            }
            // Both values are stored relative to the arena centre. For example, a centre at y 0
            // and z 10 with the tallest top at 6 and the top depth at 18 gives (6, 8).
            measuredBackdrop = (topWorld - center.y, topZ - center.z);
            // When no back wall was found, the front cache is cleared, so FrontBackdrop falls back
            // to the default line with the measured top.
            measuredFrontBackdrop = frontZ < float.MaxValue ? ((topY - center.y), (frontZ - center.z)) : ((float, float)?)null;
            Debug.Log($"[VoteCombatStage] backdrop top {Backdrop.Top:0.00} above the floor, {Backdrop.Front:0.00} behind the heap (front edge {FrontBackdrop.Top:0.00} high, {FrontBackdrop.Front:0.00} behind)");
            return Backdrop;
        }

        /// <summary>The ceiling the overview frames under.</summary>
        public (float Top, float Front) OverviewCeiling { get { return FrontBackdrop; } }

        // -------- shots ---------------------------------------------------------

        /// <summary>Cuts or glides the camera to a shot and dresses the room for it.</summary>
        public void Cut(VoteCombatShot shot, float glideSeconds = 0f)
        {
            // With no camera or no shot, nothing changes, including the previous shot's dressing.
            if (Camera == null || Camera.Camera == null || shot == null) { return; }
            // Only a group shot that holds for a phase raises ExecutionHold. Every other shot
            // lowers it.
            ExecutionHold = shot.Kind == VoteCombatShotKind.Group && shot.PhaseHold;
            // Non-group shots and phase holds clear the previous dressing here. A plain group shot
            // clears it inside ShowBarsOnlyFor, and a failed framing clears it through the
            // recursive overview cut.
            if (shot.Kind != VoteCombatShotKind.Group || shot.PhaseHold) { RestoreBars(); }
            switch (shot.Kind)
            {
                case VoteCombatShotKind.Group:
                {
                    // If the subjects can't be framed within reach, the shot becomes the overview
                    // with the same glide time.
                    if (!TryFrameGroup(shot, out VoteCombatFramedShot framed))
                    {
                        Cut(VoteCombatShotPlanner.Overview(), glideSeconds);
                        return;
                    }
                    // A plain group shot dims every rig that is not a subject and hides the bars
                    // of pinned non-ghosts. A phase hold leaves the bars as they are.
                    if (!shot.PhaseHold) { ShowBarsOnlyFor(shot.Subjects); }
                    // The camera is held first, and every later step projects against this same
                    // framing.
                    Hold(framed, glideSeconds);
                    HideTheCornersFor(framed);
                    if (!shot.PhaseHold) { FocusLight(shot); }
                    // A shot under the callout hangs the torches slightly differently from one
                    // that is not.
                    HangTorchesFor(framed, shot.UnderTheCallout ? 0.236f : 0.24f, 0.035f, true);
                    (float, float, float, float)? callout = null;
                    // Only a shot under the callout passes the card's rect on, so the drapes keep
                    // clear of it.
                    if (shot.UnderTheCallout) { callout = CalloutCard; }
                    DressTheWallFor(framed, shot.UnderTheCallout ? 0.095f : 0.13f, VoteCombatArenaDressing.HoldDrapeOffsets, callout);
                    // Phase holds hide no bystanders and pass no subject rects on to the prop
                    // hide.
                    List<(float, float, float, float)> fighters = shot.PhaseHold ? null : HideCutBystanders(shot, framed);
                    HideCutProps(framed, shot.UnderTheCallout, fighters);
                    // Run after the props are hidden, so the slide allows for what remains in
                    // view.
                    KeepPennantsClearOfProps(framed);
                    // A group hold always hides the braziers and records them so RestoreBars
                    // relights the room.
                    hiddenProps.AddRange(VoteCombatArenaDressing.HideBraziers(DressingRoot));
                    // The heap is only dimmed or held out on plain group shots.
                    if (!shot.PhaseHold) { DimHeapFor(shot, framed); }
                    ScatterSparklesFor(shot, framed);
                    return;
                }
                case VoteCombatShotKind.Follow:
                {
                    // A follow tracks only the first subject.
                    Transform subject = shot.Subjects.Count > 0 ? ResolveSubjectTransform(shot.Subjects[0]) : null;
                    if (subject == null)
                    {
                        // With no subject to track, the shot becomes the overview, cut without a
                        // glide.
                        Cut(VoteCombatShotPlanner.Overview());
                        return;
                    }
                    // A follow does not update LastFramedShot, so FloatScale keeps using the last
                    // held framing.
                    Camera.CutToCinematicFollow(subject, shot.Distance, shot.PitchDegrees, shot.LookHeight);
                    return;
                }
                case VoteCombatShotKind.Pan:
                    CutPan(shot);
                    return;
                default:
                {
                    // The overview hangs torches and drapes with their own offsets, hides torches
                    // and pennants the frame crops, and clears the floor sparkles.
                    VoteCombatFramedShot framed = FrameOverview();
                    Hold(framed, glideSeconds);
                    HangTorchesFor(framed, 0.129f, 0.11f, false);
                    DressTheWallFor(framed, 0.076f, VoteCombatArenaDressing.OverviewDrapeOffsets, null);
                    HideCutTorches(framed);
                    HideCroppedPennants(framed);
                    KeepPennantsClearOfProps(framed);
                    ClearFloorSparkles();
                    return;
                }
            }
        }

        void ScatterSparklesFor(VoteCombatShot shot, VoteCombatFramedShot framed)
        {
            Transform root = DressingRoot;
            // No dressing root means there is nowhere to scatter, so nothing changes.
            if (root == null) { return; }
            int scattered = 0;
            // Sparkles only appear on a shot about the pile that is not under the callout, and
            // only while at least one lineup has seats.
            if (!shot.UnderTheCallout && HasSubject(shot, "@pile")
                && (Registry.LineupOf(CombatSide.Player).Count > 0 || Registry.LineupOf(CombatSide.Enemy).Count > 0))
            {
                var feet = new List<(float X, float Z, bool Wide)>();
                Vector3 center = ArenaCenter;
                // Floored above zero so the divisions into cells can't divide by zero.
                float cell = Mathf.Max(0.0001f, CellSize);
                foreach (string subject in shot.Subjects)
                {
                    if (string.IsNullOrEmpty(subject)) { continue; }
                    // Strike subjects stand at their side's strike offset, shifted by the visuals'
                    // z offset to match where OffsetToWorld puts them.
                    if (subject == "@strike:party" || subject == "@strike:enemies")
                    {
                        (float sx, float sz) = VoteCombatArenaLayout.StrikeOffset(subject == "@strike:party" ? CombatSide.Player : CombatSide.Enemy, false, LinesFrontZ);
                        feet.Add((sx, sz + VisualOffsetZ, false));
                    }
                    else if (!subject.StartsWith("@", StringComparison.Ordinal))
                    {
                        bool wide = IsWideBody(subject);
                        var rig = Rigs.VisualOf(subject);
                        if (rig == null) { continue; }
                        Vector3 offset = rig.transform.position - center;
                        feet.Add((offset.x / cell, offset.z / cell, wide));
                    }
                }
                // Fewer than three feet scatter nothing, which falls through to the clearing call.
                if (feet.Count >= 3)
                {
                    // Each foot gets a 0.6-cell reach, and then the heap adds its own point plus
                    // two points half a cell to either side and 0.2 cells forward.
                    var prints = VoteCombatLineupFootprint.WithReach(feet, 0.6f);
                    Vector3 heap = (HeapGround - ArenaCenter) / cell;
                    prints.Add((heap.x, heap.z));
                    prints.Add((heap.x - 0.5f, heap.z - 0.2f));
                    prints.Add((heap.x + 0.5f, heap.z - 0.2f));
                    scattered = VoteCombatArenaPrints.Scatter(root, ArenaCenter, CellSize, prints, framed, 22f, Aspect);
                }
            }
            // When nothing was scattered, the same call ClearFloorSparkles makes is used.
            if (scattered == 0)
            {
                VoteCombatArenaPrints.Scatter(root, ArenaCenter, CellSize, null, null, 22f, 16f / 9f);
            }
        }

        public void ClearFloorSparkles()
        {
            // Scatters with no prints and no framing, at a fixed 16:9.
            VoteCombatArenaPrints.Scatter(DressingRoot, ArenaCenter, CellSize, null, null, 22f, 16f / 9f);
        }

        static bool HasSubject(VoteCombatShot shot, string subject)
        {
            // An exact, case-sensitive match against each subject.
            foreach (string candidate in shot.Subjects)
            {
                if (string.Equals(candidate, subject, StringComparison.Ordinal)) { return true; }
            }
            return false;
        }

        void KeepPennantsClearOfProps(VoteCombatFramedShot framed)
        {
            // The slide is measured against the current room's transform, or against null when
            // there is no room.
            float slid = VoteCombatArenaDressing.KeepPennantsClearOfProps(
                Grid != null && Grid.CurrentRoomContainer != null ? Grid.CurrentRoomContainer.transform : null,
                ArenaCenter, framed, 22f, Aspect);
            if (slid > 0f) { Debug.Log($"[VoteCombatStage] pennants slid {slid:0.000} in, clear of the props"); }
        }

        float VisualOffsetZ
        {
            // The visual offset's z in cells, with the cell size floored above zero.
            get { return GridWorldLayout.CharacterVisualOffset.z / Mathf.Max(0.0001f, CellSize); }
        }

        /// <summary>Frames a group shot on its subjects, no further out than a little past
        /// the overview, and slid clear of the room's corners.</summary>
        public bool TryFrameGroup(VoteCombatShot shot, out VoteCombatFramedShot framed)
        {
            // On failure, framed stays at its default and must not be used.
            framed = default(VoteCombatFramedShot);
            if (shot == null) { return false; }
            // Subjects that can't be boxed are dropped, and with none left the framing fails.
            var boxes = GroupBoxes(shot);
            if (boxes.Count == 0) { return false; }
            // A group shot may sit at most 1.2 times as far out as the overview.
            float reach = 1.2f * FrameOverview().Distance;
            // The fitting limit is the larger of the shot's minimum distance and that reach. For
            // example, an overview at 20 gives a reach of 24, but a shot with a minimum of 30 fits
            // up to 30, and that result then fails the reach test below.
            framed = Frame(boxes, shot, Mathf.Max(shot.MinDistance, reach));
            framed = ClearOfTheCorners(framed, boxes, shot.Bounds);
            // The 0.001 tolerance keeps a fit that lands exactly on the reach from being rejected
            // for float error.
            return framed.Fits && framed.Distance <= reach + 0.001f;
        }

        VoteCombatFramedShot ClearOfTheCorners(VoteCombatFramedShot framed, IReadOnlyList<VoteCombatFramingBox> boxes, VoteCombatFrameBounds bounds)
        {
            // Moves the framing's target along x only. The distance, pitch and look height are
            // kept.
            VoteCombatFramedShot Slid(float by)
            {
                return new VoteCombatFramedShot(framed.TargetX + by, framed.TargetZ, framed.Distance, framed.PitchDegrees, framed.LookHeight, framed.Fits);
            }

            // Without known corners there is nothing to clear.
            if (VoteCombatArenaDressing.BackWallCorners == null) { return framed; }
            float cell = CellSize;
            float slide = 0f;
            // The left corner is handled first. Its slide is carried into the check for the right
            // corner, so the right one is tested from the already-moved framing.
            foreach (bool left in new[] { true, false })
            {
                // A corner that is already clear needs no slide.
                if (CornerShowing(Slid(slide), left) <= -CornerClear) { continue; }
                // Clearing the left corner slides toward positive x, and clearing the right one
                // toward negative x.
                float sign = left ? 1f : -1f;
                float low = 0f;
                float high = 4f * cell;
                // If even a four-cell slide leaves the corner in view, the whole slide is
                // abandoned and the original framing is kept.
                if (CornerShowing(Slid(slide + sign * high), left) > -CornerClear) { return framed; }
                // Twenty-four halvings of the interval from 0 to 4 cells find the smallest slide
                // that clears the corner. With a cell size of 1, the gap ends near 4 / 2^24, about
                // 2.4e-7.
                for (int step = 0; step < 24; step++)
                {
                    float mid = (low + high) * 0.5f;
                    if (CornerShowing(Slid(slide + sign * mid), left) <= -CornerClear) { high = mid; }
                    else { low = mid; }
                }
                // The clearing end of the interval is taken, so the corner really is out of the
                // shot.
                slide += sign * high;
            }
            // Nothing slid, so the framing is returned as it was.
            if (Mathf.Abs(slide) < 0.0001f) { return framed; }
            VoteCombatFramedShot slid = Slid(slide);
            // The slid framing is kept only if every subject box still projects, and its x extents
            // stay within the shot's bounds give or take the slack.
            if (!VoteCombatStageFraming.Extents(boxes, slid, 22f, Aspect, out float minX, out float maxX, out _, out _)
                || minX < bounds.MinX - CornerSlideSlack || maxX > bounds.MaxX + CornerSlideSlack)
            {
                return framed;
            }
            Debug.Log($"[VoteCombatStage] {framed} slid {slide:0.00} clear of the room's corners");
            return slid;
        }

        float CornerShowing(VoteCombatFramedShot shot, bool left)
        {
            var corners = VoteCombatArenaDressing.BackWallCorners;
            // Without corners, the lowest float is returned, which every caller reads as clear.
            if (corners == null) { return float.MinValue; }
            float aspect = Aspect;
            float cell = CellSize;
            // The first item is the left corner's x and the second is the right one's, in cells,
            // scaled here to world units.
            float x = (left ? corners.Value.Item1 : corners.Value.Item2) * cell;
            float showing = float.MinValue;
            // The corner edge is sampled from the floor upward in steps of 0.4, up to 5.2.
            for (float y = 0f; y <= 5.46f; y += 0.4f)
            {
                // Only samples that project and land within the viewport's height count.
                if (VoteCombatStageFraming.Project(shot, 22f, aspect, x, y, corners.Value.Item3 * cell, out float viewX, out float viewY)
                    && viewY >= 0f && viewY <= 1f)
                {
                    // Measured inward from the corner's own frame edge, so a positive value is
                    // inside the frame and a negative one lies past the edge.
                    showing = Mathf.Max(showing, left ? viewX : 1f - viewX);
                }
            }
            // Stays at the lowest float when no sample lands in view, which counts as clear.
            return showing;
        }

        void HideTheCornersFor(VoteCombatFramedShot framed)
        {
            bool left = CornerShowing(framed, true) > -CornerClear;
            bool right = CornerShowing(framed, false) > -CornerClear;
            // If neither corner shows, no side-wall piece is hidden.
            if (!left && !right) { return; }
            List<Renderer> pieces = VoteCombatArenaDressing.HideCornerSides(
                Grid != null && Grid.CurrentRoomContainer != null ? Grid.CurrentRoomContainer.transform : null,
                ArenaCenter, CellSize, left, right);
            // Kept in hiddenRenderers so RestoreBars enables them again.
            hiddenRenderers.AddRange(pieces);
            Debug.Log($"[VoteCombatStage] {framed} shows a room corner ({(left ? "left" : string.Empty)}{(right ? " right" : string.Empty)}): {pieces.Count} side-wall pieces out of the hold");
        }

        void ShowBarsOnlyFor(IReadOnlyList<string> subjects)
        {
            // Clears the previous dressing first, so the dimming starts from a clean room.
            RestoreBars();
            // A null subject list keeps no one, which dims every rig.
            var keep = new HashSet<string>(subjects ?? Array.Empty<string>(), StringComparer.Ordinal);
            // Iterates over a copy of the registry's IDs.
            foreach (string id in new List<string>(Registry.Ids))
            {
                var rig = Rigs.VisualOf(id);
                if (rig == null || keep.Contains(id)) { continue; }
                // A rig is recorded only when SetDimmed reports that something changed, so
                // RestoreBars undims only what this call dimmed.
                if (VoteCombatArenaStandee.SetDimmed(rig, true) > 0) { dimmed[id] = rig; }
                // Only pinned, non-ghost combatants lose their bars. The epoch is stored so a bar
                // from a later life of the combatant is not shown again by mistake.
                if (!Registry.IsGhost(id) && Registry.IsPinned(id))
                {
                    Rigs.ShowBar(id, false);
                    hiddenBars[id] = Registry.EpochOf(id);
                }
            }
        }

        void FocusLight(VoteCombatShot shot)
        {
            Transform root = DressingRoot;
            if (root == null) { return; }
            var boxes = GroupBoxes(shot);
            // With no boxes to light, the light stays as it was.
            if (boxes.Count == 0) { return; }
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            // Spans the box centres only. Widths and heights do not widen the pool.
            foreach (VoteCombatFramingBox box in boxes)
            {
                minX = Mathf.Min(minX, box.X);
                maxX = Mathf.Max(maxX, box.X);
                minZ = Mathf.Min(minZ, box.Z);
                maxZ = Mathf.Max(maxZ, box.Z);
            }
            var pool = VoteCombatArenaLight.SubjectPool(minX, maxX, minZ, maxZ);
            // The pool's first two items are an x and z offset from the arena centre. The other
            // two are passed on to FocusOn as they stand.
            VoteCombatArenaLight.FocusOn(root, ArenaCenter + new Vector3(pool.Item1, 0f, pool.Item2), pool.Item3, pool.Item4);
        }

        void HangTorchesFor(VoteCombatFramedShot framed, float viewportOffset, float minViewportY, bool flameInFrame)
        {
            Transform room = Grid != null && Grid.CurrentRoomContainer != null ? Grid.CurrentRoomContainer.transform : null;
            if (room == null) { return; }
            List<Transform> torches = VoteCombatArenaDressing.HangTorches(room, ArenaCenter, framed, 22f, Aspect, viewportOffset, minViewportY, flameInFrame);
            // If no torch was hung, the light is neither pooled nor refreshed.
            if (torches.Count == 0) { return; }
            VoteCombatArenaLight.PoolUnderTorches(DressingRoot, torches, ArenaCenter, CellSize, ArenaHeight);
            PaperFireLights.Refresh();
        }

        void DressTheWallFor(VoteCombatFramedShot framed, float pennantOffset, IReadOnlyList<float> drapeOffsets, (float, float, float, float)? callout)
        {
            Transform room = Grid != null && Grid.CurrentRoomContainer != null ? Grid.CurrentRoomContainer.transform : null;
            if (room == null) { return; }
            bool underCallout = callout.HasValue;
            // A shot under a callout rehangs the pennants with different limits and scale from the
            // other shots.
            VoteCombatArenaDressing.RehangPennants(room, ArenaCenter, framed, 22f, Aspect, pennantOffset, underCallout ? 0.08f : 0.021f, underCallout ? 0.85f : 1f);
            VoteCombatArenaDressing.HangDrapes(room, ArenaCenter, framed, 22f, Aspect, drapeOffsets, callout);
        }

        /// <summary>Dims the heap in a shot that is not about it, or holds it out of the
        /// shot when it would be a speck or sit under the callout.</summary>
        void DimHeapFor(VoteCombatShot shot, VoteCombatFramedShot? framed = null)
        {
            // Without a loot prop there is nothing to dim or hold out.
            if (shot == null || Loot == null || Loot.Transform == null) { return; }
            foreach (string subject in shot.Subjects)
            {
                // A shot about the pile or the centre leaves the heap fully lit.
                if (subject == "@pile" || subject == "@center") { return; }
            }
            // Speck and callout checks apply only to shots under the callout that come with a
            // framing.
            bool speck = shot.UnderTheCallout && framed.HasValue && DrawnHeapWidth(framed.Value) < HeapSpeckWidth;
            bool underCallout = shot.UnderTheCallout && framed.HasValue && HeapUnderTheCallout(framed.Value);
            // The non-short-circuit "|" changes nothing here, because both flags are already
            // computed.
            if (speck | underCallout)
            {
                // The heap is held out instead of dimmed. RestoreHeap lowers the flag again.
                Loot.HeldOut = true;
                Debug.Log($"[VoteCombatStage] the heap leaves {shot} ({(speck ? "a speck" : "under the callout")})");
                return;
            }
            var block = new MaterialPropertyBlock();
            foreach (Renderer renderer in HeapRenderers())
            {
                // Sprites are dimmed by their tint, and the original tint is recorded first. For
                // example, (1, 0.5, 0.25, 1) becomes (0.8, 0.4, 0.2, 1).
                if (renderer is SpriteRenderer sprite)
                {
                    dimmedHeap.Add((sprite, sprite.color, true));
                    sprite.color = new Color(sprite.color.r * HeapHoldPrint, sprite.color.g * HeapHoldPrint, sprite.color.b * HeapHoldPrint, sprite.color.a);
                    continue;
                }
                // Other renderers are dimmed through a property block, so the shared material
                // stays untouched.
                Material material = renderer.sharedMaterial;
                if (material == null) { continue; }
                // Prefers _BaseColor and falls back to _Color. A material with neither is skipped.
                string property = material.HasProperty(HeapBaseColorId) ? "_BaseColor" : material.HasProperty(HeapColorId) ? "_Color" : null;
                if (property == null) { continue; }
                renderer.GetPropertyBlock(block);
                // The starting colour is the block's override when one is set, and the material's
                // colour otherwise, so a colour already overridden is dimmed from what is actually
                // drawn.
                Color color = block.isEmpty || !block.HasColor(property) ? material.GetColor(property) : block.GetColor(property);
                dimmedHeap.Add((renderer, color, false));
                block.SetColor(property, new Color(color.r * HeapHoldPrint, color.g * HeapHoldPrint, color.b * HeapHoldPrint, color.a));
                renderer.SetPropertyBlock(block);
            }
        }

        List<Renderer> HeapRenderers()
        {
            var renderers = new List<Renderer>();
            Transform root = Loot != null ? Loot.Transform : null;
            // Without a loot transform, the list is empty.
            if (root == null) { return renderers; }
            // Includes inactive children, and then filters them by hand below.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers, particle renderers and light quads are left out.
                if (!renderer.enabled || renderer is ParticleSystemRenderer || renderer.GetComponent<VoteCombatArenaLightQuad>() != null) { continue; }
                bool active = true;
                // Walks up to, but not including, the root. Any inactive node on the way excludes
                // the renderer, while the root's own active state is ignored.
                for (Transform node = renderer.transform; node != null && node != root; node = node.parent)
                {
                    if (!node.gameObject.activeSelf) { active = false; }
                }
                if (active) { renderers.Add(renderer); }
            }
            return renderers;
        }

        float DrawnHeapWidth(VoteCombatFramedShot framed)
        {
            Transform root = Loot.Transform;
            // Turns the root on for the measurement and back off afterwards, so a heap that is
            // switched off is measured as it would draw.
            bool wasActive = root.gameObject.activeSelf;
            if (!wasActive) { root.gameObject.SetActive(true); }
            Bounds bounds = default(Bounds);
            bool any = false;
            foreach (Renderer renderer in HeapRenderers())
            {
                if (!any) { bounds = renderer.bounds; }
                else { bounds.Encapsulate(renderer.bounds); }
                any = true;
            }
            if (!wasActive) { root.gameObject.SetActive(false); }
            // With nothing to measure, the width reads as the full viewport, so the heap is never
            // called a speck.
            if (!any) { return 1f; }
            Vector3 center = ArenaCenter;
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            // Each of the eight corners of the combined bounds is picked by the bits of the index.
            // For example, corner 5 takes max x, min y and max z.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = new Vector3(
                    (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (corner & 4) == 0 ? bounds.min.z : bounds.max.z) - center;
                // If any corner fails to project, the width reads as the full viewport.
                if (!VoteCombatStageFraming.Project(framed, 22f, Aspect, point.x, point.y, point.z, out float viewX, out _)) { return 1f; }
                minX = Mathf.Min(minX, viewX);
                maxX = Mathf.Max(maxX, viewX);
            }
            // The width is in viewport fraction. For example, 0.05 is under HeapSpeckWidth, so the
            // heap counts as a speck.
            return maxX - minX;
        }

        bool HeapUnderTheCallout(VoteCombatFramedShot framed)
        {
            bool hasArt = TryHeapArtRect(framed, out (float, float, float, float) art);
            bool hasCount = TryCountRect(framed, out (float, float, float, float) count);
            // Either the gold art or the count label touching the widened callout is enough to cut
            // the heap.
            bool cut = hasArt && CalloutCuts(art) || hasCount && CalloutCuts(count);
            Debug.Log(string.Format("[VoteCombatStage] the heap under {0}: gold {1}, count {2}, callout to {3:0.000}: {4}",
                framed, hasArt ? Describe(art) : "none", hasCount ? Describe(count) : "none", CalloutBand.MaxY + CalloutClearance, cut ? "cut" : "clear"));
            return cut;
        }

        public static bool CalloutCuts((float, float, float, float) rect)
        {
            // The band is widened by 0.03 at each side and at the top, giving x from 0.27 to 0.73
            // and y from 0 to 0.30. Any positive overlap counts.
            return StageRects.Overlap(rect.Item1, rect.Item2, rect.Item3, rect.Item4,
                CalloutBand.MinX - CalloutSideClearance, CalloutBand.MaxX + CalloutSideClearance, CalloutBand.MinY, CalloutBand.MaxY + CalloutClearance) > 0f;
        }

        static string Describe((float, float, float, float) rect)
        {
            return string.Format("x {0:0.000}..{1:0.000} y {2:0.000}..{3:0.000}", rect.Item1, rect.Item2, rect.Item3, rect.Item4);
        }

        bool TryHeapArtRect(VoteCombatFramedShot framed, out (float, float, float, float) rect)
        {
            rect = default((float, float, float, float));
            // Needs a loot prop with an art box. Otherwise there is no rect.
            if (Loot == null || !Loot.TryArtBox(out Vector3 foot, out float width, out float height)) { return false; }
            Vector3 local = foot - ArenaCenter;
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            // The four corners of a flat quad at the foot's depth, centred on the foot in x and
            // rising from the foot by the art height.
            for (int corner = 0; corner < 4; corner++)
            {
                float x = local.x + ((corner & 1) == 0 ? -0.5f : 0.5f) * width;
                float y = local.y + ((corner & 2) == 0 ? 0f : height);
                // One corner that fails to project means there is no rect.
                if (!VoteCombatStageFraming.Project(framed, 22f, Aspect, x, y, local.z, out float viewX, out float viewY)) { return false; }
                minX = Mathf.Min(minX, viewX);
                maxX = Mathf.Max(maxX, viewX);
                minY = Mathf.Min(minY, viewY);
                maxY = Mathf.Max(maxY, viewY);
            }
            rect = (minX, maxX, minY, maxY);
            return true;
        }

        bool TryCountRect(VoteCombatFramedShot framed, out (float, float, float, float) rect)
        {
            rect = default((float, float, float, float));
            // A first query at scale 1 gives the count label's anchor.
            if (Loot == null || !Loot.TryCountBox(1f, out Vector3 anchor, out _, out _)) { return false; }
            float aspect = Aspect;
            Vector3 local = anchor - ArenaCenter;
            if (!VoteCombatStageFraming.Project(framed, 22f, aspect, local.x, local.y, local.z, out float viewX, out float viewY)) { return false; }
            float pitch = framed.PitchDegrees * Mathf.Deg2Rad;
            // Projects a point one world unit from the anchor, tilted by the shot's pitch, to find
            // how much viewport height one unit takes at the anchor.
            if (!VoteCombatStageFraming.Project(framed, 22f, aspect, local.x, local.y + Mathf.Cos(pitch), local.z + Mathf.Sin(pitch), out _, out float aboveY)) { return false; }
            float perUnit = viewY - aboveY;
            // The step has to land at a smaller viewY than the anchor, by more than 1e-5, or there
            // is no rect.
            if (perUnit <= 1e-05f) { return false; }
            // The second query passes one over the per-unit height as its scale.
            if (!Loot.TryCountBox(1f / perUnit, out _, out float width, out float height)) { return false; }
            // The width in world units becomes viewport height and is then divided by the aspect
            // to become viewport width. For example, a per-unit of 0.1 and a width of 2 at 16:9
            // give a half-width of about 0.056.
            float half = 0.5f * width * perUnit / Mathf.Max(0.01f, aspect);
            // The rect runs from the anchor's viewY to that value minus the label height in
            // viewport terms.
            rect = (viewX - half, viewX + half, viewY - height * perUnit, viewY);
            return true;
        }

        void RestoreHeap()
        {
            // Lowers the hold-out that DimHeapFor may have raised.
            if (Loot != null) { Loot.HeldOut = false; }
            var block = new MaterialPropertyBlock();
            foreach ((Renderer renderer, Color color, bool isSprite) in dimmedHeap)
            {
                // Renderers destroyed since dimming are skipped.
                if (renderer == null) { continue; }
                if (isSprite)
                {
                    ((SpriteRenderer)renderer).color = color;
                    continue;
                }
                Material material = renderer.sharedMaterial;
                if (material == null) { continue; }
                // Picks the property by the material's current shader, as dimming did.
                string property = material.HasProperty(HeapBaseColorId) ? "_BaseColor" : "_Color";
                renderer.GetPropertyBlock(block);
                block.SetColor(property, color);
                renderer.SetPropertyBlock(block);
            }
            // Cleared, so a second restore does not reapply stale colours.
            dimmedHeap.Clear();
        }

        Transform DressingRoot
        {
            get
            {
                // Transform.Find with a bare name searches only the room's direct children, and
                // the result is null when the child is absent.
                return Grid != null && Grid.CurrentRoomContainer != null
                    ? Grid.CurrentRoomContainer.transform.Find("VoteCombatArenaDressing")
                    : null;
            }
        }

        /// <summary>Undoes every hold's dressing: faded, dimmed and hidden bodies, hidden
        /// props and renderers, put-out fires, and the bars a group hold hid.</summary>
        public void RestoreBars()
        {
            // Fades the audience back instantly, with a duration of zero.
            FadeInAudience(0f);
            VoteCombatArenaLight.Unfocus(DressingRoot);
            RestoreHeap();
            // Each list skips entries whose object has been destroyed, and then clears itself.
            foreach (KeyValuePair<string, GridCharacterVisual> pair in dimmed)
            {
                if (pair.Value != null) { VoteCombatArenaStandee.SetDimmed(pair.Value, false); }
            }
            dimmed.Clear();
            foreach (KeyValuePair<string, GridCharacterVisual> pair in hiddenBodies)
            {
                if (pair.Value != null) { VoteCombatArenaStandee.SetHidden(pair.Value, false); }
            }
            hiddenBodies.Clear();
            foreach (GameObject prop in hiddenProps)
            {
                if (prop != null) { prop.SetActive(true); }
            }
            hiddenProps.Clear();
            foreach (Renderer renderer in hiddenRenderers)
            {
                if (renderer != null) { renderer.enabled = true; }
            }
            hiddenRenderers.Clear();
            // The put-out fires are handed to Relight. This method does not clear that list
            // itself.
            VoteCombatArenaDressing.Relight(putOutFires);
            // With no hidden bars, the epoch loop is skipped.
            if (hiddenBars.Count == 0) { return; }
            foreach (KeyValuePair<string, int> pair in hiddenBars)
            {
                // A bar is shown again only if the combatant's epoch is unchanged since the group
                // hold hid it.
                if (Registry.EpochOf(pair.Key) == pair.Value) { Rigs.ShowBar(pair.Key, true); }
            }
            hiddenBars.Clear();
        }

        /// <summary>
        /// A live view of the hidden bars' keys, which changes as bars are hidden and restored.
        /// </summary>
        public IReadOnlyCollection<string> HiddenBarIds { get { return hiddenBars.Keys; } }

        void HideCutProps(VoteCombatFramedShot framed, bool underTheCallout, IReadOnlyList<(float, float, float, float)> fighters = null)
        {
            Transform room = Grid != null && Grid.CurrentRoomContainer != null ? Grid.CurrentRoomContainer.transform : null;
            (float, float, float, float)? band = null;
            // Under a callout, the props avoid the callout band, widened at the sides and top just
            // as in CalloutCuts.
            if (underTheCallout)
            {
                band = (CalloutBand.MinX - CalloutSideClearance, CalloutBand.MaxX + CalloutSideClearance, CalloutBand.MinY, CalloutBand.MaxY + CalloutClearance);
            }
            // Subject rects are passed along so the prop hide can weigh them, and everything it
            // hides is recorded for RestoreBars.
            hiddenProps.AddRange(VoteCombatArenaDressing.HideCutProps(room, ArenaCenter, framed, 22f, Aspect, band, fighters, underTheCallout));
            (float, float, float, float)? card = null;
            (float, float, float, float)? pennants = null;
            // Under a callout, torches avoid the card's rect and pennants avoid the pennant rect.
            // Otherwise neither has a rect to avoid.
            if (underTheCallout)
            {
                card = CalloutCard;
                pennants = PennantCallout;
            }
            HideCutTorches(framed, card);
            HideCroppedPennants(framed, pennants);
        }

        void HideCroppedPennants(VoteCombatFramedShot framed, (float, float, float, float)? callout = null)
        {
            Transform room = Grid != null && Grid.CurrentRoomContainer != null ? Grid.CurrentRoomContainer.transform : null;
            // Hidden pennants join the props that RestoreBars switches back on.
            hiddenProps.AddRange(VoteCombatArenaDressing.HideCroppedPennants(room, ArenaCenter, framed, 22f, Aspect, callout));
        }

        void HideCutTorches(VoteCombatFramedShot framed, (float, float, float, float)? callout = null)
        {
            Transform room = Grid != null && Grid.CurrentRoomContainer != null ? Grid.CurrentRoomContainer.transform : null;
            // Also passes putOutFires, so the torch hide can record the lights for Relight.
            hiddenRenderers.AddRange(VoteCombatArenaDressing.HideCutTorches(room, ArenaCenter, framed, 22f, Aspect, putOutFires, callout));
        }

        /// <summary>Hides the bodies that are not the shot's subjects but would crowd it,
        /// and returns the subjects' drawn rects.</summary>
        List<(float, float, float, float)> HideCutBystanders(VoteCombatShot shot, VoteCombatFramedShot framed)
        {
            // A null subject list counts as empty, which leaves every rig open to hiding.
            var subjects = new HashSet<string>(shot.Subjects ?? Array.Empty<string>(), StringComparer.Ordinal);
            var fighters = new List<(float, float, float, float)>();
            (float, float, float, float)? pile = null;
            foreach (string subject in subjects)
            {
                // The pile is boxed from PileBox and kept apart from the fighters.
                if (subject == "@pile")
                {
                    if (VoteCombatStageFraming.Extents(new[] { PileBox() }, framed, 22f, Aspect, out float minX, out float maxX, out float minY, out float maxY))
                    {
                        pile = (minX, maxX, minY, maxY);
                    }
                }
                else if (TryDrawnRect(subject, framed, out (float, float, float, float) drawn))
                {
                    fighters.Add(drawn);
                }
            }
            // The action area spans the fighters and the pile, widened sideways by ActionArea.
            var action = new List<(float, float, float, float)>(fighters);
            if (pile.HasValue) { action.Add(pile.Value); }
            var axis = ActionArea(action);
            // Iterates over a copy of the registry's IDs and skips subjects and rigless IDs.
            foreach (string id in new List<string>(Registry.Ids))
            {
                if (subjects.Contains(id)) { continue; }
                var rig = Rigs.VisualOf(id);
                if (rig == null) { continue; }
                if (!TryDrawnRect(id, framed, out (float, float, float, float) rect)) { continue; }
                // A bystander leaves the shot if it covers more than 3% of the pile, is cropped or
                // crowds the callout or a subject, puts more than 5% of its area in the action
                // area, or touches a subject within the tangent gap.
                if ((pile.HasValue && SharedShare(rect, pile.Value) > MaxPileOverlap
                        || ShouldLeaveTheShot(rect.Item1, rect.Item2, rect.Item3, rect.Item4, fighters)
                        || OnTheAxis(rect, axis)
                        || Tangent(rect, fighters))
                    && VoteCombatArenaStandee.SetHidden(rig, true))
                {
                    // Recorded only when SetHidden reports success.
                    hiddenBodies[id] = rig;
                }
            }
            // Returns the fighters without the pile. HideCutProps receives exactly these.
            return fighters;
        }

        public IReadOnlyCollection<string> FadedIds { get { return faded.Keys; } }

        public void FadeOutAudience(IReadOnlyCollection<string> keep, float seconds)
        {
            // A null keep list keeps no one.
            var kept = new HashSet<string>(keep ?? Array.Empty<string>(), StringComparer.Ordinal);
            foreach (string id in new List<string>(Registry.Ids))
            {
                // Rigs that are already faded are skipped, so a second call does not restart their
                // fade.
                if (kept.Contains(id) || faded.ContainsKey(id)) { continue; }
                var rig = Rigs.VisualOf(id);
                if (rig == null) { continue; }
                rig.SetDialogueOcclusionFaded(true, seconds);
                faded[id] = rig;
            }
        }

        public void FadeInAudience(float seconds)
        {
            // Every faded rig fades back over the given seconds, and the set is emptied.
            foreach (KeyValuePair<string, GridCharacterVisual> pair in faded)
            {
                if (pair.Value != null) { pair.Value.SetDialogueOcclusionFaded(false, seconds); }
            }
            faded.Clear();
        }

        /// <summary>The rect around all the given rects, widened on both sides.</summary>
        public static (float, float, float, float)? ActionArea(IReadOnlyList<(float, float, float, float)> rects)
        {
            // An empty or null list has no area.
            if (rects == null || rects.Count == 0) { return null; }
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            foreach ((float, float, float, float) rect in rects)
            {
                minX = Mathf.Min(minX, rect.Item1);
                maxX = Mathf.Max(maxX, rect.Item2);
                minY = Mathf.Min(minY, rect.Item3);
                maxY = Mathf.Max(maxY, rect.Item4);
            }
            // Each side widens by 7.5% of the total width, and y is unchanged. For example, x from
            // 0.4 to 0.6 becomes 0.385 to 0.615.
            float widening = (maxX - minX) * ActionWidening;
            return (minX - widening, maxX + widening, minY, maxY);
        }

        public static bool OnTheAxis((float, float, float, float) rect, (float, float, float, float)? axis)
        {
            if (!axis.HasValue) { return false; }
            // The area is floored at 1e-6 so a zero-size rect can't divide by zero.
            float area = Mathf.Max(1e-06f, (rect.Item2 - rect.Item1) * (rect.Item4 - rect.Item3));
            var band = axis.Value;
            // True when more than 5% of the rect's own area lies in the action area.
            return StageRects.Overlap(rect.Item1, rect.Item2, rect.Item3, rect.Item4, band.Item1, band.Item2, band.Item3, band.Item4) / area > MaxActionShare;
        }

        public static bool Tangent((float, float, float, float) rect, IReadOnlyList<(float, float, float, float)> subjects)
        {
            if (subjects == null) { return false; }
            foreach ((float, float, float, float) subject in subjects)
            {
                // Each subject's rect is stretched by 0.03 at the top and bottom only. Any
                // positive overlap counts as touching.
                if (StageRects.Overlap(rect.Item1, rect.Item2, rect.Item3, rect.Item4, subject.Item1, subject.Item2, subject.Item3 - TangentGap, subject.Item4 + TangentGap) > 0f)
                {
                    return true;
                }
            }
            return false;
        }

        bool TryDrawnRect(string id, VoteCombatFramedShot framed, out (float, float, float, float) rect, Vector3? at = null)
        {
            rect = default((float, float, float, float));
            var rig = Rigs.VisualOf(id);
            if (rig == null) { return false; }
            // A given point is used as it is. Otherwise the rig's position relative to the arena
            // centre is used.
            Vector3 foot = at ?? rig.transform.position - ArenaCenter;
            bool wide = IsWideBody(id);
            // Falls back to 1.5 when the art's top can't be measured.
            float height = BystanderArtHeight;
            if (VoteCombatOverheadLift.TryMeasureArtTop(rig.Representation, out float top))
            {
                // A measured top is clamped between 0.6 and 2.2 above the rig, or up to 3.2 for a
                // wide body.
                height = Mathf.Clamp(top - rig.transform.position.y, 0.6f, wide ? 3.2f : 2.2f);
            }
            var box = new VoteCombatFramingBox(foot.x, foot.z, wide ? WideBystanderArtWidth : BystanderArtWidth, height);
            if (!VoteCombatStageFraming.Extents(new[] { box }, framed, 22f, Aspect, out float minX, out float maxX, out float minY, out float maxY)) { return false; }
            rect = (minX, maxX, minY, maxY);
            return true;
        }

        /// <summary>Whether a bystander's drawn rect is cropped by the frame edge, covers the
        /// callout, or overlaps a subject too much.</summary>
        public static bool ShouldLeaveTheShot(float minX, float maxX, float minY, float maxY, IReadOnlyList<(float, float, float, float)> subjects = null)
        {
            // The area is floored at 1e-6 so degenerate rects don't divide by zero.
            float area = Mathf.Max(1e-06f, (maxX - minX) * (maxY - minY));
            float visible = StageRects.Overlap(minX, maxX, minY, maxY, 0f, 1f, 0f, 1f) / area;
            // A rect that is partly off-screen, between 0 and 95% visible, leaves the shot. One
            // that is wholly off-screen stays, since it draws nothing. For example, a rect with x
            // from 0.9 to 1.1 is 50% visible and leaves.
            if (visible > 0f && visible < MinVisibleShare) { return true; }
            // Covering more than 2% of its own area with the callout band, with the top raised by
            // 0.03 and the sides unwidened, also sends it out.
            if (StageRects.Overlap(minX, maxX, minY, maxY, CalloutBand.MinX, CalloutBand.MaxX, CalloutBand.MinY, CalloutBand.MaxY + CalloutClearance) / area > MaxCalloutCover)
            {
                return true;
            }
            if (subjects == null) { return false; }
            foreach ((float subjectMinX, float subjectMaxX, float subjectMinY, float subjectMaxY) in subjects)
            {
                float subjectArea = Mathf.Max(1e-06f, (subjectMaxX - subjectMinX) * (subjectMaxY - subjectMinY));
                // Overlap is measured against the smaller of the two areas, so a small body mostly
                // hidden behind a large subject still counts. More than 10% sends it out.
                if (StageRects.Overlap(minX, maxX, minY, maxY, subjectMinX, subjectMaxX, subjectMinY, subjectMaxY) / Mathf.Min(area, subjectArea) > MaxSubjectOverlap)
                {
                    return true;
                }
            }
            return false;
        }

        static float SharedShare((float, float, float, float) first, (float, float, float, float) second)
        {
            float firstArea = Mathf.Max(1e-06f, (first.Item2 - first.Item1) * (first.Item4 - first.Item3));
            float secondArea = Mathf.Max(1e-06f, (second.Item2 - second.Item1) * (second.Item4 - second.Item3));
            // The overlap's share of the smaller rect, with both areas floored at 1e-6.
            return StageRects.Overlap(first.Item1, first.Item2, first.Item3, first.Item4, second.Item1, second.Item2, second.Item3, second.Item4) / Mathf.Min(firstArea, secondArea);
        }

        public bool GroupHoldHidesBar(string combatantId)
        {
            // A null ID never counts as hidden.
            return combatantId != null && hiddenBars.ContainsKey(combatantId);
        }

        /// <summary>The viewport rects the docked board covers this frame, cached per frame.</summary>
        public IReadOnlyList<Rect> DockedCovers()
        {
            // The same frame returns the cached list. The list is reused, so its contents change
            // on a later frame's call.
            if (dockedCoversFrame == Time.frameCount) { return dockedCovers; }
            dockedCoversFrame = Time.frameCount;
            dockedCovers.Clear();
            IVoteCombatHostView board = BarCover != null ? BarCover.Board : null;
            // No board, a destroyed Unity board, a hidden board or an overlay that is down all
            // give no covers. Unity's overloaded == catches the destroyed one.
            if (board == null || board is UnityEngine.Object unityBoard && unityBoard == null || !board.IsVisible || !IsUp())
            {
                return dockedCovers;
            }
            votingCoverScratch.Clear();
            // A board that reports a voting cover gives no docked covers here. Its rects go only
            // into the scratch list.
            if (board.TryGetVotingCover(votingCoverScratch)) { return dockedCovers; }
            // Only the concrete host view supplies cover rects.
            if (board is VoteCombatHostView view) { dockedCovers.AddRange(view.CoverViewportRects()); }
            return dockedCovers;
        }

        /// <summary>The timer's viewport rect, when the board shows.</summary>
        public Rect? Hourglass()
        {
            IVoteCombatHostView board = BarCover != null ? BarCover.Board : null;
            // Unlike DockedCovers, this does not check whether the overlay is up.
            if (board == null || board is UnityEngine.Object unityBoard && unityBoard == null || !board.IsVisible)
            {
                return null;
            }
            var view = board as VoteCombatHostView;
            if (view == null) { return null; }
            return view.TimerViewportRect;
        }

        /// <summary>How large the floats draw in the current hold, relative to the overview.</summary>
        public float FloatScale
        {
            get
            {
                // Before any framed hold, the floats draw at full size.
                if (LastFramedShot == null) { return 1f; }
                float overview = FrameOverview().Distance;
                if (overview <= 0f) { return 1f; }
                // The ratio of the held distance to the overview's, clamped between 0.55 and 1.
                // For example, 12 against 20 gives 0.6, and 8 against 20 gives 0.55.
                return Mathf.Clamp(LastFramedShot.Value.Distance / overview, MinFloatScale, 1f);
            }
        }

        public List<VoteCombatFramingBox> GroupBoxes(VoteCombatShot shot)
        {
            var boxes = new List<VoteCombatFramingBox>();
            foreach (string subject in shot.Subjects)
            {
                // Subjects that can't be boxed are dropped without any notice.
                if (TryBoxOf(subject, out VoteCombatFramingBox box)) { boxes.Add(box); }
            }
            return boxes;
        }

        public VoteCombatFramingBox StrikeBox(CombatSide side)
        {
            // The side's lineup size decides the flanking.
            return StrikeBox(side, LinesFrontZ, CellSize, FlankersOf(Registry.LineupOf(side).Count));
        }

        public static int FlankersOf(int bodies)
        {
            // Zero or one body means no flanker, and two or more mean exactly one. For example,
            // five bodies give 1.
            return Math.Max(0, Math.Min(1, bodies - 1));
        }

        /// <summary>A side's strike box, widened outward for the bodies flanking it.</summary>
        public static VoteCombatFramingBox StrikeBox(CombatSide side, float? linesFrontZ, float cellSize, int flankers)
        {
            (float x, float z) = VoteCombatArenaLayout.StrikeOffset(side, false, linesFrontZ);
            // The strike box starts as a narrow body of standing height at the strike offset,
            // scaled to world units.
            VoteCombatFramingBox box = BodyBox(x * cellSize, z * cellSize, false, BodyBoxHeight);
            if (flankers <= 0) { return box; }
            // Each flanker adds 1.9 of width, and the centre moves half of that toward the side's
            // sign, so the box only grows outward. For example, one flanker widens it by 1.9 and
            // shifts it by 0.95.
            float extra = 1.9f * flankers;
            float sign = VoteCombatArenaLayout.SideSign(side);
            return new VoteCombatFramingBox(box.X + sign * extra / 2f, box.Z, box.Width + extra, box.Height);
        }

        /// <summary>
        /// Set by Hold and CutPan. A follow leaves it as it was.
        /// </summary>
        public VoteCombatFramedShot? LastFramedShot { get; private set; }
        /// <summary>
        /// The last overview framing, reused while its key matches.
        /// </summary>
        VoteCombatFramedShot? overviewCache;
        int overviewKey;   // the layout the cached framing was fitted for
        /// <summary>
        /// A null value defers to the platform's capabilities.
        /// </summary>
        bool? isTelevision;
        /// <summary>
        /// Camera aspects outside this range are treated as 16:9.
        /// </summary>
        public const float MinLiveAspect = 1.5f;
        public const float MaxLiveAspect = 2.4f;

        /// <summary>
        /// Viewport fractions for the callout's clearances and the bystander rules, and world sizes
        /// for a bystander's art box.
        /// </summary>
        public const float CalloutSideClearance = 0.03f;
        public const float MinVisibleShare = 0.95f;
        public const float MaxCalloutCover = 0.02f;
        public const float CalloutClearance = 0.03f;
        public const float MaxPileOverlap = 0.03f;
        public const float MaxSubjectOverlap = 0.1f;
        public const float BystanderArtWidth = 0.9f;
        public const float WideBystanderArtWidth = 2f;
        public const float BystanderArtHeight = 1.5f;
        public const float ActionWidening = 0.075f;
        public const float MaxActionShare = 0.05f;
        /// <summary>
        /// Viewport rects for the callout card and the pennants' callout. The band holds both, with
        /// slightly wider edges.
        /// </summary>
        public static readonly (float MinX, float MaxX, float MinY, float MaxY) CalloutCard = (0.335f, 0.665f, 0f, 0.26f);
        public const float TangentGap = 0.03f;
        public static readonly (float MinX, float MaxX, float MinY, float MaxY) PennantCallout = (0.335f, 0.665f, 0.066f, 0.255f);
        public static readonly (float MinX, float MaxX, float MinY, float MaxY) CalloutBand = (0.3f, 0.7f, 0f, 0.27f);
        public const float MinFloatScale = 0.55f;
        public const float MinOverviewWallBand = 0.2f;

        public VoteCombatFramedShot FrameOverview()
        {
            var boxes = OverviewBoxes();
            // The key folds in the overview boxes, aspect, front backdrop and television flag, so
            // a change to any of them refits the framing.
            int key = FramingKey(boxes, Aspect, FrontBackdrop) * 31 + (IsTelevision ? 1 : 0);
            if (overviewCache != null && overviewKey == key) { return overviewCache.Value; }
            var bounds = OverviewBounds;
            // The centring and wall-band steps use the real seats and pile, unmirrored.
            var body = SeatBoxes(); body.Add(PileBox());
            var feet = LineupFeet();
            // A lineup footprint fit exists only when there are feet to fit. Without one, the
            // floor-line step is skipped.
            var fit = VoteCombatLineupFootprint.FitAround(feet);
            // Frames the boxes within the given bounds, centres them across the real bodies, and
            // then keeps a wall band of at least 0.2 under the overview ceiling.
            Func<VoteCombatFrameBounds, VoteCombatFramedShot> frameWithin = within => VoteCombatStageFraming.WithWallBand(
                VoteCombatStageFraming.CentredAcross(Frame(boxes, VoteCombatShotPlanner.Overview(within)), body, within, 22f, Aspect),
                body, within, FrontBackdrop.Front, MinOverviewWallBand, OverviewCeiling, 22f, Aspect, 3f);
            VoteCombatFramedShot framed = fit == null
                ? frameWithin(bounds)
                : VoteCombatStageFraming.KeepFloorLineAbove(frameWithin, bounds, fit.Value.FrontZ * CellSize, 0.955f, 22f, Aspect);
            // The key and the framing are stored together, so a later call with the same inputs
            // skips the whole fit.
            overviewKey = key;
            overviewCache = framed;
            return framed;
        }

        static int FramingKey(List<VoteCombatFramingBox> boxes, float aspect, (float Top, float Front) backdrop)
        {
            // Unchecked, so the multiply-and-add hash wraps on overflow instead of throwing.
            unchecked
            {
                int key = 527 + boxes.Count;
                foreach (var box in boxes)
                {
                    key = key * 31 + box.X.GetHashCode();
                    key = key * 31 + box.Z.GetHashCode();
                    key = key * 31 + box.Width.GetHashCode();
                    key = key * 31 + box.Height.GetHashCode();
                }
                key = key * 31 + aspect.GetHashCode();
                key = key * 31 + backdrop.Top.GetHashCode();
                return key * 31 + backdrop.Front.GetHashCode();
            }
        }

        /// <summary>Every seat and the heap, mirrored across the heap so the overview is
        /// symmetric about it.</summary>
        public List<VoteCombatFramingBox> OverviewBoxes()
        {
            var boxes = SeatBoxes();
            boxes.Add(PileBox());
            // Mirrors the seats and the heap about the heap so the overview stays symmetric around
            // it.
            var mirrored = VoteCombatStageFraming.MirroredAcrossTheHeap(boxes, 1f);
            return mirrored;
        }

        /// <summary>Every lineup seat and every marked seat as a framing box.</summary>
        public List<VoteCombatFramingBox> SeatBoxes()
        {
            // Lineup seats from both sides come first, followed by marked seats not already
            // listed, with each seat appearing once.
            var seats = new List<(int, int)>();
            foreach (var side in new[] { CombatSide.Player, CombatSide.Enemy })
            { foreach (var seat in Registry.LineupOf(side)) { if (!seats.Contains(seat)) { seats.Add(seat); } } }
            foreach (var id in Registry.Ids)
            { var mark = Registry.MarkOf(id); if (mark != null && !seats.Contains(mark.Value)) { seats.Add(mark.Value); } }
            // The capacity leaves room for the pile box that callers add.
            var boxes = new List<VoteCombatFramingBox>(seats.Count + 1);
            foreach (var seat in seats)
            {
                (float dx, float dz) = VoteCombatArenaLayout.SeatOffset(seat);
                string occupant = OccupantOf(seat);
                // A seat is boxed wide only when its occupant is a wide body. An empty seat gets a
                // narrow box.
                boxes.Add(SeatBox(dx * CellSize, dz * CellSize, occupant != null && IsWideBody(occupant)));
            }
            return boxes;
        }

        /// <summary>The lineups' feet in cell units, with each body's reach.</summary>
        public List<(float X, float Width)> LineupFeet()
        {
            var feet = new List<(float X, float Width, bool Wide)>();
            foreach (var side in new[] { CombatSide.Player, CombatSide.Enemy })
            {
                foreach (var seat in Registry.LineupOf(side))
                {
                    (float dx, float dz) = VoteCombatArenaLayout.SeatOffset(seat);
                    string occupant = OccupantOf(seat);
                    // The second item carries the seat's z offset plus the visual offset in cells,
                    // and the third marks a wide occupant.
                    feet.Add((dx, dz + VisualOffsetZ, occupant != null && IsWideBody(occupant)));
                }
            }
            // Each foot gets a reach of 0.6 before the tuples are returned.
            return VoteCombatLineupFootprint.WithReach(feet, 0.6f);
        }

        /// <summary>A body's framing box at its full standing height.</summary>
        public static VoteCombatFramingBox SeatBox(float x, float z, bool wide)
        {
            // Bodies are given their full standing height, whatever pose they are in.
            return BodyBox(x, z, wide, wide ? WideBodyBoxHeight : BodyBoxHeight);
        }

        /// <summary>A body's box at its seat with its own top. The extra reach sits on the
        /// body's own outer side.</summary>
        public static VoteCombatFramingBox BodyBox(float x, float z, bool wide, float height)
        {
            // The core is half the body's bare width. Half is that, or the heart's outer reach if
            // it is larger.
            float core = (wide ? WideBodyBoxWidth : BodyBoxWidth) / 2f;
            float half = Math.Max(core, VoteCombatHeart.OuterReach(wide));
            // The width is the core plus the reach, and the centre moves outward by half the
            // extra. For example, a core of 0.65 and a reach of 1.0 give a width of 1.65 with a
            // shift of 0.175. At x = 0 there is no shift.
            return new VoteCombatFramingBox(x + Math.Sign(x) * (half - core) / 2f, z, core + half, height);
        }

        /// <summary>The heap's footprint box, measured from the loot prop when there is one.</summary>
        public VoteCombatFramingBox PileBox()
        {
            // Without a loot prop, the heap is 1 wide and 1.6 tall.
            float footprint = Loot != null ? Loot.FootprintWidth : 1f;
            float height = Loot != null ? Loot.BannerTopHeight : 1.6f;
            // Measured from the arena centre, like every framing box.
            Vector3 ground = HeapGround - ArenaCenter;
            return new VoteCombatFramingBox(ground.x, ground.z, footprint, height);
        }

        /// <summary>The ground point the heap stands at, in world space.</summary>
        public Vector3 HeapGround
        {
            // The prop's own ground point when there is one. Otherwise it is computed from the
            // lineups' heap offset.
            get { return Loot != null ? Loot.GroundPosition : ArenaCenter + new Vector3(HeapOffset.X, 0f, HeapOffset.Z) * CellSize; }
        }

        /// <summary>The top of the pile in world space.</summary>
        public Vector3 PileWorldPosition { get { return Loot != null ? Loot.TopPosition : HeapGround + Vector3.up * 0.4f; } }

        /// <summary>A framing box in the stage's own axes for a subject a shot names, or
        /// false for one that stands for nothing on the stage.</summary>
        public bool TryBoxOf(string subject, out VoteCombatFramingBox box)
        {
            box = default(VoteCombatFramingBox);
            // Null and empty names stand for nothing.
            if (string.IsNullOrEmpty(subject)) { return false; }
            Vector3 center = ArenaCenter;
            // "@center" frames the same box as the pile.
            if (subject == "@pile" || subject == "@center") { box = PileBox(); return true; }
            if (subject == "@strike:party") { box = StrikeBox(CombatSide.Player); return true; }
            if (subject == "@strike:enemies") { box = StrikeBox(CombatSide.Enemy); return true; }

            var rig = Rigs.VisualOf(subject);
            // A body name without a rig stands for nothing.
            if (rig == null) { return false; }
            Vector3 world = rig.transform.position;
            bool wide = IsWideBody(subject);
            float height = wide ? WideBodyBoxHeight : BodyBoxHeight;
            var bar = rig.OverheadPanel != null ? rig.OverheadPanel.HealthBar : null;
            var rect = bar != null && bar.IsShowing ? bar.transform as RectTransform : null;
            // A showing bar moves the box's top to the bar's highest corner plus 0.05, clamped
            // between 1.2 and 4.5. For example, a rig at y 0 with a bar top at 2.6 gives 2.65.
            if (rect != null)   // a showing bar raises the box to its top
            {
                var corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                float top = Mathf.Max(Mathf.Max(corners[0].y, corners[1].y), Mathf.Max(corners[2].y, corners[3].y));
                height = Mathf.Clamp(top - world.y + 0.05f, 1.2f, 4.5f);
            }
            // A downed body is capped at the low height, even if its bar is showing.
            if (rig.IsInDownedPose) { height = Mathf.Min(height, wide ? DownedWideBoxHeight : DownedBoxHeight); }
            // A hidden bar leaves the body its bare width, without the outer reach.
            box = bar != null && !bar.IsShowing
                ? new VoteCombatFramingBox(world.x - center.x, world.z - center.z, wide ? WideBodyBoxWidth : BodyBoxWidth, height)
                : BodyBox(world.x - center.x, world.z - center.z, wide, height);
            return true;
        }

        public VoteCombatFramedShot Frame(IReadOnlyList<VoteCombatFramingBox> boxes, VoteCombatShot shot)
        {
            // The plain form allows up to 80 units of distance.
            return Frame(boxes, shot, 80f);
        }

        /// <summary>Fits a shot around the boxes, under the ceiling its kind frames against.</summary>
        public VoteCombatFramedShot Frame(IReadOnlyList<VoteCombatFramingBox> boxes, VoteCombatShot shot, float maxDistance)
        {
            // The overview is fitted under OverviewCeiling and every other kind under
            // FrontBackdrop. The last argument sits four cells beyond the back floor line,
            // negated.
            return VoteCombatStageFraming.FitUnderCeiling(boxes, shot.PitchDegrees, shot.MaxPitchDegrees,
                shot.LookHeight, shot.Bounds, shot.AnchorBottom, 22f, Aspect, shot.MinDistance, maxDistance,
                shot.Kind == VoteCombatShotKind.Overview ? OverviewCeiling : FrontBackdrop,
                -(VoteCombatArenaLayout.BackFloorEdgeZ(ArenaHeight) + 4f) * CellSize);
        }

        public float Aspect
        {
            get
            {
                // The camera's own aspect when it is a plausible live one, 16:9 otherwise.
                var cam = Camera != null ? Camera.Camera : null;
                var band = cam != null ? cam.aspect : 0f;
                // For example, a 4:3 camera at about 1.33 falls outside the range and reads as
                // 16:9, while 2.0 is kept.
                return band >= MinLiveAspect && band <= MaxLiveAspect ? band : 16f / 9f;
            }
        }

        public bool IsTelevision
        {
            get { return isTelevision ?? PlatformCapabilities.Current.IsTelevision; }
            set { isTelevision = value; }
        }

        /// <summary>The bounds the overview frames within: between the board's edge and its
        /// gutter, for the larger lineup.</summary>
        public VoteCombatFrameBounds OverviewBounds
        {
            get
            {
                (float board, float gutter) = VoteCombat.UI.VoteCombatBoardLayout.GutterViewportX(Aspect, IsTelevision);
                // The bounds are sized for the larger of the two lineups.
                int bodies = Math.Max(
                    Registry.LineupOf(CombatSide.Player).Count,
                    Registry.LineupOf(CombatSide.Enemy).Count);
                return VoteCombatShotPlanner.OverviewBoundsFor(board, gutter, bodies);
            }
        }

        /// <summary>True while a group shot holds for a phase.</summary>
        public bool ExecutionHold { get; private set; }

        void Hold(VoteCombatFramedShot framed, float glideSeconds = 0f)
        {
            // Recorded before moving, so FloatScale reflects the new hold at once.
            LastFramedShot = framed;
            Vector3 center = ArenaCenter;
            // The target is on the floor plane. Height comes from the framing's look height.
            Vector3 target = center + new Vector3(framed.TargetX, 0, framed.TargetZ);
            // A positive glide moves the camera over that time. Zero or less cuts straight to the
            // hold.
            if (glideSeconds > 0f)
            {
                Debug.Log($"[VoteCombatStage] move to {framed} over {glideSeconds:0.##}s");
                Camera.MoveToCinematicHold(target, framed.Distance, framed.PitchDegrees, framed.LookHeight, glideSeconds);
            }
            else
            {
                Debug.Log($"[VoteCombatStage] hold {framed}");
                Camera.CutToCinematicHold(target, framed.Distance, framed.PitchDegrees, framed.LookHeight);
            }
        }

        void CutPan(VoteCombatShot shot)
        {
            // The first subject anchors the enemy end and the second the party end, defaulting to
            // "@enemies" and "@party".
            string enemyAnchor = shot.Subjects.Count > 0 ? shot.Subjects[0] : "@enemies";
            string partyAnchor = shot.Subjects.Count > 1 ? shot.Subjects[1] : "@party";
            var enemyBoxes = LineBoxes(enemyAnchor);
            var partyBoxes = LineBoxes(partyAnchor);
            // If either line has no boxes, the shot becomes the overview.
            if (enemyBoxes.Count == 0 || partyBoxes.Count == 0) { Cut(VoteCombatShotPlanner.Overview()); return; }
            var enemyShot = Frame(enemyBoxes, shot);
            var partyShot = Frame(partyBoxes, shot);
            // Both ends share the larger distance and pitch, so the camera keeps one height and
            // angle through the pan.
            float distance = Mathf.Max(enemyShot.Distance, partyShot.Distance);
            float pitch = Mathf.Max(enemyShot.PitchDegrees, partyShot.PitchDegrees);
            var enemyHold = AimAt(enemyBoxes, shot, distance, pitch);
            var partyHold = AimAt(partyBoxes, shot, distance, pitch);
            Vector3 center = ArenaCenter;
            Vector3 from = center + new Vector3(enemyHold.TargetX, 0, enemyHold.TargetZ);
            Vector3 to = center + new Vector3(partyHold.TargetX, 0, partyHold.TargetZ);
            // The pan ends on the second line, so that is the shot the camera holds.
            LastFramedShot = partyHold;
            Camera.CutToCinematicPan(from, to, shot.DurationSeconds, distance, pitch, shot.LookHeight);
        }

        VoteCombatFramedShot AimAt(IReadOnlyList<VoteCombatFramingBox> boxes, VoteCombatShot shot, float distance, float pitch)
        {
            return VoteCombatStageFraming.AimAt(
                boxes,
                distance,
                pitch,
                shot.LookHeight,
                shot.Bounds,
                shot.AnchorBottom,
                22f,
                Aspect);
        }

        List<VoteCombatFramingBox> LineBoxes(string anchor)
        {
            // Only "@party" selects the players. Any other anchor selects the enemies.
            var side = anchor == "@party" ? CombatSide.Player : CombatSide.Enemy;
            var boxes = new List<VoteCombatFramingBox>();
            foreach (string id in Registry.Ids)
            {
                var body = Registry.CombatantOf(id);
                // Combatants not on the side, or not known to the registry, are skipped.
                if (body == null || body.Side != side) { continue; }
                if (TryBoxOf(id, out var box)) { boxes.Add(box); }
            }
            return boxes;
        }

        /// <summary>Who stands on a seat right now: the combatant whose mark is that seat.</summary>
        string OccupantOf((int X, int Z) seat)
        {
            // The first combatant whose mark matches the seat counts as the occupant. A seat with
            // no mark on it is empty.
            foreach (string id in Registry.Ids)
            {
                var mark = Registry.MarkOf(id);
                if (mark != null && mark.Value.X == seat.X && mark.Value.Z == seat.Z) { return id; }
            }
            return null;
        }

        /// <summary>The subject's transform: the pile's root for "@pile", otherwise the
        /// body's rig.</summary>
        Transform ResolveSubjectTransform(string subject)
        {
            if (string.IsNullOrEmpty(subject)) { return null; }
            // "@pile" resolves to the loot prop's root, or to null without one. Everything else is
            // looked up as a rig.
            if (subject == "@pile") { return Loot != null ? Loot.Transform : null; }
            var rig = Rigs.VisualOf(subject);
            return rig != null ? rig.transform : null;
        }
    }
}
