using System.Collections.Generic;
using Syretec.Dungeon;
using Syretec.Quality;
using MoreMountains.Feedbacks;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using MoreMountains.Tools;

/// <summary>
/// Dynamic camera controller for grid-based gameplay.
/// Supports multiple focus modes: all players, single player, transition pan, etc.
/// Add to a GameObject in the scene to enable camera animations.
/// </summary>
public class GridCameraController : MonoBehaviour
{
    public enum FocusMode
    {
        FocusAllPlayers,      // Overview of all characters
        FocusOnPlayer,        // Close-up on one player
        FocusOnPlayerCloseup, // Tighter close-up on one player (for emphasis)
        FocusOnMapCenter,     // Default overhead view
        PanToPosition,        // Animate toward a world position, then fall back
        FocusOnWorldPosition, // Frame a world position (dungeon objects, etc.)
        FocusOnTransform,     // Follow a moving transform each LateUpdate
        CinematicPan,         // Scripted timed pan between two world positions
        CinematicHold,        // Scripted static framing on a world position
        CinematicFollow,      // Scripted framing that follows one transform
        CinematicGroup,       // Scripted framing that auto-fits several transforms
        CinematicMove,        // Scripted smooth glide from the held framing to a new one
    }

    public enum FocusProfile
    {
        Closeup,
        Dialogue,
        ShortSubject,
    }

    /// <summary>The four framing values a FocusProfile resolves to.</summary>
    public readonly struct FocusFraming
    {
        public FocusFraming(float boomLength, float pitchAngle, float lookAtHeight, float framingZOffset)
        {
            BoomLength = boomLength;
            PitchAngle = pitchAngle;
            LookAtHeight = lookAtHeight;
            FramingZOffset = framingZOffset;
        }

        public float BoomLength { get; }
        public float PitchAngle { get; }
        public float LookAtHeight { get; }
        public float FramingZOffset { get; }
    }

    [Header("Camera Settings")]
    [SerializeField] private float overviewHeight = 16f;       // Overview distance from focus point
    [SerializeField] private float closeupHeight = 9f;         // Close-up distance from focus point
    [SerializeField] private float overviewAngle = 45f;        // Downward angle for overview
    [SerializeField] private float closeupAngle = 35f;         // Downward angle for close-up
    [SerializeField] private float transitionSpeed = 3f;       // Speed of camera transitions
    [SerializeField] private float overviewPadding = 3f;       // Padding around characters for overview
    [SerializeField] private float minOverviewHeight = 14f;    // Minimum (closest) overview distance
    [SerializeField] private float maxOverviewHeight = 28f;    // Maximum (farthest) overview distance
    [SerializeField] private int cameraDepth = -1;             // Before the Dynamic World / Screen Space canvases so UI stays crisp
    // Grid center height + back-wall offset are measured (GridOverviewFraming); this pitch and the
    // LookAtHeightOffset focus point stay matched for the locked dungeon shot.
    public const float OverviewBoomLength = 16f;
    public const float OverviewPitchDegrees = 45f;
    public const float LookAtHeightOffset = 2.2f;
    public const float VerticalFieldOfView = 33f;
    public const float FramingZOffset = -1f;

    [Header("Dialogue Focus Settings")]
    [SerializeField] private float dialogueHeight = 3.2f;           // Closer boom than dungeon closeup for readable portraits
    [SerializeField] private float dialogueAngle = 24f;             // Flatter pitch keeps speaker and listener in frame together
    [SerializeField] private float dialogueLookAtHeight = 1.2f;     // Lower focus keeps the speaker below the dialogue canvas
    public const float ShortSubjectLookAtHeight = 0.75f;

    // Camera GameObjects
    private Camera gridCamera;
    private GameObject cameraObject;

    // Quality-managed URP volume (DoF + chromatic bump) — released on destroy.
    private Volume postProcessingVolume;
    private FocusMode currentMode = FocusMode.FocusOnMapCenter;
    private string focusPlayerId;
    private Vector3 targetPosition;
    private float targetHeight;
    private float targetAngle;
    private float targetLookAtHeight = LookAtHeightOffset;
    private float targetFramingZOffset = FramingZOffset;

    /// <summary>Current focus mode; restore a previously captured shot through RestoreState instead of setting this.</summary>
    public FocusMode CurrentMode => currentMode;

    // True while the camera shows the whole grid (overhead) rather than a close-up, so the HUD knows
    // the dungeon back wall is in view.
    public bool IsOverheadView
    {
        get
        {
            switch (currentMode)
            {
                case FocusMode.FocusAllPlayers:
                case FocusMode.FocusOnPlayer:
                case FocusMode.FocusOnMapCenter:
                case FocusMode.PanToPosition:
                    return true;
                case FocusMode.FocusOnWorldPosition:
                    // Object focus counts as overhead only when it keeps the overview framing
                    // rather than a close-up.
                    return !worldFocusCloseup;
                case FocusMode.FocusOnTransform:
                    return !followCloseup;
                default:
                    return false;
            }
        }
    }

    /// <summary>Active focus profile selected by the last SetFocus* call (Closeup for every non-profile API).</summary>
    public FocusProfile CurrentFocusProfile => activeFocusProfile;

    /// <summary>The grid camera, or null while no camera has been created.</summary>
    public Camera Camera => gridCamera;

    /// <summary>
    /// Bumps on every SetFocus* call so a transition can capture a target at tween
    /// start and detect a concurrent external camera focus takeover on a later frame.
    /// </summary>
    public int CommandVersion { get; private set; }

    private GridLogic gridLogic;
    private GridWorldLayout worldLayout;

    // Back wall lift + depth, measured from the grid logic on Initialize. Zero without grid logic.
    private (float lift, float depth) backWall;

    // Pan target state
    private Vector3 panTarget;
    private System.Action panOnComplete;

    // World-position focus target (dungeon room objects, etc.)
    private Vector3 worldFocusTarget;
    private bool worldFocusCloseup = true;
    private FocusProfile activeFocusProfile = FocusProfile.Closeup;

    // Follow-transform focus target
    private Transform followTarget;
    private bool followCloseup;

    // Active scripted-shot state (CinematicPan / CinematicHold; also the last target CinematicFollow resolved)
    private Vector3 cinFrom;
    private Vector3 cinTo;
    private Vector3 cinTarget;
    private float cinDurationSeconds;
    private float cinElapsedSeconds;
    private float cinFromDistance;
    private float cinToDistance;
    private float cinFromPitchDegrees;
    private float cinToPitchDegrees;
    private float cinFromLookHeight;
    private float cinToLookHeight;
    private float cinDistance;
    private float cinPitchDegrees;
    private float cinLookHeight;

    // Scripted-group state — resolved each LateUpdate, never stored in the target.
    private readonly List<Transform> cinGroupTargets = new List<Transform>();

    // Scripted-follow state
    private Transform cinFollowTarget;

    // Scripted-group state, continued
    private float cinGroupMinDistance;
    private float cinGroupDistancePerSpreadUnit;

    // Public API

    /// <summary>
    /// Initialize with the grid logic and optional world layout.
    /// </summary>
    public void Initialize(GridLogic logic, GridWorldLayout layout = null)
    {
        gridLogic = logic;
        worldLayout = layout;
        backWall = MeasureBackWall();
        CreateCamera();
        SetFocus(currentMode);
    }

    /// <summary>
    /// Clean up when no longer needed.
    /// </summary>
    public void Shutdown()
    {
        DestroyCamera();
        gridLogic = null;
        worldLayout = null;
    }

    /// <summary>
    /// Switch to a focus mode, optionally on a player. Cancels a pending return to overview
    /// and resets the focus profile to Closeup.
    /// </summary>
    public void SetFocus(FocusMode mode, string playerId = null)
    {
        CommandVersion++;
        // This cancels any FocusOnPlayerBriefly timer so that a later explicit focus is not
        // overridden by the delayed return to overview.
        CancelInvoke(nameof(ReturnToOverview));
        currentMode = mode;
        focusPlayerId = playerId;
        activeFocusProfile = FocusProfile.Closeup;
        Debug.Log($"[GridCamera] Mode: {mode}" + (playerId != null ? " (" + playerId + ")" : ""));
    }

    /// <summary>
    /// Set focus to all players.
    /// </summary>
    public void SetFocusAllPlayers()
    {
        SetFocus(FocusMode.FocusAllPlayers);
    }

    /// <summary>
    /// Set focus on a specific player.
    /// </summary>
    public void SetFocusOnPlayer(string playerId)
    {
        SetFocus(FocusMode.FocusOnPlayer, playerId);
    }

    /// <summary>
    /// Set focus on a player using a tighter close-up framing.
    /// Use for retaliation / high-emphasis moments where you want to draw attention.
    /// </summary>
    public void SetFocusOnPlayerCloseup(string playerId)
    {
        SetFocus(FocusMode.FocusOnPlayerCloseup, playerId);
    }

    /// <summary>
    /// Set focus to map center (overhead view).
    /// </summary>
    public void SetFocusOnMapCenter()
    {
        SetFocus(FocusMode.FocusOnMapCenter);
    }

    /// <summary>
    /// Focus on a specific player briefly then return to overview.
    /// </summary>
    public void FocusOnPlayerBriefly(string playerId, float duration = 1.5f)
    {
        SetFocusOnPlayer(playerId);
        // SetFocusOnPlayer already cancels the timer. The Invoke schedules a fresh return after
        // `duration` seconds of scaled time.
        CancelInvoke(nameof(ReturnToOverview));
        Invoke(nameof(ReturnToOverview), duration);
    }

    private void ReturnToOverview()
    {
        SetFocusAllPlayers();
    }

    /// <summary>
    /// Animate the camera toward a world position and maintain overview height.
    /// When the camera arrives it falls back to FocusOnMapCenter and invokes onComplete.
    /// </summary>
    public void PanTo(Vector3 worldTarget, System.Action onComplete = null)
    {
        CommandVersion++;
        CancelInvoke(nameof(ReturnToOverview));
        panTarget = worldTarget;
        panOnComplete = onComplete;
        currentMode = FocusMode.PanToPosition;
        Debug.Log($"[GridCamera] Panning to {worldTarget}");
    }

    /// <summary>True while a pan-to-position transition is still in progress.</summary>
    public bool IsPanning => currentMode == FocusMode.PanToPosition;

    /// <summary>
    /// Focus on a world-space position using the close-up rig (or overview height when closeup is false).
    /// Used by dungeon room-object interactions. Held until another SetFocus* call replaces it (no timeout).
    /// </summary>
    public void SetFocusOnWorldPosition(Vector3 worldPosition, bool closeup = true,
        FocusProfile profile = FocusProfile.Closeup)
    {
        CommandVersion++;
        worldFocusTarget = worldPosition;
        worldFocusCloseup = closeup;
        activeFocusProfile = profile;
        currentMode = FocusMode.FocusOnWorldPosition;
        Debug.Log($"[GridCamera] Focus on world position: {worldPosition} (closeup={closeup}, profile={profile})");
    }

    /// <summary>
    /// Retarget a held world-position framing onto a new position (e.g. a mover that has advanced)
    /// WITHOUT bumping CommandVersion or touching the focus mode/profile, so an in-flight
    /// transition is not disturbed. The per-frame camera chase absorbs the move.
    /// </summary>
    public void RetargetWorldFocus(Vector3 worldPosition)
    {
        // Only the target changes. The mode is left alone, so this has no visible effect unless
        // FocusOnWorldPosition is active.
        worldFocusTarget = worldPosition;
    }

    /// <summary>
    /// Scripted pan cut: jump straight to FROM, then glide to TO over durationSeconds as ONE step.
    /// Cancels whatever shot is active by bumping CommandVersion; holds TO once the duration elapses.
    /// Distance/pitch/lookHeight stay fixed for the whole shot.
    /// </summary>
    public void CutToCinematicPan(Vector3 from, Vector3 to, float durationSeconds, float distance, float pitchDegrees, float lookHeight)
    {
        CommandVersion++;
        cinFrom = from;
        cinTo = to;
        cinTarget = from;
        cinDurationSeconds = durationSeconds;
        cinElapsedSeconds = 0f;
        cinDistance = distance;
        cinPitchDegrees = pitchDegrees;
        cinLookHeight = lookHeight;
        currentMode = FocusMode.CinematicPan;
        ApplyCinematicFraming();
        Debug.Log($"[GridCamera] CUT to cinematic pan {from} -> {to} over {durationSeconds}s (distance={distance})");
    }

    /// <summary>
    /// Scripted hold: jump the cinematic camera to TARGET and leave it there (no per-frame
    /// smoothing, no timeout) until another shot replaces it.
    /// </summary>
    public void CutToCinematicHold(Vector3 target, float distance, float pitchDegrees, float lookHeight)
    {
        CommandVersion++;
        cinFrom = target;
        cinTo = target;
        cinTarget = target;
        cinDurationSeconds = 0f;
        cinElapsedSeconds = 0f;
        cinDistance = distance;
        cinPitchDegrees = pitchDegrees;
        cinLookHeight = lookHeight;
        currentMode = FocusMode.CinematicHold;
        ApplyCinematicFraming();
        Debug.Log($"[GridCamera] CUT to cinematic hold {target} (distance={distance})");
    }

    /// <summary>
    /// Scripted move: glide the current cinematic framing (target, distance, pitch, look height) to
    /// a new one over durationSeconds, settling into CinematicHold. Without a running cinematic shot
    /// or with a non-positive duration this cuts straight to the hold.
    /// </summary>
    public void MoveToCinematicHold(Vector3 target, float distance, float pitchDegrees, float lookHeight, float durationSeconds)
    {
        // A move needs a current cinematic framing to start from. Otherwise cinTarget and its
        // companions would hold stale values.
        if (durationSeconds <= 0f || !IsCinematicShotMode())
        {
            CutToCinematicHold(target, distance, pitchDegrees, lookHeight);
            return;
        }
        CommandVersion++;
        cinFrom = cinTarget;
        cinTo = target;
        cinFromDistance = cinDistance;
        cinToDistance = distance;
        cinFromPitchDegrees = cinPitchDegrees;
        cinToPitchDegrees = pitchDegrees;
        cinFromLookHeight = cinLookHeight;
        cinToLookHeight = lookHeight;
        cinDurationSeconds = durationSeconds;
        cinElapsedSeconds = 0f;
        // Clearing the follow target ensures a move away from CinematicFollow no longer tracks it.
        cinFollowTarget = null;
        currentMode = FocusMode.CinematicMove;
        ApplyCinematicFraming();
        Debug.Log($"[GridCamera] MOVE to cinematic hold {target} (distance={distance}) over {durationSeconds}s");
    }

    /// <summary>
    /// Scripted follow: hold distance/pitch/lookHeight and track TARGET every frame, resolving the
    /// position live in LateUpdate rather than storing it. A null target is ignored; a target
    /// destroyed later falls back to the map-center framing. Cancels whatever shot is active by
    /// bumping CommandVersion.
    /// </summary>
    public void CutToCinematicFollow(Transform target, float distance, float pitchDegrees, float lookHeight)
    {
        if (target == null)
        {
            Debug.LogWarning("[GridCamera] CutToCinematicFollow with null target; ignoring");
            return;
        }
        CommandVersion++;
        cinFollowTarget = target;
        cinDistance = distance;
        cinPitchDegrees = pitchDegrees;
        cinLookHeight = lookHeight;
        currentMode = FocusMode.CinematicFollow;
        ApplyCinematicFraming();
        Debug.Log($"[GridCamera] CUT to cinematic follow {target.name} (distance={distance})");
    }

    /// <summary>
    /// Scripted group: each LateUpdate reads every live target's current position, computes the
    /// centroid and the spread (largest flat distance between any two targets), sets
    /// distance = minDistance + spread * distancePerSpreadUnit, and holds pitchDegrees/lookHeight.
    /// Null entries are dropped; with no live target the call is ignored.
    /// </summary>
    public void CutToCinematicGroup(IReadOnlyList<Transform> targets, float pitchDegrees, float lookHeight, float minDistance, float distancePerSpreadUnit)
    {
        // The list is cleared before validation, so an ignored call still discards the previous
        // group targets.
        cinGroupTargets.Clear();
        if (targets != null)
        {
            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i] != null)
                {
                    cinGroupTargets.Add(targets[i]);
                }
            }
        }
        if (cinGroupTargets.Count == 0)
        {
            Debug.LogWarning("[GridCamera] CutToCinematicGroup with no live targets; ignoring");
            return;
        }
        CommandVersion++;
        cinPitchDegrees = pitchDegrees;
        cinLookHeight = lookHeight;
        cinGroupMinDistance = minDistance;
        cinGroupDistancePerSpreadUnit = distancePerSpreadUnit;
        currentMode = FocusMode.CinematicGroup;
        ApplyCinematicFraming();
        Debug.Log($"[GridCamera] CUT to cinematic group of {cinGroupTargets.Count} (minDistance={minDistance})");
    }

    /// <summary>
    /// Applies the scripted-shot state directly to the camera. For CinematicPan it advances
    /// cinElapsedSeconds by Time.unscaledDeltaTime and lerps cinTarget between cinFrom and cinTo;
    /// CinematicMove also blends distance, pitch and look height and settles into CinematicHold.
    /// For CinematicFollow it re-resolves cinFollowTarget every call (null -> SetFocusOnMapCenter).
    /// For CinematicGroup it delegates to ComputeGroupShot. The camera looks at the target raised by
    /// cinLookHeight from cinDistance away, pitched by cinPitchDegrees.
    /// </summary>
    private void ApplyCinematicFraming()
    {
        if (cameraObject == null)
        {
            return;
        }

        // With a zero or negative duration the pan never advances, and cinTarget stays wherever it
        // last was. CutToCinematicPan sets that to FROM.
        if (currentMode == FocusMode.CinematicPan && cinDurationSeconds > 0f)
        {
            cinElapsedSeconds += Time.unscaledDeltaTime;
            // Progress is measured in unscaled real time, so a pan keeps moving while
            // Time.timeScale is zero or slowed. For example, a 2 s pan at 60 fps advances about
            // 0.0167 s per frame and reaches TO after 120 frames.
            float pt = Mathf.Clamp01(cinElapsedSeconds / cinDurationSeconds);
            cinTarget = Vector3.Lerp(cinFrom, cinTo, pt);
        }

        if (currentMode == FocusMode.CinematicMove)
        {
            cinElapsedSeconds += Time.unscaledDeltaTime;
            // SmoothStep eases in and out, so the move starts and ends slowly. For example, a raw
            // progress of 0.25 gives about 0.156, and 0.5 stays 0.5.
            float mt = cinDurationSeconds > 0f
                ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(cinElapsedSeconds / cinDurationSeconds))
                : 1f;
            cinTarget = Vector3.Lerp(cinFrom, cinTo, mt);
            cinDistance = Mathf.Lerp(cinFromDistance, cinToDistance, mt);
            cinPitchDegrees = Mathf.Lerp(cinFromPitchDegrees, cinToPitchDegrees, mt);
            cinLookHeight = Mathf.Lerp(cinFromLookHeight, cinToLookHeight, mt);

            // At the end of the move it becomes a plain hold on TO. Clearing cinFrom and the
            // duration keeps a later snapshot or restore from replaying the glide.
            if (mt >= 1f)
            {
                cinFrom = cinTo;
                cinDurationSeconds = 0f;
                currentMode = FocusMode.CinematicHold;
            }
        }

        // The target is read fresh on each call, so a destroyed Transform is caught here before
        // its position is used.
        if (currentMode == FocusMode.CinematicFollow)
        {
            if (cinFollowTarget == null)
            {
                // SetFocusOnMapCenter bumps CommandVersion and leaves cinematic mode. The return
                // skips applying a framing for a target that no longer exists.
                SetFocusOnMapCenter();
                return;
            }
            cinTarget = cinFollowTarget.position;
        }

        // ComputeGroupShot has already switched to map center when it returns false. Returning
        // here keeps a stale centroid from being applied.
        if (currentMode == FocusMode.CinematicGroup && !ComputeGroupShot())
        {
            return;
        }

        // The camera is placed directly with no smoothing, unlike the LateUpdate chase used by the
        // non-cinematic modes. Cinematic cuts are therefore instant.
        var lookAtPosition = cinTarget + Vector3.up * cinLookHeight;
        // A positive pitch rotates the back vector upward, so the camera sits above and behind
        // (-Z) the look point. For example, a distance of 10 at 45 degrees puts it about 7.07 up
        // and 7.07 back.
        var backAway = Quaternion.Euler(cinPitchDegrees, 0f, 0f) * (Vector3.back * cinDistance);
        var desiredPos = lookAtPosition + backAway;

        var camTransform = cameraObject.transform;
        camTransform.position = desiredPos;
        camTransform.rotation = Quaternion.LookRotation(lookAtPosition - desiredPos);
    }

    /// <summary>
    /// Recomputes the group's centroid target and spread-driven distance for the current frame and
    /// prunes destroyed Transforms. Returns false (after switching to map center) when no live target
    /// remains — the caller then skips applying a stale framing.
    /// </summary>
    private bool ComputeGroupShot()
    {
        // Unity's overloaded null check treats destroyed Transforms as null. Pruning them here
        // keeps the centroid and spread from reading dead objects.
        cinGroupTargets.RemoveAll(t => t == null);
        if (cinGroupTargets.Count == 0)
        {
            SetFocusOnMapCenter();
            return false;
        }

        var centroid = Vector3.zero;
        for (int i = 0; i < cinGroupTargets.Count; i++)
        {
            centroid += cinGroupTargets[i].position;
        }
        centroid /= cinGroupTargets.Count;

        // The spread is the largest pairwise XZ distance, so height differences between targets
        // never widen the shot. The check is O(n²), which is fine for small groups. For example,
        // targets at (0,0,0) and (3,5,4) give a spread of 5.
        float spread = 0f;
        for (int i = 0; i < cinGroupTargets.Count; i++)
        {
            for (int j = i + 1; j < cinGroupTargets.Count; j++)
            {
                var delta = cinGroupTargets[i].position - cinGroupTargets[j].position;
                delta.y = 0f;
                spread = Mathf.Max(spread, delta.magnitude);
            }
        }

        cinTarget = centroid;
        // For example, a minDistance of 6, a spread of 5 and 0.8 per unit give a distance of 10. A
        // single target has a spread of 0, so it gets exactly minDistance.
        cinDistance = cinGroupMinDistance + spread * cinGroupDistancePerSpreadUnit;
        return true;
    }

    /// <summary>Copy of the live shot: focus mode, target transform/positions, and scripted-shot state.</summary>
    public sealed class CameraShotSnapshot
    {
        internal FocusMode Mode;
        internal string FocusPlayerId;
        internal Vector3 PanTarget;
        internal System.Action PanOnComplete;
        internal Vector3 WorldFocusTarget;
        internal bool WorldFocusCloseup;
        internal FocusProfile ActiveFocusProfile;
        internal Transform FollowTarget;
        internal bool FollowCloseup;
        internal Vector3 CinFrom;
        internal Vector3 CinTo;
        internal Vector3 CinTarget;
        internal float CinDurationSeconds;
        internal float CinElapsedSeconds;
        internal float CinDistance;
        internal float CinPitchDegrees;
        internal float CinLookHeight;
        internal float CinFromDistance;
        internal float CinToDistance;
        internal float CinFromPitchDegrees;
        internal float CinToPitchDegrees;
        internal float CinFromLookHeight;
        internal float CinToLookHeight;
        internal Transform CinFollowTarget;
        internal List<Transform> CinGroupTargets;
        internal float CinGroupMinDistance;
        internal float CinGroupDistancePerSpreadUnit;
        internal float CapturedAtRealtime;
    }

    /// <summary>Copy reflecting the live shot: camera mode, the targeted transform/world position, and scripted-shot state, so a hit-stop can restore this exact framing later.</summary>
    public CameraShotSnapshot CaptureState()
    {
        return new CameraShotSnapshot
        {
            Mode = currentMode,
            FocusPlayerId = focusPlayerId,
            PanTarget = panTarget,
            PanOnComplete = panOnComplete,
            WorldFocusTarget = worldFocusTarget,
            WorldFocusCloseup = worldFocusCloseup,
            ActiveFocusProfile = activeFocusProfile,
            FollowTarget = followTarget,
            FollowCloseup = followCloseup,
            CinFrom = cinFrom,
            CinTo = cinTo,
            CinTarget = cinTarget,
            CinDurationSeconds = cinDurationSeconds,
            CinElapsedSeconds = cinElapsedSeconds,
            CinDistance = cinDistance,
            CinPitchDegrees = cinPitchDegrees,
            CinLookHeight = cinLookHeight,
            CinFromDistance = cinFromDistance,
            CinToDistance = cinToDistance,
            CinFromPitchDegrees = cinFromPitchDegrees,
            CinToPitchDegrees = cinToPitchDegrees,
            CinFromLookHeight = cinFromLookHeight,
            CinToLookHeight = cinToLookHeight,
            CinFollowTarget = cinFollowTarget,
            CinGroupTargets = new List<Transform>(cinGroupTargets),
            CinGroupMinDistance = cinGroupMinDistance,
            CinGroupDistancePerSpreadUnit = cinGroupDistancePerSpreadUnit,
            CapturedAtRealtime = Time.realtimeSinceStartup,
        };
    }

    /// <summary>Restore a captured shot, snapping straight onto its framing with no transition tween (used by hit-stop).</summary>
    public void RestoreState(CameraShotSnapshot snapshot)
    {
        if (snapshot == null)
        {
            return;
        }
        CommandVersion++;
        currentMode = snapshot.Mode;
        focusPlayerId = snapshot.FocusPlayerId;
        panTarget = snapshot.PanTarget;
        panOnComplete = snapshot.PanOnComplete;
        worldFocusTarget = snapshot.WorldFocusTarget;
        worldFocusCloseup = snapshot.WorldFocusCloseup;
        activeFocusProfile = snapshot.ActiveFocusProfile;
        followTarget = snapshot.FollowTarget;
        followCloseup = snapshot.FollowCloseup;
        cinFrom = snapshot.CinFrom;
        cinTo = snapshot.CinTo;
        cinTarget = snapshot.CinTarget;
        cinDurationSeconds = snapshot.CinDurationSeconds;
        // A timed shot counts the real time that passed since capture, so a glide resumes where
        // it would have been instead of replaying the paused stretch.
        cinElapsedSeconds = snapshot.CinElapsedSeconds + Mathf.Max(0f, Time.realtimeSinceStartup - snapshot.CapturedAtRealtime);
        cinDistance = snapshot.CinDistance;
        cinPitchDegrees = snapshot.CinPitchDegrees;
        cinLookHeight = snapshot.CinLookHeight;
        cinFromDistance = snapshot.CinFromDistance;
        cinToDistance = snapshot.CinToDistance;
        cinFromPitchDegrees = snapshot.CinFromPitchDegrees;
        cinToPitchDegrees = snapshot.CinToPitchDegrees;
        cinFromLookHeight = snapshot.CinFromLookHeight;
        cinToLookHeight = snapshot.CinToLookHeight;
        cinFollowTarget = snapshot.CinFollowTarget;
        // The snapshot's list is copied in rather than aliased, so the snapshot stays reusable
        // after the live list is pruned.
        cinGroupTargets.Clear();
        if (snapshot.CinGroupTargets != null)
        {
            cinGroupTargets.AddRange(snapshot.CinGroupTargets);
        }
        cinGroupMinDistance = snapshot.CinGroupMinDistance;
        cinGroupDistancePerSpreadUnit = snapshot.CinGroupDistancePerSpreadUnit;
        Debug.Log($"[GridCamera] Restored shot: {snapshot.Mode}");
        // Restore snaps with no tween. A restored PanToPosition is still left to LateUpdate, which
        // owns its glide.
        SnapToComputedFraming();
    }

    /// <summary>Immediately recompute and snap the rig to the current mode with no smoothing. For restores.</summary>
    public void SnapToComputedFraming()
    {
        if (cameraObject == null)
        {
            return;
        }
        // A snap would put the camera exactly on the target, and then the arrival check would
        // never be reached through the normal chase.
        if (currentMode == FocusMode.PanToPosition)
        {
            return; // an in-flight pan owns movement; snapping here would cancel it mid-glide.
        }
        if (IsCinematicShotMode())
        {
            ApplyCinematicFraming();
            return;
        }
        // Grid-driven modes need gridLogic to read player and grid positions. Without it the
        // camera keeps its current pose.
        if (NeedsGridLogic() && gridLogic == null)
        {
            return;
        }
        ComputeTarget();
        ComputeDesiredRigPose(out var desiredPos, out var desiredRot);
        var camTransform = cameraObject.transform;
        camTransform.position = desiredPos;
        camTransform.rotation = desiredRot;
    }

    private bool IsCinematicShotMode()
    {
        return currentMode == FocusMode.CinematicPan || currentMode == FocusMode.CinematicHold ||
               currentMode == FocusMode.CinematicFollow || currentMode == FocusMode.CinematicGroup ||
               currentMode == FocusMode.CinematicMove;
    }

    /// <summary>PanToPosition, FocusOnWorldPosition, and FocusOnTransform resolve targets without GridLogic.</summary>
    private bool NeedsGridLogic()
    {
        return currentMode != FocusMode.PanToPosition
            && currentMode != FocusMode.FocusOnWorldPosition
            && currentMode != FocusMode.FocusOnTransform;
    }

    /// <summary>The per-frame boom pose the camera chases — the single source of truth for framing.</summary>
    private void ComputeDesiredRigPose(out Vector3 desiredPos, out Quaternion desiredRot)
    {
        ComputeRigPose(targetPosition, targetHeight, targetAngle, targetLookAtHeight, out desiredPos, out desiredRot);
    }

    /// <summary>
    /// Computes the camera rig position and rotation for a given focus point: the camera backs away
    /// along Vector3.back (world -Z) from boomLength rotated by pitchAngle, and looks at the focus
    /// point raised by lookAtHeight. Shared by the live per-frame update, the dungeon overview
    /// measurement, and headless tests, so there is a single source of truth for the framing math.
    /// </summary>
    public static void ComputeRigPose(Vector3 focusPosition, float boomLength, float pitchAngle, float lookAtHeight,
        out Vector3 cameraPosition, out Quaternion cameraRotation)
    {
        cameraPosition = focusPosition + Quaternion.Euler(pitchAngle, 0f, 0f) * (Vector3.back * boomLength);
        Vector3 lookAtPosition = focusPosition + Vector3.up * lookAtHeight;
        cameraRotation = Quaternion.LookRotation(lookAtPosition - cameraPosition);
    }

    /// <summary>
    /// Computes the back-wall-framing camera pose for the whole grid. backWallLift is the measured
    /// top height and backWallDepth is the measured +Z outward distance; both default to zero.
    /// </summary>
    public static void ComputeOverviewRigPose(Vector3 gridCenter, out Vector3 cameraPosition, out Quaternion cameraRotation,
        float backWallLift = 0f, float backWallDepth = 0f)
    {
        var (boomLength, baseHeight) = GridOverviewFraming.Compute(backWallLift, backWallDepth);
        var focusPosition = gridCenter + Vector3.up * baseHeight;
        focusPosition.z += FramingZOffset;
        ComputeRigPose(focusPosition, boomLength, OverviewPitchDegrees, LookAtHeightOffset,
            out cameraPosition, out cameraRotation);
    }

    public static Vector3? ResolveRoomObjectFocusPosition(GridExplorationContext context, string objectId)
    {
        if (context == null || string.IsNullOrEmpty(objectId))
        {
            return null;
        }

        RoomObject obj = context.GridManager?.CurrentRoom?.GetObject(objectId);
        if (obj?.pos == null || obj.pos.Length < 2)
        {
            return null;
        }

        return context.GridToWorld(obj.pos[0], obj.pos[1]);
    }

    /// <summary>
    /// Frame the camera on a resolved dungeon object by id. No-op if the object has no grid position.
    /// closeup=false holds an overview framing on the object instead of a close-up.
    /// </summary>
    public void FocusOnRoomObject(GridExplorationContext context, string objectId, bool closeup = true,
        FocusProfile profile = FocusProfile.Closeup)
    {
        var worldPosition = ResolveRoomObjectFocusPosition(context, objectId);
        if (worldPosition.HasValue)
        {
            SetFocusOnWorldPosition(worldPosition.Value, closeup: closeup, profile: profile);
        }
    }

    /// <summary>
    /// Frame the camera on a moving transform every frame. closeup selects the close-up rig;
    /// otherwise the overview height is kept.
    /// </summary>
    public void SetFocusOnTransform(Transform target, bool closeup = true, FocusProfile profile = FocusProfile.Closeup)
    {
        if (target == null)
        {
            Debug.LogWarning("[GridCamera] SetFocusOnTransform with null target; ignoring");
            return;
        }
        CommandVersion++;
        followTarget = target;
        followCloseup = closeup;
        activeFocusProfile = profile;
        currentMode = FocusMode.FocusOnTransform;
        Debug.Log($"[GridCamera] Following transform: {target.name} (closeup={closeup}, profile={profile})");
    }

    // Implementation

    private void CreateCamera()
    {
        if (cameraObject != null)
        {
            return;
        }

        cameraObject = new GameObject("GridCamera");

        // Camera Shaker: child holding its own camera, the MMCameraShaker and the MMWiggle whose
        // generated position offset is what the shaker moves (MMCameraShaker inherits MMAxisShaker,
        // which requires a MMWiggle on the same object).
        var shakeRig = new GameObject("CameraShaker");
        shakeRig.transform.SetParent(cameraObject.transform, false);
        shakeRig.transform.localPosition = Vector3.zero;
        shakeRig.transform.localRotation = Quaternion.identity;
        // Adding MMCameraShaker brings in its required MMWiggle, which is why GetComponent on the
        // next line finds one.
        shakeRig.AddComponent<MMCameraShaker>();
        var wiggle = shakeRig.GetComponent<MMWiggle>();
        wiggle.PositionActive = true;
        // WigglePermitted is false so the position offset stays idle until a shake drives it.
        wiggle.PositionWiggleProperties = new WiggleProperties { WigglePermitted = false, WiggleType = WiggleTypes.Noise };

        gridCamera = shakeRig.AddComponent<Camera>();
        gridCamera.clearFlags = CameraClearFlags.SolidColor;
        gridCamera.backgroundColor = Color.black;

        // Position and angle are set dynamically in LateUpdate().
        gridCamera.depth = this.cameraDepth; // Render BEFORE canvases so UI stays sharp.
        gridCamera.nearClipPlane = 1f;
        gridCamera.farClipPlane = 100f;
        gridCamera.fieldOfView = VerticalFieldOfView;

        // Exclude UI layer so the grid camera only renders the 3D world.
        gridCamera.cullingMask = ~(1 << LayerMask.NameToLayer("UI"));

        ComputeOverviewRigPose(GetGridCenterWorld(), out var initialPos, out var initialRot, backWall.lift, backWall.depth);
        cameraObject.transform.SetPositionAndRotation(initialPos, initialRot);

        RoomDarknessOverlay.Attach(gridCamera);
        GridCameraVignette.Attach(gridCamera);

        // Performance-tiered URP volume (DoF + chromatic bump).
        postProcessingVolume = GridCameraPostProcessing.Attach(gridCamera);

        // Floor lens blur — quality-gated, so attach via the GameObject.
        gridCamera.gameObject.AddComponent<GridCameraTiltShift>().Initialize(this);
        // The handler is removed before it is added, so a repeated create never subscribes twice.
        GameQualityService.Changed -= OnQualityChanged;
        GameQualityService.Changed += OnQualityChanged;

        Debug.Log("[GridCamera] Camera created");
    }

    /// <summary>Quality-tier change: post-process volume only — never DungeonMaterialQualityPolicy or geometry.</summary>
    private void OnQualityChanged()
    {
        if (gridCamera == null)
        {
            return;
        }
        GridCameraPostProcessing.ApplyTier(gridCamera, postProcessingVolume);
    }

    private void DestroyCamera()
    {
        // Unsubscribing happens even when no camera exists, so Shutdown followed by OnDestroy is
        // harmless.
        GameQualityService.Changed -= OnQualityChanged;
        if (cameraObject != null)
        {
            GridCameraPostProcessing.Release(postProcessingVolume);
            postProcessingVolume = null;
            Destroy(cameraObject);
            cameraObject = null;
            gridCamera = null;
            Debug.Log("[GridCamera] Camera destroyed");
        }
    }

    // Per-frame update

    private void LateUpdate()
    {
        if (cameraObject == null)
        {
            return;
        }

        if (IsCinematicShotMode())
        {
            ApplyCinematicFraming();
            return;
        }

        if (NeedsGridLogic() && gridLogic == null)
        {
            return;
        }

        ComputeTarget();

        var camTransform = cameraObject.transform;
        // This is a frame-rate-dependent exponential chase that uses scaled time, so it freezes
        // while timeScale is zero. Cinematic shots use unscaled time instead. At 60 fps and a
        // speed of 3, each frame closes about 5% of the gap.
        float t = Time.deltaTime * transitionSpeed;

        ComputeDesiredRigPose(out var desiredPos, out var desiredRot);
        camTransform.position = Vector3.Lerp(camTransform.position, desiredPos, t);
        camTransform.rotation = Quaternion.Slerp(camTransform.rotation, desiredRot, t);

        // Once within the arrival threshold, snap to the target so the PanToPosition callback fires reliably.
        if (currentMode == FocusMode.PanToPosition && Vector3.Distance(camTransform.position, desiredPos) < PanArrivalThreshold)
        {
            camTransform.position = desiredPos;
            // The callback is cleared and the mode changed before invoking it, so a callback that
            // starts a new PanTo or SetFocus is not overwritten afterwards.
            var callback = panOnComplete;
            panOnComplete = null;
            currentMode = FocusMode.FocusOnMapCenter;
            callback?.Invoke();
        }
    }

    /// <summary>Distance at which a pan counts as arrived.</summary>
    private const float PanArrivalThreshold = 0.15f;

    private void ComputeTarget()
    {
        switch (currentMode)
        {
            case FocusMode.FocusAllPlayers:
                ComputeAllPlayersTarget();
                break;
            case FocusMode.FocusOnPlayer:
                ComputeSinglePlayerTarget(isCloseup: false);
                break;
            case FocusMode.FocusOnPlayerCloseup:
                ComputeSinglePlayerTarget(isCloseup: true);
                break;
            case FocusMode.FocusOnMapCenter:
                ComputeMapCenterTarget();
                break;
            case FocusMode.PanToPosition:
                ComputePanTarget();
                break;
            case FocusMode.FocusOnWorldPosition:
                ComputeWorldFocusTarget();
                break;
            case FocusMode.FocusOnTransform:
                ComputeFollowTransformTarget();
                break;
        }

        // This is added after every mode's target is computed, using the framing offset the mode
        // just applied. Dialogue and ShortSubject profiles set it to 0.
        targetPosition.z += targetFramingZOffset;
    }

    private void ApplyFraming(FocusFraming framing)
    {
        targetHeight = framing.BoomLength;
        targetAngle = framing.PitchAngle;
        targetLookAtHeight = framing.LookAtHeight;
        targetFramingZOffset = framing.FramingZOffset;
    }

    private void ApplyOverviewFraming(float boomLength)
    {
        ApplyFraming(new FocusFraming(boomLength, overviewAngle, LookAtHeightOffset, FramingZOffset));
    }

    private void ComputeAllPlayersTarget()
    {
        var positions = GetAllPlayerWorldPositions();
        if (positions.Count == 0)
        {
            ComputeMapCenterTarget();
            return;
        }

        // Calculate bounding box center
        var bounds = new Bounds(positions[0], Vector3.zero);
        for (int i = 1; i < positions.Count; i++)
        {
            bounds.Encapsulate(positions[i]);
        }

        targetPosition = bounds.center;
        
        // Calculate height based on spread (max of X and Z extents)
        var maxExtent = Mathf.Max(bounds.extents.x, bounds.extents.z) + overviewPadding;
        // The boom grows with the spread of the players. For example, extents of 4 with padding 3
        // and a height of 16 give 23, which is then clamped into the range 14 to 28.
        var computedHeight = overviewHeight + maxExtent;
        ApplyOverviewFraming(Mathf.Clamp(computedHeight, minOverviewHeight, maxOverviewHeight));
    }

    private void ComputeMapCenterTarget()
    {
        var (boomLength, baseHeight) = GridOverviewFraming.Compute(backWall.lift, backWall.depth);
        targetPosition = GetGridCenterWorld() + Vector3.up * baseHeight;
        // This shifts the serialized overview height by the amount the measured boom differs from
        // the 16 reference. With the default height of 16, the result is exactly the measured
        // boom.
        ApplyOverviewFraming(overviewHeight + boomLength - OverviewBoomLength);
    }

    /// <summary>
    /// Lift and depth of the north back wall for the current grid, or zero when no grid logic is set.
    /// </summary>
    private (float lift, float depth) MeasureBackWall()
    {
        if (gridLogic == null)
        {
            return (0f, 0f);
        }
        float cellSize = worldLayout != null ? worldLayout.CellSize : 1f;
        // The lift is scaled by cell size so that it stays in world units when the layout uses
        // cells larger than one unit.
        float lift = GridElevation.WorldHeight(GridDoorwayLevels.SideLiftLevel(gridLogic, Syretec.Dungeon.Direction.North)) * cellSize;
        float depth = GridOverviewFraming.BackWallDepth(gridLogic.Height, cellSize);
        return (lift, depth);
    }

    private void ComputePanTarget()
    {
        targetPosition = panTarget;
        ApplyOverviewFraming(overviewHeight);
    }

    private void ComputeWorldFocusTarget()
    {
        targetPosition = worldFocusTarget;
        if (worldFocusCloseup)
        {
            ApplyFraming(ResolveFraming(activeFocusProfile));
        }
        else
        {
            ApplyOverviewFraming(overviewHeight);
        }
    }

    private void ComputeFollowTransformTarget()
    {
        if (followTarget == null)
        {
            // The mode switches permanently to map center once the followed object is destroyed.
            // Without gridLogic the previous target values are kept for this frame.
            currentMode = FocusMode.FocusOnMapCenter;
            if (gridLogic != null)
            {
                ComputeMapCenterTarget();
            }
            return;
        }
        targetPosition = followTarget.position;
        if (followCloseup)
        {
            ApplyFraming(ResolveFraming(activeFocusProfile));
        }
        else
        {
            ApplyOverviewFraming(overviewHeight);
        }
    }

    public FocusFraming ResolveFraming(FocusProfile profile)
    {
        switch (profile)
        {
            case FocusProfile.Dialogue:
                // The dialogue profiles use a zero Z offset, which cancels the -1 framing shift
                // that the Closeup profile applies.
                return new FocusFraming(dialogueHeight, dialogueAngle, dialogueLookAtHeight, 0f);
            case FocusProfile.ShortSubject:
                return new FocusFraming(dialogueHeight, dialogueAngle, ShortSubjectLookAtHeight, 0f);
            default:
                return new FocusFraming(closeupHeight, closeupAngle, LookAtHeightOffset, FramingZOffset);
        }
    }

    private void ComputeSinglePlayerTarget(bool isCloseup)
    {
        var worldPos = GetPlayerWorldPosition(focusPlayerId);
        if (!worldPos.HasValue)
        {
            // Fallback to all players
            ComputeAllPlayersTarget();
            return;
        }

        targetPosition = worldPos.Value;
        
        if (isCloseup)
        {
            ApplyFraming(ResolveFraming(activeFocusProfile));
        }
        else
        {
            ApplyOverviewFraming(overviewHeight);
        }
    }

    // World position helpers

    private Vector3? GetPlayerWorldPosition(string playerId)
    {
        // This method is reached only from modes that need gridLogic, and LateUpdate has already
        // checked that it is non-null.
        var gridPos = gridLogic.GetPlayerPosition(playerId);
        if (!gridPos.HasValue)
        {
            return null;
        }
        return GridToWorldInternal(gridPos.Value.Item1, gridPos.Value.Item2);
    }

    private List<Vector3> GetAllPlayerWorldPositions()
    {
        var positions = new List<Vector3>();
        foreach (var kvp in gridLogic.AllPlayerPositions)
        {
            positions.Add(GridToWorldInternal(kvp.Value.Item1, kvp.Value.Item2));
        }
        return positions;
    }

    private Vector3 GetGridCenterWorld()
    {
        return ResolveGridCenter(gridLogic, worldLayout);
    }

    /// <summary>
    /// Resolves the overview-camera grid-center world position for an already-built grid: the measured
    /// active-room convention when a layout is wired, otherwise the derived cell-coordinate fallback.
    /// A null logic falls back to the layout's origin (or zero with no layout at all).
    /// </summary>
    internal static Vector3 ResolveGridCenter(GridLogic logic, GridWorldLayout layout)
    {
        if (logic == null)
        {
            return layout != null ? layout.transform.position : Vector3.zero;
        }
        // Use the measured active-room world anchor as the grid center when wired.
        if (layout != null)
        {
            return layout.GridCenter(logic.Width, logic.Height);
        }
        // The fallback places cell centers at integer coordinates, so the center of a 5×3 grid is
        // (2, 0, 1).
        return new Vector3((logic.Width - 1) * 0.5f,
                           0f,
                           (logic.Height - 1) * 0.5f);
    }

    private Vector3 GridToWorldInternal(int x, int y)
    {
        if (worldLayout != null)
        {
            return worldLayout.GridToWorld(x, y);
        }
        // Fallback: 1 unit per cell, center offset not applied.
        return new Vector3(x, 0f, y);
    }

    private void OnDestroy()
    {
        // DestroyCamera also unsubscribes, so this extra removal is a no-op when the handler is
        // not registered.
        GameQualityService.Changed -= OnQualityChanged;
        DestroyCamera();
    }
}
