// Stand-in for the Unity engine: ImageConversion (PNG/JPG encode and decode), handed on to StbImageSharp / StbImageWriteSharp.
using System;
using System.IO;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        /// <summary>Decodes PNG/JPG bytes into the texture, resizing it; false (texture unchanged) if the bytes are no image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            // On bytes that are no image, Unity swaps the texture for a small error image. This
            // stub leaves the texture untouched.
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult image;
            try
            {
                image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Data == null) return false;
            int w = image.Width, h = image.Height;
            var pixels = new Color[w * h];
            // Image rows run top to bottom; texture rows run bottom to top.
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++)
                {
                    int i = src + x * 4;
                    pixels[y * w + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            tex.ReplacePixels(w, h, pixels);
            if (markNonReadable) tex.MarkNonReadable();
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            bool alpha = tex.format != TextureFormat.RGB24 && tex.format != TextureFormat.RGB565;
            return Encode(tex.GetPixels32(), tex.width, tex.height, alpha, jpgQuality: -1);
        }

        public static byte[] EncodeToJPG(this Texture2D tex) => EncodeToJPG(tex, 75);

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            return Encode(tex.GetPixels32(), tex.width, tex.height, false, Mathf.Clamp(quality, 1, 100));
        }

        /// <summary>Encodes a raw pixel array (Color32 / byte RGBA rows, bottom row first) as PNG.</summary>
        public static byte[] EncodeArrayToPNG(Array array, UnityEngine.Experimental.Rendering.GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            // The format argument is ignored. Byte arrays are always read as four 8-bit RGBA
            // channels, unlike Unity, which reads them in the given format.
            int w = (int)width, h = (int)height;
            var pixels = new Color32[w * h];
            if (array is Color32[] c32)
                Array.Copy(c32, pixels, Math.Min(c32.Length, pixels.Length));
            else if (array is byte[] bytes)
            {
                int stride = rowBytes > 0 ? (int)rowBytes : w * 4;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int i = y * stride + x * 4;
                        if (i + 3 < bytes.Length) pixels[y * w + x] = new Color32(bytes[i], bytes[i + 1], bytes[i + 2], bytes[i + 3]);
                    }
            }
            else if (array is Color[] cf)
                for (int i = 0; i < pixels.Length && i < cf.Length; i++) pixels[i] = cf[i];
            else
                throw new ArgumentException("EncodeArrayToPNG: unsupported array type " + array.GetType().Name);
            return Encode(pixels, w, h, true, -1);
        }

        private static byte[] Encode(Color32[] pixels, int w, int h, bool alpha, int jpgQuality)
        {
            int channels = alpha ? 4 : 3;
            var data = new byte[w * h * channels];
            for (int y = 0; y < h; y++)
            {
                int dst = (h - 1 - y) * w * channels;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = pixels[y * w + x];
                    int i = dst + x * channels;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b;
                    if (alpha) data[i + 3] = c.a;
                }
            }
            var writer = new StbImageWriteSharp.ImageWriter();
            using (var stream = new MemoryStream())
            {
                var comps = alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue;
                if (jpgQuality > 0) writer.WriteJpg(data, w, h, comps, stream, jpgQuality);
                else writer.WritePng(data, w, h, comps, stream);
                return stream.ToArray();
            }
        }
    }
}
