using UnityEngine;

namespace Syretec
{
    /// <summary>Reads the alpha channel of a sprite's backing texture for hit-testing.
    ///
    /// The pixels are read through the GPU: the texture is blitted into a temporary
    /// RenderTexture shaped like the requested rect and read back from there.</summary>
    public static class TextureAlphaReadback
    {
        /// <summary>Row-major (y=0 first) alpha bytes of <paramref name="uvRect"/> at
        /// <paramref name="width"/> x <paramref name="height"/>, or null when readback is
        /// impossible - no texture, no graphics device, or a read-back failure.</summary>
        public static byte[] Read(Texture texture, Rect uvRect, int width, int height)
        {
            if (texture == null || width <= 0 || height <= 0 ||
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                // A null graphics device has no pixel data to read.
                return null;
            }

            // The active target is saved so the finally block can restore it for other rendering.
            var previousActive = RenderTexture.active;
            var target = RenderTexture.GetTemporary(width, height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            var local = new Texture2D(width, height, TextureFormat.RGBA32, false, true);
            try
            {
                // Scale and offset map the sub-rect in UV space to the whole target.
                Graphics.Blit(texture, target, uvRect.size, uvRect.position);
                RenderTexture.active = target;
                // ReadPixels reads from the active RenderTexture, so the target must be active
                // first.
                local.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                local.Apply(false);

                var pixels = local.GetPixels32();
                var alpha = new byte[pixels.Length];
                for (var i = 0; i < pixels.Length; i++)
                {
                    // GetPixels32 is row-major from the bottom row, which gives the y=0-first
                    // layout.
                    alpha[i] = pixels[i].a;
                }

                return alpha;
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning($"[{nameof(TextureAlphaReadback)}] could not read '{texture.name}': {exception.Message}");
                return null;
            }
            finally
            {
                RenderTexture.active = previousActive;
                RenderTexture.ReleaseTemporary(target);
                // DestroyImmediate is used outside play mode, where Destroy is not allowed.
                if (Application.isPlaying)
                {
                    Object.Destroy(local);
                }
                else
                {
                    Object.DestroyImmediate(local);
                }
            }
        }
    }
}
