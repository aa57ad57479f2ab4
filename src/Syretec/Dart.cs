using System;
using System.Collections;
using DG.Tweening;
using UnityEngine;

namespace Syretec
{
    // The dart prefab. While flying, rotation is frozen so physics can't tumble it.
    // OnCollisionEnter/OnTriggerEnter tell us when and where it touched something. On the
    // first touch it stops and sticks in place. A hit on a flyer target is reported. A dart
    // that first stuck to a non-flyer can still be upgraded to a flyer hit.
    [RequireComponent(typeof(Rigidbody))]
    public class Dart : MonoBehaviour
    {
        [Header("Visual mesh (assign on prefab)")]
        [SerializeField] private MeshRenderer meshRenderer;

        // Set by the launcher on every launch; used as the dart's id in logs.
        [HideInInspector] public string OwningPlayerId;

        /// <summary>
        /// Cached by Awake and refilled on demand by MyRigidbody, so it may be null until either
        /// has run.
        /// </summary>
        private Rigidbody myRigidbody;
        /// <summary>
        /// Set on the first touch after PrepareForLaunch; it stops later touches from sticking
        /// again, and it ends the position logging.
        /// </summary>
        private bool hasReportedHit;

        // The flyer target we're stuck to (null until a flyer collider is hit). Lets a dart
        // that first stuck to a non-flyer surface be upgraded to a flyer hit later.
        private QuestFlyerTarget currentStickFlyer;

        /// <summary>
        /// Both callbacks are replaced on every PrepareForLaunch and dropped in OnDestroy, so a
        /// reused dart never reports to a caller from an earlier throw.
        /// </summary>
        private Action<Dart, QuestFlyerTarget> onHitCallback;
        private Action<Dart, Collider> onAnyStickCallback;

        // Matches the shader's _BodyColor reference (Material Properties "Body Color" → Reference _BodyColor).
        private static readonly int BodyColorShaderId = Shader.PropertyToID("_BodyColor");

        // Lazily created the first time a launcher tints this dart. Reusing one block per dart and
        // SetPropertyBlock()-ing it avoids both .material (which would create a material instance
        // just for the tint) and .sharedMaterial (which would recolor every prefab instance at once).
        private MaterialPropertyBlock bodyColorPropertyBlock;

        // Lazily resolved once. Using .material auto-creates a per-instance material copy, so
        // SetAlpha() only affects this dart and template/spawned instances don't share an alpha tween.
        private Material _instanceMaterial;
        private Material InstanceMaterial
        {
            get
            {
                // Resolved only while meshRenderer is assigned, so SetAlpha does nothing on a dart
                // without a renderer.
                if (_instanceMaterial == null && meshRenderer != null)
                    _instanceMaterial = meshRenderer.material;
                return _instanceMaterial;
            }
        }

        private Tween alphaTween;

        // Lazily resolves the Rigidbody whenever it's needed, so callers can use it right after
        // the dart is instantiated regardless of Awake ordering.
        public Rigidbody MyRigidbody
        {
            get
            {
                if (myRigidbody == null)
                    myRigidbody = GetComponent<Rigidbody>();
                return myRigidbody;
            }
        }

        private void Awake()
        {
            myRigidbody = GetComponent<Rigidbody>();
        }

        // Called by DartLauncher on launch. Drives the dart's body material color from the
        // player's palette so every dart this player throws matches their chosen skin.
        public void ApplyBodyColor(Color bodyColor)
        {
            if (meshRenderer == null)
                return;

            if (bodyColorPropertyBlock == null)
                bodyColorPropertyBlock = new MaterialPropertyBlock();

            // Reading the renderer's current block first keeps any other per-renderer overrides;
            // only _BodyColor is overwritten.
            meshRenderer.GetPropertyBlock(bodyColorPropertyBlock);
            bodyColorPropertyBlock.SetColor(BodyColorShaderId, bodyColor);
            meshRenderer.SetPropertyBlock(bodyColorPropertyBlock);
        }

        // DOTween the per-instance material's alpha from its current value to targetAlpha over
        // duration seconds. The dart stays visible at its last alpha once the tween finishes.
        public void SetAlpha(float targetAlpha, float duration)
        {
            if (InstanceMaterial == null)
                return;

            // Killing the old tween first means two fades never fight over the colour; the newest
            // call wins.
            alphaTween?.Kill();

            // Only alpha changes; RGB is taken from the material's current colour. The target
            // alpha is clamped to 0..1, so a value of 1.5 ends at 1.
            Color startColor = InstanceMaterial.color;
            float clampedTarget = Mathf.Clamp01(targetAlpha);
            Color targetColor = new Color(startColor.r, startColor.g, startColor.b, clampedTarget);

            // Treat a zero-or-negative duration as "snap now" rather than kicking off a DOTween
            // tick that would just have to be cancelled a frame later anyway.
            if (duration < 0.0001f)
            {
                InstanceMaterial.color = targetColor;
                return;
            }

            // SetTarget(this) ties the tween to this component, and OnDestroy also kills it, so
            // the setter never runs on a destroyed material.
            alphaTween = DOTween.To(
                    () => InstanceMaterial.color,
                    c => InstanceMaterial.color = c,
                    targetColor,
                    duration)
                .SetTarget(this);
        }

        // Called by DartLauncher on launch, before the velocity is set.
        public void PrepareForLaunch(Action<Dart, QuestFlyerTarget> onHit, Action<Dart, Collider> onAnyStick = null)
        {
            // Resetting both stick flags is what lets a pooled or reused dart stick and report
            // again on its next throw.
            hasReportedHit = false;
            currentStickFlyer = null;
            onHitCallback = onHit;
            onAnyStickCallback = onAnyStick;

            if (MyRigidbody != null)
            {
                // This undoes StopAndStick's kinematic, FreezeAll state. Velocities are zeroed
                // here because the launcher assigns the launch velocity only after this call.
                MyRigidbody.isKinematic = false;
                MyRigidbody.useGravity = true;
                MyRigidbody.constraints = RigidbodyConstraints.FreezeRotation;
                MyRigidbody.linearVelocity = Vector3.zero;
                MyRigidbody.angularVelocity = Vector3.zero;
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            string idForLog = OwningPlayerId ?? "?";
            Debug.Log(
                $"[Dart {idForLog}] OnCollisionEnter with '{collision.collider.name}' " +
                $"(layer={LayerMask.LayerToName(collision.collider.gameObject.layer)} " +
                $"isTrigger={collision.collider.isTrigger} " +
                $"parent={(collision.collider.transform.parent != null ? collision.collider.transform.parent.name : "(null)")} " +
                $"contactCount={collision.contactCount} " +
                $"impulse={collision.impulse.magnitude:F1})", this);
            // Collisions and triggers both go through the same path, so the dart sticks to either
            // kind of collider.
            HandleHit(collision.collider);
        }

        private void OnTriggerEnter(Collider other)
        {
            string idForLog = OwningPlayerId ?? "?";
            Debug.Log(
                $"[Dart {idForLog}] OnTriggerEnter with '{other.name}' " +
                $"(layer={LayerMask.LayerToName(other.gameObject.layer)} " +
                $"parent={(other.transform.parent != null ? other.transform.parent.name : "(null)")})", this);
            HandleHit(other);
        }

        private void HandleHit(Collider other)
        {
            if (other == null)
                return;

            string idForLog = OwningPlayerId ?? "?";
            // Looking in the parents means a collider on any child of a flyer still counts as a
            // hit on that flyer.
            QuestFlyerTarget flyer = other.GetComponentInParent<QuestFlyerTarget>();

            // Upgrade path: the dart already stuck to something non-flyer before touching a
            // flyer collider. Now that a real flyer target is here, re-anchor to it and report
            // the hit.
            if (hasReportedHit)
            {
                // An upgrade happens at most once: after currentStickFlyer is set, touching a
                // second flyer is ignored. During an upgrade only onHit fires; onAnyStick and the
                // land sound are not repeated.
                if (flyer != null && currentStickFlyer == null)
                {
                    Debug.Log(
                        $"[Dart {idForLog}] Upgrading stick from non-flyer to flyer " +
                        $"'{other.name}' (flyerIndex={flyer.FlyerIndex})", this);
                    currentStickFlyer = flyer;
                    // An upgrade only re-parents the dart; the rigidbody keeps whatever state the
                    // first stick gave it.
                    transform.SetParent(GetTransformToStickTo(other), true);
                    onHitCallback?.Invoke(this, flyer);
                }
                else
                {
                    Debug.Log(
                        $"[Dart {idForLog}] HandleHit skipped (already reported, " +
                        $"no upgrade possible)", this);
                }
                return;
            }

            // Flagged before the callbacks run, so a callback that causes another contact can't
            // make the dart report twice.
            hasReportedHit = true;
            currentStickFlyer = flyer;

            Debug.Log(
                $"[Dart {idForLog}] Sticking to '{other.name}' " +
                $"(flyerIndex={(flyer != null ? flyer.FlyerIndex.ToString() : "miss")})", this);

            // With stickOnHit off, the hit is still reported and the sound still plays, but the
            // dart keeps flying under physics.
            if (stickOnHit)
                StopAndStick(GetTransformToStickTo(other));

            // Only an actual flyer hit is reported through onHit.
            if (flyer != null)
                onHitCallback?.Invoke(this, flyer);

            // Fires for ANY stick surface so callers tracking darts in flight can release them.
            onAnyStickCallback?.Invoke(this, other);

            // Land sound for every stick.
            if (SoundEffectManager.Instance != null)
            {
                SoundEffectManager.Instance.PlaySound(
                    SoundEffectCommon.Object_Launcher_Dart_Land_1.ToSoundEffectKey());
            }
        }

        // Un-parents the stuck dart and unfreezes rotation/position so gravity can actually
        // drop it instead of it falling as a rigid, unrotatable object.
        public void UnstickAndDrop()
        {
            // Without a rigidbody the dart stays parented where it stuck.
            if (MyRigidbody == null)
                return;

            // worldPositionStays keeps the dart where it stuck instead of jumping when it leaves
            // the target's space.
            transform.SetParent(null, true);
            MyRigidbody.constraints = RigidbodyConstraints.None;
            MyRigidbody.isKinematic = false;
            MyRigidbody.useGravity = true;
            // Small sideways/backwards nudge so it clearly reads as "dropped", not "held".
            MyRigidbody.linearVelocity += new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(-0.5f, 0.0f), UnityEngine.Random.Range(-1f, -0.1f));
        }

        private void StopAndStick(Transform stickParent)
        {
            if (MyRigidbody != null)
            {
                // Zeroing velocities before going kinematic keeps leftover motion from coming back
                // if the body is made non-kinematic later.
                MyRigidbody.linearVelocity = Vector3.zero;
                MyRigidbody.angularVelocity = Vector3.zero;
                MyRigidbody.isKinematic = true;
                MyRigidbody.constraints = RigidbodyConstraints.FreezeAll;
            }

            // Parenting after freezing lets the dart follow the target's transform, since a
            // kinematic body moves with its parent.
            transform.SetParent(stickParent, true);
        }

        // Picks the Transform the dart parents to when it lands on a hit collider: the
        // SkillGameTarget's swayingMovementContainer if there is one (so the dart rides along
        // with the target's movement), else the SkillGameTarget itself, else the hit collider.
        private Transform GetTransformToStickTo(Collider hitCollider)
        {
            SkillGameTarget skillTarget = hitCollider.GetComponentInParent<SkillGameTarget>();
            if (skillTarget != null)
            {
                // Unity's null check means a destroyed container also falls back to the target's
                // own transform.
                return skillTarget.swayingMovementContainer != null
                    ? skillTarget.swayingMovementContainer
                    : skillTarget.transform;
            }

            return hitCollider.transform;
        }

        private void OnDestroy()
        {
            alphaTween?.Kill();
            onHitCallback = null;
            onAnyStickCallback = null;
        }

        // ---------- DEBUG: position logging ----------

        // Logs the dart's world position every intervalSec for up to durationSec, and stops
        // early the moment it sticks to something (hasReportedHit). Purely diagnostic — used
        // by DartLauncher to check whether a launched dart actually reaches the board and what
        // flight path/speed it has while doing so.
        public void StartPositionLogging(float durationSec, float intervalSec)
        {
            StartCoroutine(LogPositionRoutine(durationSec, intervalSec));
        }

        private IEnumerator LogPositionRoutine(float durationSec, float intervalSec)
        {
            float elapsed = 0f;
            string idForLog = OwningPlayerId ?? "?";

            // The loop also ends if the dart is deactivated or destroyed with its GameObject.
            // Elapsed time adds up intervalSec steps, not real time.
            while (elapsed <= durationSec && gameObject.activeInHierarchy && !hasReportedHit)
            {
                Vector3 vel = MyRigidbody != null ? MyRigidbody.linearVelocity : Vector3.zero;
                Debug.Log(
                    $"[Dart {idForLog}] t={elapsed:F2}s pos={transform.position} vel={vel} " +
                    $"(kinematic={MyRigidbody?.isKinematic})");

                yield return new WaitForSeconds(intervalSec);
                elapsed += intervalSec;
            }

            // A dart that stuck exactly as time ran out is reported as stuck rather than timed
            // out.
            if (hasReportedHit)
            {
                Debug.Log(
                    $"[Dart {idForLog}] position log stopped (dart stuck at t={elapsed:F2}s, " +
                    $"pos={transform.position})");
            }
            else if (elapsed > durationSec)
            {
                Debug.Log(
                    $"[Dart {idForLog}] position log timed out at t={elapsed:F2}s, " +
                    $"pos={transform.position} — dart never reported a hit");
            }
        }

        /// <summary>
        /// Unlike the tooltip, the code sticks on the first touch of any collider; only the flyer
        /// report needs a QuestFlyerTarget.
        /// </summary>
        [Tooltip("If true, sticks to anything tagged QuestFlyerTarget on collision and reports the hit. " +
                 "Defaults true.")]
        [SerializeField] private bool stickOnHit = true;
    }
}
