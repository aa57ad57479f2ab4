/*
 * Drives the cinematic camera from local speech. A coroutine calls Tick once a frame with unscaled
 * time. Tick publishes availability and active state when either changes, mirrors per-player
 * talking flags into visuals, and passes speech levels for framable players to the shot planner.
 * ExecutePlan takes over the camera by capturing a snapshot, cuts only when the planned kind or
 * subject list changes, and records the port's CommandVersion after each cut. If that version
 * changes while the director owns the camera, it gives up the camera without restoring and waits a
 * short cooldown before taking it again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Cinematic-camera director. Polls a local ISpeechLevelSource and asks the grid camera to
/// cut/hold/restore shots. It only acts while the mic feature is enabled and a mic source is
/// connected.
/// </summary>
public class GridCinematicDirector
{
    /// <summary>
    /// After another system commands the camera, the director waits this many seconds before it
    /// takes the camera again.
    /// </summary>
    internal const float StompRetakeCooldownSeconds = 0.4f;

    private readonly ICoroutineRunner coroutineRunner;
    private readonly Func<ISpeechLevelSource> micSource;
    private readonly Func<bool> micFeatureEnabled;
    private readonly Func<bool> isRoomActive;
    private readonly ICinematicCameraPort camera;
    private readonly Func<bool> canPublish;
    private readonly Action<bool, bool> publishState;
    private readonly Action<string, bool> setTalkingVisual;
    /// <summary>
    /// Handle of the running Loop, or null; Start and Stop use it so only one loop runs.
    /// </summary>
    private Coroutine coroutine;
    private bool activeRequested;
    /// <summary>
    /// The last published pair; publishedOnce makes the first successful publish happen even if
    /// both values are false.
    /// </summary>
    private bool publishedOnce;
    private bool publishedAvailable;
    private bool publishedActive;
    private Action<IReadOnlyList<string>> onCameraSubjectsSink;
    private bool owningCamera;
    /// <summary>
    /// Camera state captured when the director took the camera; ReleaseCamera restores it.
    /// </summary>
    private object heldSnapshot;
    /// <summary>
    /// CommandVersion read right after the director's own last cut, used to spot outside commands.
    /// </summary>
    private int lastCommandVersion;
    private CinematicShotPlanner.ShotKind appliedKind;
    private readonly CinematicShotPlanner planner = new CinematicShotPlanner();
    private readonly Dictionary<string, float> levelBuffer = new Dictionary<string, float>();
    private readonly Dictionary<string, float> framableLevels = new Dictionary<string, float>();
    private readonly Dictionary<string, bool> talkingBuffer = new Dictionary<string, bool>();
    /// <summary>
    /// Talking flags already sent to setTalkingVisual, so only changes are forwarded.
    /// </summary>
    private readonly Dictionary<string, bool> appliedTalking = new Dictionary<string, bool>();
    private readonly List<string> talkingScratch = new List<string>();
    private readonly List<string> appliedSubjects = new List<string>();
    /// <summary>
    /// Starts at negative infinity, so the first takeover never waits.
    /// </summary>
    private float stompCooldownUntil = float.NegativeInfinity;

    public GridCinematicDirector(
        ICoroutineRunner coroutineRunner,
        Func<ISpeechLevelSource> micSource,
        Func<bool> micFeatureEnabled,
        Func<bool> isRoomActive,
        ICinematicCameraPort camera,
        Func<bool> canPublish,
        Action<bool, bool> publishState,
        Action<string, bool> setTalkingVisual)
    {
        this.coroutineRunner = coroutineRunner;
        this.micSource = micSource;
        this.micFeatureEnabled = micFeatureEnabled;
        this.isRoomActive = isRoomActive;
        this.camera = camera;
        this.canPublish = canPublish;
        this.publishState = publishState;
        this.setTalkingVisual = setTalkingVisual;
    }

    public bool ActiveRequested => activeRequested;

    public void SetOnCameraSubjectsSink( Action<IReadOnlyList<string>> sink )
    {
        onCameraSubjectsSink = sink;
    }

    private void NotifyOnCameraSubjects( IReadOnlyList<string> subjects )
    {
        onCameraSubjectsSink?.Invoke( subjects );
    }

    public void Start()
    {
        // Stop runs first so a restart never leaves two loops running and always starts from a
        // reset planner and no owned camera.
        Stop();
        coroutine = coroutineRunner.StartCoroutine( Loop() );
    }

    public void Stop()
    {
        if ( coroutine != null )
        {
            coroutineRunner.StopCoroutine( coroutine );
            coroutine = null;
        }
        ClearTalkingVisuals();
        // Ownership is dropped here without restoring the held snapshot.
        owningCamera = false;
        heldSnapshot = null;
        appliedKind = CinematicShotPlanner.ShotKind.None;
        appliedSubjects.Clear();
        NotifyOnCameraSubjects( NoSubjects );
        planner.Reset();
    }

    public void HandleCinematicIntent( string playerId, Dictionary<string, object> data )
    {
        if ( !MicAvailable() )
        {
            Debug.Log( "[GridCinematicDirector] Ignoring cinematic intent from " + playerId + ": microphone talking is off" );
            return;
        }
        bool active;
        // A boolean "active" entry sets the mode outright; a missing or non-boolean value toggles
        // it, e.g. false becomes true.
        if ( data != null && data.TryGetValue( "active", out var raw ) && raw is bool b )
        {
            active = b;
        }
        else
        {
            active = !activeRequested;
        }
        // Repeated requests for the current mode return without logging or publishing.
        if ( active == activeRequested )
        {
            return;
        }
        activeRequested = active;
        Debug.Log( "[GridCinematicDirector] Cinematic Mode " + ( active ? "enabled" : "disabled" ) + " by " + playerId );
        // Availability is passed as true because the check above already passed.
        PublishIfNeeded( true, active && MicAvailable() );
    }

    private System.Collections.IEnumerator Loop()
    {
        while ( true )
        {
            Tick( UnityEngine.Time.unscaledTime );
            yield return null;
        }
    }

    /// <summary>One director frame: poll the mic (gated), publish state on change, visuals, and the
    /// camera plan state machine. Internal and time-injected for direct tests.</summary>
    internal void Tick( float now )
    {
        var available = MicAvailable();
        var active = available && activeRequested;
        PublishIfNeeded( available, active );
        // When the mic is unavailable or the room is inactive, talking visuals are cleared, the
        // camera is restored and the planner restarts from scratch.
        if ( !available || !isRoomActive() )
        {
            ClearTalkingVisuals();
            ReleaseCamera( restore: true );
            planner.Reset();
            return;
        }

        var source = micSource();
        source.CollectSpeechLevels( levelBuffer );
        source.CollectTalkingStates( talkingBuffer );
        ApplyTalkingVisuals();
        // Talking visuals still update while cinematic mode is off; only camera control stops.
        if ( !active )
        {
            ReleaseCamera( restore: true );
            planner.Reset();
            return;
        }

        // Only players the port can frame reach the planner, so it never plans a shot of a hidden
        // character.
        ExecutePlan( now, planner.Tick( now, FramableLevels() ) );
    }

    /// <summary>Levels of players the camera can actually frame this frame. A mid-plan identity/
    /// visual change simply drops a character from the set, which re-plans in place.</summary>
    private Dictionary<string, float> FramableLevels()
    {
        framableLevels.Clear();
        foreach ( var entry in levelBuffer )
        {
            if ( camera.CanFrame( entry.Key ) ) framableLevels[entry.Key] = entry.Value;
        }
        return framableLevels;
    }

    private bool MicAvailable()
    {
        return micFeatureEnabled() && micSource() != null;
    }

    private void PublishIfNeeded( bool available, bool active )
    {
        // With canPublish false nothing is recorded, so the same state is tried again on the next
        // tick.
        if ( publishedOnce && publishedAvailable == available && publishedActive == active ) return;
        if ( !canPublish() ) return;
        publishedOnce = true;
        publishedAvailable = available;
        publishedActive = active;
        publishState( available, active );
    }

    private void ApplyTalkingVisuals()
    {
        foreach ( var entry in talkingBuffer )
        {
            // A new player or a changed flag triggers the callback; unchanged flags send nothing.
            if ( !appliedTalking.TryGetValue( entry.Key, out var applied ) || applied != entry.Value )
            {
                appliedTalking[entry.Key] = entry.Value;
                setTalkingVisual( entry.Key, entry.Value );
            }
        }

        // Players missing from this frame's buffer are collected first and removed afterward,
        // because appliedTalking cannot change while it is being enumerated; any still shown as
        // talking are switched off.
        talkingScratch.Clear();
        foreach ( var entry in appliedTalking )
        {
            if ( !talkingBuffer.ContainsKey( entry.Key ) ) talkingScratch.Add( entry.Key );
        }
        foreach ( var identity in talkingScratch )
        {
            if ( appliedTalking[identity] ) setTalkingVisual( identity, false );
            appliedTalking.Remove( identity );
        }
    }

    private void ClearTalkingVisuals()
    {
        foreach ( var entry in appliedTalking )
        {
            if ( entry.Value ) setTalkingVisual( entry.Key, false );
        }
        appliedTalking.Clear();
    }

    private void ExecutePlan( float now, CinematicShotPlanner.ShotPlan plan )
    {
        // A version mismatch means another system commanded the camera. For example, after the
        // director's cut the version reads 5; an outside command makes it 6. At now = 10 the
        // director gives up the camera without restoring and will not retake it before 10.4.
        if ( owningCamera && camera.CommandVersion != lastCommandVersion )
        {
            owningCamera = false;
            heldSnapshot = null;
            appliedKind = CinematicShotPlanner.ShotKind.None;
            appliedSubjects.Clear();
            NotifyOnCameraSubjects( NoSubjects );
            stompCooldownUntil = now + StompRetakeCooldownSeconds;
        }
        if ( plan.Kind == CinematicShotPlanner.ShotKind.None )
        {
            ReleaseCamera( restore: true );
            return;
        }
        // If none of the plan's subjects can be framed, the camera is released and restored.
        if ( !CanFramePlan( plan ) )
        {
            ReleaseCamera( restore: true );
            return;
        }

        if ( !owningCamera )
        {
            // Taking the camera requires three things: the cooldown has passed, the camera can be
            // interrupted, and a subject is actually audible.
            if ( now < stompCooldownUntil ) return;
            if ( !camera.IsInterruptible ) return;
            if ( !HasLiveAudioFor( plan ) ) return;

            // The snapshot is taken before the first cut, so a later release returns to the shot
            // from before the cinematic.
            heldSnapshot = camera.CaptureShot();
            owningCamera = true;
            // Resetting the applied kind makes sure the switch below issues the first cut.
            appliedKind = CinematicShotPlanner.ShotKind.None;
            appliedSubjects.Clear();
        }
        // The same kind with the same subjects in the same order does not cut again.
        if ( plan.Kind == appliedKind && SubjectsMatchApplied( plan.Subjects ) ) return;

        switch ( plan.Kind )
        {
            case CinematicShotPlanner.ShotKind.Closeup:
                // A closeup uses only the first subject.
                camera.ShowSpeakerCloseup( plan.Subjects[0] );
                break;
            case CinematicShotPlanner.ShotKind.GroupShot:
                camera.ShowGroupShot( plan.Subjects );
                break;
            case CinematicShotPlanner.ShotKind.Overview:
                camera.ShowPartyOverview();
                break;
        }
        // The version is read after the director's own command, so that command does not count as
        // an outside change on the next tick.
        lastCommandVersion = camera.CommandVersion;
        appliedKind = plan.Kind;
        appliedSubjects.Clear();
        appliedSubjects.AddRange( plan.Subjects );
        // The overview reports no subjects even though the camera is owned.
        NotifyOnCameraSubjects( plan.Kind != CinematicShotPlanner.ShotKind.Overview ? appliedSubjects : NoSubjects );
    }

    private void ReleaseCamera( bool restore )
    {
        if ( !owningCamera )
        {
            heldSnapshot = null;
            return;
        }
        // The snapshot is restored only if no other system has commanded the camera since the
        // director's last cut; otherwise the newer shot stays.
        if ( restore && heldSnapshot != null && camera.CommandVersion == lastCommandVersion )
        {
            camera.RestoreShot( heldSnapshot );
        }
        owningCamera = false;
        heldSnapshot = null;
        appliedKind = CinematicShotPlanner.ShotKind.None;
        appliedSubjects.Clear();
        NotifyOnCameraSubjects( NoSubjects );
    }

    private bool HasLiveAudioFor( CinematicShotPlanner.ShotPlan plan )
    {
        // The overview needs no live speaker.
        if ( plan.Kind == CinematicShotPlanner.ShotKind.Overview ) return true;

        for ( int i = 0; i < plan.Subjects.Count; i++ )
        {
            // A subject needs a speech level strictly above 0.2, e.g. 0.21 passes and 0.2 does
            // not; subjects with no level entry fail.
            if ( levelBuffer.TryGetValue( plan.Subjects[i], out var level ) && level > 0.2f )
            {
                return true;
            }
        }
        return false;
    }

    private bool CanFramePlan( CinematicShotPlanner.ShotPlan plan )
    {
        if ( plan.Kind == CinematicShotPlanner.ShotKind.Overview ) return true;

        for ( int i = 0; i < plan.Subjects.Count; i++ )
        {
            if ( camera.CanFrame( plan.Subjects[i] ) ) return true;
        }
        return false;
    }

    private bool SubjectsMatchApplied( IReadOnlyList<string> subjects )
    {
        // The comparison is ordered, so the same players in a new order count as a change and
        // cause a recut.
        if ( subjects.Count != appliedSubjects.Count ) return false;
        for ( int i = 0; i < subjects.Count; i++ )
        {
            if ( subjects[i] != appliedSubjects[i] ) return false;
        }
        return true;
    }

    /// <summary>
    /// One shared empty list, sent to the sink whenever no one is on camera.
    /// </summary>
    private static readonly IReadOnlyList<string> NoSubjects = Array.Empty<string>();
}
