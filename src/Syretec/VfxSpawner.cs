using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Central hub for one-shot VFX. Owns per-prefab pools (spawn = activate + play,
    /// return = deactivate) and exposes two spawn modes:
    ///
    ///  - SpawnAt(...)    : plays at a world position, optionally parented to a
    ///                      transform so it rides along with a moving object.
    ///  - SpawnTravel(...): plays while traveling from a source position to a target
    ///                      position (local VFXMotion drives the travel, no DOTween).
    /// </summary>
    public class VfxSpawner : MonoBehaviour
    {
        /// <summary>
        /// Fallback used only when SpawnAt gets no lifetime override; PooledVfxInstance decides
        /// when its computed lifetime falls back to this.
        /// </summary>
        const float DefaultLifetimeSeconds = 3f;

        // Warm-up shrinks instances to dot size at this clip-plane distance so the
        // one-time shader/material cost is paid off-screen.
        private const float WarmDistanceFraction = 0.9f;
        private const float WarmScale = 0.001f;
        private const int WarmFrames = 2;

        /// <summary>
        /// Cleared in OnDestroy so the Instance getter can build a fresh spawner after the current
        /// one is destroyed.
        /// </summary>
        static VfxSpawner _instance;

        /// <summary>
        /// Keyed by the source prefab reference, not the catalog key, so two keys that resolve to
        /// the same prefab share one queue.
        /// </summary>
        readonly Dictionary<GameObject, Queue<GameObject>> pools = new Dictionary<GameObject, Queue<GameObject>>();
        /// <summary>
        /// A prefab is added here before its warm-up runs, which makes WarmPrefabs skip it on
        /// repeat calls; WarmRoutine removes entries again when no camera exists.
        /// </summary>
        readonly HashSet<GameObject> warmedPrefabs = new HashSet<GameObject>();

        public static VfxSpawner Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Created lazily on first access and kept across scene loads, so spawns work
                    // without a spawner placed in the scene.
                    var go = new GameObject("[VfxSpawner]");
                    _instance = go.AddComponent<VfxSpawner>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        void Awake()
        {
            // A second spawner placed in a scene destroys itself, keeping the one that already
            // owns the pools and running coroutines.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
        }

        void OnDestroy()
        {
            if (_instance == this)
                _instance = null;
        }

        // ------------------------------------------------------------ public api

        /// <summary>
        /// Spawn a VFX at a world position. If followTarget is set, the VFX keeps
        /// tracking that transform (offset preserved) until it self-returns.
        /// delaySeconds > 0 schedules the spawn rather than playing it now.
        /// flipHorizontally mirrors the localScale's X.
        /// </summary>
        public GameObject SpawnAt(string vfxKey, Vector3 worldPosition,
                                  Transform followTarget = null,
                                  float lifetimeOverrideSeconds = 0f,
                                  float delaySeconds = 0f,
                                  Vector3? scaleOverride = null,
                                  bool flipHorizontally = false)
        {
            if (delaySeconds > 0f)
            {
                StartCoroutine(SpawnAfter(vfxKey, worldPosition, followTarget,
                                          lifetimeOverrideSeconds, delaySeconds,
                                          scaleOverride, flipHorizontally));
                // Delayed spawns return null because the instance does not exist yet; callers
                // cannot hold on to a scheduled effect.
                return null;
            }

            var prefab = VfxPrefabAddressableService.Instance.GetPrefab(vfxKey);
            if (prefab == null) return null;

            return SpawnPrefabAt(prefab, worldPosition, followTarget,
                                 lifetimeOverrideSeconds, scaleOverride, flipHorizontally);
        }

        IEnumerator SpawnAfter(string vfxKey, Vector3 worldPosition,
                               Transform followTarget, float lifetimeOverrideSeconds,
                               float delaySeconds, Vector3? scaleOverride,
                               bool flipHorizontally)
        {
            yield return new WaitForSeconds(delaySeconds);
            // Passes a delay of 0 so the re-entry spawns now instead of scheduling again. The key
            // is resolved only after the wait, so a prefab loaded during the delay is still found.
            SpawnAt(vfxKey, worldPosition, followTarget, lifetimeOverrideSeconds, 0f,
                    scaleOverride, flipHorizontally);
        }

        /// <summary>
        /// Spawn a VFX by prefab reference at a world position. If followTarget is
        /// set, the VFX tracks that transform with its offset preserved. The instance
        /// returns to the pool after lifetimeOverrideSeconds, or after the particles'
        /// computed lifetime when no override is given.
        /// </summary>
        public GameObject SpawnPrefabAt(GameObject prefab, Vector3 worldPosition,
                                        Transform followTarget = null,
                                        float lifetimeOverrideSeconds = 0f,
                                        Vector3? scaleOverride = null,
                                        bool flipHorizontally = false)
        {
            if (prefab == null) return null;

            var instance = TakeFromPool(prefab);
            // Parenting to the spawner first keeps pooled instances grouped under it, which
            // ClearPools relies on to destroy them all; the world position is set afterwards so
            // the parent's transform does not shift it.
            instance.transform.SetParent(transform, worldPositionStays: false);
            instance.transform.position = worldPosition;
            instance.transform.rotation = Quaternion.identity;
            ApplyScale(instance, prefab, scaleOverride, flipHorizontally);
            // Scale and position are applied before activation so the first active frame already
            // has the final transform.
            instance.SetActive(true);

            var motion = instance.GetComponent<VfxMotion>();
            if (followTarget != null)
            {
                if (motion == null) motion = instance.AddComponent<VfxMotion>();
                // The offset is captured at spawn, e.g. spawning at (2,1,0) on a target at (2,0,0)
                // keeps the effect 1 unit above it while it moves.
                motion.Follow(followTarget, worldPosition - followTarget.position);
            }
            else
            {
                // Clears any follow or travel state left from the instance's previous use in the
                // pool.
                motion?.Clear();
            }

            var pooled = instance.GetComponent<PooledVfxInstance>();
            pooled.RestartParticles();
            float lifetime = lifetimeOverrideSeconds > 0f
                ? lifetimeOverrideSeconds
                : pooled.ComputeLifetimeSeconds(DefaultLifetimeSeconds);
            // Return is scheduled by coroutine on the spawner, so ClearPools' StopAllCoroutines
            // also cancels pending returns.
            StartCoroutine(ReturnAfter(instance, prefab, lifetime));
            return instance;
        }

        /// <summary>
        /// Spawn a VFX and move it from startPosition to targetPosition over
        /// durationSeconds. The targetPosition is used as a straight lerp.
        /// orientToDirection points the prefab's local X axis at the target each
        /// frame (for projectiles like arrows whose stretched trail mesh extends
        /// along +X). Default (false) leaves the prefab's local rotation untouched.
        /// flipHorizontally mirrors the localScale's X.
        /// delaySeconds > 0 schedules the spawn rather than playing it now.
        /// </summary>
        public GameObject SpawnTravel(string vfxKey,
                                      Vector3 startPosition, Vector3 targetPosition,
                                      float durationSeconds, bool orientToDirection = false,
                                      float delaySeconds = 0f,
                                      Vector3? scaleOverride = null,
                                      bool flipHorizontally = false)
        {
            if (delaySeconds > 0f)
            {
                StartCoroutine(SpawnTravelAfter(vfxKey, startPosition, targetPosition,
                                                durationSeconds, orientToDirection,
                                                delaySeconds, scaleOverride, flipHorizontally));
                return null;
            }

            var prefab = VfxPrefabAddressableService.Instance.GetPrefab(vfxKey);
            if (prefab == null) return null;

            return SpawnProjectilePrefab(prefab, startPosition, targetPosition, durationSeconds,
                                         orientToDirection, scaleOverride, flipHorizontally);
        }

        IEnumerator SpawnTravelAfter(string vfxKey, Vector3 startPosition, Vector3 targetPosition,
                                     float durationSeconds, bool orientToDirection,
                                     float delaySeconds, Vector3? scaleOverride, bool flipHorizontally)
        {
            yield return new WaitForSeconds(delaySeconds);
            SpawnTravel(vfxKey, startPosition, targetPosition, durationSeconds,
                        orientToDirection, 0f, scaleOverride, flipHorizontally);
        }

        /// <summary>
        /// Spawn a VFX by prefab reference and move it from startPosition to
        /// targetPosition over durationSeconds through the pool (same path
        /// SpawnTravel uses for catalog keys). Caller is responsible
        /// for any delay coroutine before invoking.
        /// </summary>
        public GameObject SpawnProjectilePrefab(GameObject prefab,
                                                Vector3 startPosition, Vector3 targetPosition,
                                                float durationSeconds,
                                                bool orientToDirection = false,
                                                Vector3? scaleOverride = null,
                                                bool flipHorizontally = false)
        {
            if (prefab == null) return null;

            var instance = TakeFromPool(prefab);
            instance.transform.SetParent(transform, worldPositionStays: false);
            instance.transform.position = startPosition;
            instance.transform.rotation = Quaternion.identity;
            ApplyScale(instance, prefab, scaleOverride, flipHorizontally);
            instance.SetActive(true);
            instance.GetComponent<PooledVfxInstance>().RestartParticles();

            var motion = instance.GetComponent<VfxMotion>();
            if (motion == null) motion = instance.AddComponent<VfxMotion>();
            // Travel instances have no timed return; VfxMotion calls back into Return when the
            // travel ends.
            motion.Travel(targetPosition, durationSeconds, () => Return(instance, prefab), orientToDirection);
            return instance;
        }

        /// <summary>
        /// Warm up prefabs by spawning them briefly off-screen at dot size. Shaders and
        /// materials are compiled/resolved lazily on first use, so the first real
        /// cast otherwise hitches. Idempotent: already-warmed prefabs are skipped.
        ///
        /// Callers must pass prefabs that are already loaded;
        /// this only warms instances, it does not load Resources.
        /// </summary>
        public void WarmPrefabs(IEnumerable<GameObject> prefabs)
        {
            if (prefabs == null) return;

            List<GameObject> toWarm = null;
            foreach (var prefab in prefabs)
            {
                if (prefab == null) continue;
                // HashSet.Add returns false for duplicates, which both dedupes within this call
                // and skips prefabs warmed earlier.
                if (!warmedPrefabs.Add(prefab)) continue; // already warmed

                toWarm ??= new List<GameObject>();
                toWarm.Add(prefab);
            }

            if (toWarm == null) return;
            StartCoroutine(WarmRoutine(toWarm));
        }

        /// <summary>True once WarmPrefabs has been called for this prefab.</summary>
        public bool IsWarmed(GameObject prefab)
        {
            return prefab != null && warmedPrefabs.Contains(prefab);
        }

        IEnumerator WarmRoutine(List<GameObject> prefabs)
        {
            var cam = WarmCamera();
            if (cam == null)
            {
                // No camera to aim at; don't claim warmed, retry on a later call.
                foreach (var prefab in prefabs) warmedPrefabs.Remove(prefab);
                yield break;
            }

            var instances = new List<GameObject>(prefabs.Count);
            // With a far clip plane of 1000, the instances sit 900 units ahead of the camera:
            // inside the frustum so they render, but tiny at WarmScale.
            Vector3 warmPosition =
                cam.transform.position + cam.transform.forward * (cam.farClipPlane * WarmDistanceFraction);

            foreach (var prefab in prefabs)
            {
                var instance = TakeFromPool(prefab);
                instance.transform.SetParent(transform, worldPositionStays: false);
                instance.transform.position = warmPosition;
                instance.transform.rotation = Quaternion.identity;
                instance.transform.localScale = prefab.transform.localScale * WarmScale;
                instance.SetActive(true);
                // Null-conditional because a freshly instantiated instance always gets
                // PooledVfxInstance, but this path tolerates its absence.
                instance.GetComponent<PooledVfxInstance>()?.RestartParticles();
                instances.Add(instance);
            }

            // Let the particle systems simulate/render for a couple of frames.
            for (int frame = 0; frame < WarmFrames; frame++)
                yield return null;

            foreach (var instance in instances)
            {
                // An instance may have been destroyed during the wait frames, for example by
                // ClearPools.
                if (instance == null) continue;
                var pooled = instance.GetComponent<PooledVfxInstance>();
                var prefab = pooled != null ? pooled.SourcePrefab : null;
                if (prefab == null)
                {
                    Destroy(instance);
                    continue;
                }
                // Return via the pool so the instance is reused by real casts.
                Return(instance, prefab);
            }
        }

        static Camera WarmCamera()
        {
            var cam = Camera.main;
            if (cam != null) return cam;
            // Checked before reading allCameras so an empty scene returns null instead of indexing
            // an empty array.
            if (Camera.allCamerasCount <= 0) return null;
            var cams = Camera.allCameras;
            return cams[0];
        }

        void ApplyScale(GameObject instance, GameObject prefab, Vector3? scaleOverride, bool flipHorizontally)
        {
            var scale = scaleOverride ?? prefab.transform.localScale;
            // Negating X mirrors the effect; an override scale is flipped too, not only the
            // prefab's own scale.
            if (flipHorizontally) scale.x = -scale.x;
            instance.transform.localScale = scale;
        }

        GameObject TakeFromPool(GameObject prefab)
        {
            if (pools.TryGetValue(prefab, out var queue))
            {
                // Destroyed instances are skipped and dropped from the queue until a live one is
                // found; if none is left a new one is instantiated.
                while (queue.Count > 0)
                {
                    var instance = queue.Dequeue();
                    if (instance != null) return instance;
                }
            }

            var created = Instantiate(prefab);
            var pooled = created.GetComponent<PooledVfxInstance>();
            if (pooled == null) pooled = created.AddComponent<PooledVfxInstance>();
            // Binding the source prefab lets warm-up return an instance to the right pool without
            // being told the prefab.
            pooled.Bind(prefab);
            return created;
        }

        IEnumerator ReturnAfter(GameObject instance, GameObject prefab, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            Return(instance, prefab);
        }

        void Return(GameObject instance, GameObject prefab)
        {
            if (instance == null) return;

            var motion = instance.GetComponent<VfxMotion>();
            motion?.Clear();

            instance.SetActive(false);
            // Re-parents under the spawner so an instance that was attached elsewhere is still
            // covered by ClearPools.
            instance.transform.SetParent(transform, worldPositionStays: false);

            if (!pools.TryGetValue(prefab, out var queue))
            {
                queue = new Queue<GameObject>();
                pools[prefab] = queue;
            }
            queue.Enqueue(instance);
        }

        /// <summary>
        /// Clears all pooled VFX instances. No-op if the singleton never spawned.
        /// </summary>
        public static void ClearPoolsIfSpawned()
        {
            if (_instance != null) _instance.ClearPools();
        }

        public void ClearPools()
        {
            // Coroutines are stopped first so no pending return or delayed spawn acts on instances
            // about to be destroyed.
            StopAllCoroutines();
            // Counts down because Destroy is deferred and children are removed by index.
            for (int i = transform.childCount - 1; i >= 0; i--)
                Destroy(transform.GetChild(i).gameObject);
            // warmedPrefabs is not cleared, so prefabs warmed before a clear are not warmed again
            // by WarmPrefabs.
            pools.Clear();
        }
    }
}
