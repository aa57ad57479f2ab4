using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>
    /// The poster's close-up: a fullscreen overlay with a dimmed backdrop, out of which
    /// the poster zooms from its place on the board. Built in code (Create), without a prefab.
    /// </summary>
    public sealed class WantedPosterCloseUpMenu : MenuPanelController
    {
        /// <summary>Sorting order of the close-up's canvas, above the rest of the interface.</summary>
        public const int CanvasSortingOrder = 45;
        /// <summary>The poster's height fills the canvas height times this.</summary>
        public const float ScreenHeightShare = 0.8f;
        public const float FadeSeconds = 0.15f;
        private const float ZoomSeconds = 0.3f;

        private RawImage poster;
        private Button closeButton;
        private PosterImageBinding<Texture2D> binding;
        private Rect openedFrom;
        private Sequence zoom;

        /// <summary>The backer whose close-up is up, or null when hidden.</summary>
        public string Backer { get; private set; }

        /// <summary>The dim backdrop, which closes the close-up.</summary>
        public Button CloseButton { get { return closeButton; } }
        /// <summary>The poster image itself.</summary>
        public RawImage Poster { get { return poster; } }

        public static WantedPosterCloseUpMenu Create(Transform parent, IAddressableLoader<Texture2D> loader)
        {
            GameObject root = new GameObject("Wanted Poster Close-Up", typeof(RectTransform));
            // The root stays inactive while its components are added and their fields assigned, so
            // Awake and OnEnable run only once everything is wired.
            root.SetActive(false);
            Stretch((RectTransform)root.transform, parent);
            // As the last sibling, the overlay draws after the other children of the parent.
            root.transform.SetAsLastSibling();

            GameObject canvasHost = new GameObject("Canvas", typeof(RectTransform));
            Stretch((RectTransform)canvasHost.transform, root.transform);
            Canvas canvas = canvasHost.AddComponent<Canvas>();
            canvasHost.AddComponent<GraphicRaycaster>();
            CanvasGroup group = canvasHost.AddComponent<CanvasGroup>();

            GameObject background = new GameObject("Backdrop", typeof(RectTransform));
            Stretch((RectTransform)background.transform, canvasHost.transform);
            background.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.65f);
            Button closeButton = background.AddComponent<Button>();
            // The backdrop is a click-anywhere close target, with no tint transition and no
            // navigation.
            closeButton.transition = Selectable.Transition.None;
            closeButton.navigation = new Navigation { mode = Navigation.Mode.None };

            GameObject posterObject = new GameObject("Poster", typeof(RectTransform));
            RectTransform posterRect = (RectTransform)posterObject.transform;
            posterRect.SetParent(canvasHost.transform, false);
            // Centre-anchored: the poster is placed and zoomed around the canvas centre.
            posterRect.pivot = posterRect.anchorMin = posterRect.anchorMax = new Vector2(0.5f, 0.5f);
            RawImage poster = posterObject.AddComponent<RawImage>();
            // The poster does not take raycasts, so clicks on it reach the backdrop and close the
            // close-up too.
            poster.raycastTarget = false;
            // The poster stays hidden until a texture arrives in Display.
            poster.enabled = false;

            WantedPosterCloseUpMenu menu = root.AddComponent<WantedPosterCloseUpMenu>();
            menu.canvas = canvas;
            menu.canvasGroup = group;
            menu.poster = poster;
            menu.closeButton = closeButton;
            menu.binding = new PosterImageBinding<Texture2D>(loader.StartLoad, menu.Display,
                exception =>
                {
                    // Close rather than leave a dimmed screen with no poster.
                    Debug.LogWarning("[WantedPosterCloseUpMenu] Could not load the close-up of '" +
                        menu.Backer + "': " + exception.Message, menu);
                    menu.HideMenu(0f, 0f);
                });
            root.SetActive(true);
            return menu;
        }

        /// <summary>
        /// Open over <paramref name="backer"/>'s poster, zooming out of
        /// <paramref name="fromScreenRect"/> (screen coordinates).
        /// </summary>
        public void Show(string backer, Rect fromScreenRect)
        {
            Backer = backer;
            openedFrom = fromScreenRect;
            ShowMenu(0f, FadeSeconds);
            binding.ShowAsync(Address.TavernPosters.CloseUp(backer));
        }

        /// <summary>Sorts the close-up above the rest of the interface.</summary>
        public override void ShowMenu(float delayToFadeIn, float fadeInTime)
        {
            base.ShowMenu(delayToFadeIn, fadeInTime);
            canvas.overrideSorting = true;
            canvas.sortingOrder = CanvasSortingOrder;
        }

        public override void HideMenu(float fadeOutTime, float delayToFadeOut = 0f,
            bool forceHidingEvenIfShowingMenuFalse = false)
        {
            bool wasShowing = showingMenu;
            base.HideMenu(fadeOutTime, delayToFadeOut, forceHidingEvenIfShowingMenuFalse);
            // Cleanup runs only on a real hide. A redundant hide would otherwise cancel the zoom
            // and clear the Backer of a menu that is already closed.
            if (!wasShowing && !forceHidingEvenIfShowingMenuFalse) return;
            zoom?.Kill();
            Backer = null;
            // Release the loaded poster after the fade, unless the menu was opened again meanwhile.
            float finish = delayToFadeOut + fadeOutTime;
            // With no fade, the poster is released at once. Otherwise the release waits until the
            // fade ends, runs in unscaled time, and dies with this object.
            if (finish <= 0f) binding?.Clear();
            else DOVirtual.DelayedCall(finish, () =>
            {
                if (!showingMenu) binding?.Clear();
            }).SetUpdate(true).SetLink(gameObject);
        }

        public override GameObject GetDefaultEventSystemSelectedGameObject()
        {
            return closeButton == null ? null : closeButton.gameObject;
        }

        private void Display(Texture2D image)
        {
            // A null image clears the poster even when the menu is closed; only a non-null late
            // arrival is discarded.
            if (image != null && !showingMenu)
            {
                // A poster that arrives after the menu closed is dropped.
                binding.Clear();
                return;
            }
            zoom?.Kill();
            poster.texture = image;
            poster.enabled = image != null;
            if (image == null) return;

            RectTransform canvasRect = (RectTransform)canvas.transform;
            RectTransform posterRect = poster.rectTransform;
            // Size the poster so its height is a share of the canvas height.
            float longSide = canvasRect.rect.height * ScreenHeightShare;
            posterRect.sizeDelta = new Vector2(
                longSide * image.width / image.height, longSide);
            posterRect.anchoredPosition = Vector2.zero;
            posterRect.localScale = Vector3.one;
            // Convert the source rect into canvas-local coordinates.
            Camera cameraForConversion = canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : canvas.rootCanvas.worldCamera;
            // With no usable source rect, the poster appears centred at full size, without a zoom.
            if (openedFrom.height <= 0f ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect,
                    openedFrom.min, cameraForConversion, out Vector2 from) ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect,
                    openedFrom.max, cameraForConversion, out Vector2 to)) return;
            // The start position is the centre of the source rect relative to the canvas centre,
            // which matches the centre anchor.
            posterRect.anchoredPosition = (from + to) / 2f - canvasRect.rect.center;
            posterRect.localScale = Vector3.one *
                Mathf.Clamp((to.y - from.y) / longSide, 0.05f, 1f);
            zoom = DOTween.Sequence().SetUpdate(true).SetLink(gameObject)
                .Append(posterRect.DOAnchorPos(Vector2.zero, ZoomSeconds).SetEase(Ease.OutCubic))
                .Join(posterRect.DOScale(1f, ZoomSeconds).SetEase(Ease.OutBack, 1.2f));
        }

        private void OnDestroy()
        {
            zoom?.Kill();
            binding?.Clear();   // release any still-loading close-up
        }

        private static void Stretch(RectTransform rect, Transform parent)
        {
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
    }
}
