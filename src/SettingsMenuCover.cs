/*
 * Hides lower-sorted menus and the seat strip while a menu is open, then brings them back. Cover
 * disables the canvas of each other showing menu that sorts below the given one and remembers it.
 * On its first call with a strip, Cover also saves the strip's CanvasGroup alpha and raycast flag
 * before fading it out. Uncover re-enables the remembered canvases and restores the strip.
 */
using System.Collections.Generic;
using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;

public sealed class SettingsMenuCover
{
    public const float SeatsFadeSeconds = 0.12f;

    private readonly List<Canvas> covered = new List<Canvas>();
    private CanvasGroup seats;
    private float seatsAlpha = 1f;
    private bool seatsRaycasts = true;
    private Tween seatsFade;

    public void Cover(MenuPanelController menu, Component seatStrip)
    {
        if (menu.canvas != null)
        {
            foreach (var other in Object.FindObjectsByType<MenuPanelController>(FindObjectsSortMode.None))
            {
                var otherCanvas = other != menu && other.showingMenu ? other.canvas : null;
                if (otherCanvas == null || !otherCanvas.enabled || otherCanvas.sortingOrder >= menu.canvas.sortingOrder)
                    continue;

                otherCanvas.enabled = false;
                covered.Add(otherCanvas);
            }
        }

        if (seatStrip == null || seats != null)
            return;

        // Completing any running fade first means the saved alpha is the strip's settled value,
        // not a mid-fade one.
        seatsFade?.Kill(true);

        seats = seatStrip.GetComponent<CanvasGroup>();
        if (seats == null)
            seats = seatStrip.gameObject.AddComponent<CanvasGroup>();

        seatsAlpha = seats.alpha;
        seatsRaycasts = seats.blocksRaycasts;
        seats.blocksRaycasts = false;
        FadeSeats(0f);
    }

    public void Uncover()
    {
        foreach (var canvas in covered)
        {
            if (canvas != null)
                canvas.enabled = true;
        }
        covered.Clear();

        if (seats == null)
            return;

        seats.blocksRaycasts = seatsRaycasts;
        FadeSeats(seatsAlpha);
        // Clearing seats lets the next Cover capture the strip again; until then, repeat Cover
        // calls leave the strip alone.
        seats = null;
    }

    private void FadeSeats(float alpha)
    {
        seatsFade?.Kill();

        if (!HostUiMotion.Enabled)
        {
            seats.alpha = alpha;
            return;
        }

        seatsFade = seats.DOFade(alpha, SeatsFadeSeconds).SetEase(Ease.OutQuad).SetUpdate(true).SetTarget(seats);
    }
}
