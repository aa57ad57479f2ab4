using System;
using System.Collections.Generic;
using System.Linq;
using Syretec.VoteCombat.Stage;

namespace Syretec.VoteCombat.Stage
{
    /// <summary>
    /// One declared camera composition: a kind, its subjects, and how the
    /// camera should frame them.
    /// </summary>
    public sealed class VoteCombatShot
    {
        /// <summary>Subject reference that stands for no single rig: the pile.</summary>
        public const string PileAnchor = "@pile";
        /// <summary>Centering reference for the overview.</summary>
        public const string CenterAnchor = "@center";

        /// <summary>Group anchors: line anchors stand for a side's line,
        /// strike anchors for its strike point.</summary>
        public const string PartyLineAnchor = "@party";
        public const string EnemyLineAnchor = "@enemies";
        public const string PartyStrikeAnchor = "@strike:party";
        public const string EnemyStrikeAnchor = "@strike:enemies";

        public VoteCombatShot(VoteCombatShotKind kind,
            IReadOnlyList<string> subjects,
            float distance,
            float pitchDegrees,
            float lookHeight,
            VoteCombatFrameBounds bounds = default,
            bool anchorBottom = false,
            float minDistance = 0f,
            float durationSeconds = 0f,
            float maxPitchDegrees = 0f,
            bool underTheCallout = false,
            bool phaseHold = false)
        {
            Kind = kind;
            // A null subject list becomes empty, so Subjects is never null.
            Subjects = subjects ?? Array.Empty<string>();
            Distance = distance;
            PitchDegrees = pitchDegrees;
            LookHeight = lookHeight;
            Bounds = bounds;
            AnchorBottom = anchorBottom;
            MinDistance = minDistance;
            DurationSeconds = durationSeconds;
            // Clamped so the pitch ceiling is never below the base pitch; the default of 0 yields
            // PitchDegrees.
            MaxPitchDegrees = Math.Max(pitchDegrees, maxPitchDegrees);
            UnderTheCallout = underTheCallout;
            PhaseHold = phaseHold;
        }

        /// <summary>The shot plays under the callout band.</summary>
        public bool UnderTheCallout { get; }

        /// <summary>The shot holds for its whole phase.</summary>
        public bool PhaseHold { get; }

        public VoteCombatShotKind Kind { get; }
        public IReadOnlyList<string> Subjects { get; }
        public float Distance { get; }

        public float PitchDegrees { get; }

        /// <summary>Never below PitchDegrees.</summary>
        public float MaxPitchDegrees { get; }
        public float LookHeight { get; }

        /// <summary>Normalized screen bounds (0..1) the composition must fit;
        /// the default means unbounded.</summary>
        public VoteCombatFrameBounds Bounds { get; }

        /// <summary>Place the subjects' bottom edge on the framing box's
        /// bottom edge instead of centering them.</summary>
        public bool AnchorBottom { get; }

        /// <summary>Floor under the fitted distance.</summary>
        public float MinDistance { get; }

        /// <summary>When greater than zero, the camera move takes this many
        /// seconds.</summary>
        public float DurationSeconds { get; }

        public override string ToString()
        {
            return $"{Kind}[{string.Join(",", Subjects)}]";
        }
    }

    /// <summary>
    /// Builds the stage's camera shots from subject references.
    /// </summary>
    public static class VoteCombatShotPlanner
    {
        public const float OverviewPitch = 44f;
        public const float OverviewLookHeight = 1f;
        /// <summary>Floor under the overview's distance.</summary>
        public const float OverviewMinDistance = 18.3f;

        /// <summary>Overview framing box; <see cref="OverviewBoundsFor"/>
        /// derives its horizontal edges per resolution.</summary>
        public static readonly VoteCombatFrameBounds OverviewBounds =
            new VoteCombatFrameBounds(0.352f, 0.648f, 0.200f, 0.936f);

        /// <summary>Margin kept inside a wide gutter.</summary>
        public const float OverviewGutterMargin = 0.025f;

        /// <summary>Margin kept inside a narrow gutter.</summary>
        public const float NarrowGutterMargin = 0.01f;

        /// <summary>Gutter width from which the wide margin applies.</summary>
        public const float WideGutterWidth = 0.35f;

        /// <summary>Longest-side count from which only the narrow margin
        /// applies.</summary>
        public const int LongLineCount = 6;

        public const float OverviewMirrorSlack = 1f;

        /// <summary>Pitch ceiling for stage shots.</summary>
        public const float MaxPitch = 56f;
        /// <summary>Group shots read as story, not statistics: a shallow
        /// three-quarter eye line instead of looking straight down.</summary>
        public const float GroupPitch = 17f;
        public const float GroupLookHeight = 1f;
        /// <summary>Floor under a group shot's distance.</summary>
        public const float GroupMinDistance = 12.2f;
        /// <summary>Ceiling a group frame may back out to, relative to the
        /// overview distance.</summary>
        public const float GroupMaxOverviewRatio = 1.2f;
        /// <summary>Framing box for group shots.</summary>
        public static readonly VoteCombatFrameBounds GroupBounds =
            new VoteCombatFrameBounds(0.235f, 0.765f, 0.300f, 0.785f);

        /// <summary>Hard ceiling on shot distance.</summary>
        public const float MaxDistance = 80f;

        /// <summary>Target count from which a beat keeps the overview.</summary>
        public const int GroupShotMaxTargets = 4;

        /// <summary>Length of the opening pan from the enemies to the party.</summary>
        public const float IntroPanSeconds = 1.8f;
        /// <summary>Pitch of the opening pan.</summary>
        public const float IntroPanPitch = 30f;
        public const float IntroPanLookHeight = 1f;
        /// <summary>Same distance floor as group shots.</summary>
        public const float IntroPanMinDistance = 12.2f;

        /// <summary>Flee: the camera follows the fleeing rig.</summary>
        public const float FollowDistance = 13.7f;
        public const float FollowPitch = 24f;
        public const float FollowLookHeight = 1.2f;

        /// <summary>End shot pitch when the winners are gathered; EndLinePitch
        /// otherwise.</summary>
        public const float EndGroupPitch = 31f;
        public const float EndLinePitch = 44f;
        public const float EndGroupLookHeight = 1f;
        /// <summary>Floor under the end shot's distance.</summary>
        public const float EndGroupMinDistance = 9.1f;
        /// <summary>Framing boxes for the opening pan and the end shot.</summary>
        public static readonly VoteCombatFrameBounds IntroBounds =
            new VoteCombatFrameBounds(0.200f, 0.800f, 0.250f, 0.880f);
        public static readonly VoteCombatFrameBounds EndBounds =
            new VoteCombatFrameBounds(0.150f, 0.850f, 0.250f, 0.860f);

        /// <summary>Horizontal margin each outline must keep inside its wall:
        /// the wide margin where the gutter is wide enough and the longest side
        /// stays under LongLineCount, the narrow one otherwise.</summary>
        public static float GutterMarginFor(float gutterMinX, float gutterMaxX, int longestSide = 0)
        {
            return gutterMaxX - gutterMinX >= WideGutterWidth && longestSide < LongLineCount
                ? OverviewGutterMargin
                : NarrowGutterMargin;
        }

        /// <summary>OverviewBounds with its horizontal edges taken from the
        /// gutter, inset by <see cref="GutterMarginFor"/>; its vertical span
        /// is kept.</summary>
        public static VoteCombatFrameBounds OverviewBoundsFor(
            float gutterMinX, float gutterMaxX, int longestSide = 0)
        {
            float margin = GutterMarginFor(gutterMinX, gutterMaxX, longestSide);
            // With a gutter from 0.3 to 0.7 and a margin of 0.025 the box runs from 0.325 to
            // 0.675, keeping vertical 0.2 to 0.936.
            return new VoteCombatFrameBounds(
                gutterMinX + margin, gutterMaxX - margin,
                OverviewBounds.MinY, OverviewBounds.MaxY);
        }

        public static VoteCombatShot Overview()
        {
            return Overview(OverviewBounds);
        }

        public static VoteCombatShot Overview(VoteCombatFrameBounds bounds)
        {
            // Pitch 44 and look height 1 are written as literals; they equal OverviewPitch and
            // OverviewLookHeight and must be changed together.
            return new VoteCombatShot(VoteCombatShotKind.Overview,
                new[] { VoteCombatShot.CenterAnchor }, 0f, 44f, 1f, bounds,
                minDistance: OverviewMinDistance, maxPitchDegrees: MaxPitch);
        }

        public static VoteCombatShot Intro()
        {
            return new VoteCombatShot(VoteCombatShotKind.Pan,
                new[] { VoteCombatShot.EnemyLineAnchor, VoteCombatShot.PartyLineAnchor }, 0f, IntroPanPitch, IntroPanLookHeight,
                IntroBounds, true, IntroPanMinDistance,
                durationSeconds: IntroPanSeconds, maxPitchDegrees: MaxPitch);
        }

        /// <summary>Both sides' strike points in one group frame, played under
        /// the callout and holding for the phase.</summary>
        public static VoteCombatShot ForExecution()
        {
            return new VoteCombatShot(VoteCombatShotKind.Group,
                new[] { VoteCombatShot.PartyStrikeAnchor, VoteCombatShot.EnemyStrikeAnchor }, 0f,
                GroupPitch, GroupLookHeight,
                GroupBounds, true, GroupMinDistance,
                maxPitchDegrees: MaxPitch,
                underTheCallout: true, phaseHold: true);
        }

        /// <summary>True when a beat has enough targets to keep the overview.</summary>
        public static bool KeepsOverview(int targetCount)
        {
            // At 4 or more targets the beat stays on the overview instead of a group shot.
            return targetCount >= GroupShotMaxTargets;
        }

        /// <summary>Flee: the camera follows the last runner; the overview
        /// when nobody ran.</summary>
        public static VoteCombatShot ForFlee(IReadOnlyList<string> runnerIds)
        {
            if (runnerIds == null || runnerIds.Count == 0)
            {
                return Overview();
            }
            // Only the last runner is followed; an empty last id falls back to the overview.
            var last = runnerIds[runnerIds.Count - 1];
            return string.IsNullOrEmpty(last)
                ? Overview()
                : new VoteCombatShot(VoteCombatShotKind.Follow, new[] { last },
                    FollowDistance, FollowPitch, FollowLookHeight);
        }

        /// <summary>Ending: the winners and the pile in one frame.</summary>
        public static VoteCombatShot ForEnd(IReadOnlyList<string> winnerIds, bool gathered = false)
        {
            if (winnerIds == null || winnerIds.Count == 0)
            {
                return Overview();
            }
            // The pile is always framed last alongside every winner.
            var subjects = new List<string>(winnerIds) { VoteCombatShot.PileAnchor };
            return new VoteCombatShot(VoteCombatShotKind.Group, subjects, 0f,
                gathered ? EndGroupPitch : EndLinePitch, EndGroupLookHeight,
                EndBounds, true, EndGroupMinDistance,
                maxPitchDegrees: MaxPitch);
        }
    }
}
