using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Loads and caches sound-effect clips from the GameplayAudio/SFX addressable group.
    /// </summary>
    public class SoundEffectAddressableService : SyretecAddressableService<AudioClip>
    {
        public const string AddressRoot = "Assets/MelsaVik/Addressable Groups/GameplayAudio/SFX";
        public const string SoundEffectAudioFileExtension = ".ogg";

        private static SoundEffectAddressableService _instance;

        /// <summary>Returns the singleton instance of this service.</summary>
        public static SoundEffectAddressableService Instance => _instance ?? (_instance = new SoundEffectAddressableService());

        /// <summary>
        /// Builds the Addressables key for the given sound-effect key.
        /// </summary>
        public static string BuildAddress(string soundEffectKey)
        {
            // The key may contain subfolders, e.g. "Common/Click" becomes
            // ".../SFX/Common/Click.ogg".
            return AddressRoot + "/" + soundEffectKey + SoundEffectAudioFileExtension;
        }

        /// <summary>Preloads and caches the given sound effects.</summary>
        public async Task PreloadKeysAsync(IEnumerable<string> soundEffectKeys)
        {
            // A null sequence counts as nothing to preload rather than an error.
            if (soundEffectKeys == null)
            {
                return;
            }

            var addresses = new List<string>();
            foreach (var soundEffectKey in soundEffectKeys)
            {
                // Null or empty keys are skipped, since they would build an address naming only
                // the folder.
                if (string.IsNullOrEmpty(soundEffectKey))
                {
                    continue;
                }

                addresses.Add(BuildAddress(soundEffectKey));
            }

            // With nothing to load, return before logging and before touching the loader.
            if (addresses.Count == 0)
            {
                return;
            }

            Debug.Log($"[SoundEffectAddressableService] Preloading {addresses.Count} sound effect addresses...");
            await LoadAndCacheAllAsync(addresses);
            Debug.Log("[SoundEffectAddressableService] Preload complete.");
        }

        /// <summary>Returns the cached clip for the given key, or null if not yet preloaded.</summary>
        public AudioClip GetClip(string soundEffectKey)
        {
            // Returns null on a miss; use TryGetClip to tell a miss apart from a cached null.
            TryGetCached(BuildAddress(soundEffectKey), out var clip);
            return clip;
        }

        /// <summary>Returns the cached clip for the given key if available.</summary>
        public bool TryGetClip(string soundEffectKey, out AudioClip clip)
        {
            return TryGetCached(BuildAddress(soundEffectKey), out clip);
        }
    }
}
