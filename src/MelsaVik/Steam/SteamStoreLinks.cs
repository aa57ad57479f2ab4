/*
 * Opens this game's Steam store page through the best channel available on this platform.
 * OpenMainGameStorePage gathers the Steam state and platform capability, and ResolveTarget turns
 * them into a Target. The store page then opens in the Steam overlay or in the system browser; if
 * neither is available, a warning is logged.
 */
using Syretec;
using Steamworks;
using UnityEngine;

namespace MelsaVik.Steam
{
    public static class SteamStoreLinks
    {
        public enum Target
        {
            SteamOverlay,
            ExternalBrowser,
            None
        }

        public static string StorePageUrl(uint appId)
        {
            return $"https://store.steampowered.com/app/{appId}";
        }

        /// <summary>
        /// The overlay needs both Steam and an enabled overlay. For example, (true, false, true)
        /// gives ExternalBrowser and (false, false, false) gives None.
        /// </summary>
        public static Target ResolveTarget(bool steamInitialized, bool overlayEnabled, bool supportsExternalBrowser)
        {
            if (steamInitialized && overlayEnabled)
            {
                return Target.SteamOverlay;
            }

            if (supportsExternalBrowser)
            {
                return Target.ExternalBrowser;
            }

            return Target.None;
        }

        public static void OpenMainGameStorePage()
        {
            // The overlay is queried only after Steam is initialized; otherwise it stays false,
            // which rules out the overlay target.
            bool overlayEnabled = false;
            bool steamInitialized = SteamManager.Initialized;
            if (steamInitialized)
            {
                overlayEnabled = SteamUtils.IsOverlayEnabled();
            }

            Target target = ResolveTarget(
                steamInitialized,
                overlayEnabled,
                PlatformCapabilities.Current.SupportsExternalBrowser);

            switch (target)
            {
                case Target.SteamOverlay:
                {
                    // The same app ID appears in the browser branch below, so both branches must
                    // change together.
                    uint appId = 3788110u;
                    Debug.Log($"[SteamStoreLinks] Opening the Steam overlay store page for app {appId}.");
                    SteamFriends.ActivateGameOverlayToStore(new AppId_t(appId), EOverlayToStoreFlag.k_EOverlayToStoreFlag_None);
                    break;
                }
                case Target.ExternalBrowser:
                {
                    string url = StorePageUrl(3788110u);
                    Debug.Log($"[SteamStoreLinks] Opening the store page in the system browser: {url}");
                    Application.OpenURL(url);
                    break;
                }
                default:
                    Debug.LogWarning("[SteamStoreLinks] Cannot open the Steam store page here: no Steam overlay and no external browser on this platform.");
                    break;
            }
        }
    }
}
