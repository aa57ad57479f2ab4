/*
 * Shows and hides a UI canvas in one of two ways. Without an open motion it runs a DOTween fade on
 * the CanvasGroup; with one, it hands the entrance and exit to that motion and records the menu in
 * a static list of shown host menus. The showingMenu flag is shared by every path: ShowMenu and
 * HideMenu return early on it, and the deferred hide steps check it so a reopen during the exit
 * keeps the canvas. Tweens run on unscaled time and are linked to the game object.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;
using Syretec.HostUi;

public class MenuPanelController : MonoBehaviour {
    // The host menus shown with an open motion, in the order they opened; the
    // last one still showing is on top.
    private static readonly List<MenuPanelController> ShownHostMenus =
        new List<MenuPanelController>();

    public static MenuPanelController TopmostHostMenu {
        get {
            // Hidden or destroyed menus are never taken out in HideMenu, so they are pruned here
            // on each read.
            ShownHostMenus.RemoveAll((MenuPanelController menu) =>
                menu == null || !menu.showingMenu);
            if (ShownHostMenus.Count <= 0) return null;
            return ShownHostMenus[ShownHostMenus.Count - 1];
        }
    }

    public bool showingMenu;
    public Canvas canvas;
    public CanvasGroup canvasGroup;
    [SerializeField] private GameObject defaultEventSystemSelectedGameObject;
    [Tooltip("Optional: the host menus' entrance and exit. Unset, the menu fades as it always has.")]
    [SerializeField] private MenuOpenMotion openMotion;

    public bool hideMenuOnAwake = true;
    public bool disableCanvasGameObjectOnHideMenu = true;

    Tween fadeTween;

    public virtual void Awake() {
        if (hideMenuOnAwake) {
            // Forced to true so HideMenu skips its early return, and the zero times take the
            // instant path.
            showingMenu = true;
            HideMenu(0f, 0f);
        }
    }

    public virtual void Start() {

    }

    public virtual void Update() {

    }

    public virtual void ShowMenu(float delayToFadeIn, float fadeInTime) {
        // Returns only when all three hold; if the canvas was switched off elsewhere while
        // showingMenu stayed true, the show goes ahead.
        if (showingMenu && canvas.gameObject.activeSelf && canvas.enabled) {
            return;
        }
        showingMenu = true;
        canvas.gameObject.SetActive(true);
        canvas.enabled = true;
        fadeTween.Kill();
        if (openMotion != null) {
            // Removing before adding moves a reshown menu to the top instead of listing it twice.
            ShownHostMenus.Remove(this);
            ShownHostMenus.Add(this);
            openMotion.PlayOpen(delayToFadeIn);
            // No fade tween runs on this path, so the group is set to full alpha at once.
            canvasGroup.alpha = 1f;
            return;
        }
        fadeTween = DOTween.Sequence().SetUpdate(true).SetLink(gameObject).AppendInterval(delayToFadeIn).Append(canvasGroup.DOFade(1f, fadeInTime));
    }

    public virtual void HideMenu(float fadeOutTime, float delayToFadeOut = 0f, bool forceHidingEvenIfShowingMenuFalse = false) {
        if (!showingMenu && !forceHidingEvenIfShowingMenuFalse) {
            return;
        }
        showingMenu = false;
        fadeTween.Kill();
        // Both times must be near zero: HideMenu(0f) is instant, while HideMenu(0.2f) or a delay
        // of 0.1 fades.
        bool instant = delayToFadeOut <= 0.00001f && fadeOutTime <= 0.000001f;
        if (openMotion != null && !instant) {
            // The exit plays in full; the canvas goes only if the menu was not
            // reopened in the meantime.
            openMotion.PlayClose(canvasGroup, () => {
                if (showingMenu) return;
                canvas.enabled = false;
                // With the disable flag set this turns the object off; otherwise it keeps its
                // current active state.
                canvas.gameObject.SetActive(!disableCanvasGameObjectOnHideMenu && canvas.gameObject.activeSelf);
            });
            return;
        }
        if (openMotion != null) {
            // The instant hide below snaps the canvas, so the motion is ended first.
            openMotion.Complete();
        }
        if (instant) {
            canvasGroup.alpha = 0f;
            canvas.enabled = false;
            canvas.gameObject.SetActive(!disableCanvasGameObjectOnHideMenu && canvas.gameObject.activeSelf);
        }
        else {
            // The canvas is disabled only after the fade reaches zero, then the object is turned
            // off if the flag asks for it.
            fadeTween = DOTween.Sequence().SetUpdate(true).SetLink(gameObject).AppendInterval(delayToFadeOut).Append(canvasGroup.DOFade(0f, fadeOutTime)).AppendCallback(() => {
                canvas.enabled = false;
            }).AppendCallback(() => {
                canvas.gameObject.SetActive(!disableCanvasGameObjectOnHideMenu && canvas.gameObject.activeSelf);
            });
        }
    }

    public virtual void ToggleMenu(float showMenuDelayToFadeIn, float showMenuFadeInTime, float showMenuFadeOutTime) {
        if (showingMenu) {
            // The hide has no delay.
            HideMenu(showMenuFadeOutTime);
        }
        else {
            ShowMenu(showMenuDelayToFadeIn, showMenuFadeInTime);
        }
    }

    public virtual GameObject GetDefaultEventSystemSelectedGameObject() {
        return defaultEventSystemSelectedGameObject;
    }

    // The host UI reopened: the button that last held the cursor, unless it was
    // removed, hidden or locked since (then the default one).
    public GameObject GetRestoreSelection() {
        HostFocusCursor cursor = canvas != null ? HostFocusCursor.OwnerOf(canvas.transform) : null;
        GameObject last = cursor != null ? cursor.LastSelection : null;
        if (last != null && last.activeInHierarchy) {
            Selectable selectable;
            // A last selection without a Selectable counts as usable; one with a Selectable must
            // still be interactable.
            if (!last.TryGetComponent(out selectable) || selectable.IsInteractable()) return last;
        }
        return GetDefaultEventSystemSelectedGameObject();
    }
}
