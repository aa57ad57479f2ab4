using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Video;

namespace Syretec
{
    /// <summary>Loads and caches VideoClip assets by addressable address.</summary>
    public class VideoAddressableService : SyretecAddressableService<VideoClip>
    {
        private static VideoAddressableService _instance;

        /// <summary>Returns a singleton instance of this service.</summary>
        public static VideoAddressableService Instance => _instance ?? (_instance = new VideoAddressableService());

        /// <summary>Preloads and caches the video clip at the given addressable address.</summary>
        public async Task PreloadAsync(string address)
        {
            // The address is passed through as given, with no root or extension added.
            await LoadAndCacheAsync(address);
        }

        /// <summary>Returns the cached clip for the given address, or null if not yet preloaded.</summary>
        public VideoClip GetClip(string address)
        {
            TryGetCached(address, out var clip);
            return clip;
        }

        /// <summary>Returns the cached clip for the given address, loading it if needed.</summary>
        public async Task<VideoClip> GetOrLoadAsync(string address)
        {
            // A cached null counts as a miss, so the load is tried again.
            if (TryGetCached(address, out var clip) && clip != null)
            {
                return clip;
            }

            return await LoadAndCacheAsync(address);
        }
    }
}
