/*
 * Adapts the grid camera controller to the cinematic camera port, turning each player id into that
 * player's active visual transform from the grid's character visuals. Closeups and group shots
 * pass fixed distance, pitch and look-height constants to the controller's cinematic cuts, and the
 * party overview switches to all-players focus and snaps to it. Snapshots are opaque objects from
 * CaptureState, so callers only hand them back. Without a controller, CommandVersion reads 0, the
 * port is not interruptible, captures return null and shot calls do nothing.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Grid adapter over GridCameraController. Capabilities are computed on demand; capturing a
/// shot is always safe (returns null) until the grid's camera exists.
/// </summary>
public class GridCameraCinematicPort : ICinematicCameraPort
{
    private const float CloseupDistanceUnits = 1.5f;
    private const float CloseupPitchDegrees = 12f;
    private const float CloseupLookHeightUnits = 1.2f;

    private const float GroupPitchDegrees = 24f;
    private const float GroupLookHeightUnits = 0.95f;
    private const float GroupMinDistanceUnits = 2.4f;
    private const float GroupDistancePerSpreadUnit = 1.15f;

    private readonly GridCameraController camera;
    private readonly GridManager gridManager;
    private readonly List<Transform> groupScratch = new List<Transform>();

    public GridCameraCinematicPort( GridCameraController camera, GridManager gridManager )
    {
        this.camera = camera;
        this.gridManager = gridManager;
    }

    public int CommandVersion => camera != null ? camera.CommandVersion : 0;

    /// <summary>
    /// The director will not take the camera while this is false, so a running PanToPosition move
    /// is never cut into.
    /// </summary>
    public bool IsInterruptible => camera != null && camera.CurrentMode != GridCameraController.FocusMode.PanToPosition;

    public bool CanFrame( string playerId )
    {
        return ResolveVisualTransform( playerId ) != null;
    }

    public object CaptureShot()
    {
        return camera != null ? camera.CaptureState() : null;
    }

    public void RestoreShot( object snapshot )
    {
        // Any other snapshot type, including null, is ignored silently.
        if ( !( snapshot is GridCameraController.CameraShotSnapshot shot ) || camera == null ) return;

        // Recenter/overview (or player-following) returns through the controller's computed
        // framing, never a stale ortho/position blind-applied.
        if ( shot.Mode == GridCameraController.FocusMode.FocusOnMapCenter ||
            shot.Mode == GridCameraController.FocusMode.FocusOnPlayer )
        {
            // A player-following snapshot also returns through map-center focus, so the restored
            // shot is recomputed from the current map instead of reusing stored values.
            camera.SetFocusOnMapCenter();
            camera.SnapToComputedFraming();
            return;
        }

        camera.RestoreState( shot );
    }

    public void ShowSpeakerCloseup( string playerId )
    {
        var target = ResolveVisualTransform( playerId );
        if ( target == null ) return;

        camera?.CutToCinematicFollow( target, CloseupDistanceUnits, CloseupPitchDegrees, CloseupLookHeightUnits );
    }

    public void ShowGroupShot( System.Collections.Generic.IReadOnlyList<string> playerIds )
    {
        // The scratch list is shared across calls and cleared first, so transforms from an earlier
        // group shot never carry over.
        groupScratch.Clear();
        if ( playerIds != null )
        {
            for ( int i = 0; i < playerIds.Count; i++ )
            {
                var t = ResolveVisualTransform( playerIds[i] );
                if ( t != null ) groupScratch.Add( t );
            }
        }
        // If every id was null, unknown or hidden, no cut is issued and the current shot stays.
        if ( groupScratch.Count == 0 ) return;

        camera?.CutToCinematicGroup( groupScratch, GroupPitchDegrees, GroupLookHeightUnits, GroupMinDistanceUnits, GroupDistancePerSpreadUnit );
    }

    public void ShowPartyOverview()
    {
        if ( camera == null ) return;
        camera.SetFocusAllPlayers();
        camera.SnapToComputedFraming();
    }

    private Transform ResolveVisualTransform( string playerId )
    {
        var visualManager = gridManager != null ? gridManager.CharacterVisuals : null;
        if ( visualManager == null || string.IsNullOrEmpty( playerId ) ) return null;
        // Missing, null or inactive visuals resolve to null, so hidden characters are never framed
        // and CanFrame returns false for them.
        if ( !visualManager.TryGetPlayerVisual( playerId, out var visual ) || visual == null || !visual.gameObject.activeInHierarchy ) return null;

        return visual.transform;
    }
}
