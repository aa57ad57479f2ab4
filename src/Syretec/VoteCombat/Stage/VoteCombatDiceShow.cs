/*
 * Plays a dice roll as a physical throw on the combat stage: dice are launched inside temporary
 * containment walls, shown settling on their rolled faces, decorated with star sparkles and a
 * total banner, then faded out and destroyed. Show is a coroutine that drives the whole sequence;
 * Decorate, DrawnBounds and TryViewportRect place the cosmetic overlays from the dice's rendered
 * bounds. The walls, the launcher and the live dice list are shared between Show and Cleanup, and
 * Cleanup runs at the start and end of each Show. When the stage is unavailable, only the cues and
 * sound play and the faces are still recorded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Syretec.VoteCombat.Core;
using Syretec.VoteCombat.Stage;
using UnityEngine;
using Syretec.VoteCombat.UI;

namespace Syretec.VoteCombat.Stage
{
    public sealed class VoteCombatDiceShow
    {
        const float WallHeight = 1.2f;
        const float SpawnHeight = 2.5f;
        /// <summary>
        /// Dice spawn this far behind the near edge of the dice area so the forward throw carries
        /// them into it.
        /// </summary>
        const float SpawnBackOffset = 0.8f;
        const float ThrowForwardSpeed = 14f;
        const float ThrowUpSpeed = 4f;
        const float SimulationStepSeconds = 0.035f;
        const float ReplayStepsPerSecond = 70f;
        /// <summary>
        /// These three values bound the deterministic replay passed to
        /// DeterministicDiceRoller.SimulateLaunched.
        /// </summary>
        const int MaxSimulationSteps = 350;
        /// <summary>
        /// Multiplies a die's largest half-extent to give the sparkle ring radius, and is also
        /// passed as the pirouette amount for max-face dice.
        /// </summary>
        const float StarRingShare = 1.35f;

        readonly VoteCombatStageContext context;
        GameObject walls;
        Dungeon.GridDiceLauncher launcher;
        /// <summary>
        /// Compact list of every die spawned this show, with no gaps; Cleanup destroys exactly
        /// these.
        /// </summary>
        readonly List<DeterministicDice> liveDice = new List<DeterministicDice>();
        public IReadOnlyList<int> LastShownFaces { get; private set; } = Array.Empty<int>();
        public VoteCombatDiceShow(VoteCombatStageContext context)
        {
            this.context = context;
            // Registering Cleanup on the context lets the stage remove dice and walls even when
            // this coroutine is stopped before its own final Cleanup.
            context.DiceCleanup = Cleanup;
        }
        public IReadOnlyList<DeterministicDice> LiveDice => liveDice;
        public bool LastSettledInTime { get; private set; }
        public bool LastRollWasDeterministic { get; private set; }
        public IEnumerator Show(DiceShowRequest request)
        {
            if (request == null)
                yield break;
            // Without a live stage, rolls or a root to parent under, the cues, max-face sound and
            // faces are still delivered so callers see the same result without any dice.
            if (!context.IsUp() || request.Rolls.Count == 0 || context.StageRoot == null)
            {
                context.PlayCues(VoteCombatStageCues.ForDice());
                context.PlaySound(VoteCombatStageCues.DiceMaxFaceKeyFor(request));
                LastShownFaces = FacesOf(request);
                yield break;
            }
            // Clears dice and walls left by a previous show that did not finish.
            Cleanup();
            var theLauncher = EnsureLauncher();
            Rect theRect = context.DiceRect;
            walls = Dungeon.GridDiceLauncher.SpawnContainmentWalls(theRect, WallHeight, context.StageRoot);
            // Rolls beyond MaxDice (8) are not thrown, and later lists use this count.
            int count = Mathf.Min(request.Rolls.Count, VoteCombatDiceThrows.MaxDice);
            var offsets = VoteCombatDiceThrows.SpawnOffsets(count, theRect.width);
            var settled = new bool[count];
            // Index-aligned with request.Rolls so the reveal loop can match each die to its roll;
            // null roll or failed launch leaves a null slot.
            var liveDiceSlots = new DeterministicDice[count];
            var theRollerPlayer = context.PlayerOf(request.RollerId);
            PlayerSlot theRollerSlot = context.PlayerSlotOf(request.RollerId);
            var rescue = new Vector3(theRect.center.x, 0f, theRect.center.y);
            var liveDiceForReplay = new List<DeterministicDice>(count);
            var targetFacesForReplay = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                var roll = request.Rolls[i];
                if (roll == null)
                {
                    // A null roll has nothing to throw, so it counts as settled to keep the wait
                    // loop from stalling.
                    settled[i] = true;
                    continue;
                }

                int index = i;
                int face = roll.Value;
                var (front, back, skinKey) = ObjectLauncherManager.ResolveDiceSkinsForPlayer(theRollerPlayer, theRollerSlot, roll.Type);
                var spawn = new Vector3(theRect.center.x + offsets[i], SpawnHeight, theRect.yMin - SpawnBackOffset);
                // The sideways speed is twice the offset toward center, so edge dice curve inward:
                // an offset of 1.75 gives an X speed of -3.5.
                var launch = new Vector3(-offsets[i] * 2f, ThrowUpSpeed, ThrowForwardSpeed);
                DeterministicDice die = theLauncher.LaunchInGridWorld(
                    roll.Type,
                    spawn,
                    launch,
                    theRect,
                    () => rescue,
                    front,
                    back,
                    SkillGameSpecialEffect.Normal,
                    (d, landedFace) =>
                    {
                        // The rolled face is shown, not the landed face the callback reports, so
                        // the displayed number always matches the request.
                        if (d != null)
                            d.ShowSettledResultNumber(face);
                        settled[index] = true;
                    },
                    skinKey);
                if (die == null)
                {
                    settled[i] = true;
                    continue;
                }

                // Hold the native crit burst until the reveal so it does not fire mid-bounce.
                die.playCriticalVFXAndSFXOnLanding = false;
                liveDiceSlots[i] = die;
                liveDice.Add(die);
                liveDiceForReplay.Add(die);
                targetFacesForReplay.Add(face);
            }

            // Replay each rolled face through the deterministic target-rotation
            // solver; this does not make the physics itself deterministic.
            LastRollWasDeterministic = DeterministicDiceRoller.SimulateLaunched(
                liveDiceForReplay,
                targetFacesForReplay,
                SimulationStepSeconds,
                ReplayStepsPerSecond,
                MaxSimulationSteps);

            float waited = 0f;
            // Waits at most eight seconds of frame time; dice that have not settled by then are
            // revealed anyway below.
            while (!AllTrue(settled) && waited < 8f)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            LastSettledInTime = AllTrue(settled);
            var faces = new List<int>(count);
            IReadOnlyList<bool> maxFace = VoteCombatDiceThrows.MaxFaceFlags(request.Rolls);
            bool theBurstStruck = false;
            for (int i = 0; i < count; i++)
            {
                var roll = request.Rolls[i];
                // A null roll records face 0 so indices in LastShownFaces still match the roll
                // order.
                faces.Add(roll?.Value ?? 0);
                if (liveDiceSlots[i] == null || roll == null)
                    continue;
                if (!settled[i])
                    liveDiceSlots[i].ShowSettledResultNumber(roll.Value);
                // Only dice whose roll reached its type's maximum face get the pirouette and the
                // crit burst held back during flight.
                if (i >= maxFace.Count || !maxFace[i])
                    continue;
                liveDiceSlots[i].TriggerPirouetteMotion(1f, StarRingShare);
                liveDiceSlots[i].ActivateCriticalHitVFX(false);
                theBurstStruck = true;
            }
            LastShownFaces = faces;

            context.PlayCues(VoteCombatStageCues.ForDice());

            // Total banner and star sparkles around each settled die; cosmetic only.
            Decorate(request, liveDiceSlots);
            float hold = context.Scaled(1f);
            string sting = VoteCombatStageCues.DiceMaxFaceKeyFor(request);
            if (sting != null)
            {
                // With a burst, the sting waits up to 0.38 s into the hold so it lands after the
                // flash; for a hold of 1.0 this waits 0.38, plays the sting, then holds 0.62 more.
                float flash = theBurstStruck ? Mathf.Min(0.38f, hold) : 0f;
                if (flash > 0f)
                    yield return new WaitForSeconds(flash);
                context.PlaySound(sting);
                hold -= flash;
            }
            if (hold > 0f)
                yield return new WaitForSeconds(hold);
            // Fade the dice out instead of popping them away.
            foreach (DeterministicDice m in liveDice)
            {
                if (m != null)
                    m.SetAlpha(0f, 0.3f);
            }
            // Matches the 0.3 s fade so dice disappear fully before being destroyed.
            yield return new WaitForSeconds(0.3f);
            Cleanup();
        }

        void Decorate(DiceShowRequest request, DeterministicDice[] dice)
        {
            // CameraOf returns a camera getter; it is invoked here, and the getter itself is
            // passed to the sparkles so they can look the camera up later.
            Camera theCamera = VoteCombatStageFloats.CameraOf(context)();
            var right = theCamera != null ? theCamera.transform.right : Vector3.right;
            var centers = new Vector3[dice.Length];
            var radii = new float[dice.Length];
            Vector3 center = Vector3.zero;
            float topY = float.MinValue;
            float frontZ = float.MinValue;
            // Counts non-null dice, not settle state; it sizes the group center and gates the
            // multi-die layout.
            int settled = 0;
            for (int i = 0; i < dice.Length; i++)
            {
                if (dice[i] == null)
                    continue;
                // Use the drawn meshes, not the bare die root, whose own bounds
                // can be an empty box at its position.
                Bounds bounds = DrawnBounds(dice[i]);
                centers[i] = bounds.center;
                radii[i] = Mathf.Max(bounds.extents.x, bounds.extents.y, bounds.extents.z);
                center += centers[i];
                topY = Mathf.Max(topY, bounds.max.y);
                // frontZ is the largest die center depth, so the banner is placed slightly in
                // front of the frontmost die.
                frontZ = Mathf.Max(frontZ, centers[i].z);
                settled++;
            }

            if (settled == 0)
                return;

            center /= settled;
            // With two or more dice, aim each die's arc away from the group
            // center so neighbouring sparkles don't merge; a single die keeps
            // the plain above-the-die arc.
            for (int i = 0; i < dice.Length; i++)
            {
                if (dice[i] == null)
                    continue;
                float across = Vector3.Dot(centers[i] - center, right);
                // A single die, or one within 0.05 of the group center along the camera's right,
                // arcs straight up at 90°; dice to the right arc at 0° and dice to the left at
                // 180°.
                float angle = settled < 2 || Mathf.Abs(across) < 0.05f ? 90f : (across > 0f ? 0f : 180f);
                // For a right-hand die in a group this gives star angles 75°, 15° and -45°.
                float spread = settled < 2 ? 0f : (across > 0f ? 15f : -15f);
                // Three stars at +60° / 0 / −60° around the die's bounds,
                // shifted ±15° with the spread, the middle star largest.
                float share = radii[i] * StarRingShare;
                VoteCombatHudFx.SparkleArc(
                    centers[i],
                    new Vector2(share, share),
                    VoteCombatStageFloats.CameraOf(context),
                    new[] { angle + 60f + spread, angle + spread, angle - 60f + spread },
                    new[] { 0.8f, 1f, 0.9f });
            }

            // The total banner needs result text and at least two drawn dice.
            if (string.IsNullOrEmpty(request.ResultText) || settled < 2)
                return;
            var kit = VoteCombatUiKitService.Instance.Cached;
            // The banner icons come from the first two rolls, read as the attack and defense dice.
            var attackRoll = request.Rolls.Count > 0 ? request.Rolls[0] : null;
            var defenseRoll = request.Rolls.Count > 1 ? request.Rolls[1] : null;
            Sprite attackIcon = kit != null && attackRoll != null ? kit.DiceIcon(attackRoll.Type) : null;
            Sprite defenseIcon = kit != null && defenseRoll != null ? kit.DiceIcon(defenseRoll.Type) : null;
            var banner = VoteCombatStageFloats.ShowDiceTotal(
                context,
                new Vector3(center.x, topY + 0.12f, frontZ + 0.05f),
                request.ResultText,
                attackIcon,
                defenseIcon);
            if (banner == null || theCamera == null)
                return;
            var activeFrame = new Rect();
            bool activeValid = false;
            // Builds the union of every die's viewport rectangle so the banner can be placed
            // beside the whole group; dice partly behind the camera are left out.
            for (int i = 0; i < dice.Length; i++)
            {
                if (dice[i] == null)
                    continue;
                if (!TryViewportRect(theCamera, DrawnBounds(dice[i]), out Rect itemFrame))
                    continue;
                activeFrame = activeValid
                    ? Rect.MinMaxRect(
                        Mathf.Min(activeFrame.xMin, itemFrame.xMin),
                        Mathf.Min(activeFrame.yMin, itemFrame.yMin),
                        Mathf.Max(activeFrame.xMax, itemFrame.xMax),
                        Mathf.Max(activeFrame.yMax, itemFrame.yMax))
                    : itemFrame;
                activeValid = true;
            }
            if (activeValid)
                banner.StandByDice(theCamera, activeFrame);
        }

        static Bounds DrawnBounds(DeterministicDice die)
        {
            Bounds bounds = new Bounds(die.transform.position, Vector3.zero);
            bool found = false;
            // Passing false skips inactive children, and disabled renderers are skipped too, so
            // only visible meshes size the die.
            foreach (MeshRenderer renderer in die.GetComponentsInChildren<MeshRenderer>(false))
            {
                if (renderer == null || !renderer.enabled)
                    continue;
                if (found)
                    bounds.Encapsulate(renderer.bounds);
                else
                    bounds = renderer.bounds;
                found = true;
            }
            // With no visible mesh, a 0.45 cube at the die's position stands in so sparkle radii
            // stay non-zero.
            return found ? bounds : new Bounds(die.transform.position, Vector3.one * 0.45f);
        }

        /// <summary>
        /// Projects world bounds into the camera's viewport; false when any
        /// corner lies behind the camera.
        /// </summary>
        static bool TryViewportRect(Camera cam, Bounds bounds, out Rect rect)
        {
            rect = new Rect();
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of the corner index choose min or max on X, Y and Z, so the
                // eight values cover every box corner; corner 5 is max X, min Y, max Z.
                var world = new Vector3(
                    (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
                var viewed = cam.WorldToViewportPoint(world);
                // A viewport z at or below zero means the point is behind the camera, where its X
                // and Y cannot be trusted.
                if (viewed.z <= 0f)
                    return false;
                min = Vector2.Min(min, viewed);
                max = Vector2.Max(max, viewed);
            }
            rect = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            return true;
        }

        public void Cleanup()
        {
            foreach (DeterministicDice die in liveDice)
            {
                if (die != null)
                    SyretecObjectUtil.DestroySafely(die.gameObject);
            }
            liveDice.Clear();
            if (walls != null)
                SyretecObjectUtil.DestroySafely(walls);
            // Walls are reset to null either way so a later Cleanup does not try to destroy them
            // again.
            walls = null;
        }
        Dungeon.GridDiceLauncher EnsureLauncher()
        {
            if (launcher != null)
                return launcher;
            // The launcher host is created once under the stage root and reused by every later
            // show.
            var host = new GameObject("VoteCombatDice");
            host.transform.SetParent(context.StageRoot, false);
            launcher = host.AddComponent<Dungeon.GridDiceLauncher>();
            return launcher;
        }
        /// <summary>
        /// An empty array counts as all true; Show never passes one because it only gets here with
        /// at least one roll.
        /// </summary>
        static bool AllTrue(bool[] flags)
        {
            foreach (var f in flags)
            {
                if (!f)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Unlike the reveal loop, this covers every roll, including any past MaxDice, with 0 for
        /// null rolls.
        /// </summary>
        static IReadOnlyList<int> FacesOf(DiceShowRequest request)
        {
            var faces = new List<int>();
            foreach (var roll in request.Rolls)
                faces.Add(roll?.Value ?? 0);
            return faces;
        }
    }
}
