using System;
using System.Collections.Generic;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// Camera distance that keeps a whole rank on screen.
    ///
    /// <para>
    /// The projection is perspective, and a non-positive aspect falls back to the design aspect.
    /// </para>
    ///
    /// <para>
    /// A standing sprite is treated as leaning back from vertical by an angle that grows with
    /// how steeply the camera looks down at it, so the extents are taken at that lean.
    /// </para>
    /// </summary>
    public static class VoteCombatStageFraming
    {
        /// <summary>16:9.</summary>
        public const float DesignAspect = 16f / 9f;

        /// <summary>
        /// Ratio of the tangents of 16.5 and 11 degrees, about 1.53.
        /// </summary>
        public static readonly float LensReach = (float)(Math.Tan(16.5 * Math.PI / 180)
                                                         / Math.Tan(11.0 * Math.PI / 180));
        public const float VerticalFieldOfView = 22f;

        /// <summary>
        /// A standing sprite's largest lean, reached when the camera looks straight down at it.
        /// </summary>
        public const float BillboardMaxLeanDegrees = 25f;

        public const float NearClip = 1f;
        private const int DistanceIterations = 28;
        private const int AimIterations = 26;
        private const float AimRange = 40f;
        /// <summary>
        /// How far above the viewport's top edge the ceiling line must sit.
        /// </summary>
        public const float CeilingSlack = -0.02f;

        /// <summary>How far below the viewport's bottom edge the floor front must sit.</summary>
        public const float FloorSlack = 0.02f;

        /// <summary>
        /// How far the framed subjects may be shifted toward the viewport's centre line.
        /// </summary>
        public const float MaxCentringShift = 0.025f;

        /// <summary>
        /// How far the camera may be backed up to show the wall band.
        /// </summary>
        public const float MaxWallBandRise = 3f;

        /// <summary>A floor line this close to the foot is already at the ceiling.</summary>
        public const float MaxFloorLineRaise = 0.12f;

        /// <summary>
        /// The camera that keeps every box of a rank inside the viewport.
        ///
        /// <para>
        /// Finds the shortest distance between <paramref name="minDistance"/> and
        /// <paramref name="maxDistance"/> whose aimed shot (<see cref="AimAt"/>) still fits
        /// inside the bounds.
        /// </para>
        /// </summary>
        /// <param name="boxes">Ground footprints.</param>
        /// <param name="pitchDegrees">Elevation above the ground plane.</param>
        /// <param name="lookHeight">Height of the aim point above the ground plane.</param>
        /// <param name="bounds">The rectangle the combatants own, in viewport coordinates.</param>
        /// <param name="anchorBottom">
        /// Fit the feet line at the bottom edge instead of centring.
        /// </param>
        public static VoteCombatFramedShot Fit(
            IReadOnlyList<VoteCombatFramingBox> boxes,
            float pitchDegrees,
            float lookHeight,
            VoteCombatFrameBounds bounds,
            bool anchorBottom,
            float verticalFovDegrees,
            float aspect,
            float minDistance,
            float maxDistance)
        {
            if (boxes == null || boxes.Count == 0)
            {
                // With nothing to frame, the shot is placed at the closest allowed distance and
                // marked as fitting.
                return new VoteCombatFramedShot(0f, 0f, minDistance, pitchDegrees, lookHeight, true);
            }

            // An inverted range collapses to the minimum, so both probes land on the same
            // distance.
            if (maxDistance < minDistance)
            {
                maxDistance = minDistance;
            }

            VoteCombatFramedShot nearest = AimAt(
                boxes,
                minDistance,
                pitchDegrees,
                lookHeight,
                bounds,
                anchorBottom,
                verticalFovDegrees,
                aspect);
            // The closest distance is tried first; if it fits there is no need to search.
            if (nearest.Fits)
            {
                return nearest;
            }

            VoteCombatFramedShot farthest = AimAt(
                boxes,
                maxDistance,
                pitchDegrees,
                lookHeight,
                bounds,
                anchorBottom,
                verticalFovDegrees,
                aspect);
            // If even the farthest distance cannot fit, that non-fitting shot is returned and Fits
            // stays false for the caller to check.
            if (!farthest.Fits)
            {
                return farthest;
            }

            float lo = minDistance;
            float hi = maxDistance;
            VoteCombatFramedShot best = farthest;
            // The bisection assumes that moving farther back never stops a fit. After 28 halvings
            // the gap is the range divided by 2^28, and the result is always the fitting end.
            for (int i = 0; i < DistanceIterations; ++i)
            {
                float mid = (lo + hi) * 0.5f;
                VoteCombatFramedShot trial = AimAt(
                    boxes,
                    mid,
                    pitchDegrees,
                    lookHeight,
                    bounds,
                    anchorBottom,
                    verticalFovDegrees,
                    aspect);
                if (trial.Fits)
                {
                    best = trial;
                    hi = mid;
                }
                else
                {
                    lo = mid;
                }
            }

            return best;
        }

        /// <summary>
        /// Fits at the given pitch; when that shot shows the ceiling or the floor front,
        /// steps the pitch up in whole degrees to the lowest one that clears them, up to
        /// <paramref name="maxPitchDegrees"/>.
        /// </summary>
        /// <param name="floorFrontZ">
        /// Ground depth that must stay below the viewport's bottom edge.
        /// </param>
        public static VoteCombatFramedShot FitUnderCeiling(
            IReadOnlyList<VoteCombatFramingBox> boxes,
            float pitchDegrees,
            float maxPitchDegrees,
            float lookHeight,
            VoteCombatFrameBounds bounds,
            bool anchorBottom,
            float verticalFovDegrees,
            float aspect,
            float minDistance,
            float maxDistance,
            (float Left, float Right)? ceiling,
            float? floorFrontZ = null)
        {
            bool Clear(VoteCombatFramedShot trial) =>
                (!ceiling.HasValue || CeilingClear(trial, ceiling.Value, verticalFovDegrees, aspect))
                && (!floorFrontZ.HasValue || FloorClear(trial, floorFrontZ.Value, verticalFovDegrees, aspect));

            VoteCombatFramedShot at = Fit(
                boxes,
                pitchDegrees,
                lookHeight,
                bounds,
                anchorBottom,
                verticalFovDegrees,
                aspect,
                minDistance,
                maxDistance);
            // The && binds tighter than ||, so with no ceiling and no floor front given, the first
            // fit is returned as is.
            if (!ceiling.HasValue && !floorFrontZ.HasValue || boxes == null || boxes.Count == 0 || Clear(at))
            {
                return at;
            }

            // Pitches are searched in whole degrees; a pitch of 30.7 starts the search from 30.
            int lo = (int)Math.Floor(pitchDegrees);
            int hi = (int)Math.Floor(maxPitchDegrees);
            if (hi <= lo)
            {
                return at;
            }

            VoteCombatFramedShot steeper = Fit(
                boxes,
                hi,
                lookHeight,
                bounds,
                anchorBottom,
                verticalFovDegrees,
                aspect,
                minDistance,
                maxDistance);
            // If even the steepest pitch does not clear, that shot is returned anyway, since it
            // comes closest.
            if (!Clear(steeper))
            {
                return steeper;
            }

            // Bisection over integer pitches. It assumes a steeper pitch never brings the ceiling
            // or floor back into view, and it ends on the lowest clear pitch it finds.
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                VoteCombatFramedShot trial = Fit(
                    boxes,
                    mid,
                    lookHeight,
                    bounds,
                    anchorBottom,
                    verticalFovDegrees,
                    aspect,
                    minDistance,
                    maxDistance);
                if (Clear(trial))
                {
                    hi = mid;
                    steeper = trial;
                }
                else
                {
                    lo = mid;
                }
            }

            return steeper;
        }

        /// <summary>True when the ceiling line sits above the viewport's top edge.</summary>
        public static bool CeilingClear(VoteCombatFramedShot shot, (float Left, float Right) ceiling, float verticalFovDegrees, float aspect)
        {
            // A ceiling point behind the near plane cannot show on screen, so it counts as clear.
            if (!Project(shot, verticalFovDegrees, aspect, shot.TargetX, ceiling.Left, ceiling.Right, out float _, out float viewportY))
            {
                return true;
            }
            // Viewport y grows downward here, so a value of at most -0.02 puts the line just off
            // the top edge.
            return viewportY <= CeilingSlack;
        }

        /// <summary>True when the floor front sits below the viewport's bottom edge.</summary>
        public static bool FloorClear(VoteCombatFramedShot shot, float floorFrontZ, float verticalFovDegrees, float aspect)
        {
            if (!Project(shot, verticalFovDegrees, aspect, shot.TargetX, 0f, floorFrontZ, out float _, out float viewportY))
            {
                return true;
            }
            // Clear only when the floor front lands at viewport y of 1.02 or more, just past the
            // bottom edge.
            return viewportY >= 1f + FloorSlack;
        }

        /// <summary>
        /// The aim at a given distance: depth and lateral offset solved in turn, twice,
        /// then the framed extents checked against the bounds.
        /// </summary>
        public static VoteCombatFramedShot AimAt(
            IReadOnlyList<VoteCombatFramingBox> boxes,
            float distance,
            float pitchDegrees,
            float lookHeight,
            VoteCombatFrameBounds bounds,
            bool anchorBottom,
            float verticalFovDegrees,
            float aspect)
        {
            if (boxes == null || boxes.Count == 0)
            {
                return new VoteCombatFramedShot(0f, 0f, distance, pitchDegrees, lookHeight, true);
            }

            float aimX = 0f;
            float aimZ = 0f;
            foreach (VoteCombatFramingBox box in boxes)
            {
                aimX += box.X;
                aimZ += box.Z;
            }

            // Starting from the mean footprint position keeps the ±AimRange search windows centred
            // on the subjects.
            aimX /= boxes.Count;
            aimZ /= boxes.Count;

            // Depth and lateral offset affect each other under perspective, so each is solved
            // twice, once after the other settles.
            for (int pass = 0; pass < 2; ++pass)
            {
                aimZ = SolveDepth(boxes, aimX, aimZ, distance, pitchDegrees, lookHeight, bounds, anchorBottom, verticalFovDegrees, aspect);
                aimX = SolveAcross(boxes, aimX, aimZ, distance, pitchDegrees, lookHeight, bounds, verticalFovDegrees, aspect);
            }

            var shot = new VoteCombatFramedShot(aimX, aimZ, distance, pitchDegrees, lookHeight, true);
            bool extentsKnown = Extents(
                boxes,
                shot,
                verticalFovDegrees,
                aspect,
                out float minX,
                out float maxX,
                out float minY,
                out float maxY);
            // Each edge has a 0.0015 viewport tolerance so float error does not reject a shot that
            // is just on the line. Any corner behind the near plane makes the shot not fit.
            bool fits = extentsKnown
                        && minX >= bounds.MinX - 0.0015f
                        && maxX <= bounds.MaxX + 0.0015f
                        && minY >= bounds.MinY - 0.0015f
                        && maxY <= bounds.MaxY + 0.0015f;
            return new VoteCombatFramedShot(aimX, aimZ, distance, pitchDegrees, lookHeight, fits);
        }

        /// <summary>Closest depth that still reaches the target, by bisection.</summary>
        private static float SolveDepth(
            IReadOnlyList<VoteCombatFramingBox> boxes,
            float targetX,
            float guess,
            float distance,
            float pitch,
            float look,
            VoteCombatFrameBounds bounds,
            bool anchorBottom,
            float fov,
            float aspect)
        {
            float lo = guess - AimRange;
            float hi = guess + AimRange;
            for (int i = 0; i < AimIterations; ++i)
            {
                float mid = (lo + hi) * 0.5f;
                var trial = new VoteCombatFramedShot(targetX, mid, distance, pitch, look, true);
                bool known = Extents(boxes, trial, fov, aspect, out float _, out float _, out float extentMinY, out float extentMaxY);
                // When anchored to the bottom, the lowest on-screen point (largest y) is matched
                // to the bounds' bottom; otherwise the vertical middle is matched to the centre.
                float centreY = anchorBottom ? extentMaxY : (extentMinY + extentMaxY) * 0.5f;
                float aimedY = anchorBottom ? bounds.MaxY : bounds.CenterY;
                // The deepest aim whose framed line still falls short of its target.
                if (known && centreY < aimedY)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            // The search stays within guess ± 40; a target outside that range returns a point near
            // the edge of the window.
            return (lo + hi) * 0.5f;
        }

        private static float SolveAcross(
            IReadOnlyList<VoteCombatFramingBox> boxes,
            float guess,
            float targetZ,
            float distance,
            float pitch,
            float look,
            VoteCombatFrameBounds bounds,
            float fov,
            float aspect)
        {
            float lo = guess - AimRange;
            float hi = guess + AimRange;
            for (int i = 0; i < AimIterations; ++i)
            {
                float mid = (lo + hi) * 0.5f;
                var trial = new VoteCombatFramedShot(mid, targetZ, distance, pitch, look, true);
                // A failed projection is ignored here; the depth solve and the final Fits check
                // already reject shots with corners behind the near plane.
                Extents(
                    boxes,
                    trial,
                    fov,
                    aspect,
                    out float minX,
                    out float maxX,
                    out float _,
                    out float _);
                // When the subjects sit right of centre, the aim moves right, which moves them
                // left on screen.
                if ((minX + maxX) * 0.5f > bounds.CenterX)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            return (lo + hi) * 0.5f;
        }

        /// <summary>
        /// Viewport extents of the boxes' corners, their tops leaned back by the billboard
        /// lean. False when any corner falls behind the near plane.
        /// </summary>
        public static bool Extents(
            IReadOnlyList<VoteCombatFramingBox> boxes,
            VoteCombatFramedShot shot,
            float verticalFovDegrees,
            float aspect,
            out float minX,
            out float maxX,
            out float minY,
            out float maxY)
        {
            minX = float.MaxValue;
            maxX = float.MinValue;
            minY = float.MaxValue;
            maxY = float.MinValue;
            bool known = true;

            if (boxes == null)
            {
                return false;
            }

            // The ranges start inverted so that the first projected corner sets them.
            var rig = new Rig(shot, verticalFovDegrees, aspect);
            foreach (VoteCombatFramingBox box in boxes)
            {
                // Tops lean back by an angle that depends on how steeply the camera looks down at
                // this box.
                double lean = rig.LeanRadians(box.X, box.Z);
                double cos = Math.Cos(lean);
                double sin = Math.Sin(lean);
                double half = box.Width * 0.5;
                for (int corner = 0; corner < 4; ++corner)
                {
                    // Bit 0 of the corner index picks the left or right edge and corner 2 and up
                    // picks the top, giving all four combinations.
                    double x = box.X + ((corner & 1) == 0 ? -half : half);
                    bool top = corner >= 2;
                    // A leaned top rises by cos times the height and moves deeper by sin times the
                    // height. At the full 25 degrees, a height of 2 gives about 1.81 up and 0.85
                    // deep.
                    double y = top ? cos * box.Height : 0.0;
                    double z = box.Z + (top ? sin * box.Height : 0.0);
                    if (!rig.Project(x, y, z, out double projectedX, out double projectedY))
                    {
                        // Keeps going after a failure so the extents still cover the corners that
                        // did project.
                        known = false;
                        continue;
                    }
                    minX = Math.Min(minX, (float)projectedX);
                    maxX = Math.Max(maxX, (float)projectedX);
                    minY = Math.Min(minY, (float)projectedY);
                    maxY = Math.Max(maxY, (float)projectedY);
                }
            }

            return known;
        }

        /// <summary>
        /// Moves the aim across so the framed subjects move toward the middle of the bounds,
        /// by no more than <see cref="MaxCentringShift"/>.
        ///
        /// <para>Returns the shot unchanged when centring would push the subjects past the
        /// bounds' sides.</para>
        /// </summary>
        public static VoteCombatFramedShot CentredAcross(
            VoteCombatFramedShot shot,
            IReadOnlyList<VoteCombatFramingBox> boxes,
            VoteCombatFrameBounds bounds,
            float verticalFovDegrees,
            float aspect)
        {
            if (boxes == null || boxes.Count == 0
                || !Extents(boxes, shot, verticalFovDegrees, aspect, out float minX, out float maxX, out float _, out float _))
            {
                return shot;
            }

            float want = (bounds.MinX + bounds.MaxX) * 0.5f;
            // The gap to the middle is clamped to ±0.025. An offset of 0.1 moves the subjects only
            // 0.025 toward the middle.
            float shift = Math.Max(-MaxCentringShift, Math.Min(MaxCentringShift, (minX + maxX) * 0.5f - want));
            // Shifts smaller than 0.001 are not worth a search.
            if (Math.Abs(shift) < 0.001f)
            {
                return shot;
            }

            float targetMid = (minX + maxX) * 0.5f - shift;
            // The search window is ±6 world units around the current aim, and runs for 30
            // halvings.
            float lo = shot.TargetX - 6f;
            float hi = shot.TargetX + 6f;
            VoteCombatFramedShot best = shot;
            for (int i = 0; i < 30; ++i)
            {
                float mid = (lo + hi) * 0.5f;
                var trial = new VoteCombatFramedShot(mid, shot.TargetZ, shot.Distance, shot.PitchDegrees, shot.LookHeight, shot.Fits);
                bool known = Extents(boxes, trial, verticalFovDegrees, aspect, out float trialMinX, out float trialMaxX, out float _, out float _);
                if (!known)
                {
                    return shot;
                }

                // Find the aim whose framed extents centre on the target.
                if ((trialMinX + trialMaxX) * 0.5f > targetMid)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }

                best = trial;
            }

            bool kept = Extents(boxes, best, verticalFovDegrees, aspect, out float finalMin, out float finalMax, out float _, out float _);
            // The centred shot is thrown away if it pushes the subjects past either side of the
            // bounds.
            if (!kept || finalMin < bounds.MinX - 0.0015f || finalMax > bounds.MaxX + 0.0015f)
            {
                return shot;
            }

            return best;
        }

        /// <summary>
        /// Returns the shot with the camera backed up along its pitched look direction when the
        /// wall foot at <paramref name="wallFootZ"/> sits higher on screen than
        /// <paramref name="minWallBand"/>, by as little as the band needs and no more than
        /// <paramref name="maxRise"/>. Every accepted move keeps the extents inside the bounds
        /// and the supplied ceiling clear.
        /// </summary>
        public static VoteCombatFramedShot WithWallBand(
            VoteCombatFramedShot shot,
            IReadOnlyList<VoteCombatFramingBox> boxes,
            VoteCombatFrameBounds bounds,
            float wallFootZ,
            float minWallBand,
            (float Left, float Right)? ceiling,
            float verticalFovDegrees,
            float aspect,
            float maxRise = MaxWallBandRise)
        {
            // If the wall foot cannot be projected, or is already at or below the band line, the
            // shot is left unchanged.
            if (!Project(
                    shot,
                    verticalFovDegrees,
                    aspect,
                    shot.TargetX,
                    0f,
                    wallFootZ,
                    out _,
                    out float currentBand)
                || currentBand >= minWallBand)
            {
                return shot;
            }

            double pitchRad = shot.PitchDegrees * Math.PI / 180.0;
            double cos = Math.Cos(pitchRad);

            // Moving the target deeper by along while adding along/cos to the distance keeps the
            // camera's z fixed and raises it by along times tan of the pitch.
            VoteCombatFramedShot Raised(float along) =>
                new VoteCombatFramedShot(
                    shot.TargetX,
                    shot.TargetZ + along,
                    shot.Distance + (float)(along / cos),
                    shot.PitchDegrees,
                    shot.LookHeight,
                    shot.Fits);

            bool Keeps(VoteCombatFramedShot trial)
            {
                if (!Extents(boxes, trial, verticalFovDegrees, aspect, out float minX, out float maxX, out float minY, out float maxY))
                {
                    return false;
                }

                if (minX < bounds.MinX - 0.0015f || maxX > bounds.MaxX + 0.0015f)
                {
                    return false;
                }

                if (minY < bounds.MinY - 0.0015f || maxY > bounds.MaxY + 0.0015f)
                {
                    return false;
                }

                return !ceiling.HasValue || CeilingClear(trial, ceiling.Value, verticalFovDegrees, aspect);
            }

            // A wall foot that fails to project counts as y 0, the top edge, which always reads as
            // short of the band.
            float BandAt(float along)
            {
                if (!Project(
                        Raised(along),
                        verticalFovDegrees,
                        aspect,
                        shot.TargetX,
                        0f,
                        wallFootZ,
                        out _,
                        out float viewportY))
                {
                    return 0f;
                }
                return viewportY;
            }

            // Close to 90 degrees of pitch, along/cos would blow up, so no rise is tried.
            if (cos < 0.05)
            {
                return shot;
            }

            // The largest rise that still keeps the fit, then the smallest one that meets the band.
            float rise = 0f;
            float high = maxRise;
            // The full rise is tried first; only if it breaks the fit is the largest fitting rise
            // searched for. That search assumes a fit that breaks stays broken as the rise grows.
            if (!Keeps(Raised(high)))
            {
                float lo = 0f;
                float hi = maxRise;
                for (int i = 0; i < 24; ++i)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (Keeps(Raised(mid)))
                    {
                        lo = mid;
                    }
                    else
                    {
                        hi = mid;
                    }
                }

                high = lo;
            }

            if (high <= 0.001f)
            {
                return shot;
            }

            // If even the largest allowed rise does not reach the band, the best partial rise is
            // returned.
            if (BandAt(high) < minWallBand)
            {
                return Raised(high);
            }

            // Smallest rise in [0, high] that brings the wall foot down to the band.
            for (int i = 0; i < 24; ++i)
            {
                float mid = (rise + high) * 0.5f;
                if (BandAt(mid) >= minWallBand)
                {
                    high = mid;
                }
                else
                {
                    rise = mid;
                }
            }

            return Raised(high);
        }

        /// <summary>
        /// Resolves the aim at the supplied bounds, and while the floor line at
        /// <paramref name="floorZ"/> lands below <paramref name="maxViewportY"/>, lowers the
        /// bounds' bottom by the overshoot (no further than <see cref="MaxFloorLineRaise"/>
        /// below the original) and resolves again, up to ten times.
        /// <paramref name="solve"/> is the caller's aim resolution over its own fit inputs.
        /// </summary>
        public static VoteCombatFramedShot KeepFloorLineAbove(
            Func<VoteCombatFrameBounds, VoteCombatFramedShot> solve,
            VoteCombatFrameBounds bounds,
            float floorZ,
            float maxViewportY,
            float verticalFovDegrees,
            float aspect)
        {
            VoteCombatFramedShot shot = solve(bounds);

            float maxMinY = bounds.MaxY;
            for (int i = 0; i < 10; ++i)
            {
                bool projected = Project(
                    shot,
                    verticalFovDegrees,
                    aspect,
                    shot.TargetX,
                    0f,
                    floorZ,
                    out _,
                    out float viewportY);
                if (!projected || viewportY <= maxViewportY)
                {
                    return shot;
                }

                // The bottom is raised by the overshoot plus 0.001. A floor at 0.93 with a limit
                // of 0.9 takes a bottom of 1.0 down to about 0.969.
                float lifted = maxMinY - (viewportY - maxViewportY) - 0.001f;
                // The bottom never moves more than 0.12 above its original value.
                if (bounds.MaxY - lifted > MaxFloorLineRaise)
                {
                    lifted = bounds.MaxY - MaxFloorLineRaise;
                }

                // Once the bottom can no longer move, the loop ends rather than solving the same
                // bounds again.
                if (lifted >= maxMinY - 1e-5f)
                {
                    return shot;
                }

                maxMinY = lifted;
                // Only the bottom edge changes; the sides and top are passed through from the
                // original bounds.
                shot = solve(new VoteCombatFrameBounds(bounds.MinX, bounds.MaxX, bounds.MinY, maxMinY));
            }

            return shot;
        }

        /// <summary>Where a world point lands in viewport coordinates.</summary>
        public static bool Project(VoteCombatFramedShot shot, float verticalFovDegrees, float aspect, float x, float y, float z, out float viewportX, out float viewportY)
        {
            bool known = new Rig(shot, verticalFovDegrees, aspect).Project(x, y, z, out double projectedX, out double projectedY);
            viewportX = (float)projectedX;
            viewportY = (float)projectedY;
            return known;
        }

        /// <summary>
        /// The boxes followed by a mirrored copy of each across x = 0, pulled in toward the
        /// centre line by <paramref name="slack"/>.
        /// </summary>
        /// <param name="slack">
        /// Taken off each box's x magnitude before mirroring; a box no farther out than this
        /// gets no copy.
        /// </param>
        public static List<VoteCombatFramingBox> MirroredAcrossTheHeap(IReadOnlyList<VoteCombatFramingBox> boxes, float slack = 0f)
        {
            var result = new List<VoteCombatFramingBox>((boxes != null ? boxes.Count : 0) * 2);
            if (boxes == null)
            {
                return result;
            }

            result.AddRange(boxes);
            foreach (VoteCombatFramingBox box in boxes)
            {
                // Mirrored copies are pulled in by the slack. With slack 1, a box at x 3 gets a
                // copy at -2, and a box at x 0.5 gets none.
                float magnitude = Math.Abs(box.X) - Math.Max(0f, slack);
                if (magnitude <= 0.0001f)
                {
                    continue;
                }

                result.Add(new VoteCombatFramingBox(box.X > 0f ? -magnitude : magnitude, box.Z, box.Width, box.Height));
            }

            return result;
        }

        /// <summary>
        /// The on-screen height of a standing sprite at a ground point, or zero when it falls
        /// behind the near plane.
        /// </summary>
        public static float ScreenHeightOf(VoteCombatFramedShot shot, float verticalFovDegrees, float aspect, float x, float z, float height)
        {
            // Zero width gives a single column, so only the leaned top and the foot decide the
            // height.
            var single = new[] { new VoteCombatFramingBox(x, z, 0f, height) };
            if (!Extents(single, shot, verticalFovDegrees, aspect, out float _, out float _, out float minY, out float maxY))
            {
                return 0f;
            }

            return maxY - minY;
        }

        /// <summary>
        /// The perspective camera all solver reads work in: placed back from the aim point along
        /// the pitch, looking at it.
        /// </summary>
        private readonly struct Rig
        {
            public Rig(VoteCombatFramedShot shot, float verticalFovDegrees, float aspect)
            {
                double pitch = shot.PitchDegrees * Math.PI / 180.0;
                sinPitch = Math.Sin(pitch);
                cosPitch = Math.Cos(pitch);
                posX = shot.TargetX;
                // The camera sits back from the aim along the pitch: raised by sin times the
                // distance and moved toward negative z by cos times the distance.
                posY = shot.LookHeight + sinPitch * shot.Distance;
                posZ = shot.TargetZ - cosPitch * shot.Distance;
                tanHalfV = Math.Tan(verticalFovDegrees * 0.5 * Math.PI / 180.0);
                // A non-positive aspect falls back to 16:9.
                tanHalfH = tanHalfV * ((aspect > 0f ? aspect : DesignAspect));
            }

            /// <summary>
            /// The lean of a standing sprite at a ground point: the sine of the camera ray's
            /// angle below horizontal times <see cref="BillboardMaxLeanDegrees"/>.
            /// </summary>
            public double LeanRadians(double x, double z)
            {
                double dx = x - posX;
                double dy = -posY;
                double dz = z - posZ;
                double to = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // A ground point almost at the camera counts as straight down, giving the full
                // lean.
                double sine = to < 0.0001 ? 1.0 : Math.Min(1.0, Math.Abs(dy) / to);
                return sine * BillboardMaxLeanDegrees * Math.PI / 180.0;
            }

            public bool Project(double x, double y, double z, out double viewportX, out double viewportY)
            {
                double rx = x - posX;
                double upCam = y - posY;
                double forward = z - posZ;

                // Rotates the offset into camera space by the pitch. fwd is depth along the look
                // direction and up is the screen-up axis.
                double fwd = -upCam * sinPitch + forward * cosPitch;
                double up = upCam * cosPitch + forward * sinPitch;

                // Points within the 1-unit near clip, or behind the camera, report the viewport
                // centre and false.
                if (fwd <= NearClip)
                {
                    viewportX = 0.5;
                    viewportY = 0.5;
                    return false;
                }

                viewportX = 0.5 + rx / (fwd * tanHalfH) * 0.5;
                // Viewport y is flipped so 0 is the top edge and 1 the bottom, which the ceiling
                // and floor slack checks depend on.
                viewportY = 0.5 - up / (fwd * tanHalfV) * 0.5;
                return true;
            }

            private readonly double posX;
            private readonly double posY;
            private readonly double posZ;
            private readonly double sinPitch;
            private readonly double cosPitch;
            private readonly double tanHalfV;
            private readonly double tanHalfH;
        }
    }
}
