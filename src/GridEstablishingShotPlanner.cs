using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pure layout for the arrival establishing shot: the distant room sweep that opens a room
/// visit, and the closer party reveal that follows it.
/// </summary>
public static class GridEstablishingShotPlanner
{
    /// <summary>Duration of the room sweep; the party reveal follows it.</summary>
    public const float RoomSweepSeconds = 5.5f;
    public const float PartySweepSeconds = 4f;
    public const int RoomSweepEdgeInsetCells = 2;
    public const float RoomShotDistanceUnits = 11f;
    public const float RoomShotPitchDegrees = 42f;
    public const float RoomShotLookHeightUnits = 1.6f;
    public const float PartyShotPitchDegrees = 26f;
    public const float PartyShotLookHeightUnits = 1.15f;
    public const float PartyShotMinDistanceUnits = 4.5f;
    public const float PartyShotDistancePerSpreadUnit = 1.1f;
    public const float PartySweepMinHalfWidthUnits = 1.6f;
    public const float PartySweepMarginUnits = 1.2f;

    /// <summary>A planned sweep: a wide cinematic cut whose look target rides From→To across
    /// DurationSeconds.</summary>
    public readonly struct Shot
    {
        public Shot( Vector3 from, Vector3 to, float durationSeconds, float distanceUnits, float pitchDegrees, float lookHeightUnits )
        {
            From = from;
            To = to;
            DurationSeconds = durationSeconds;
            DistanceUnits = distanceUnits;
            PitchDegrees = pitchDegrees;
            LookHeightUnits = lookHeightUnits;
        }

        public Vector3 From { get; }
        public Vector3 To { get; }
        public float DurationSeconds { get; }
        public float DistanceUnits { get; }
        public float PitchDegrees { get; }
        public float LookHeightUnits { get; }
        public Vector3 Center => Vector3.Lerp( From, To, 0.5f );
    }

    /// <summary>Sweeps the floor along its middle row, inset a couple cells from the edges when
    /// the floor is wide enough.</summary>
    public static Shot RoomSweep(
        int gridWidth,
        int gridHeight,
        Func<int, int, Vector3> gridToWorld )
    {
        if ( gridToWorld == null ) throw new ArgumentNullException( "gridToWorld" );

        // A width of zero or less clamps to a single column, so From and To land on the same cell.
        int maxX = Mathf.Max( 0, gridWidth - 1 );
        // The inset applies only when the row has at least five cells (maxX of four or more), so
        // From never passes To. Width 10 sweeps x from 2 to 7; width 4 sweeps from 0 to 3.
        int inset = maxX >= RoomSweepEdgeInsetCells * 2 + 1 ? RoomSweepEdgeInsetCells : 0;
        // Middle row by integer division: height 9 gives row 4, height 0 gives row 0.
        int midY = Mathf.Clamp( gridHeight / 2, 0, Mathf.Max( 0, gridHeight - 1 ) );

        return new Shot(
            gridToWorld( inset, midY ),
            gridToWorld( maxX - inset, midY ),
            RoomSweepSeconds,
            RoomShotDistanceUnits,
            RoomShotPitchDegrees,
            RoomShotLookHeightUnits );
    }

    /// <summary>Sweeps across the arriving party from right to left, pulling back with the
    /// party's spread. Null when there are no positions.</summary>
    public static Shot? PartySweep( IReadOnlyList<Vector3> partyWorldPositions )
    {
        if ( partyWorldPositions == null || partyWorldPositions.Count == 0 ) return null;

        Vector3 center = Vector3.zero;
        foreach ( var position in partyWorldPositions ) center += position;
        // Count is at least one here, so the division is safe.
        center /= partyWorldPositions.Count;

        float maxXOffset = 0f;
        float maxSpread = 0f;
        foreach ( var position in partyWorldPositions )
        {
            // Half-width follows horizontal spread only, while distance follows full 3D spread
            // from the centroid.
            maxXOffset = Mathf.Max( maxXOffset, Mathf.Abs( position.x - center.x ) );
            maxSpread = Mathf.Max( maxSpread, Vector3.Distance( position, center ) );
        }

        // Two players 4 units apart on x give an offset of 2, so the half-width is 3.2; a single
        // player gets the 1.6 minimum.
        float halfWidth = Mathf.Max( PartySweepMinHalfWidthUnits, maxXOffset + PartySweepMarginUnits );
        // The outer Max only matters for negative spread, which a distance never is. A spread of 2
        // gives 4.5 + 2.2 = 6.7 units.
        float distance = Mathf.Max( PartyShotMinDistanceUnits, PartyShotMinDistanceUnits + maxSpread * PartyShotDistancePerSpreadUnit );

        // From is on the right and To on the left, so the sweep runs right to left.
        return new Shot(
            center + Vector3.right * halfWidth,
            center + Vector3.left * halfWidth,
            PartySweepSeconds,
            distance,
            PartyShotPitchDegrees,
            PartyShotLookHeightUnits );
    }
}
