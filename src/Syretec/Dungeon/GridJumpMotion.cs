using System;
using System.Collections;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// The jump's motion. It is not <c>GridMoveAnimator</c>'s glide but an arc from take-off to
    /// landing. The arc rises above the higher square and comes down under the fall law
    /// (<c>GridElevation.FallSeconds</c>). The body turns to face its landing square and holds
    /// that facing for the flight. This class is presentation only: the cost and the commit are
    /// the coordinator's.
    ///
    /// No GameObject is spawned. The arc is eased from the already-projected world points and
    /// drives the visual's existing transform in place.
    /// </summary>
    public static class GridJumpMotion
    {
        /// <summary>Constant rise above the higher square, before the per-cell component.</summary>
        public const float ApexClearance = 0.6f;

        /// <summary>Extra rise for every cell jumped beyond the first.</summary>
        public const float ApexClearancePerCell = 0.15f;

        /// <summary>Volume of the landing sound.</summary>
        public const float LandingVolume = 0.85f;

        /// <summary>Scale of the landing poof when the landing did no damage.</summary>
        public const float SoftLandingPoofScale = 0.6f;

        public static float ApexClearanceFor(int cells)
        {
            // The first cell adds nothing, and cells ≤ 1 give only the base clearance. For
            // example, 1 cell gives 0.6 and 4 cells give 0.6 + 0.45 = 1.05.
            return ApexClearance + ApexClearancePerCell * Math.Max(0, cells - 1);
        }

        /// <summary>The flight's length, for walk-budgeting an NPC's jump before it lets go.</summary>
        public static float FlightSeconds(int cells, int fromLevel, int toLevel)
        {
            // Builds the same arc the coordinator would fly, with cells laid along x one world
            // unit apart. Because of this, an NPC's budget and a player's flight time come from a
            // single formula.
            return new GridJumpArc(
                new Vector3(0f, GridElevation.WorldHeight(fromLevel), 0f),
                new Vector3(Math.Max(0, cells), GridElevation.WorldHeight(toLevel), 0f),
                cells).Seconds;
        }

        /// <summary>
        /// Flies the already-projected arc on the visual's own transform, then snaps it to the arc's
        /// end. <paramref name="keepFlying"/> is checked every frame. When it turns false, or the
        /// visual starts a move of its own, the character is left where it is, because two writers
        /// on one transform fight.
        /// </summary>
        public static IEnumerator Fly(GridCharacterVisual visual, GridJumpArc arc, Func<bool> keepFlying = null)
        {
            if (visual == null)
            {
                yield break;
            }
            // Stops any glide that is running before the arc takes over. Otherwise StillDriving
            // would see IsMoving and give up at once.
            visual.StopMove();
            visual.SetFacingDirectionTowardsTargetPosition(arc.End);
            for (float elapsed = 0f; elapsed < arc.Seconds; elapsed += Time.deltaTime)
            {
                if (!StillDriving(visual, keepFlying))
                {
                    yield break;
                }
                visual.transform.position = arc.PositionAt(elapsed);
                yield return null;
            }
            // Snapping to the end only while still driving avoids overwriting a move that started
            // in the final frame.
            if (StillDriving(visual, keepFlying))
            {
                visual.transform.position = arc.End;
            }
        }

        private static bool StillDriving(GridCharacterVisual visual, Func<bool> keepGoing)
        {
            // A visual that is moving on its own means something else owns the transform, so the
            // arc gives way to it.
            return visual != null && !visual.IsMoving && (keepGoing == null || keepGoing());
        }

        /// <summary>
        /// Landing presentation: a landing sound and a poof over the landing cell. When the
        /// landing did damage, it plays the hurt sound and a full-size poof.
        /// </summary>
        public static void PlayLanding(GridCoordinateConverter coordinates, int x, int y, bool hurt)
        {
            SoundEffectCommon sound = hurt ? SoundEffectCommon.Hurt_11 : SoundEffectCommon.WhooshThud_03;
            // The sound plays even without coordinates. Only the poof needs a position.
            SoundEffectManager.Instance?.PlaySound(sound.ToSoundEffectKey(), LandingVolume, 1f);
            if (coordinates == null)
            {
                return;
            }
            // A poof over the landing cell, softer when the landing did no damage.
            GridCreaturePoof.Vanish(coordinates.GridToWorldObject(x, y, 1, 1), hurt ? 1f : SoftLandingPoofScale);
        }
    }
}
