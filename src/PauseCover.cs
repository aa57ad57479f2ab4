using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;

/// <summary>
/// Keeps the lobby's panels out of a pause cover's way: hidden while a cover
/// holds the window, faded back in as the cover withdraws. While the lobby is
/// hidden its string row stays lit on its own canvas, and an optional code
/// banner is hidden alongside.
/// </summary>
public sealed class PauseCover
{
    /// <summary>
    /// The sorting order given to the lobby's string row while it is kept lit.
    /// </summary>
    public const int LightsSortingOrder = 51;

    /// <summary>
    /// The delay before the lobby's panels fade back in once the cover withdraws.
    /// </summary>
    public const float ReturnDelay = 0.08f;
    /// <summary>
    /// The fade back in lasts this long, after ReturnDelay; both run on unscaled time, so a paused
    /// timeScale doesn't hold them.
    /// </summary>
    public const float ReturnDuration = 0.18f;

    CanvasGroup lobbyGroup;
    float lobbyAlpha;
    Canvas lights;
    CanvasGroup lightsGroup;
    CanvasGroup codeBanner;
    float codeBannerAlpha;
    Tween returning;

    public void Cover(MenuPanelController lobbyMenu, GameObject codeBannerContainer)
    {
        // A second Cover first undoes the previous one, so the saved alphas are the real ones
        // rather than the zero a cover set.
        Uncover(lobbyMenu);
        // Killing with completion runs the pending return's OnKill, so the string row rejoins its
        // group before it is claimed again.
        returning?.Kill(true);

        // Only a lobby whose canvas is enabled is hidden; otherwise there is nothing to restore
        // and lobbyGroup stays null.
        lobbyGroup = lobbyMenu != null && lobbyMenu.canvas != null && lobbyMenu.canvas.enabled
            ? lobbyMenu.canvasGroup
            : null;
        if (lobbyGroup != null)
        {
            lobbyAlpha = lobbyGroup.alpha;
            lobbyGroup.alpha = 0f;
            KeepLightsLit((lobbyMenu as LobbyMenu)?.Lights);
        }
        if (codeBannerContainer != null)
        {
            codeBanner = codeBannerContainer.GetComponent<CanvasGroup>();
            // A banner without a CanvasGroup gets one, so its alpha can be saved and zeroed.
            if (codeBanner == null) codeBanner = codeBannerContainer.AddComponent<CanvasGroup>();
            codeBannerAlpha = codeBanner.alpha;
            codeBanner.alpha = 0f;
        }
    }

    public void Uncover(MenuPanelController lobbyMenu)
    {
        // Hand the lights back first; the string row rejoins its parent group
        // only once the returning panels' fade is done.
        CanvasGroup lit = null;
        // The row's canvas stops overriding sorting at once, but its group keeps ignoring the
        // parent until the fade ends, or it would vanish with the zero-alpha parent.
        if (lights != null) { lights.overrideSorting = false; lights.sortingOrder = 0; lit = lightsGroup; }
        lights = null;

        if (lobbyGroup != null)
        {
            // The lobby fades back only if it still shows its menu and nobody changed its alpha
            // while covered.
            if (lobbyMenu != null && lobbyMenu.showingMenu && Mathf.Approximately(lobbyGroup.alpha, 0f))
            {
                if (HostUiMotion.Enabled)
                {
                    returning = lobbyGroup
                        .DOFade(lobbyAlpha, ReturnDuration)
                        .SetDelay(ReturnDelay)
                        .SetEase(Ease.OutQuad)
                        .SetUpdate(true)
                        .SetLink(lobbyGroup.gameObject)
                        .OnKill(() => Rejoin(lit));
                    // The tween now owns the rejoin, so the direct call below does nothing.
                    lit = null;
                }
                else lobbyGroup.alpha = lobbyAlpha;
            }
            lobbyGroup = null;
        }
        // Runs at once when there was no fade: motion off, lobby gone, or no lights.
        Rejoin(lit);

        if (codeBanner != null)
        {
            codeBanner.alpha = codeBannerAlpha;
            codeBanner = null;
        }
    }

    static void Rejoin(CanvasGroup lights)
    {
        if (lights != null) lights.ignoreParentGroups = false;
    }

    /// <summary>
    /// Keeps the lobby's string row visible: its own canvas overrides the sorting
    /// order, and its group ignores the parent group's fade and takes no input.
    /// </summary>
    void KeepLightsLit(RectTransform strings)
    {
        if (strings == null) return;
        lights = strings.GetComponent<Canvas>();
        if (lights == null) lights = strings.gameObject.AddComponent<Canvas>();
        lightsGroup = strings.GetComponent<CanvasGroup>();
        if (lightsGroup == null) lightsGroup = strings.gameObject.AddComponent<CanvasGroup>();
        lightsGroup.ignoreParentGroups = true;
        lightsGroup.blocksRaycasts = false;
        lightsGroup.interactable = false;
        lights.overrideSorting = true;
        lights.sortingOrder = LightsSortingOrder;
    }
}
