/*
 * Shows the text in the target's overhead panel, waits the given time, then dismisses it; returns
 * early for a missing target, blank text or a failed spawn.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec.Dungeon
{
    /// Short line of plain text shown on a character's overhead banner panel, then dismissed.
    public static class GridOverheadLineService
    { 
        private const float DefaultVisibleSeconds = 4f;

        public static async Task Present(
            GridCharacterVisual target,
            string text,
            float visibleSeconds = DefaultVisibleSeconds)
        {
            if (target == null || string.IsNullOrWhiteSpace(text))
                return;

            var panel = await WorldTextBanner.SpawnInPanelAsync(target, text, false, false);
            if (panel == null)
                return;

            // Seconds become milliseconds; the default 4 gives a 4000 ms delay.
            await Task.Delay(System.TimeSpan.FromMilliseconds(visibleSeconds * 1000f));

            // The panel is checked again after the wait before it is dismissed.
            if (panel != null)
                panel.Dismiss();
        }
    }
}
