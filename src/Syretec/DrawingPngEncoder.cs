/*
 * Turns a drawing texture into PNG bytes or a base64 data URI by resampling it bilinearly into an
 * opaque square raster, with transparent areas composited over white; it can also make an
 * independent RGBA copy. EncodeToPng does the work, the Texture2D ToPngDataUri prepends the prefix
 * to its bytes, and the Sprite overload forwards the sprite's texture. Failures are logged as
 * warnings and come back as null.
 */
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Encodes a texture (or Sprite) for the LLM: PNG bytes and the base64 data URI form.
    /// Downscales to a square raster, 512px by default.
    /// </summary>
    public static class DrawingPngEncoder
    {
        public const int DefaultRasterSize = 512;
        public const string PngDataUriPrefix = "data:image/png;base64,";

        public static byte[] EncodeToPng(Texture2D source, int size = DefaultRasterSize)
        {
            // A null source or a size of zero or less gives null, not an empty image.
            if (source == null || size <= 0) return null;

            Texture2D resized = null;
            try
            {
                // Bilinear-sample the source into an opaque white square. The source can be non-square
                // and carry transparency; transparent areas are composited over white.
                var sourcePixels = source.GetPixels();
                var sourceWidth = source.width;
                var sourceHeight = source.height;
                var output = new Color[size * size];
                for (var y = 0; y < size; y++)
                {
                    // Pixel-centre mapping. With a 1024px-high source and size 512, y = 0 gives
                    // (0.5 / 512) * 1024 - 0.5 = 0.5, halfway between source rows 0 and 1. A
                    // non-square source is stretched to fill the square.
                    var sv = ((y + 0.5f) / size) * sourceHeight - 0.5f;
                    for (var x = 0; x < size; x++)
                    {
                        var su = ((x + 0.5f) / size) * sourceWidth - 0.5f;
                        var sample = SampleBilinear(sourcePixels, sourceWidth, sourceHeight, su, sv);
                        var alpha = sample.a;
                        // Colour is weighted by alpha and white fills the rest. Alpha 0 gives pure
                        // white, and a red texel at alpha 0.5 becomes (1, 0.5, 0.5). Output alpha
                        // is always 1.
                        output[y * size + x] = new Color(sample.r * alpha + (1f - alpha),
                            sample.g * alpha + (1f - alpha), sample.b * alpha + (1f - alpha), 1f);
                    }
                }

                // RGB24 stores no alpha, which matches the opaque output.
                resized = new Texture2D(size, size, TextureFormat.RGB24, false);
                resized.SetPixels(output);
                resized.Apply();
                return resized.EncodeToPNG();
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning($"[{nameof(DrawingPngEncoder)}] Encode failed: {exception.Message}");
                return null;
            }
            finally
            {
                // EncodeToPNG has already produced its own byte array, so the temporary texture is
                // destroyed on every path, including failures.
                if (resized != null) SyretecObjectUtil.DestroySafely(resized);
            }
        }

        /// <summary>
        /// Copies the drawing with its alpha channel. Destroying the copy does not touch the live drawing.
        /// </summary>
        public static Texture2D CopyWithAlpha(Texture2D source)
        {
            if (source == null) return null;
            try
            {
                // The caller owns the returned copy and must destroy it.
                var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                copy.SetPixels(source.GetPixels());
                copy.Apply();
                return copy;
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning($"[{nameof(DrawingPngEncoder)}] Alpha copy failed: {exception.Message}");
                return null;
            }
        }

        private static Color SampleBilinear(Color[] pixels, int width, int height, float u, float v)
        {
            // Out-of-range coordinates clamp. u = -0.25 floors to -1 and clamps to x0 = 0, and tx
            // clamps to 0, so the edge texel is used unblended. x1 and y1 repeat the last texel at
            // the far edge.
            var x0 = Mathf.Clamp(Mathf.FloorToInt(u), 0, width - 1);
            var y0 = Mathf.Clamp(Mathf.FloorToInt(v), 0, height - 1);
            var x1 = Mathf.Min(x0 + 1, width - 1);
            var y1 = Mathf.Min(y0 + 1, height - 1);
            var tx = Mathf.Clamp01(u - x0);
            var ty = Mathf.Clamp01(v - y0);

            var bottom = Color.Lerp(pixels[y0 * width + x0], pixels[y0 * width + x1], tx);
            var top = Color.Lerp(pixels[y1 * width + x0], pixels[y1 * width + x1], tx);
            return Color.Lerp(bottom, top, ty);
        }

        public static string ToPngDataUri(Texture2D source, int size = DefaultRasterSize)
        {
            var bytes = EncodeToPng(source, size);
            return bytes == null ? null : PngDataUriPrefix + System.Convert.ToBase64String(bytes);
        }

        public static string ToPngDataUri(Sprite sprite, int size = DefaultRasterSize)
        {
            // Samples the sprite's whole texture, not only its rect.
            return sprite == null ? null : ToPngDataUri(sprite.texture, size);
        }
    }
}
