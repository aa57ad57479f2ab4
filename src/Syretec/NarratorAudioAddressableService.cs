/*
 * Loads and caches one recorded narrator clip per NarratorDialogue value, but only while the
 * current locale is English. For any other locale, preload does nothing and GetClip returns null.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Async Addressables loader for the Narrator panel's scripted readings.
    /// Addresses follow: Assets/MelsaVik/Addressable Groups/NarratorAudio/{Dialogue}.mp3
    /// </summary>
    public class NarratorAudioAddressableService : SyretecAddressableService<AudioClip>
    {
        const string AudioRootAddress =
            "Assets/MelsaVik/Addressable Groups/NarratorAudio";

        static NarratorAudioAddressableService _instance;
        public static NarratorAudioAddressableService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NarratorAudioAddressableService();
                }
                return _instance;
            }
        }

        public static bool IsRecordedLanguage(LanguageCode language) => language == LanguageCode.En;

        /// <summary>
        /// The address uses the enum member's name, so a member named X maps to
        /// .../NarratorAudio/X.mp3.
        /// </summary>
        public static string BuildAddress(NarratorDialogue dialogue)
            => $"{AudioRootAddress}/{dialogue}.mp3";

        public async Task PreloadAsync()
        {
            if (IsPreloaded) return;

            if (!IsRecordedLanguage(Localization.CurrentLocale))
            {
                // IsPreloaded stays false here, so a later call made after the locale switches to
                // English still preloads.
                return;
            }

            var addresses = new System.Collections.Generic.List<string>();
            foreach (NarratorDialogue dialogue in System.Enum.GetValues(typeof(NarratorDialogue)))
            {
                addresses.Add(BuildAddress(dialogue));
            }

            Debug.Log($"[NarratorAudioAddressableService] Preloading {addresses.Count} narrator audio clips...");
            // All clips load in parallel. A value whose address has no asset simply leaves no
            // cache entry.
            await LoadAndCacheAllAsync(addresses);
            IsPreloaded = true;
            Debug.Log("[NarratorAudioAddressableService] Preload complete.");
        }

        public AudioClip GetClip(NarratorDialogue dialogue)
        {
            if (!IsRecordedLanguage(Localization.CurrentLocale)) return null;
            // Reads the cache only, so this is null before preload finishes or for a clip with no
            // asset.
            TryGetCached(BuildAddress(dialogue), out var clip);
            return clip;
        }
    }
}
