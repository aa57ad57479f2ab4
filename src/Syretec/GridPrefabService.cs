using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    public class GridPrefabService : SyretecAddressableService<GameObject>
    {
        private const string ADDRESSABLE_ROOT = "Assets/MelsaVik/Addressable Groups";
        private const string GRID_PREFABS_ROOT = "Assets/MelsaVik/Addressable Groups/GridPrefabs";
        private const string ENVIRONMENT_OBJECTS_ROOT = "Assets/MelsaVik/Addressable Groups/EnvironmentObjects";
        private const string SHARED_FOLDER = "Shared";
        private const string SHARED_PREFIX = "Shared/";
        private const string PREFAB_EXTENSION = ".prefab";

        private const string CHARACTER_VISUAL_ADDRESS =
            "Assets/MelsaVik/Addressable Groups/GridPrefabs/GridCharacterVisual.prefab";
        private const string SKILL_CHECK_BANNER_ADDRESS =
            "Assets/MelsaVik/Addressable Groups/GridPrefabs/SkillCheckBanner.prefab";
        // Dust-trail emitter used for the character walk poof.
        private const string DUST_TRAIL_VFX_ADDRESS =
            "Assets/MelsaVik/Prefabs/Particle Effects/Particle System - Dust Trail.prefab";

        // Address of the character visual prefab.
        public const string CharacterVisualAddress = CHARACTER_VISUAL_ADDRESS;
        // Floor tile variant count
        private const int FloorVariantCount = 8;

        // ------------------------------------------------------------------
        // Modular floor tile variants loaded from
        // EnvironmentObjects/Modular/Floor/1x1/*.prefab.
        private readonly List<GameObject> floorTileVariants = new List<GameObject>();

        // Wall piece prefabs loaded from EnvironmentObjects/Modular/Wall/**:
        // straight lengths keyed by run length (e.g. Wall/4x1), arches keyed by
        // main-run length (e.g. Wall/Arch_4x1), and the single corner piece.
        private readonly Dictionary<int, GameObject> straightWallPrefabs = new Dictionary<int, GameObject>();
        private readonly Dictionary<int, GameObject> archWallPrefabs = new Dictionary<int, GameObject>();
        private GameObject cornerWallPrefab;

        private static GridPrefabService _instance;
        /// <summary>
        /// Lazily created on first access with no locking, so it assumes access from a single
        /// thread such as Unity's main thread.
        /// </summary>
        public static GridPrefabService Instance => _instance ??= new GridPrefabService();

        public GridPrefabService() { }

        // Test-only constructor.
        internal GridPrefabService(IAddressableLoader<GameObject> loader) : base(loader) { }

        /// <summary>
        /// Resolve the addressable path for a prefab field string.
        /// - "Shared/Skull" → EnvironmentObjects/Shared/{name}.prefab
        /// - "Bookshelf" (with roomId) → EnvironmentObjects/{roomId}/{name}.prefab
        /// </summary>
        public static string ResolvePrefabAddress(string prefabField, string roomId, bool useSharedFallback = false)
        {
            // The "Shared/" prefix wins over both roomId and useSharedFallback, so roomId may be
            // null here.
            if (prefabField.StartsWith(SHARED_PREFIX))
            {
                // e.g. "Shared/Skull" → bare asset "Skull" under Shared/.
                var bareName = prefabField.Substring(SHARED_PREFIX.Length);
                return $"{ENVIRONMENT_OBJECTS_ROOT}/{SHARED_FOLDER}/{bareName}{PREFAB_EXTENSION}";
            }

            // With the fallback flag, a room field "Bookshelf" maps to
            // EnvironmentObjects/Shared/Bookshelf.prefab and roomId is ignored.
            if (useSharedFallback)
            {
                // Non-shared asset found in the shared folder (generic/misplaced prefab).
                return $"{ENVIRONMENT_OBJECTS_ROOT}/{SHARED_FOLDER}/{prefabField}{PREFAB_EXTENSION}";
            }

            // Room-specific path: EnvironmentObjects/{roomId}/{prefabField}.prefab
            return $"{ENVIRONMENT_OBJECTS_ROOT}/{roomId}/{prefabField}{PREFAB_EXTENSION}";
        }

        /// <summary>
        /// Preload all prefabs needed for a room. Resolves Addressable addresses
        /// from room object prefab fields and caches them for sync access.
        /// </summary>
        public async Task PreloadRoomAsync(RoomData room)
        {
            if (room == null) return;

            // A set, because the same prefab field can appear on many objects and each address
            // should be requested once.
            var addresses = new HashSet<string>();

            // Always preload the character visual prefab
            addresses.Add(CHARACTER_VISUAL_ADDRESS);
            addresses.Add(SKILL_CHECK_BANNER_ADDRESS);
            addresses.Add(DUST_TRAIL_VFX_ADDRESS);

            // Always preload core shared prefabs
            addresses.Add(ResolvePrefabAddress("Shared/Portal", room.roomId));
            addresses.Add(ResolvePrefabAddress("Shared/Skull", room.roomId));

            // ObjectTemplates provide visual fallbacks when the puzzle object has no
            // prefab field. Only a curated set of templates is preloaded.
            foreach (string templateId in new[] { "pile", "bookPile" })
            {
                // Templates missing from the catalog are skipped without a warning.
                if (ObjectTemplateCatalog.Instance.TryGetTemplate(templateId, out RoomObject template))
                {
                    foreach (string field in RoomObjectPrefabSelector.CandidatePrefabs(template))
                        addresses.Add(ResolvePrefabAddress(field, room.roomId));
                }
            }

            // Room-specific prefabs
            if (room.objects != null)
            {
                foreach (var obj in room.objects)
                {
                    // Objects with a characterId are skipped; their visual comes from the
                    // character visual prefab rather than a prefab field.
                    if (!string.IsNullOrEmpty(obj.characterId)) continue;
                    foreach (string field in RoomObjectPrefabSelector.CandidatePrefabs(obj))
                        addresses.Add(ResolvePrefabAddress(field, room.roomId));
                }
            }

            Debug.Log($"[{nameof(GridPrefabService)}] Preloading {addresses.Count} addresses for room '{room.roomId}'...");

            // The shared fallback pass below must run after this load, because it decides what to
            // try by checking which room-specific addresses failed to reach the cache.
            await LoadAndCacheAllAsync(addresses);

            // After shared/room-specific prefabs are loaded, build list of fallback
            // addresses for any prefab that wasn't found in its room directory.
            if (room.objects != null)
            {
                var sharedFallbacks = new List<string>();
                foreach (var obj in room.objects)
                {
                    if (!string.IsNullOrEmpty(obj.characterId)) continue;
                    foreach (string field in RoomObjectPrefabSelector.CandidatePrefabs(obj))
                    {
                        // Explicit Shared/ fields already resolve to the shared folder, so a
                        // fallback would just repeat the same address.
                        if (field.StartsWith(SHARED_PREFIX)) continue; // already explicit shared
                        string primaryAddr = ResolvePrefabAddress(field, room.roomId);
                        // Only fields whose room-specific prefab failed to load get a
                        // shared-folder retry.
                        if (!TryGetCached(primaryAddr, out _))
                        {
                            string fallbackAddr = ResolvePrefabAddress(field, room.roomId, useSharedFallback: true);
                            sharedFallbacks.Add(fallbackAddr);
                        }
                    }
                }

                if (sharedFallbacks.Count > 0)
                {
                    Debug.Log($"[{nameof(GridPrefabService)}] Trying {sharedFallbacks.Count} shared fallback addresses...");
                    await LoadAndCacheAllAsync(sharedFallbacks);
                }
            }

            // Set even when some addresses failed to load; callers still get null from the getters
            // for those.
            IsPreloaded = true;
            Debug.Log($"[{nameof(GridPrefabService)}] Preload complete.");
        }

        /// <summary>
        /// Preload only the character visual prefab.
        /// </summary>
        public Task PreloadCharacterVisualAsync()
        {
            return LoadAndCacheAllAsync(CharacterVisualPreloadAddresses);
        }

        /// <summary>
        /// Preload only the explicit Shared/* room-object prefabs used by a layout.
        /// </summary>
        public Task PreloadSharedPrefabsAsync(IEnumerable<string> sharedPrefabFields)
        {
            var addresses = new List<string>();
            if (sharedPrefabFields != null)
            {
                foreach (string field in sharedPrefabFields)
                {
                    // Only explicit Shared/ fields are taken, because a null roomId is passed
                    // below and would make any room-specific path meaningless.
                    if (string.IsNullOrEmpty(field) || !field.StartsWith(SHARED_PREFIX)) continue;
                    addresses.Add(ResolvePrefabAddress(field, null));
                }
            }

            // Skips the loader entirely when no shared fields were given.
            return addresses.Count > 0
                ? LoadAndCacheAllAsync(addresses)
                : Task.CompletedTask;
        }

        // ------------------------------------------------------------------
        // Public accessors

        public GameObject GetPrefab(string address)
        {
            // Returns null when the address was never loaded or its load failed.
            TryGetCached(address, out GameObject prefab);
            return prefab;
        }

        public GameObject GetRoomObjectPrefab(string prefabField, string roomId)
        {
            var primary = ResolvePrefabAddress(prefabField, roomId);
            // Lookup order matches PreloadRoomAsync: room folder first, then the shared folder.
            if (TryGetCached(primary, out var prefab)) return prefab;

            // Fallback: try the shared folder for generic/misplaced non-shared prefabs.
            if (!prefabField.StartsWith(SHARED_PREFIX))
            {
                var fallback = ResolvePrefabAddress(prefabField, roomId, useSharedFallback: true);
                TryGetCached(fallback, out prefab);
            }

            return prefab;
        }

        public GameObject GetCharacterVisualPrefab()
        {
            TryGetCached(CHARACTER_VISUAL_ADDRESS, out GameObject prefab);
            return prefab;
        }

        public GameObject GetSkillCheckBannerPrefab()
        {
            TryGetCached(SKILL_CHECK_BANNER_ADDRESS, out GameObject prefab);
            return prefab;
        }

        // The dust-trail walk-poof emitter, or null if it was not loaded.
        public GameObject GetDustTrailVfxPrefab()
        {
            TryGetCached(DUST_TRAIL_VFX_ADDRESS, out GameObject prefab);
            return prefab;
        }

        // Prefab from the GridPrefabs folder by name.
        public GameObject GetGridPrefab(string name)
        {
            string address = $"{GRID_PREFABS_ROOT}/{name}{PREFAB_EXTENSION}";
            TryGetCached(address, out var prefab);
            return prefab;
        }

        /// <summary>
        /// Load the modular floor tile, wall piece and wall decoration prefabs
        /// from Addressables. Does nothing when they are already loaded.
        /// </summary>
        public async Task PreloadModularTilesAsync()
        {
            // Skips the reload only when every floor, straight, arch and corner piece is present;
            // one missing piece causes a full reload attempt.
            if (floorTileVariants.Count > 0
                && straightWallPrefabs.Count == GridWallAutotile.StraightPieceLengths.Length
                && archWallPrefabs.Count == GridWallAutotile.ArchPieceLengths.Length
                && cornerWallPrefab != null)
            {
                return;
            }

            var addresses = new List<string>();
            for (int variant = 0; variant < FloorVariantCount; variant++)
            {
                addresses.Add(ResolveFloorTileAddress(variant));
            }
            foreach (int length in GridWallAutotile.StraightPieceLengths)
            {
                addresses.Add(ResolveStraightWallAddress(length));
            }
            foreach (int length in GridWallAutotile.ArchPieceLengths)
            {
                addresses.Add(ResolveArchWallAddress(length));
            }
            addresses.Add(ResolveCornerWallAddress());
            // Preload every addressable wall-decoration variant of every
            // enabled decoration type.
            foreach (WallDecorationType type in WallDecorationCatalog.EnabledTypes)
            {
                addresses.AddRange(WallDecorationCatalog.AllAddresses(type));
            }

            await LoadAndCacheAllAsync(addresses);
            // The typed lists are rebuilt from the general cache after every load, so pieces that
            // failed to load are simply left out.
            RebuildModularTileLists();
        }

        /// <summary>
        /// Release all cached Addressable handles and clear the prefab caches.
        /// </summary>
        public new void ReleaseAll()
        {
            // The typed lists are cleared before the handles are released so they never hold
            // prefabs whose handles are gone.
            floorTileVariants.Clear();
            straightWallPrefabs.Clear();
            archWallPrefabs.Clear();
            cornerWallPrefab = null;
            base.ReleaseAll();
        }

        // ------------------------------------------------------------------
        // Modular addressable address resolution. Exposed statically so tests can
        // verify the paths.
        public static string ResolveFloorTileAddress(int variantIndex)
            => $"{ENVIRONMENT_OBJECTS_ROOT}/Modular/Floor/1x1/{variantIndex}{PREFAB_EXTENSION}";

        /// <summary>
        /// Each size folder holds one variant named 0; for example, length 4 gives
        /// Modular/Wall/4x1/0.prefab.
        /// </summary>
        public static string ResolveStraightWallAddress(int length)
            => $"{ENVIRONMENT_OBJECTS_ROOT}/Modular/Wall/{length}x1/0{PREFAB_EXTENSION}";

        public static string ResolveArchWallAddress(int length)
            => $"{ENVIRONMENT_OBJECTS_ROOT}/Modular/Wall/Arch_{length}x1/0{PREFAB_EXTENSION}";

        public static string ResolveCornerWallAddress()
            => $"{ENVIRONMENT_OBJECTS_ROOT}/Modular/Wall/Corner_L/0{PREFAB_EXTENSION}";

        public static string ResolveWallSegmentAddress(
            GridWallAutotile.WallSegment segment)
        {
            switch (segment.Kind)
            {
                case GridWallAutotile.WallSegmentKind.Corner:
                    return ResolveCornerWallAddress();
                case GridWallAutotile.WallSegmentKind.Arch:
                    return ResolveArchWallAddress(segment.Length);
                // Every kind other than Corner and Arch resolves as a straight piece.
                default:
                    return ResolveStraightWallAddress(segment.Length);
            }
        }

        // ------------------------------------------------------------------
        // Runtime accessors.
        public IReadOnlyList<GameObject> GetFloorTileVariants() => floorTileVariants;

        public GameObject GetStraightWallPrefab()
        {
            // The 1x1 straight piece is the fallback for every wall segment; it is null if length
            // 1 is not in StraightPieceLengths or did not load.
            straightWallPrefabs.TryGetValue(1, out var prefab);
            return prefab;
        }

        /// <summary>
        /// Addressable prefab for a wall segment, falling back to the 1x1
        /// straight piece when the matching piece is not loaded.
        /// </summary>
        public GameObject GetWallSegmentPrefab(GridWallAutotile.WallSegment segment)
        {
            GameObject prefab = null;
            switch (segment.Kind)
            {
                case GridWallAutotile.WallSegmentKind.Corner:
                    prefab = cornerWallPrefab;
                    break;
                case GridWallAutotile.WallSegmentKind.Arch:
                    archWallPrefabs.TryGetValue(segment.Length, out prefab);
                    break;
                default:
                    straightWallPrefabs.TryGetValue(segment.Length, out prefab);
                    break;
            }

            if (prefab == null)
            {
                Debug.LogWarning(
                    $"[{nameof(GridPrefabService)}] Wall prefab missing for {segment.Kind} "
                    + $"length {segment.Length}; using 1x1 fallback.");
                // May still be null when the 1x1 piece is also missing, so callers must handle a
                // null result.
                prefab = GetStraightWallPrefab();
            }

            return prefab;
        }

        /// <summary>
        /// Modular wall decoration prefab for a placed decoration, or null when the
        /// type has no address or its addressable variant is not loaded.
        /// </summary>
        public GameObject GetDecorationPrefab(
            WallDecorationType type, GridWallAutotile.WallSegment segment, int variant = 0)
        {
            string address = WallDecorationCatalog.ResolveAddress(type, segment, variant);
            if (address == null) return null;
            TryGetCached(address, out var prefab);
            return prefab;
        }

        /// <summary>
        /// Floor tile variant index for the given cell. Deterministic per
        /// (roomId, x, y) so a reloaded room shows the same floor layout.
        /// </summary>
        public int PickFloorVariantIndex(string roomId, int x, int y, int variantCount)
            => GridDeterministicSelection.Index(variantCount, GridDecorationSeed.Salt(roomId), x, y);

        private void RebuildModularTileLists()
        {
            floorTileVariants.Clear();
            // Variants are probed by index 0 to FloorVariantCount-1; indices with no prefab are
            // skipped, so the list can be shorter than 8.
            for (int index = 0; index < FloorVariantCount; index++)
            {
                if (TryGetCached(ResolveFloorTileAddress(index), out var prefab) && prefab != null)
                {
                    floorTileVariants.Add(prefab);
                }
            }
            // Sorted by name so PickFloorVariantIndex maps to the same prefab no matter which
            // order the loads finished in.
            floorTileVariants.Sort((a, b) => string.CompareOrdinal(a.name, b.name));

            straightWallPrefabs.Clear();
            foreach (int length in GridWallAutotile.StraightPieceLengths)
            {
                if (TryGetCached(ResolveStraightWallAddress(length), out var prefab) && prefab != null)
                {
                    straightWallPrefabs[length] = prefab;
                }
            }

            archWallPrefabs.Clear();
            foreach (int length in GridWallAutotile.ArchPieceLengths)
            {
                if (TryGetCached(ResolveArchWallAddress(length), out var prefab) && prefab != null)
                {
                    archWallPrefabs[length] = prefab;
                }
            }

            cornerWallPrefab = null;
            // Unlike the other pieces, no null check is done here; a cached null leaves the corner
            // null anyway.
            if (TryGetCached(ResolveCornerWallAddress(), out var corner))
            {
                cornerWallPrefab = corner;
            }

            if (floorTileVariants.Count == 0)
            {
                Debug.LogError(
                    $"[{nameof(GridPrefabService)}] No modular floor tile prefabs loaded.");
            }
            if (straightWallPrefabs.Count == 0)
            {
                Debug.LogError(
                    $"[{nameof(GridPrefabService)}] No straight wall prefabs loaded (expected "
                    + $"'{ResolveStraightWallAddress(1)}' etc).");
            }
            else
            {
                Debug.Log(
                    $"[{nameof(GridPrefabService)}] Loaded {floorTileVariants.Count} floor variants, "
                    + $"{straightWallPrefabs.Count} straight walls, {archWallPrefabs.Count} arches, "
                    + $"corner={(cornerWallPrefab != null ? cornerWallPrefab.name : "none")}.");
            }
        }

        /// <summary>
        /// Read by PreloadCharacterVisualAsync; it holds only the character visual prefab, not the
        /// banner or dust trail.
        /// </summary>
        public static IReadOnlyList<string> CharacterVisualPreloadAddresses { get; } =
            new[] { CHARACTER_VISUAL_ADDRESS };
    }

    // Reusable hit/break sound feedback for grid props (furniture, arbitrary things).
    public static class GridSmashFeedback
    {
        public const float HitVolume = 0.8f;
        public const float DestroyVolume = 0.95f;

        public static readonly SoundEffectCommon[] HitSfx =
        {
            SoundEffectCommon.Generic_Impact_Thud_Light_1,
            SoundEffectCommon.Generic_Impact_Thud_Light_2,
            SoundEffectCommon.Generic_Impact_Punch_1,
        };

        public static readonly SoundEffectCommon[] WoodDestroySfx =
        {
            SoundEffectCommon.Combat_Weapons_Guitar_Smash_1,
            SoundEffectCommon.Combat_Weapons_Guitar_Smash_2,
        };

        public static readonly SoundEffectCommon[] StoneDestroySfx =
        {
            SoundEffectCommon.Generic_Impact_Huge_Crumble_1,
        };

        // Tests inject a recorder so feedback assertions don't need the audio
        // system; production uses SoundEffectManager.Instance.
        public static System.Action<string, float, float> PlaySoundOverride { get; set; }

        public static void ResetForTest()
        {
            PlaySoundOverride = null;
        }

        // Per-hit impact sound for every struck prop.
        public static void PlayHit(RoomObject obj)
        {
            // The prop does not affect the hit sound; every prop draws from the same pool.
            PlayOneOf(HitSfx, HitVolume);
        }

        public static void PlayDestroyed(RoomObject obj)
        {
            PlayOneOf(DestroySfxFor(obj), DestroyVolume);
        }

        // Stone-like vs everything else.
        public static SoundEffectCommon[] DestroySfxFor(RoomObject obj)
        {
            return IsStoneLike(obj) ? StoneDestroySfx : WoodDestroySfx;
        }

        public static bool IsStoneLike(RoomObject obj)
        {
            // Either the id or the prefab name containing a stone keyword counts,
            // case-insensitively; a null object counts as wood.
            return NamesStone(obj?.id) || NamesStone(obj?.prefab);
        }

        private static bool NamesStone(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            return lower.Contains("rock")
                   || lower.Contains("stone")
                   || lower.Contains("skull")
                   || lower.Contains("boulder");
        }

        private static void PlayOneOf(SoundEffectCommon[] pool, float volume)
        {
            if (pool == null || pool.Length == 0) return;

            // Random.Range with int arguments excludes the maximum, so every index from 0 to
            // Length-1 can be picked.
            var clip = pool[Random.Range(0, pool.Length)];
            string key = SoundEffectCommonExtensions.ToSoundEffectKey(clip);
            // A random pitch of about ±6% keeps repeated hits from sounding identical.
            float pitch = Random.Range(0.94f, 1.06f);

            if (PlaySoundOverride != null)
            {
                PlaySoundOverride(key, volume, pitch);
            }
            else
            {
                // Silent when no SoundEffectManager instance exists.
                SoundEffectManager.Instance?.PlaySound(key, volume, pitch);
            }
        }
    }
}
