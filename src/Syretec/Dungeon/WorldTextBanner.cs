/*
 * Shows a text panel in the world, either spawned free at a position or attached above a character
 * through GridOverheadBannerStack. Both spawn paths load the prefab, configure the instance, start
 * it at zero alpha and fade it in. Fades run on the CanvasGroup, while slides and sways are
 * DOTween moves targeted at the GameObject. Those two targets are what OnDestroy and the dismiss
 * path kill. Disabling the banner in play mode destroys it, so it does not survive being hidden.
 * Dismiss and DismissSlidingDown are the normal ways to remove it.
 */
using System.Collections;
using System.Threading.Tasks;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Generic in-world UI text banner.
    /// </summary>
    public class WorldTextBanner : MonoBehaviour, IWorldTextBanner
    {
        /// <summary>
        /// Chooses how ApplyOrientation rotates the banner; only BillboardCameraFacing is also
        /// reapplied every frame in LateUpdate, and None leaves rotation to whatever the banner is
        /// parented under.
        /// </summary>
        public enum PanelOrientation
        {
            Vertical,
            FlatHorizontal,
            BillboardCameraFacing,
            None
        }

        public const string PrefabAddress = "Assets/MelsaVik/Addressable Groups/GridPrefabs/WorldTextBanner.prefab";

        /// <summary>
        /// Local scale applied to the root <see cref="RectTransform"/> so UI units map to world units.
        /// </summary>
        private const float WorldSpaceCanvasScale = 0.01f;

        /// <summary>UI units per grid cell used when sizing the root rect.</summary>
        private const float UnitsPerCell = 100f;

        private const float DefaultWidthCells = 6f;
        private const float DefaultHeightCells = 1.6f;
        private const float DefaultFadeDuration = 0.35f;
        /// <summary>
        /// Alpha that FadeIn fades to; SpawnAsync replaces it with its argument clamped to 0..1, so
        /// a banner can stay partly see-through.
        /// </summary>
        private float maxCanvasGroupAlpha = 1f;

        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private TMP_Text bodyText;
        [SerializeField] private RectTransform rootRect;
        [SerializeField] private WorldSpaceItemIconCallout itemIconCallout;
        [SerializeField] private Image backgroundImage;
        private Camera billboardCamera;

        [SerializeField] private PanelOrientation panelOrientation;
        /// <summary>
        /// Left offsets of the text rect with the icon shown and hidden, captured once in Awake
        /// from the prefab layout.
        /// </summary>
        private float iconVisibleLeftInset;
        private float iconHiddenLeftInset;
        private WorldSpacePortraitStrip portraitStrip;
        private bool alwaysOnTop;

        /// <summary>
        /// Must run before the first HideLeadingIcon, because that call overwrites offsetMin.x,
        /// which is the value captured as the icon-visible inset.
        /// </summary>
        private void Awake()
        {
            if (bodyText != null)
            {
                var textRect = (RectTransform)bodyText.transform;
                iconVisibleLeftInset = textRect.offsetMin.x;
                // Mirrors the right offset so hidden-icon text sits symmetrically; for example
                // offsetMin.x 60 and offsetMax.x -10 give a visible inset of 60 and a hidden inset
                // of 10.
                iconHiddenLeftInset = -textRect.offsetMax.x;
            }

            HideLeadingIcon();
        }

        public static async Task<WorldTextBanner> SpawnAsync(
            Vector3 worldPosition,
            string text,
            PanelOrientation orientation = PanelOrientation.BillboardCameraFacing,
            float widthCells = DefaultWidthCells,
            float heightCells = DefaultHeightCells,
            bool richText = true,
            float maxCanvasGroupAlpha = 1f)
        {
            var go = await AddressablePrefabService.Instance.InstantiateAsync(PrefabAddress, null);
            if (go == null)
            {
                Debug.LogError("[WorldTextBanner] Failed to instantiate prefab.");
                return null;
            }

            go.transform.position = worldPosition;

            var banner = go.GetComponent<WorldTextBanner>();
            if (banner == null)
            {
                Debug.LogError("[WorldTextBanner] Prefab is missing WorldTextBanner component.");
                Destroy(go);
                return null;
            }

            // Adds a world-space Canvas only if the prefab lacks one, so the rect sizing in
            // ConfigureSize maps to world units.
            if (go.GetComponent<Canvas>() == null)
            {
                var wsCanvas = go.AddComponent<Canvas>();
                wsCanvas.renderMode = RenderMode.WorldSpace;
            }

            banner.panelOrientation = orientation;
            // For example, 1.5 becomes 1 and -0.2 becomes 0; FadeIn later uses this value as its
            // target.
            banner.maxCanvasGroupAlpha = Mathf.Clamp01(maxCanvasGroupAlpha);
            banner.ConfigureSize(widthCells, heightCells);
            banner.SetText(text, richText, true);
            // Orientation is set before this call so the switch sees the requested mode.
            banner.ApplyOrientation();
            // Starts hidden so the coroutine below can fade it up to maxCanvasGroupAlpha.
            banner.canvasGroup.alpha = 0f;
            banner.StartCoroutine(banner.FadeIn(DefaultFadeDuration));
            return banner;
        }

        public static async Task<WorldTextBanner> SpawnInPanelAsync(
            GridCharacterVisual target,
            string text,
            bool animateText = false,
            bool richText = false)
        {
            var go = await AddressablePrefabService.Instance.InstantiateAsync(PrefabAddress, null);
            if (go == null)
            {
                Debug.LogError("[WorldTextBanner] Failed to instantiate prefab.");
                return null;
            }

            var banner = go.GetComponent<WorldTextBanner>();
            if (banner == null)
            {
                Debug.LogError("[WorldTextBanner] Prefab is missing WorldTextBanner component.");
                Destroy(go);
                return null;
            }

            // If the stack refuses the banner, the instance is destroyed and the caller gets null.
            if (!GridOverheadBannerStack.TryAttach(target, go))
            {
                Destroy(go);
                return null;
            }

            // A banner attached under an inactive parent cannot run the fade coroutine, so it is
            // discarded instead of being returned.
            if (!go.activeInHierarchy)
            {
                Destroy(go);
                return null;
            }

            // The stack owns placement here, so no rotation is applied and no size is configured;
            // the prefab's own size stays.
            banner.panelOrientation = PanelOrientation.None;
            banner.SetText(text, richText, animateText);
            banner.canvasGroup.alpha = 0f;
            banner.StartCoroutine(banner.FadeIn(DefaultFadeDuration));
            return banner;
        }

        private void LateUpdate()
        {
            if (panelOrientation == PanelOrientation.BillboardCameraFacing)
            {
                ApplyBillboardRotation();
            }
        }

        /// <summary>
        /// In play mode, any deactivation destroys the banner. Edit mode is excluded so the prefab
        /// asset is left intact.
        /// </summary>
        private void OnDisable()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Stops slide, sway and dismiss tweens, which are targeted at the GameObject, and
            // fades, which target the CanvasGroup, so none of them touch destroyed objects.
            DOTween.Kill(gameObject);
            if (canvasGroup != null)
            {
                DOTween.Kill(canvasGroup);
            }
        }

        public void ApplyOrientation()
        {
            switch (panelOrientation)
            {
                case PanelOrientation.Vertical:
                    transform.rotation = Quaternion.identity;
                    break;
                case PanelOrientation.FlatHorizontal:
                    // A 90 degree X rotation turns the forward axis straight down, so the panel
                    // lies flat and reads from above.
                    transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                    break;
                case PanelOrientation.BillboardCameraFacing:
                    ApplyBillboardRotation();
                    break;
            }
        }

        public void SetText(string text, bool richText = true, bool animate = true)
        {
            if (bodyText == null)
            {
                return;
            }

            // With animate false, every other behaviour on the text object is disabled before
            // assignment, so nothing re-reveals text that the caller already paces.
            if (!animate)
            {
                DisableTextAnimators();
            }

            bodyText.richText = richText;
            // A null string clears the text rather than leaving stale content.
            bodyText.text = text ?? string.Empty;
        }

        /// <summary>Shows a leading icon and shifts text right to keep banner size unchanged.</summary>
        public void ShowLeadingIcon(Sprite icon, string itemId = null)
        {
            if (itemIconCallout == null)
            {
                return;
            }

            itemIconCallout.gameObject.SetActive(true);
            // The text moves to the inset measured with the icon in place, so the banner keeps its
            // size and the text no longer overlaps the icon.
            SetBodyTextLeftInset(iconVisibleLeftInset);
            itemIconCallout.Show(icon, itemId);
        }

        public void HideLeadingIcon()
        {
            if (itemIconCallout == null)
            {
                return;
            }

            itemIconCallout.gameObject.SetActive(false);
            // The text expands left into the space the icon occupied.
            SetBodyTextLeftInset(iconHiddenLeftInset);
        }

        public void SetAlwaysOnTop()
        {
            alwaysOnTop = true;
            // The flag is kept so SetPortraits can reapply the override to portrait graphics
            // created later.
            WorldUIAlwaysOnTop.Apply(gameObject);
        }

        public void SetBackgroundColorAlpha(float alpha)
        {
            if (backgroundImage == null)
            {
                return;
            }

            var color = backgroundImage.color;
            // Only alpha changes; the RGB values set on the image are kept.
            color.a = Mathf.Clamp01(alpha);
            backgroundImage.color = color;
        }

        /// <summary>Plays an upward local slide-in using DOTween ease (no AnimationClip).</summary>
        public void PlaySlideInFromBelow(
            float distanceBelow,
            float duration,
            Ease ease,
            TweenCallback onComplete = null)
        {
            // Outside play mode there is no tween, so the callback fires at once and callers are
            // not left waiting.
            if (!Application.isPlaying)
            {
                onComplete?.Invoke();
                return;
            }

            DOTween.Kill(transform);
            // The current local position is treated as the resting place. For example, with a
            // distance of 0.5 and y at 2, the banner jumps to 1.5 and tweens back to 2.
            var visibleLocalPos = transform.localPosition;
            transform.localPosition = visibleLocalPos + Vector3.down * distanceBelow;

            var tween = transform
                .DOLocalMove(visibleLocalPos, duration)
                .SetEase(ease)
                .SetTarget(gameObject);
            if (onComplete != null)
            {
                tween.OnComplete(onComplete);
            }
        }

        /// <summary>Loops an endless vertical up-and-down motion.</summary>
        public void StartVerticalSway(float amplitude, float duration)
        {
            if (!Application.isPlaying)
            {
                return;
            }

            DOTween.Kill(transform);
            // Sway oscillates between this y and y plus amplitude; for example, amplitude 0.1 with
            // duration 1 rises 0.1 over one second and then returns, forever.
            var restingLocalY = transform.localPosition.y;
            transform
                .DOLocalMoveY(restingLocalY + amplitude, duration)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetTarget(gameObject);
        }

        public void SetPortraits(
            System.Collections.Generic.IReadOnlyList<Sprite> portraits,
            float portraitSizeUi,
            float verticalOffsetUi = 0f,
            System.Collections.Generic.ICollection<int> bounceIndices = null)
        {
            if (portraits == null || portraits.Count <= 0)
            {
                ClearPortraits();
                return;
            }

            // The strip is created lazily on first use and reused afterwards, so portraitSizeUi
            // and verticalOffsetUi only take effect on this first call.
            if (portraitStrip == null)
            {
                // The strip is parented to rootRect when assigned, otherwise to the banner's own
                // transform.
                var panelRoot = rootRect != null ? rootRect : (RectTransform)transform;
                portraitStrip =
                    WorldSpacePortraitStrip.Create(panelRoot, portraitSizeUi, 4f, verticalOffsetUi);
            }

            portraitStrip.gameObject.SetActive(true);
            portraitStrip.SetPortraits(portraits, bounceIndices);
            // The new portrait graphics still draw with their default materials, so the
            // always-on-top override is applied again.
            if (alwaysOnTop)
            {
                WorldUIAlwaysOnTop.Apply(gameObject);
            }
        }

        /// <summary>
        /// The strip is kept and only hidden, so a later SetPortraits can reuse it.
        /// </summary>
        public void ClearPortraits()
        {
            if (portraitStrip != null)
            {
                portraitStrip.Clear();
                portraitStrip.gameObject.SetActive(false);
            }
        }

        private void SetBodyTextLeftInset(float inset)
        {
            if (bodyText == null)
            {
                return;
            }

            var textRect = (RectTransform)bodyText.transform;
            textRect.offsetMin = new Vector2(inset, textRect.offsetMin.y);
        }

        /// <summary>
        /// Paginated dialogue owns character reveal timing. Disable effects such as Typewriter that would
        /// otherwise animate the next <see cref="TMP_Text.text"/> assignment a second time.
        /// </summary>
        private void DisableTextAnimators()
        {
            foreach (var behaviour in bodyText.GetComponents<MonoBehaviour>())
            {
                if (behaviour != bodyText)
                {
                    behaviour.enabled = false;
                }
            }

            bodyText.renderMode = TextRenderFlags.DontRender | TextRenderFlags.Render;
        }

        public IEnumerator FadeIn(float duration = 0.35f)
        {
            // Fades to maxCanvasGroupAlpha rather than to 1.
            yield return RunFade(maxCanvasGroupAlpha, duration);
        }

        public IEnumerator FadeOut(float duration = 0.35f)
        {
            yield return RunFade(0f, duration);
        }

        public void Dismiss()
        {
            // Unity's overloaded null check catches a banner that was already destroyed but is
            // still referenced.
            if (this == null)
            {
                return;
            }

            // An inactive object cannot start a coroutine, so the banner is destroyed at once
            // without a fade.
            if (!gameObject.activeInHierarchy)
            {
                Destroy(gameObject);
                return;
            }

            StartCoroutine(DismissCoroutine());
        }

        public void DismissSlidingDown(float distanceBelow, float duration, Ease ease)
        {
            if (this == null)
            {
                return;
            }

            if (!gameObject.activeInHierarchy)
            {
                Destroy(gameObject);
                return;
            }

            StartCoroutine(DismissSlidingDownCoroutine(distanceBelow, duration, ease));
        }

        private IEnumerator DismissCoroutine()
        {
            // Destruction waits for the fade to finish.
            yield return FadeOut(DefaultFadeDuration);
            Destroy(gameObject);
        }

        private IEnumerator DismissSlidingDownCoroutine(float distanceBelow, float duration, Ease ease)
        {
            // Clears running slide, sway and fade tweens so they do not fight the exit motion.
            DOTween.Kill(transform);
            DOTween.Kill(gameObject);
            if (canvasGroup != null)
            {
                DOTween.Kill(canvasGroup);
            }

            if (!Application.isPlaying)
            {
                Destroy(gameObject);
                yield break;
            }

            var visibleLocalPos = transform.localPosition;
            var hiddenLocalPos = visibleLocalPos + Vector3.down * distanceBelow;

            var slideTween = transform
                .DOLocalMove(hiddenLocalPos, duration)
                .SetEase(ease)
                .SetTarget(gameObject);
            if (canvasGroup != null)
            {
                // The fade runs alongside the slide for the same duration and is targeted at the
                // GameObject, so OnDestroy also kills it.
                canvasGroup.DOFade(0f, duration).SetTarget(gameObject);
            }

            // Only the slide is awaited. If it did not start, the banner is destroyed at once.
            if (slideTween != null && slideTween.IsActive())
            {
                yield return slideTween.WaitForCompletion();
            }

            Destroy(gameObject);
        }

        private IEnumerator RunFade(float targetAlpha, float duration)
        {
            if (canvasGroup == null)
            {
                yield break;
            }

            // In edit mode the alpha is set at once without a tween.
            if (!Application.isPlaying)
            {
                canvasGroup.alpha = targetAlpha;
                yield break;
            }

            // The tween targets the CanvasGroup, which is what OnDestroy and DismissSlidingDown
            // kill.
            var tween = canvasGroup.DOFade(targetAlpha, duration);
            if (tween != null && tween.IsActive())
            {
                yield return tween.WaitForCompletion();
            }
            else
            {
                // If no tween is running, the alpha is snapped so the fade still ends at its
                // target.
                canvasGroup.alpha = targetAlpha;
            }
        }

        private void ApplyBillboardRotation()
        {
            // Camera.main is looked up only until a camera is found, then cached.
            if (billboardCamera == null)
            {
                billboardCamera = Camera.main;
            }

            if (billboardCamera == null)
            {
                return;
            }

            var camPosition = billboardCamera.transform.position;
            var toCamera = transform.position - camPosition;
            // When the banner is within 0.01 units of the camera, there is no usable direction to
            // face, so the rotation is left as it is.
            if (toCamera.sqrMagnitude < 0.0001f)
            {
                return;
            }

            // Points forward away from the camera, the direction a world-space canvas is read
            // along, and keeps the camera's up so text stays upright.
            transform.rotation = Quaternion.LookRotation(toCamera, billboardCamera.transform.up);
        }

        public void SetSize(float widthCells, float heightCells)
        {
            ConfigureSize(widthCells, heightCells);
        }

        private void ConfigureSize(float widthCells, float heightCells)
        {
            // Each size is floored at 0.01 cells. For example, 6 by 1.6 cells give a 600 by 160
            // rect, which the 0.01 scale turns into 6 by 1.6 world units.
            var sizeDeltaWidth = Mathf.Max(widthCells, WorldSpaceCanvasScale) * UnitsPerCell;
            var sizeDeltaHeight = Mathf.Max(heightCells, WorldSpaceCanvasScale) * UnitsPerCell;
            rootRect.sizeDelta = new Vector2(sizeDeltaWidth, sizeDeltaHeight);
            rootRect.localScale = Vector3.one * WorldSpaceCanvasScale;
        }
    }
}
