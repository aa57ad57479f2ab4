/*
 * Instantiates the skill check banner prefab, attaches it to the target's overhead panel and
 * starts either a finished result or a pending check on it. Both entry points spawn through one
 * helper that destroys the instance when it cannot be attached or lacks the banner component,
 * rather than leaving it in the scene. Failures are logged and produce no banner.
 */
using System;
using UnityEngine;

namespace Syretec.Dungeon
{
    public static class GridSkillCheckBannerService
    {
        public static void Present(
            GridCharacterVisual target,
            SkillCheckResult result,
            WorldSpaceSkillCheckBanner.DisplayStyle style =
                WorldSpaceSkillCheckBanner.DisplayStyle.Normal,
            WorldSpaceSkillCheckBanner.ResultMode mode =
                WorldSpaceSkillCheckBanner.ResultMode.PassFail,
            Action onPresentationComplete = null,
            Action onResultShown = null,
            bool instant = false)
        {
            // When spawning fails, neither callback is ever invoked, so callers waiting on them
            // get no signal.
            var banner = SpawnBannerForTarget(target);
            if (banner == null) return;
            banner.Play(
                result,
                style,
                mode,
                onPresentationComplete,
                onResultShown,
                instant);
        }

        /// Spawns a banner above the target that plays a pending skill check
        /// and returns it, or null when no banner could be spawned.
        public static WorldSpaceSkillCheckBanner PresentPending(
            GridCharacterVisual target,
            Skill skill,
            int dc,
            int modifier,
            WorldSpaceSkillCheckBanner.DisplayStyle style =
                WorldSpaceSkillCheckBanner.DisplayStyle.Normal,
            WorldSpaceSkillCheckBanner.ResultMode mode =
                WorldSpaceSkillCheckBanner.ResultMode.PassFail,
            Action onPresentationComplete = null)
        {
            var banner = SpawnBannerForTarget(target);
            if (banner == null) return null;
            // Pending playback starts from the skill, DC and modifier alone; no result is passed
            // here.
            banner.PlayPending(
                skill,
                dc,
                modifier,
                style,
                mode,
                onPresentationComplete);
            return banner;
        }

        private static WorldSpaceSkillCheckBanner SpawnBannerForTarget(GridCharacterVisual target)
        {
            if (target == null) return null;
            // A missing prefab only warns and skips the banner UI instead of throwing.
            var prefab = GridPrefabService.Instance.GetSkillCheckBannerPrefab();
            if (prefab == null)
            {
                Debug.LogWarning("[GridSkillCheckBannerService] SkillCheckBanner prefab not loaded; skipping banner UI");
                return null;
            }

            var instance = UnityEngine.Object.Instantiate(prefab);
            // Attaching comes before the component check, so a failed attach destroys the fresh
            // instance right away.
            if (!GridOverheadBannerStack.TryAttach(target, instance))
            {
                SyretecObjectUtil.DestroySafely(instance);
                return null;
            }

            // The component is checked after attaching; if it is missing, the already parented
            // instance is destroyed here.
            var banner = instance.GetComponent<WorldSpaceSkillCheckBanner>();
            if (banner == null)
            {
                Debug.LogWarning("[GridSkillCheckBannerService] SkillCheckBanner prefab is missing the WorldSpaceSkillCheckBanner component");
                SyretecObjectUtil.DestroySafely(instance);
                return null;
            }

            return banner;
        }
    }
}
