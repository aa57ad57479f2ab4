using System;
using System.IO;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Where Syretec's own files belong on the machine. It is Unity's <c>Application.persistentDataPath</c>
    /// unless that path is unusable on the current platform - then it falls back to
    /// <c>Application.temporaryCachePath</c>. The result is computed once and cached.
    /// </summary>
    public static class PersistentStorage
    {
        /// <summary>The resolved root, computed the first time anything asks.</summary>
        static string cachedRoot;

        public static string RootPath
        {
            // Computed once; a failed probe is not retried until the statics are reset.
            get => cachedRoot ?? (cachedRoot = Resolve(
                Application.platform, Application.persistentDataPath, Application.temporaryCachePath,
                IsWritableDirectory));
        }

        /// <summary>
        /// tvOS, or an empty persistent path, always uses the temporary cache. On PS5 the persistent path
        /// is probed with <c>isWritable</c> and the temporary cache is used when it is not writable.
        /// Without a probe, no platform is probed.
        /// </summary>
        public static string Resolve(RuntimePlatform platform, string persistentDataPath, string temporaryCachePath)
        {
            return Resolve(platform, persistentDataPath, temporaryCachePath, null);
        }

        public static string Resolve(RuntimePlatform platform, string persistentDataPath,
            string temporaryCachePath, Func<string, bool> isWritable)
        {
            // An empty persistent path is checked first, so no probe ever runs on an empty string.
            if (platform == RuntimePlatform.tvOS || string.IsNullOrEmpty(persistentDataPath))
            {
                // Null cache path becomes empty, so callers never receive null.
                return temporaryCachePath ?? string.Empty;
            }
            // Only PS5 probes; an unwritable persistent path on any other platform is returned as
            // is.
            if (platform == RuntimePlatform.PS5 && isWritable != null && !isWritable(persistentDataPath))
            {
                return temporaryCachePath ?? string.Empty;
            }
            // Every other platform returns Unity's path unchanged.
            return persistentDataPath;
        }

        /// <summary>
        /// Writes a probe file rather than trusting directory permissions.
        /// </summary>
        public static bool IsWritableDirectory(string path)
        {
            try
            {
                // Creates the directory as a side effect even when the later write fails.
                Directory.CreateDirectory(path);
                var probe = Path.Combine(path, ".write-probe");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[PersistentStorage] {path} is not writable ({e.GetType().Name}: {e.Message}); falling back to the temporary cache.");
                return false;
            }
        }

        /// <summary>
        /// Resets cached statics when Unity reloads the domain or enters play mode, so a stale path
        /// does not survive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            cachedRoot = null;
        }
    }
}
