using UnityEngine;

/// <summary>
/// Bookkeeping stamped onto every instance a <c>VfxHandle</c> pool has spawned.
///
/// It does three jobs the prefab itself can't be trusted to:
///
/// 1. Remember which prefab the instance came from.
/// 2. Restart every ParticleSystem on activation, so a recycled instance that was parked
///    mid-effect comes back to life exactly like a fresh one.
/// 3. Work out how long to stay active for, from the ParticleSystem durations on the
///    instance, with a caller-supplied fallback when it can't be determined.
/// </summary>
public class PooledVfxInstance : MonoBehaviour
{
    private ParticleSystem[] particleSystems;

    /// <summary>The prefab this instance was instantiated from. Null until the pool sets it.</summary>
    public GameObject SourcePrefab { get; private set; }

    /// <summary>Called once by the pool right after instantiation.</summary>
    public void Bind(GameObject sourcePrefab)
    {
        SourcePrefab = sourcePrefab;
        // The child lookup runs once; rebinding keeps the first array, and inactive children are
        // included.
        if (particleSystems == null)
        {
            particleSystems = GetComponentsInChildren<ParticleSystem>(true);
        }
    }

    public void RestartParticles()
    {
        // Before Bind there is nothing cached, so restarting is a no-op.
        if (particleSystems == null) return;

        foreach (var ps in particleSystems)
        {
            if (ps == null) continue;
            // Clearing before playing removes particles left over from the parked run, so the
            // restart starts from an empty system.
            ps.Clear(true);
            ps.Play(true);
        }
    }

    /// <summary>
    /// How long this instance should stay active before going back to the pool.
    ///
    /// Adds <c>main.duration</c> and <c>main.startLifetime.constantMax</c> for every
    /// ParticleSystem on the instance (including inactive children), taking the max, and
    /// falls back to <paramref name="fallback"/> when no system reports a non-zero value.
    ///
    /// .constantMax rather than .constant so a particle created at the end of the emit
    /// window still gets its full lifetime before it's recycled.
    /// </summary>
    public float ComputeLifetimeSeconds(float fallback)
    {
        if (particleSystems == null || particleSystems.Length == 0)
        {
            return fallback;
        }

        float maxLifetime = 0f;
        foreach (var ps in particleSystems)
        {
            // A child system destroyed since Bind leaves a null entry, which is skipped.
            if (ps == null) continue;
            var main = ps.main;
            // A system with a 2 s duration and a 0.5–1.5 s start lifetime gives 3.5 s.
            var lifetime = main.duration + main.startLifetime.constantMax;
            if (lifetime > maxLifetime) maxLifetime = lifetime;
        }

        return maxLifetime > 0f ? maxLifetime : fallback;
    }
}
