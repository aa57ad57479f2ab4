/*
 * Connects AchievementService to a platform at startup, after first clearing any service state and
 * event handler left in statics from an earlier run.
 */
using UnityEngine;

namespace Syretec.Achievements
{
    /// <summary>
    /// Wires Steam achievements at startup. Either attaches immediately (if Steam is already up)
    /// or subscribes for the moment SteamManager announces it.
    /// </summary>
    public static class AchievementBootstrap
    {
        public static bool AchievementsEnabled => false;

        /// <summary>
        /// SubsystemRegistration runs before the AfterSceneLoad Install below, so stale state is
        /// gone before any new handler is wired.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            AchievementService.Reset();
            SteamManager.OnSteamInitialized -= AttachSteamPlatform;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (!AchievementsEnabled)
            {
                Debug.Log("[AchievementBootstrap] Steam demo flavor — achievements disabled (no platform attached).");
                return;
            }

            if (SteamManager.Initialized)
            {
                AttachSteamPlatform();
                return;
            }
            // Removing before adding keeps a repeated Install from subscribing twice; removing a
            // handler that is not subscribed does nothing.
            SteamManager.OnSteamInitialized -= AttachSteamPlatform;
            SteamManager.OnSteamInitialized += AttachSteamPlatform;
        }

        static void AttachSteamPlatform()
        {
            // Unsubscribing itself on entry means a later firing of the event does not attach a
            // second platform.
            SteamManager.OnSteamInitialized -= AttachSteamPlatform;
            AchievementService.AttachPlatform(new SteamAchievementPlatform());
            Debug.Log("[AchievementBootstrap] Steam achievement platform attached.");
        }
    }
}
