using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Syretec.GameOver
{
    /// <summary>
    /// The winner's illustration copied into a mipmapped render texture at
    /// about its on-screen size: sampling the source sheet at a card-sized
    /// aperture leaves the GPU mip too coarse at 4K.
    /// </summary>
    /// <remarks>
    /// Without a graphics device nothing can be blitted, so the image then
    /// draws the sprite's part of the source sheet directly.
    /// </remarks>
    [RequireComponent(typeof(RawImage), typeof(AspectRatioFitter))]
    public sealed class WinnerPortrait : MonoBehaviour
    {
        /// <summary>The copy's longer side: about four times the medallion's face at 1080p, so 4K draws from a full mip.</summary>
        [Tooltip("The copy's longer side: about four times the medallion's face at 1080p, so 4K draws from a full mip.")]
        [SerializeField, Min(16)] private int size = 512;
        private RenderTexture copy;
        private Sprite shown;
        private Rect? shownWindow;

        /// <param name="portrait">The portrait to hold; null hides the image.</param>
        /// <param name="window">The normalised part of the sprite to hold (a crop can widen or narrow it); null takes the whole sprite.</param>
        public void Show(Sprite portrait, Rect? window = null)
        {
            var image = GetComponent<RawImage>();
            // Showing the same sprite and window again keeps the existing copy and skips the blit.
            if (portrait != null && copy != null && portrait == shown && window == shownWindow)
            {
                return;
            }
            // The old copy is freed before each new one, so at most one render texture is alive at
            // a time.
            Release();
            image.enabled = portrait != null;
            if (portrait == null)
            {
                return;
            }
            shown = portrait;
            shownWindow = window;
            // The sprite's rectangle on its sheet, narrowed to the window.
            var source = portrait.texture;
            var atlas = portrait.textureRect;
            if (window is { } cut)
            {
                // The window is normalised to the sprite, so it is scaled by the sprite's own
                // pixel rectangle.
                atlas = new Rect(atlas.x + cut.x * atlas.width, atlas.y + cut.y * atlas.height,
                    cut.width * atlas.width, cut.height * atlas.height);
            }
            var share = new Rect(atlas.x / source.width, atlas.y / source.height,
                atlas.width / source.width, atlas.height / source.height);
            // The frame's own aspect fits the image, so the copy's
            // proportions match what the sheet draws.
            GetComponent<AspectRatioFitter>().aspectRatio = atlas.width / Mathf.Max(1f, atlas.height);
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                image.texture = source;
                image.uvRect = share;
                return;
            }
            // The copy keeps the window's aspect with its longer side at the
            // configured size.
            var width = atlas.width / Mathf.Max(1f, atlas.height);
            // A 2:1 window at size 512 gives a 512 × 256 copy; a 1:2 window gives 256 × 512.
            var copyWidth = width >= 1f ? size : Mathf.Max(1, Mathf.RoundToInt(size * width));
            var copyHeight = width >= 1f ? Mathf.Max(1, Mathf.RoundToInt(size / width)) : size;
            copy = new RenderTexture(copyWidth, copyHeight, 0, RenderTextureFormat.ARGB32)
            {
                name = "WinnerPortrait",
                useMipMap = true,
                autoGenerateMips = true,
            };
            copy.filterMode = FilterMode.Trilinear;
            copy.wrapMode = TextureWrapMode.Clamp;
            // Scale and offset pick out just the sprite's share of the sheet, stretched across the
            // whole copy.
            Graphics.Blit(source, copy, share.size, share.position);
            image.texture = copy;
            // The copy already holds only the window, so the full uv range is drawn.
            image.uvRect = new Rect(0f, 0f, 1f, 1f);
        }

        private void OnDestroy()
        {
            Release();
        }

        private void Release()
        {
            shown = null;
            shownWindow = null;
            if (copy == null)
            {
                return;
            }
            copy.Release();
            // Release frees the GPU memory; Destroy removes the texture object itself.
            Destroy(copy);
            copy = null;
        }
    }
}
