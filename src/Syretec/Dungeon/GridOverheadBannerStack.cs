/*
 * Parents a banner under a character's overhead panel, returning false without touching anything
 * when the target, banner or panel is absent.
 */
using UnityEngine;

namespace Syretec.Dungeon
{
    public static class GridOverheadBannerStack
    {
        public static bool TryAttach(GridCharacterVisual target, GameObject banner)
        {
            if (target == null || banner == null) return false;

            var panel = target.OverheadPanel;
            if (panel == null) return false;

            panel.AttachBanner(banner.transform);
            return true;
        }
    }
}
