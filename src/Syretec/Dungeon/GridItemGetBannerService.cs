/*
 * Keeps at most one banner per character visual in a static map. The first gain loads the item
 * icon and spawns the banner; gains that arrive meanwhile or while it shows join the same batch
 * and bump a revision. Each hold captures the revision and dismisses only if no newer gain has
 * arrived, so the banner stays until 1.8 seconds after the last item.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec.Dungeon {
/// <summary>
/// Shows an in-world item-get banner above a local player's overhead panel.
/// Rapid gains for the same character batch into one local message.
/// </summary>
public static class GridItemGetBannerService {
    internal const float HoldSecondsAfterLastItem = 1.8f;

    static readonly Dictionary<GridCharacterVisual, ActivePresentation> activeByCharacter = new();

    public static void Present(GridCharacterVisual target, string itemId, int qty) {
        if (target == null || string.IsNullOrEmpty(itemId)) {
            return;
        }

        _ = PresentAsync(target, itemId, qty);
    }

    static async Task PresentAsync(GridCharacterVisual target, string itemId, int qty) {
        // A later gain for the same character is added to the existing batch and the text is
        // refreshed instead of spawning a second banner.
        if (activeByCharacter.TryGetValue(target, out ActivePresentation active)) {
            active.Batch.Add(itemId, qty);
            active.Revision++;
            RefreshBannerText(active);
            // While the banner is still spawning, the first presentation starts the hold once it exists.
            if (active.Banner != null) {
                await DismissAfterHold(target, active);
            }
            return;
        }

        var presentation = new ActivePresentation();
        presentation.Batch.Add(itemId, qty);
        activeByCharacter[target] = presentation;

        // The icon shown is the first item's; later items change only the text.
        Sprite icon = await ItemIconAddressableService.Instance.GetOrLoadIconAsync(itemId);
        // Unity's null check here catches a visual destroyed during the icon load.
        if (target == null) {
            activeByCharacter.Remove(target);
            return;
        }

        WorldTextBanner banner = await WorldTextBanner.SpawnInPanelAsync(
            target,
            GridItemGetMessageFormatter.Format(presentation.Batch.Entries));
        if (banner == null) {
            activeByCharacter.Remove(target);
            return;
        }

        banner.ShowLeadingIcon(icon, itemId);
        presentation.Banner = banner;
        // Re-renders the batch so gains added while the banner spawned are shown.
        RefreshBannerText(presentation);

        await DismissAfterHold(target, presentation);
    }

    static void RefreshBannerText(ActivePresentation presentation) {
        if (presentation.Banner == null) {
            return;
        }

        presentation.Banner.SetText(
            GridItemGetMessageFormatter.Format(presentation.Batch.Entries),
            animate: false);
    }

    static async Task DismissAfterHold(GridCharacterVisual target, ActivePresentation presentation) {
        // With gains at 0 s and 1 s after the banner exists, the first wait sees revision 1
        // instead of 0 and returns, and the second wait dismisses at 2.8 s.
        int revision = presentation.Revision;
        await Task.Delay(System.TimeSpan.FromSeconds(HoldSecondsAfterLastItem));
        if (presentation.Revision != revision) {
            return;
        }

        // Also stops if the map now holds a different presentation for this character.
        if (!activeByCharacter.TryGetValue(target, out ActivePresentation active) || active != presentation) {
            return;
        }

        activeByCharacter.Remove(target);
        if (presentation.Banner != null) {
            presentation.Banner.Dismiss();
        }
    }

    sealed class ActivePresentation {
        public readonly GridItemGetBatch Batch = new();
        public WorldTextBanner Banner;
        public int Revision;
    }
}
}
