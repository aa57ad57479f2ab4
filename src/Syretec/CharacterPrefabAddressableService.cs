using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Resolves and caches a character's <c>&lt;CHARACTER_ID&gt;.prefab</c> by its conventional
    /// address under <see cref="CharacterPrefabsRootAddress"/>, e.g.
    /// <c>Assets/MelsaVik/Addressable Groups/SpineCharacterPrefabs/CHUUNI.prefab</c>.
    ///
    /// Everything resolves from the conventional address. A missing prefab there is reported
    /// with a warning, not an error.
    /// </summary>
    public class CharacterPrefabAddressableService : SyretecAddressableService<GameObject>
    {
        /// <summary>
        /// The root, character id and ".prefab" make the address; the id's enum name must match the
        /// prefab file name.
        /// </summary>
        public const string CharacterPrefabsRootAddress =
            "Assets/MelsaVik/Addressable Groups/SpineCharacterPrefabs";

        private static CharacterPrefabAddressableService _instance;

        public static CharacterPrefabAddressableService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CharacterPrefabAddressableService();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Non-Spine character visuals (e.g. the GameMaster sprite prefab) that also live under
        /// <see cref="CharacterPrefabsRootAddress"/>.
        /// </summary>
        public static readonly IReadOnlyList<CharacterId> NonSpineCharacters = new[]
        {
            CharacterId.GameMaster,
        };

        public CharacterPrefabAddressableService()
        {
        }

        public CharacterPrefabAddressableService(IAddressableLoader<GameObject> loader) : base(loader)
        {
        }

        /// <summary>The conventional addressable address for a character prefab. Pure, so testable.</summary>
        public static string BuildAddress(CharacterId characterId)
        {
            // For example, CharacterId.GameMaster becomes
            // ".../SpineCharacterPrefabs/GameMaster.prefab".
            return $"{CharacterPrefabsRootAddress}/{characterId}.prefab";
        }

        /// <summary>
        /// Preloads the player characters' prefabs once, so they are cached before they are
        /// first needed. Failures are logged.
        /// </summary>
        public async Task PreloadPlayerCharactersAsync()
        {
            // IsPreloaded is set only after success, so a failed preload runs again on the next
            // call.
            if (IsPreloaded)
            {
                return;
            }

            try
            {
                var addresses = new List<string>(PlayerCharacterRegistry.PlayerCharacters.Length);
                foreach (CharacterId characterId in PlayerCharacterRegistry.PlayerCharacters)
                {
                    addresses.Add(BuildAddress(characterId));
                }

                Debug.Log($"[CharacterPrefabAddressableService] Preloading {addresses.Count} player character prefab addresses...");
                await LoadAndCacheAllAsync(addresses);
                IsPreloaded = true;
                Debug.Log("[CharacterPrefabAddressableService] Player character preload complete.");
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[CharacterPrefabAddressableService] Failed to preload player character prefabs: {e}");
            }
        }

        /// <summary>
        /// Preloads exactly the given characters' prefabs. Best-effort: a failed preload is logged
        /// as a warning and those prefabs load on first use instead.
        /// </summary>
        public async Task PreloadCharactersAsync(IEnumerable<CharacterId> characterIds)
        {
            if (characterIds == null)
            {
                return;
            }

            var addresses = new List<string>();
            foreach (CharacterId characterId in characterIds)
            {
                // NONE has no prefab and is skipped, so it never turns into a failed load.
                if (characterId != CharacterId.None)
                {
                    addresses.Add(BuildAddress(characterId));
                }
            }

            // Returns without calling the loader when nothing is left to load.
            if (addresses.Count == 0)
            {
                return;
            }

            try
            {
                await LoadAndCacheAllAsync(addresses);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[CharacterPrefabAddressableService] Character preload incomplete (loads on first use instead): {e.Message}");
            }
        }

        /// <summary>
        /// Returns the character's prefab, loading (and caching) it on demand if it wasn't preloaded.
        /// Null, with a warning, when there is no prefab at the conventional address.
        /// </summary>
        public GameObject GetPrefab(CharacterId characterId)
        {
            if (characterId == CharacterId.None)
            {
                return null;
            }

            string address = BuildAddress(characterId);
            // A synchronous load on a cache miss stalls the frame, which is why preloading comes
            // first.
            GameObject prefab = LoadAndCacheImmediate(address);
            if (prefab == null)
            {
                Debug.LogWarning($"[CharacterPrefabAddressableService] No prefab found for characterId '{characterId}' (expected addressable at '{address}').");
            }

            return prefab;
        }
    }
}
