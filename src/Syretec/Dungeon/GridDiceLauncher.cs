using System;
using System.Collections;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Rolls the Grid's 3D die using the same prefab as the rest of the game (resolved through
    /// <c>DiceLauncher</c>): <c>Rigidbody</c>, real physics collisions, <c>DeterministicDice</c>'s roll
    /// (<c>BeginRoll</c>) and X-ray rendering. Nothing about an actual roll is reimplemented here.
    ///
    /// Grid-specific layers on top of that:
    ///   1. A <see cref="SpawnContainmentWalls"/> trough of box colliders around the grid that keeps a bouncing die
    ///      on the tiles.
    ///   2. Steering of the throw toward the landing <c>Rect</c> (<see cref="GridDiceBallistics"/>).
    ///   3. <see cref="GridDiceFallRescue"/>, added when a rescue anchor is provided, as a safety net for a die that
    ///      falls off the grid.
    /// </summary>
    public class GridDiceLauncher : MonoBehaviour
    {
        const float WebVelocityScaleForGrid = 0.3f;
        const float MinWebVelocityMagnitudeForGrid = 2f;
        const float MaxWebVelocityMagnitudeForGrid = 8f;
        const float AngularVelocitySpinFactor = 15f;

        const float ComfortHorizontalSpeed = 6f;
        const float MaxLoftVerticalSpeed = 6f;
        const float MaxCorrectedHorizontalSpeed = 10f;
        const float GridDiceLocalScale = 0.35f;

        public DeterministicDice LaunchInGridWorld(
            Vector3 worldPosition,
            Vector3 throwVelocity,
            Rect? landingTargetRect,
            Func<Vector3> rescueAnchorProvider,
            DiceSkinId requestedSkin,
            DiceSkinId fallbackSkin,
            SkillGameSpecialEffect specialEffect,
            Action<DeterministicDice, int> onCameToRest,
            string diceStyle = null)
        {
            // This overload always rolls a D20.
            return LaunchInGridWorld(DiceType.D20, worldPosition, throwVelocity, landingTargetRect, rescueAnchorProvider, requestedSkin, fallbackSkin, specialEffect, onCameToRest, diceStyle);
        }

        public DeterministicDice LaunchInGridWorld(
            DiceType type,
            Vector3 worldPosition,
            Vector3 throwVelocity,
            Rect? landingTargetRect,
            Func<Vector3> rescueAnchorProvider,
            DiceSkinId requestedSkin,
            DiceSkinId fallbackSkin,
            SkillGameSpecialEffect specialEffect,
            Action<DeterministicDice, int> onCameToRest,
            string diceStyle = null)
        {
            DeterministicDice prefab = ResolvePrefab(type);
            // ResolvePrefab has already logged the reason; callers must handle a null die.
            if (prefab == null) return null;

            DeterministicDice dice = Instantiate(prefab, worldPosition, UnityEngine.Random.rotation);
            // The die is parented with its world spawn point kept. Its scale is set afterwards, so
            // 0.35 is relative to this launcher's transform.
            dice.transform.SetParent(transform, worldPositionStays: true);
            dice.transform.localScale = Vector3.one * GridDiceLocalScale;
            dice.diceType = type;

            dice.ConfigureVisuals(requestedSkin, fallbackSkin, specialEffect, diceStyle);
            dice.SetLaunchVisualOptions(enableShadowSprite: true, enableDustTrail: true);
            dice.SetXRayEnabled(true);

            // The lambda captures the instance so the caller receives both the die and the face it
            // settled on.
            dice.SetCameToRestCallback(face => onCameToRest?.Invoke(dice, face));

            // The velocity is computed before the Rigidbody is touched. A die without a Rigidbody
            // still rolls but gets no launch velocity.
            Vector3 launchVelocity = AimGridThrow(worldPosition, throwVelocity, landingTargetRect);
            if (dice.myRigidbody != null)
            {
                dice.myRigidbody.useGravity = true;
                dice.myRigidbody.linearVelocity = launchVelocity;
                dice.myRigidbody.angularVelocity = UnityEngine.Random.insideUnitSphere * AngularVelocitySpinFactor;

                // Safety net for a die that falls off the grid.
                if (rescueAnchorProvider != null)
                {
                    var rescue = dice.gameObject.AddComponent<GridDiceFallRescue>();
                    rescue.Initialize(dice.myRigidbody, rescueAnchorProvider);
                }
            }

            // The roll starts only after velocity, spin and rescue are in place.
            dice.BeginRoll();
            return dice;
        }

        /// <summary>
        /// Resolves the die prefab for <paramref name="type"/> from <c>DiceLauncher</c>. Returns null and logs an
        /// error when the launcher or the prefab is not available.
        /// </summary>
        public static DeterministicDice ResolvePrefab(DiceType type)
        {
            var dice = ObjectLauncherManager.Instance != null ? ObjectLauncherManager.Instance.DiceLauncher : null;
            if (dice == null)
            {
                Debug.LogError("[GridDiceLauncher] ObjectLauncherManager.DiceLauncher not available; can't roll the grid die");
                return null;
            }

            var prefab = dice.GetPrefabForType(type);
            if (prefab == null)
            {
                Debug.LogError($"[GridDiceLauncher] DiceLauncher has no {type} prefab assigned");
                return null;
            }

            return prefab;
        }

        public IEnumerator FadeAndDespawn(DeterministicDice dice, float duration = 0.3f)
        {
            if (dice == null) yield break;
            dice.SetAlpha(0f, duration);
            yield return new WaitForSeconds(duration);
            // The die may have been destroyed during the wait, so it is checked again before
            // destroying.
            if (dice != null) Destroy(dice.gameObject);
        }

        /// <summary>
        /// Trough-style containment: floor-level box collider walls of the given height around the grid's
        /// footprint, so a bouncing die stays on the grid. There is no top wall.
        /// </summary>
        public static GameObject SpawnContainmentWalls(Rect rectXZ, float wallHeight, Transform parent = null)
        {
            var container = new GameObject("GridDiceContainmentWalls");
            // Position is set before SetParent(worldPositionStays: true) so the walls keep their world placement.
            container.transform.position = new Vector3(rectXZ.center.x, 0f, rectXZ.center.y);
            if (parent != null) container.transform.SetParent(parent, worldPositionStays: true);

            float halfWidth = rectXZ.width * 0.5f;
            float halfHeight = rectXZ.height * 0.5f;

            // Each wall is 0.2 longer than its edge so neighbouring walls overlap at the corners
            // and leave no gap. Walls are 0.1 thick, and centring them at half height puts their
            // base at floor level.
            AddWall(container.transform, new Vector3(0f, wallHeight * 0.5f, halfHeight), new Vector3(rectXZ.width + 0.2f, wallHeight, 0.1f));
            AddWall(container.transform, new Vector3(halfWidth, wallHeight * 0.5f, 0f), new Vector3(0.1f, wallHeight, rectXZ.height + 0.2f));
            AddWall(container.transform, new Vector3(-halfWidth, wallHeight * 0.5f, 0f), new Vector3(0.1f, wallHeight, rectXZ.height + 0.2f));

            return container;
        }

        static void AddWall(Transform parent, Vector3 localCenter, Vector3 scale)
        {
            var wall = new GameObject("Wall");
            wall.transform.SetParent(parent, false);
            wall.transform.localPosition = localCenter;
            wall.transform.localScale = scale;
            wall.AddComponent<BoxCollider>();
        }

        /// <summary>
        /// Scales and clamps the raw throw velocity, then, when a landing <c>Rect</c> is given, steers it toward that
        /// rect with <see cref="GridDiceBallistics"/>.
        /// </summary>
        internal static Vector3 AimGridThrow(Vector3 worldPosition, Vector3 throwVelocity, Rect? landingTargetRect)
        {
            Vector3 clamped = ClampGridVelocity(throwVelocity);
            // Without a landing rect, the clamped velocity is used unsteered.
            if (!landingTargetRect.HasValue) return clamped;

            return GridDiceBallistics.CorrectVelocityTowardRect(
                worldPosition,
                clamped,
                -Physics.gravity.y,
                landingTargetRect.Value,
                ComfortHorizontalSpeed,
                MaxLoftVerticalSpeed,
                MaxCorrectedHorizontalSpeed);
        }

        static Vector3 ClampGridVelocity(Vector3 raw)
        {
            // Raw throw velocities are scaled down to 0.3 for the grid, then kept between 2 and 8
            // in magnitude.
            Vector3 scaled = raw * WebVelocityScaleForGrid;
            float mag = scaled.magnitude;
            // The tiny-magnitude guard keeps a near-zero vector out of normalization, which would
            // give no usable direction. Example: raw magnitude 5 scales to 1.5 and is raised to 2;
            // raw 30 scales to 9 and is cut to 8.
            if (mag < MinWebVelocityMagnitudeForGrid && mag > 0.001f)
            {
                scaled = scaled.normalized * MinWebVelocityMagnitudeForGrid;
            }
            else if (mag > MaxWebVelocityMagnitudeForGrid)
            {
                scaled = scaled.normalized * MaxWebVelocityMagnitudeForGrid;
            }
            else if (mag <= 0.001f)
            {
                // A throw with almost no speed gets a fixed up-and-forward push of magnitude about
                // 2.24, so the die still leaves the hand.
                scaled = new Vector3(0f, 1f, 2f);
            }
            return scaled;
        }
    }
}
