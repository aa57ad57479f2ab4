using System.Collections;
using System.Collections.Generic;
using Syretec;
using Syretec.Dungeon;
using UnityEngine;

/// <summary>
/// The blast's presentation: removes the spawned source object, then plays one fireball at the
/// origin cell followed by a chain of smoky explosions over the other footprint cells, a short
/// stagger apart. Sound plays once for the whole chain, throttled to
/// <see cref="SfxMinIntervalSeconds"/>.
/// </summary>
public class GridExplosionPresenter
{
    /// <summary>Scale of the core fireball.</summary>
    public const float CenterScale = 2f;

    /// <summary>The smoky explosions trailing the core are intentionally smaller — they're the
    /// chain's follow-through, not the event itself.</summary>
    public const float NeighbourScale = 1.1f;

    /// <summary>Neighbour spacing inside the chain.</summary>
    public const float NeighbourStaggerSeconds = 0.03f;

    /// <summary>
    /// Volume and pitch are fixed per call; pitch is varied by ±5% so repeated blasts do not sound
    /// identical.
    /// </summary>
    public const float SfxVolume = 0.9f;
    public const float SfxMinIntervalSeconds = 0.1f;

    public const string FireballExplosionVfxKey = "Dungeon/VFX_Fireball_Explosion";
    public const string SmokyExplosionVfxKey = "Dungeon/VFX_Explosion_Smoky_Red";

    private readonly System.Func<GridManager> gridManager;
    private readonly MonoBehaviour coroutineRunner;
    /// <summary>
    /// Negative infinity makes the very first blast always pass the sound throttle.
    /// </summary>
    private float lastSfxRealtime = float.NegativeInfinity;

    public GridExplosionPresenter(System.Func<GridManager> gridManager, MonoBehaviour coroutineRunner)
    {
        this.gridManager = gridManager;
        this.coroutineRunner = coroutineRunner;
        // Warm both prefabs so the detonation is not a first-use miss.
        VfxPrefabAddressableService.Instance?.PreloadKeysAsync(new[] { FireballExplosionVfxKey, SmokyExplosionVfxKey });
    }

    public virtual void Play(int originX, int originY, IReadOnlyList<(int x, int y)> cells,
        float delaySeconds, string sourceObjectId)
    {
        GridManager live = gridManager?.Invoke();
        if (live == null) return;
        // Remove the spawned source object from the world first.
        if (!string.IsNullOrEmpty(sourceObjectId))
            live.RoomObjects?.DestroySpawnedObject(sourceObjectId);
        GridCoordinateConverter coordinates = live.Coordinates;
        if (coordinates == null || coroutineRunner == null) return;

        Vector3 center = coordinates.GridToWorld(originX, originY);
        var neighbourWorlds = new List<Vector3>();
        if (cells != null)
        {
            foreach ((int x, int y) in cells)
            {
                // The origin gets the fireball, so it is excluded from the smoke list to avoid a
                // double effect there.
                if (x == originX && y == originY) continue;
                neighbourWorlds.Add(coordinates.GridToWorld(x, y));
            }
        }
        coroutineRunner.StartCoroutine(PlayRoutine(center, neighbourWorlds, delaySeconds));
    }

    private IEnumerator PlayRoutine(Vector3 center, List<Vector3> neighbours, float delaySeconds)
    {
        if (delaySeconds > 0f)
            yield return new WaitForSecondsRealtime(delaySeconds);

        // One sound for the whole chain — the neighbours are an echo of the same event.
        float now = Time.realtimeSinceStartup;
        // The throttle is shared by all plays through this presenter, so links 0.15 s apart each
        // sound while near-simultaneous blasts collapse to one.
        if (now - lastSfxRealtime >= SfxMinIntervalSeconds)
        {
            lastSfxRealtime = now;
            SoundEffectManager.Instance?.PlaySound(SoundEffectDungeon.Combat_Barrel_Explosion.ToSoundEffectKey(),
                SfxVolume, Random.Range(0.95f, 1.05f));
        }

        // Core fireball at the origin.
        Syretec.VfxSpawner.Instance?.SpawnAt(FireballExplosionVfxKey, center, null, 0f, 0f,
            Vector3.one * CenterScale, false);

        // Neighbour echoes, staggered.
        foreach (Vector3 worldPosition in neighbours)
        {
            Syretec.VfxSpawner.Instance?.SpawnAt(SmokyExplosionVfxKey, worldPosition, null, 0f, 0f,
                Vector3.one * NeighbourScale, false);
            // With n neighbours the last smoke starts about (n−1) × 0.03 s after the fireball; the
            // wait after the last one only delays the coroutine's end.
            yield return new WaitForSecondsRealtime(NeighbourStaggerSeconds);
        }
    }
}
