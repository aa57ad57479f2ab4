using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Turns the PNG bytes of a drawing into a texture or sprite.
    /// The pixel size is read from the PNG header and bounds-checked BEFORE decoding, so an oversized
    /// image is rejected without allocating for it. A decodable image without any opaque pixel is
    /// rejected as blank.
    /// </summary>
    public static class DrawingImage
    {
        /// <summary>
        /// Sprite scale. One drawing pixel = 1/SpritePixelsPerUnit world units,
        /// so a 512px drawing is ~1.7 units across.
        /// </summary>
        public const float SpritePixelsPerUnit = 300f;

        /// <summary>
        /// Largest accepted width or height, in pixels.
        /// </summary>
        public const int MaxEdgePixels = 2048;

        /// <summary>Error reported when the drawing has no opaque pixel.</summary>
        public const string BlankError = "blank drawing";

        // IHDR: 8-byte signature, then a 4-byte length, the 4-byte chunk type "IHDR", then width and
        // height as 4-byte big-endian integers at offsets 16 and 20. 24 bytes is enough to read both.
        private const int HeaderLength = 24;
        private const int WidthOffset = 16;
        private const int HeightOffset = 20;

        /// <summary>
        /// Signature check only; a true result says nothing about whether the rest of the file is a
        /// complete or valid PNG.
        /// </summary>
        public static bool IsPng(byte[] bytes)
        {
            if (bytes == null || bytes.Length < PngSignature.Length) return false;
            for (var a = 0; a < PngSignature.Length; a++)
            {
                if (bytes[a] != PngSignature[a]) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the pixel size straight out of the PNG header, without any decoding.
        /// </summary>
        public static bool TryReadSize(byte[] bytes, out int width, out int height)
        {
            width = height = 0;
            // Needs the full 24-byte header so both size fields can be read; the signature check
            // alone covers only the first 8 bytes.
            if (!IsPng(bytes) || bytes.Length < HeaderLength) return false;
            // The first chunk must be IHDR, or the signature and the size are not where this expects.
            if (bytes[12] != 0x49 || bytes[13] != 0x48 || bytes[14] != 0x44 || bytes[15] != 0x52) return false;
            // Read as signed 32-bit, so a declared size with the top bit set comes out negative
            // and fails the positive check below.
            width = ReadBigEndian(bytes, WidthOffset);
            height = ReadBigEndian(bytes, HeightOffset);
            // A zero or negative size is treated as unreadable, so callers report "not a PNG"
            // rather than a size error.
            return width > 0 && height > 0;
        }

        /// <summary>
        /// Bounds-checks, builds the texture, and runs the blank-image gate. The returned sprite uses
        /// SpritePixelsPerUnit, so it is already correctly sized and does not need rescaling.
        /// </summary>
        public static Sprite BuildSprite(byte[] bytes, out string error)
        {
            var texture = BuildTexture(bytes, out error);
            if (texture == null) return null;
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), SpritePixelsPerUnit);
        }

        public static Texture2D BuildTexture(byte[] bytes, out string error)
        {
            error = null;
            if (!TryReadSize(bytes, out var width, out var height))
            {
                error = "not a PNG";
                return null;
            }
            // Both edges are capped independently, so a 2048x2048 drawing passes and 2049x1 fails.
            if (width > MaxEdgePixels || height > MaxEdgePixels)
            {
                // Checked before decoding. The header declares the size, so an oversized payload is
                // rejected without ever allocating for it.
                error = $"{width}x{height} px exceeds the {MaxEdgePixels} px limit";
                return null;
            }

            Texture2D texture = null;
            try
            {
                // RGBA32 without a mip chain; LoadImage resizes the texture to the decoded image.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // markNonReadable must stay false: ExpandEdges reads and writes the pixels right
                // after decoding.
                if (!texture.LoadImage(bytes, markNonReadable: false))
                {
                    error = "PNG could not be decoded";
                    SyretecObjectUtil.DestroySafely(texture);
                    return null;
                }
                // Runs before filter and wrap are set, so a blank image is destroyed without
                // further setup.
                if (!ExpandEdges(texture))
                {
                    // A decodable image with no opaque pixel is rejected.
                    error = BlankError;
                    SyretecObjectUtil.DestroySafely(texture);
                    return null;
                }
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                return texture;
            }
            catch (System.Exception exception)
            {
                error = exception.Message;
                // The texture may still be null if the constructor itself threw.
                if (texture != null) SyretecObjectUtil.DestroySafely(texture);
                return null;
            }
        }

        /// <summary>
        /// Dilates every empty texel from its nonempty neighbours. Zeroing RGB alone would not be enough -
        /// bilinear sampling at a stroke edge would pick up the black and leave a dark fringe. Spreading
        /// real colour into the empty band avoids that. Returns false when there is no opaque pixel at all.
        /// </summary>
        public static bool ExpandEdges(Texture2D texture)
        {
            if (texture == null) return false;

            var width = texture.width;
            var height = texture.height;
            // Neighbours are read from the untouched source array, so texels filled in this pass
            // never feed other empty texels; the band is one texel wide.
            var source = texture.GetPixels32();
            var output = (Color32[])source.Clone();
            var expanded = false;
            var foundOpaque = false;

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var index = y * width + x;
                    // Any nonzero alpha counts as opaque, so a single faint texel is enough to
                    // pass the blank gate.
                    if (source[index].a != 0)
                    {
                        foundOpaque = true;
                        continue;
                    }

                    var totalR = 0;
                    var totalG = 0;
                    var totalB = 0;
                    var count = 0;
                    for (var oy = -1; oy <= 1; oy++)
                    {
                        var ny = y + oy;
                        if (ny < 0 || ny >= height) continue;
                        for (var ox = -1; ox <= 1; ox++)
                        {
                            var nx = x + ox;
                            // Skips the centre texel and anything outside the image; corner texels
                            // therefore have at most 3 neighbours.
                            if (nx < 0 || nx >= width || (ox == 0 && oy == 0)) continue;
                            var neighbour = source[ny * width + nx];
                            if (neighbour.a == 0) continue;
                            totalR += neighbour.r;
                            totalG += neighbour.g;
                            totalB += neighbour.b;
                            count++;
                        }
                    }
                    // An empty texel with no opaque neighbour keeps its original colour.
                    if (count == 0) continue;
                    // Zero alpha: the colour is there for the sampler, the gate still sees an empty texel.
                    output[index] = new Color32((byte)(totalR / count), (byte)(totalG / count), (byte)(totalB / count), 0);
                    expanded = true;
                }
            }

            // The upload is skipped when nothing changed, which includes the fully blank case.
            if (expanded)
            {
                texture.SetPixels32(output);
                texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            }
            return foundOpaque;
        }

        private static int ReadBigEndian(byte[] bytes, int offset)
        {
            // Example: bytes 00 00 02 00 give 512.
            return (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3];
        }

        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    }
}
