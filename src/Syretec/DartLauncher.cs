using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace Syretec
{
    // Spawns and launches darts. Keeps a pool of pre-spawned inactive darts (readyDarts) and
    // tracks every dart it has launched (launchedDarts) so they can be dropped or cleared later.
    public class DartLauncher : MonoBehaviour
    {
        // The dart prefab to spawn. If unset, a Dart found among this launcher's children is used.
        [SerializeField] private Dart dartPrefab;

        [Tooltip("Where darts spawn AND which direction they fly. The spawnPoint's forward " +
                 "axis is the primary throw direction. With the upright launch scene this should " +
                 "point horizontally at the quest board. If unset, uses this launcher's own transform.")]
        [SerializeField] private Transform spawnPoint;

        // Allowed range of the launch angle — a NEGATIVE web mouse/finger drag angle flings the
        // dart toward the LEFT, positive toward the RIGHT.
        public const float LaunchAngleMin = -20f;
        /// <summary>
        /// Clamp bounds in degrees after scaling. A web angle of ±66.7° already reaches the ±20°
        /// limit.
        /// </summary>
        public const float LaunchAngleMax = 20f;

        // The incoming webAngleDeg is in the web/input angular space, which is much wider than the
        // launch angle range. This scale shrinks the web angle into Unity's narrower
        // horizontal-deflection space before clamping, so the whole drag range stays usable
        // instead of most of it being clamped to ±LaunchAngleMax.
        private const float WebAngleToUnityScale = 0.3f;

        // Maps a web-recognizer mouse/finger drag speed to the actual Unity launch speed the
        // dart gets. Authored as an animation curve on the launcher prefab instead of a fixed
        // lerp range, so designers can tune how flick power feels without a code change.
        [SerializeField] private AnimationCurve webSpeedToUnityLaunchSpeedAnimationCurve;

        // Constant upward pitch blended into every dart's launch direction, regardless of the
        // player's horizontal flick angle. This is what makes an actual arc: aiming is still
        // driven by webAngleDeg's sideways deflection (left/right), but every shot starts
        // LaunchPitchDeg above level so gravity has something to pull down on.
        private const float LaunchPitchDeg = 25f;

        // Returns the first DartLauncher in the loaded scenes (including inactive ones) without
        // mutating it — purely a lookup for callers.
        public static DartLauncher FindInLoadedScene()
        {
            // Unity's FindFirstObjectByType gives no fixed order, so with several launchers this
            // may return any one of them.
            return FindFirstObjectByType<DartLauncher>(FindObjectsInactive.Include);
        }

        private void Start()
        {
            if (spawnPoint == null)
            {
                Debug.LogWarning(
                    $"[DartLauncher] No SpawnPoint assigned; falling back to this.transform. Assign a child Transform " +
                    $"oriented so its +Z points at the quest board.", this);
            }

            // Darts are pre-spawned via PreSpawnDarts() instead — see that method.
        }

        // Instantiates inactive darts ahead of time until `count` are ready, so there's
        // immediately an available dart when a throw happens. See GetOrInstantiateDart's
        // fallback below for the on-demand safety net.
        public void PreSpawnDarts(int count)
        {
            // Catches a call on a destroyed launcher; Unity's overloaded bool is false after
            // Destroy even though the C# reference is still there.
            if (!this)
            {
                return;
            }

            EnsureDartPrefabReference();

            Debug.Log("[DartLauncher] Pre-spawning darts: " + count.ToString());

            if (dartPrefab == null)
            {
                Debug.LogError($"[DartLauncher] No Dart prefab assigned; cannot pre-spawn.", this);
                return;
            }

            // Tops the pool up to count rather than adding count more. If count is at or below
            // readyDarts.Count, the result is zero or negative and nothing is spawned.
            int numberOfDartsToSpawn = count - readyDarts.Count;

            for (int i = 0; i < numberOfDartsToSpawn; i++)
            {
                // Parent each pre-spawned dart under this launcher so it's
                // inside the launcher's hierarchy, not floating at world root.
                Dart prespawnedDart = Instantiate(dartPrefab, transform);
                // Kept inactive so a pre-spawned dart doesn't collide or simulate until LaunchDart
                // activates it.
                prespawnedDart.gameObject.SetActive(false);
                Debug.Log("[DartLauncher] Pre-spawned dart: " + prespawnedDart.gameObject.name);
                readyDarts.Enqueue(prespawnedDart);
            }
        }

        // Launches a dart from this launcher's spawnPoint in the player's given palette,
        // deflecting it sideways by the player's drag angle (scaled, then clamped to
        // ±LaunchAngleMax) and giving it a speed from the drag speed curve. Picks from the
        // pre-spawned pool if one is available, otherwise instantiates on demand.
        //
        // owningPlayerId is stored on the dart and used in logs. onHit is invoked when the dart
        // lands on a QuestFlyerTarget. onAnyStick (optional) fires for EVERY surface the dart
        // sticks to, so a caller tracking darts can release its hold on exactly that dart.
        // Returns the launched Dart (or null if nothing could be launched) so callers can track
        // what's still in flight.
        public Dart LaunchDart(
            PlayerDartColors.Palette palette,
            float webAngleDeg,
            float webSpeed,
            string owningPlayerId,
            Action<Dart, QuestFlyerTarget> onHit,
            Action<Dart, Collider> onAnyStick = null)
        {
            if (!this)
            {
                return null;
            }

            Dart dart = GetOrInstantiateDart();

            if (dart == null)
            {
                Debug.LogError($"[DartLauncher] No dart to launch for player: {owningPlayerId}");
                return null;
            }

            // Both the spawn position and the aim axes come from this one frame, so moving or
            // rotating spawnPoint changes both.
            Transform aimFrame = spawnPoint != null ? spawnPoint : transform;

            // WebAngleToUnityScale compresses the raw web angle into Unity's much narrower
            // deflection space first, THEN we clamp.
            float compressedWebAngle = webAngleDeg * WebAngleToUnityScale;
            // Example: a web angle of 50° becomes 15° and stays under the limit; a web angle of
            // 100° becomes 30° and is clamped to 20°.
            float clampedLaunchAngle = Mathf.Clamp(compressedWebAngle, LaunchAngleMin, LaunchAngleMax);

            // "Aim" yaw used only for left/right flick width — rotation around the spawn's own upAxis.
            Vector3 flatLaunchDirection = Quaternion.AngleAxis(clampedLaunchAngle, aimFrame.up) * aimFrame.forward;

            // Blend the flat horizontal heading toward +up by LaunchPitchDeg.
            float launchPitchRad = LaunchPitchDeg * Mathf.Deg2Rad;
            // Both parts are unit length and at right angles, since the yaw turns around up. The
            // result is therefore a unit vector 25° above the yawed heading: about 0.906 forward
            // plus 0.423 up.
            Vector3 launchDirection = flatLaunchDirection * Mathf.Cos(launchPitchRad)
                                      + aimFrame.up * Mathf.Sin(launchPitchRad);

            // Speed comes from the authored animation curve on the launcher prefab: its X axis
            // is web drag speed, its Y output is Unity meters/second.
            float activeThrowSpeed;
            if (webSpeedToUnityLaunchSpeedAnimationCurve == null ||
                webSpeedToUnityLaunchSpeedAnimationCurve.length == 0)
            {
                Debug.LogError($"[DartLauncher] webSpeedToUnityLaunchSpeedAnimationCurve is not assigned or has no keys; using fallback speed.", this);
                // With no curve keys, every throw launches at this fixed 30 m/s whatever the drag
                // speed.
                activeThrowSpeed = 30f;
            }
            else
            {
                // AnimationCurve clamps to its end keys by default, so drag speeds past the last
                // key give that key's speed.
                activeThrowSpeed = webSpeedToUnityLaunchSpeedAnimationCurve.Evaluate(webSpeed);
            }

            Vector3 spawnPosition = aimFrame.position;
            Vector3 launchVelocity = launchDirection * activeThrowSpeed;

            // Face the direction of travel explicitly (LookRotation's default +Z-forward /
            // +Y-up convention) rather than just inheriting the launcher's own orientation,
            // then roll it around its own Z by the launch angle.
            Quaternion dartOrientation = Quaternion.LookRotation(
                launchVelocity.sqrMagnitude > 0.0001f ? launchVelocity : launchDirection,
                aimFrame.up);

            // Detach from the launcher so the dart flies in world space.
            dart.transform.SetParent(null, worldPositionStays: false);
            dart.transform.position = spawnPosition;
            dart.transform.rotation = dartOrientation * Quaternion.Euler(0f, 0f, -clampedLaunchAngle);
            // Activated only after position and rotation are set, so the first physics contact
            // happens at the spawn point.
            dart.gameObject.SetActive(true);

            dart.OwningPlayerId = owningPlayerId;
            dart.ApplyBodyColor(palette.Body);
            // Must come before the velocity is set: PrepareForLaunch zeroes linearVelocity.
            dart.PrepareForLaunch(onHit, onAnyStick);

            if (dart.MyRigidbody != null)
            {
                dart.MyRigidbody.linearVelocity = launchVelocity;
                dart.MyRigidbody.angularVelocity = Vector3.zero;
            }

            // Throw sound on every launch.
            SoundEffectManager.Instance?.PlaySound(
                SoundEffectCommon.Object_Launcher_Dart_Throw_1.ToSoundEffectKey());

            // A dart is added every launch and removed only by ClearAllDarts, so the list holds
            // stuck, dropped and destroyed darts until then.
            launchedDarts.Add(dart);

            Debug.Log(
                $"[DartLauncher] Launched dart for {owningPlayerId}: " +
                $"webAngle={webAngleDeg:F1}° -> unityYaw={clampedLaunchAngle:F1}° " +
                $"webSpeed={webSpeed:F0}px/s -> unitySpeed={activeThrowSpeed:F1} " +
                $"\n  spawn={spawnPosition} forward={aimFrame.forward} up={aimFrame.up}" +
                $"\n  direction={launchDirection} velocity={launchVelocity}");

            // Predict where the dart would be at several points along its flight using the
            // standard projectile-motion formula: position = start + velocity*t + 0.5*gravity*t^2.
            // Assuming no drag, this should track the actual flight closely until the dart hits
            // something — a cheap sanity check against the logged actual positions.
            var gravity = Physics.gravity;
            // Samples 0.25, 0.5, … 1.5 s, which makes six predictions.
            for (float sampleTime = 0.25f; sampleTime <= 1.5f; sampleTime += 0.25f)
            {
                Vector3 predicted = spawnPosition
                                    + launchVelocity * sampleTime
                                    + 0.5f * gravity * sampleTime * sampleTime;
                Debug.Log($"[DartLauncher]   predicted t={sampleTime:F2}s -> {predicted}");
            }

            // Visual debug: draw the launch ray so its actual aim (after the angle offset)
            // is visible in the Scene view without a GUI overlay.
            Debug.DrawRay(spawnPosition, launchVelocity, Color.red, 2f);

            // Diagnostics only — none of this changes where the dart aims or how fast it
            // launches.
            dart.StartPositionLogging(2.5f, 0.1f);

            // A RaycastAll along the exact launch ray lists the colliders in the dart's
            // straight-line path, to tell "nothing is there" apart from "something is".
            RaycastHit[] pathHits = Physics.RaycastAll(
                spawnPosition,
                launchVelocity.normalized,
                100f,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide);

            if (pathHits.Length == 0)
            {
                Debug.LogWarning(
                    $"[DartLauncher] No colliders found within 100 units along launch direction. " +
                    $"Either the QuestBoard / QuestFlyerTarget GameObjects have no Collider components, " +
                    $"or their layer is excluded by the Layer Collision Matrix.", this);
            }
            else
            {
                // RaycastAll returns hits in no set order; sorting by distance lists them in the
                // order the dart would reach them.
                System.Array.Sort(pathHits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var hit in pathHits)
                {
                    Debug.Log(
                        $"[DartLauncher]   path collider @ {hit.distance:F1}u: '{hit.collider.name}' " +
                        $"(layer={LayerMask.LayerToName(hit.collider.gameObject.layer)} " +
                        $"isTrigger={hit.collider.isTrigger} " +
                        $"hasFlyerTarget={hit.collider.GetComponentInParent<QuestFlyerTarget>() != null} " +
                        $"hasBoard={hit.collider.GetComponentInParent<QuestBoard>() != null})");
                }
            }

            return dart;
        }

        // Releases every launched dart (un-frozen, unparented, set to fall under gravity)
        // instead of leaving darts stuck in place.
        public void DropAllDarts()
        {
            if (!this)
            {
                return;
            }

            if (launchedDarts.Count == 0)
            {
                return;
            }

            foreach (Dart dart in launchedDarts)
            {
                // Destroyed darts stay in the list, so Unity's null check skips them here.
                if (dart == null || dart.MyRigidbody == null)
                {
                    continue;
                }

                dart.UnstickAndDrop();
            }
        }

        // Destroys every dart this launcher still owns — both un-launched pre-spawned
        // ready darts and every launched dart (faded out first unless fadeOutDuration is ~0).
        // Destroy, not pool-return: this is end-of-skill cleanup, not a reusable pool reset.
        public void ClearAllDarts(float fadeOutDuration = 0.3f)
        {
            if (!this)
            {
                return;
            }

            Debug.Log($"[DartLauncher] Clearing all darts.");

            // Ready darts are destroyed at once, with no fade, since they were never visible.
            while (readyDarts.Count > 0)
            {
                Dart dart = readyDarts.Dequeue();
                if (dart != null)
                {
                    Destroy(dart.gameObject);
                }
            }

            if (launchedDarts.Count == 0)
            {
                return;
            }

            // Snapshot the list first and clear launchedDarts right away; the delayed destroy
            // below works on the snapshot.
            List<Dart> toDestroy = new List<Dart>(launchedDarts);
            // Clearing right away means a LaunchDart made during the fade isn't destroyed by this
            // pending call, and a second ClearAllDarts won't handle the same darts twice.
            launchedDarts.Clear();

            if (fadeOutDuration < 0.0001f)
            {
                // Explicit 0 — no tween, hard-destroy now.
                foreach (Dart dart in toDestroy)
                {
                    if (dart != null)
                    {
                        Destroy(dart.gameObject);
                    }
                }
                return;
            }

            foreach (Dart dart in toDestroy)
            {
                // The fade is only visual. The delayed call below destroys each dart after the
                // same duration, whether or not its tween ran.
                dart?.SetAlpha(0f, fadeOutDuration);
            }

            DOVirtual.DelayedCall(fadeOutDuration, () =>
            {
                foreach (Dart dart in toDestroy)
                {
                    if (dart != null)
                    {
                        Destroy(dart.gameObject);
                    }
                }
            }).SetTarget(this);
        }

        private void EnsureDartPrefabReference()
        {
            if (!this)
            {
                return;
            }

            if (dartPrefab != null)
            {
                return;
            }

            // The fallback may pick up a dart already pre-spawned or launched under this launcher,
            // and it then becomes the template for later instances.
            dartPrefab = GetComponentInChildren<Dart>(includeInactive: true);
        }

        private Dart GetOrInstantiateDart()
        {
            EnsureDartPrefabReference();

            if (readyDarts.Count > 0)
            {
                // The queue is checked before the prefab, so the pool still works after the prefab
                // reference is lost.
                return readyDarts.Dequeue();
            }

            if (dartPrefab == null)
            {
                Debug.LogError($"[DartLauncher] No Dart prefab assigned and no pre-spawned darts available.", this);
                return null;
            }

            // Fallback when the pre-spawned darts have run out: keeps LaunchDart from failing
            // outright, and warns so the pre-spawn count can be raised.
            Debug.LogWarning($"[DartLauncher] Pre-spawn supply exhausted; instantiating an extra dart on the fly. Consider increasing the pre-spawn count.");

            Dart instantiatedRuntimeDart = Instantiate(dartPrefab, transform);
            // Kept inactive like pre-spawned darts; LaunchDart activates it once the pose is set.
            instantiatedRuntimeDart.gameObject.SetActive(false);
            return instantiatedRuntimeDart;
        }

        /// <summary>
        /// Pool of inactive, unlaunched darts; a dart leaves it only when it is launched or
        /// destroyed.
        /// </summary>
        private readonly Queue<Dart> readyDarts = new Queue<Dart>();
        private readonly List<Dart> launchedDarts = new List<Dart>();
    }
}
