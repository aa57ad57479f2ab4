using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// One-shot board "poof" VFX — questing creature / item / hazard / quest-item
    /// arrive and departure effects.
    ///
    /// Every poof resolves by catalog key and plays through
    /// [VfxSpawner.SpawnPrefabAt]. Addressable prefabs can be preloaded via
    /// WarmAsync so first use can resolve synchronously; a cold miss loads the
    /// prefab async then still goes through VfxSpawner.
    ///
    /// Cell positions come from GridCoordinateConverter.GridToWorldObject.
    /// </summary>
    public static class GridCreaturePoof
    {
        public const string AppearVfxKey = "Dungeon/VFX_Smoke_Explosion";
        public const string VanishVfxKey = "Dungeon/VFX_Ground_SmokePuffs";

        // Quest pickups (item, village key, flowers, torch) — Holy Impact on arrival.
        public const string ItemAppearVfxKey = "Dungeon/VFX_Holy_Impact";

        // Lift the effect so it sits on the dungeon floor instead of being
        // swallowed by the tile mesh.
        public const float GroundLift = 0.088f;

        /// <summary>
        /// Optional test hook: (catalogKey, worldPosition) -> played instead of
        /// spawning. Lets tests assert placement/gating without Addressables.
        /// </summary>
        public static System.Action<string, Vector3> SpawnOverride { get; set; }

        /// <summary>Clears test override state between Unity play-mode runs.</summary>
        public static void ResetForTest()
        {
            SpawnOverride = null;
        }

        /// <summary>
        /// Preload every catalog key used by the grid-creature poofs. No-op when a
        /// test override is set or the application is not playing.
        /// </summary>
        public static Task WarmAsync()
        {
            // Skipped under a test override so tests never touch Addressables.
            if (SpawnOverride != null || !Application.isPlaying)
                return Task.CompletedTask;

            return VfxPrefabAddressableService.Instance.PreloadKeysAsync(
                new[] { AppearVfxKey, VanishVfxKey, ItemAppearVfxKey });
        }

        /// <summary>
        /// Floor position for a poof is the object's world position on the
        /// ground plane (tile height + GroundLift).
        /// </summary>
        public static void Appear(Vector3 groundWorldPosition, float scale = 1f)
        {
            Play(AppearVfxKey, groundWorldPosition, scale);
        }

        /// <summary>
        /// Appear poof where the effect suits what arrives: pickup/pile spawns
        /// use <see cref="ItemAppearVfxKey"/>; creatures and hazards keep the smoke disk.
        /// </summary>
        public static void AppearForObjectType(string objectType, Vector3 groundWorldPosition, float scale = 1f)
        {
            Play(AppearVfxKeyForObjectType(objectType), groundWorldPosition, scale);
        }

        public static string AppearVfxKeyForObjectType(string objectType)
        {
            // Exact, case-sensitive match; any other type, including null, gets the smoke poof.
            if (objectType == "pickup" || objectType == "pile")
                return ItemAppearVfxKey;
            return AppearVfxKey;
        }

        public static void Vanish(Vector3 groundWorldPosition, float scale = 1f)
        {
            Play(VanishVfxKey, groundWorldPosition, scale);
        }

        /// <summary>
        /// Grid-cell poof at the object's footprint position, with scale growing
        /// as √(sizeW·sizeH) so one poof roughly covers a big monster's tile area.
        /// </summary>
        public static void AppearAtCell(GridCoordinateConverter coordinates, int x, int y, int sizeW = 1, int sizeH = 1)
        {
            PlayAtCell(AppearVfxKey, coordinates, x, y, sizeW, sizeH);
        }

        public static void SparkleAtCell(GridCoordinateConverter coordinates, int x, int y)
        {
            PlayAtCell(ItemAppearVfxKey, coordinates, x, y, 1, 1);
        }

        public static void VanishAtCell(GridCoordinateConverter coordinates, int x, int y, int sizeW = 1, int sizeH = 1)
        {
            PlayAtCell(VanishVfxKey, coordinates, x, y, sizeW, sizeH);
        }

        /// <summary>
        /// 1x1 → 1; 2x2 → 2; follows area growth (√(sizeW·sizeH)).
        /// </summary>
        public static float ScaleForFootprint(int sizeW, int sizeH)
        {
            // Sizes below 1 are clamped to 1, e.g. 2x2 gives √4 = 2 and 3x1 gives √3 ≈ 1.73, while
            // 0x0 gives 1.
            return Mathf.Sqrt(Mathf.Max(1, sizeW) * Mathf.Max(1, sizeH));
        }

        static void PlayAtCell(string vfxKey, GridCoordinateConverter coordinates, int x, int y, int sizeW, int sizeH)
        {
            if (coordinates == null) return;
            int w = Mathf.Max(1, sizeW);
            int h = Mathf.Max(1, sizeH);
            // The clamped footprint is passed so the cell position and the scale use the same
            // size.
            Vector3 position = coordinates.GridToWorldObject(x, y, w, h);
            float scale = ScaleForFootprint(w, h);
            Play(vfxKey, position, scale);
        }

        static void Play(string vfxKey, Vector3 groundWorldPosition, float scale)
        {
            Vector3 position = groundWorldPosition + new Vector3(0f, GroundLift, 0f);

            // The override receives the lifted position but ignores scale, and it runs even
            // outside play mode.
            if (SpawnOverride != null)
            {
                SpawnOverride(vfxKey, position);
                return;
            }
            if (!Application.isPlaying) return;

            var prefab = VfxPrefabAddressableService.Instance.GetPrefab(vfxKey);
            if (prefab != null)
            {
                SpawnPooled(prefab, position, scale);
                return;
            }

            // Cold miss: kick an async load then play — prefer a WarmAsync() at
            // board/demo start so this path stays rare.
            _ = LoadThenPlayAsync(vfxKey, position, scale);
        }

        static async Task LoadThenPlayAsync(string vfxKey, Vector3 position, float scale)
        {
            var prefab = await VfxPrefabAddressableService.Instance.LoadKeyAsync(vfxKey);
            if (prefab == null)
            {
                Debug.LogWarning($"[GridCreaturePoof] No addressable VFX prefab for key '{vfxKey}' — poof skipped");
                return;
            }
            // Checked again after the await because play mode may have ended while the prefab was
            // loading.
            if (!Application.isPlaying) return;
            SpawnPooled(prefab, position, scale);
        }

        static void SpawnPooled(GameObject prefab, Vector3 position, float scale)
        {
            Vector3? scaleOverride = null;
            // A scale of 1 passes no override, so the spawner uses the prefab's own localScale
            // unchanged.
            if (!Mathf.Approximately(scale, 1f))
                scaleOverride = prefab.transform.localScale * scale;

            VfxSpawner.Instance.SpawnPrefabAt(
                prefab,
                position,
                followTarget: null,
                lifetimeOverrideSeconds: 0f,
                scaleOverride: scaleOverride);
        }
    }
}
