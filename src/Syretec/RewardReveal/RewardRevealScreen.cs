using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.ResourceManagement.ResourceProviders;

namespace Syretec.RewardReveal
{
    /// <summary>
    /// Instantiates the reward screen into a caller's UI canvas, shows it for a dwell and puts
    /// it away. The screen is an Addressable prefab.
    /// </summary>
    public static class RewardRevealScreen
    {
        /// <summary>The default dwell, seconds (real time)</summary>
        public const float DefaultSeconds = 4.5f;

        /// <summary>
        /// The screen's own reveal-in and dismiss, both on its CanvasGroup (<see cref="MenuPanelController.ShowMenu" />
        /// / HideMenu).
        /// </summary>
        public const float FadeInSeconds = 0.2f;
        public const float FadeOutSeconds = 0.3f;

        /// <summary>
        /// How long the screen waits for its icon sprite before appearing without it.
        /// </summary>
        private const float ArtTimeoutSeconds = 3;

        /// <summary>Yield-returns once the screen has been dismissed (or could not be shown, or was destroyed
        /// with the caller's canvas).</summary>
        /// <param name="canvas">The caller's UI canvas (null = skip)</param>
        /// <param name="content">What to show (<see cref="RewardRevealContent" />; null = skip)</param>
        /// <param name="seconds">The dwell</param>
        public static IEnumerator Play(Transform canvas, RewardRevealContent content, float seconds = DefaultSeconds)
        {
            if (canvas == null || content == null)
            {
                Debug.LogWarning("[RewardRevealScreen] No canvas or nothing to show; skipping the reward screen.");
                yield break;
            }

            // A faulted or cancelled task counts as no menu, so the coroutine ends instead of
            // throwing.
            Task<RewardRevealMenu> load = InstantiateAsync(AddressablePrefabService.Instance, canvas, seconds);
            yield return new WaitUntil(() => load.IsCompleted);
            RewardRevealMenu menu = load.Status == TaskStatus.RanToCompletion ? load.Result : null;
            if (menu == null)
            {
                yield break;
            }

            // The dwell starts once the art is up, or after the timeout.
            Task art = menu.PresentAsync(content);
            float deadline = Time.realtimeSinceStartup + ArtTimeoutSeconds;
            // A load still running at the deadline keeps going, and its icon appears later if this
            // presentation is still current.
            yield return new WaitUntil(() => art.IsCompleted || Time.realtimeSinceStartup >= deadline);
            // The screen may have been destroyed meanwhile: re-check after every yield.
            if (menu == null)
            {
                yield break;
            }

            // ShowMenu fades the screen in and plays the burst; then the dwell, then the fade out.
            menu.ShowMenu(0f, FadeInSeconds);
            yield return new WaitForSecondsRealtime(seconds);
            if (menu == null)
            {
                yield break;
            }
            menu.HideMenu(FadeOutSeconds, 0f);
            yield return new WaitForSecondsRealtime(FadeOutSeconds);
            if (menu != null)
            {
                // OnDestroy raises Destroyed, which releases this screen's hold on the prefab.
                Object.Destroy(menu.gameObject);
            }
        }

        /// <summary>
        /// Instantiates the screen under the caller's canvas and holds the prefab until the screen
        /// is destroyed. A backstop destroy is timed to outlive the whole showing.
        /// </summary>
        internal static async Task<RewardRevealMenu> InstantiateAsync(AddressablePrefabService prefabs, Transform canvas, float seconds)
        {
            // Counted before the await so a screen loading now keeps an earlier screen's release
            // from freeing the prefab.
            held++;
            RewardRevealMenu menu = null;
            try
            {
                menu = await prefabs.InstantiateAsync<RewardRevealMenu>("Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/RewardRevealMenu.prefab", canvas);
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning($"[RewardRevealScreen] Loading 'Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/RewardRevealMenu.prefab' failed: {exception.Message}");
            }

            if (menu == null)
            {
                Debug.LogWarning("[RewardRevealScreen] Could not instantiate 'Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/RewardRevealMenu.prefab'; skipping the reward screen.");
                LetGo(prefabs);
                return null;
            }

            // The Unity null check is true once the canvas has been destroyed during the load.
            if (canvas == null)
            {
                // The load raced the caller's teardown: no canvas to take the screen.
                Debug.Log($"[RewardRevealScreen] The canvas went away while the reward screen loaded; dropping the screen.");
                SyretecObjectUtil.DestroySafely(menu.gameObject);
                LetGo(prefabs);
                return null;
            }

            // The screen leaves with its GameObject: the prefab's hold ends then, whoever
            // destroys it and whenever.
            menu.Destroyed += () => LetGo(prefabs);
            // Sized to outlive the art wait, the fade in, the dwell and the fade out.
            Object.Destroy(menu.gameObject, ArtTimeoutSeconds + FadeInSeconds + seconds + FadeOutSeconds + 1f);
            return menu;
        }

        // The prefab's holders (one per overlapping reward screen); see InstantiateAsync.
        private static int held;

        private static void LetGo(AddressablePrefabService prefabs)
        {
            // Only the last holder releases. Resetting to zero keeps an extra release from driving
            // the count negative.
            if (--held > 0)
            {
                return;
            }
            held = 0;
            prefabs.Release("Assets/MelsaVik/Addressable Groups/UIPrefabs/Menus/RewardRevealMenu.prefab");
        }
    }
}
