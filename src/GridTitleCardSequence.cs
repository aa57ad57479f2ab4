using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The chapter-card arrival beat: a distant sweep of the whole floor behind the CutsceneTitleMenu
/// card, and a second, closer sweep of the party. Movement stays paused and the UI prompt is
/// hidden for the beat.
/// </summary>
public static class GridTitleCardSequence
{
    public const float SettleBeforeCardSeconds = 0.4f;
    public const float HoldAfterCardSeconds = 0.35f;
    public const float CardLoadTimeoutSeconds = 5f;

    /// <summary>Injection point for the chapter-card load; tests may substitute their own
    /// provider.</summary>
    internal static Func<Task<CutsceneTitleMenu>> CardProvider = () => CutsceneTitleMenu.GetOrInstantiateAsync( null );

    /// <summary>
    /// Puts back the production loader after a test has replaced CardProvider.
    /// </summary>
    internal static void UseDefaultCardProvider() => CardProvider = () => CutsceneTitleMenu.GetOrInstantiateAsync( null );

    /// <summary>Run the beat. The card load is awaited for a bounded time; without a card the
    /// sweeps still play in full.</summary>
    public static IEnumerator Play( GridExplorationContext context, string title, string subtitle )
    {
        if ( context == null ) yield break;

        var playerController = context.PlayerController;
        // The prior pause state is kept so the finally block restores it instead of always
        // unpausing.
        bool movementWasPaused = playerController != null && playerController.MovementPaused;
        if ( playerController != null ) playerController.MovementPaused = true;
        context.UIManager?.HidePrompt();

        var camera = context.CameraController;
        CutsceneTitleMenu card = null;

        try
        {
            var roomShot = PlanRoomSweep( context );
            // The camera cuts before the card load starts, so the sweep is already moving while
            // the card loads.
            CutTo( camera, roomShot );

            // Start the card load now; it is awaited after the settle delay.
            var cardTask = CardProvider?.Invoke();

            yield return new WaitForSecondsRealtime( SettleBeforeCardSeconds );

            // Wait (bounded) for the card; on timeout the beat plays without it.
            yield return AwaitCardLoad( cardTask );
            // A load that hit the timeout is still running, so ResolveCard returns null and the
            // beat carries on without a card.
            card = ResolveCard( cardTask );
            if ( card != null ) card.Show( title, subtitle, 0.75f );

            // Only the settle delay is subtracted, so the party sweep starts about when the room
            // sweep ends. Any time spent waiting for the card makes the room shot run past its
            // planned length, not shorter.
            float roomRemaining = roomShot.DurationSeconds - SettleBeforeCardSeconds;
            if ( roomRemaining > 0f ) yield return new WaitForSecondsRealtime( roomRemaining );

            var partyShot = PlanPartySweep( context );
            if ( partyShot.HasValue )
            {
                CutTo( camera, partyShot.Value );
                // The last 0.9 s of the party sweep overlaps the card fade-out below. The same 0.9
                // is passed to FadeOutAndWait, so the two must change together.
                float partyRemaining = partyShot.Value.DurationSeconds - 0.9f;
                if ( partyRemaining > 0f ) yield return new WaitForSecondsRealtime( partyRemaining );
            }

            if ( card != null ) yield return card.FadeOutAndWait( 0.9f );
            yield return new WaitForSecondsRealtime( HoldAfterCardSeconds );
        }
        finally
        {
            // The finally block also runs when the coroutine is stopped early, so the card is
            // hidden at once and the camera and movement are always handed back.
            if ( card != null ) card.HideMenu( 0f, 0f, false );

            if ( camera != null )
            {
                camera.SetFocusAllPlayers();
                camera.SnapToComputedFraming();
            }

            if ( playerController != null ) playerController.MovementPaused = movementWasPaused;
        }
    }

    internal static GridEstablishingShotPlanner.Shot PlanRoomSweep( GridExplorationContext context )
    {
        var grid = context?.GridManager?.CurrentRoom?.grid;
        // Falls back to a 16 by 9 floor when no room grid is loaded or its size is not positive.
        int gridWidth = grid != null && grid.width > 0 ? grid.width : 16;
        int gridHeight = grid != null && grid.height > 0 ? grid.height : 9;

        Func<int, int, Vector3> gridToWorld = context != null
            ? new Func<int, int, Vector3>( context.GridToWorld )
            : ( x, y ) => new Vector3( x, 0f, y );

        return GridEstablishingShotPlanner.RoomSweep( gridWidth, gridHeight, gridToWorld );
    }

    internal static GridEstablishingShotPlanner.Shot? PlanPartySweep( GridExplorationContext context )
    {
        var positions = context?.GridManager?.Logic?.AllPlayerPositions;
        // Entries are (GridX, GridY, PlayerName) tuples.
        if ( positions == null || positions.Count == 0 ) return null;

        var worldPositions = new System.Collections.Generic.List<Vector3>( positions.Count );
        foreach ( var entry in positions )
            worldPositions.Add( context.GridToWorld( entry.Value.Item1, entry.Value.Item2 ) );

        return GridEstablishingShotPlanner.PartySweep( worldPositions );
    }

    private static void CutTo( GridCameraController camera, GridEstablishingShotPlanner.Shot shot )
    {
        camera?.CutToCinematicPan(
            shot.From,
            shot.To,
            shot.DurationSeconds,
            shot.DistanceUnits,
            shot.PitchDegrees,
            shot.LookHeightUnits );
    }

    /// <summary>Suspends until the card task finishes, bounded by the wall-clock load deadline so
    /// the yield cannot wait on a load that will never finish.</summary>
    internal static IEnumerator AwaitCardLoad( Task<CutsceneTitleMenu> cardTask )
    {
        float loadDeadline = Time.realtimeSinceStartup + CardLoadTimeoutSeconds;
        // Uses wall-clock time, like the other waits here, so a paused timescale cannot stall the
        // beat.
        yield return new WaitUntil( () =>
            cardTask == null || cardTask.IsCompleted || Time.realtimeSinceStartup >= loadDeadline );
    }

    /// <summary>Resolves a (possibly still running) card task without blocking; a faulted or
    /// cancelled load logs once and quietly yields no card (the sweep still plays in full).</summary>
    internal static CutsceneTitleMenu ResolveCard( Task<CutsceneTitleMenu> task )
    {
        if ( task == null || !task.IsCompleted ) return null;

        if ( task.IsFaulted || task.IsCanceled )
        {
            Debug.LogWarning( "[GridTitleCardSequence] Title card failed to load; playing the beat without it." );
            return null;
        }

        // Safe to read without blocking, because the task has completed and neither faulted nor
        // cancelled.
        return task.Result;
    }
}
