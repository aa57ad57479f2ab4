using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Loads and caches soundtrack clips from the GameplayAudio/Music addressable group.
    /// </summary>
    public class SoundtrackAddressableService : SyretecAddressableService<AudioClip>
    {
        public const string AddressRoot = "Assets/MelsaVik/Addressable Groups/GameplayAudio/Music";
        public const string SoundtrackAudioFileExtension = ".ogg";

        private static SoundtrackAddressableService _instance;

        /// <summary>Returns the singleton instance of this service.</summary>
        public static SoundtrackAddressableService Instance => _instance ?? (_instance = new SoundtrackAddressableService());

        /// <summary>
        /// Builds the Addressables key for the given soundtrack id.
        /// Format: AddressRoot/PackDir/TrackName.ogg
        /// </summary>
        public static string BuildAddress(TrackMapping.TrackId trackId)
        {
            // A track must belong to a pack, the pack must have a name, and the track must have a
            // name; any missing link throws rather than building an address that cannot resolve.
            if (!TrackMapping.TryGetPackForTrack(trackId, out var packId))
            {
                throw new KeyNotFoundException($"No PackToTracks mapping found for track '{trackId}'.");
            }

            if (!TrackMapping.PackNames.TryGetValue(packId, out var packName))
            {
                throw new KeyNotFoundException($"No PackNames mapping found for pack '{packId}'.");
            }

            if (!TrackMapping.TrackNames.TryGetValue(trackId, out var trackName))
            {
                throw new KeyNotFoundException($"No TrackNames mapping found for track '{trackId}'.");
            }

            return AddressRoot + "/" + packName + "/" + trackName + SoundtrackAudioFileExtension;
        }

        /// <summary>Preloads and caches all tracks belonging to the given soundtrack pack.</summary>
        public async Task PreloadTracksInPackAsync(TrackMapping.PackId packId)
        {
            // A pack missing from the map, or mapped to a null or empty array, is a no-op.
            if (!TrackMapping.PackToTracks.TryGetValue(packId, out var trackIds) || trackIds == null || trackIds.Length == 0)
            {
                return;
            }

            // Every address is built before anything loads, so one unmapped track throws before
            // any clip is requested.
            var addresses = new List<string>(trackIds.Length);
            foreach (var trackId in trackIds)
            {
                addresses.Add(BuildAddress(trackId));
            }

            // The pack name is read here only for the log lines; BuildAddress has already checked
            // it for every track.
            if (!TrackMapping.PackNames.TryGetValue(packId, out var packName))
            {
                throw new KeyNotFoundException($"No PackNames mapping found for pack '{packId}'.");
            }

            Debug.Log($"[SoundtrackAddressableService] Preloading {addresses.Count} soundtrack addresses for pack '{packName}'...");
            await LoadAndCacheAllAsync(addresses);
            Debug.Log($"[SoundtrackAddressableService] Pack preload complete for '{packName}'.");
        }

        /// <summary>Preloads and caches a single soundtrack clip.</summary>
        public async Task PreloadAsync(TrackMapping.TrackId trackId)
        {
            await LoadAndCacheAsync(BuildAddress(trackId));
        }

        /// <summary>Returns the cached clip for the given soundtrack id, or null if not yet preloaded.</summary>
        public AudioClip GetClip(TrackMapping.TrackId trackId)
        {
            // BuildAddress can throw for an unmapped track, so even this lookup is not free of
            // exceptions.
            TryGetCached(BuildAddress(trackId), out var clip);
            return clip;
        }

        /// <summary>Returns the cached clip for the given soundtrack id if available.</summary>
        public bool TryGetClip(TrackMapping.TrackId trackId, out AudioClip clip)
        {
            return TryGetCached(BuildAddress(trackId), out clip);
        }
    }
}
