/*
 * Paints a 96x96 image in memory and uploads it as an RGBA32 texture without mipmaps. Drawing goes
 * in layers: a flat background, then circles, then horizontal bars drawn over them, each in a
 * palette color. Every random choice comes in order from one System.Random, so a given seed always
 * reproduces the same picture.
 */
using UnityEngine;

namespace Syretec.Labyrinth
{
    /// <summary>
    /// Randomized primitive art for memory-gallery pictures: the gallery's "art slot" -
    /// a flat Texture2D Generate()s here from a seed and Texture2D.Apply() hands it over
    /// like any art asset.
    /// </summary>
    public static class GalleryPlaceholderArt
    {
        public const int Size = 96;

        public static Texture2D Generate(int seed)
        {
            System.Random rng = new System.Random(seed);
            Color[] pixels = new Color[Size * Size];

            Color background = Backgrounds[rng.Next(Backgrounds.Length)];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = background;

            // Next(3) yields 0 to 2, giving 2 to 4 circles with radii 9 to 27; centers near an
            // edge are clipped by FillCircle.
            int blobCount = 2 + rng.Next(3);
            for (int i = 0; i < blobCount; i++)
            {
                Color color = Palette[rng.Next(Palette.Length)];
                int cx = rng.Next(0, Size);
                int cy = rng.Next(0, Size);
                int radius = 9 + rng.Next(0, 19);
                FillCircle(pixels, cx, cy, radius, color);
            }

            int barCount = 1 + rng.Next(3);
            for (int i = 0; i < barCount; i++)
            {
                Color color = Palette[rng.Next(Palette.Length)];
                int top = rng.Next(0, Size);
                int height = 2 + rng.Next(0, 5);
                int left = rng.Next(0, 48);
                // Holds the right edge, not a width: left is 0 to 47 and the edge lies 32 to 79
                // further on, so a bar spans 33 to 80 pixels before FillRect clips it.
                int width = left + 32 + rng.Next(0, 48);
                FillRect(pixels, left, top, width, top + height, color);
            }

            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        private static void FillCircle(Color[] pixels, int cx, int cy, int radius, Color color)
        {
            // Comparing squared distances avoids a square root; the loop bounds clamp the circle's
            // bounding box to the texture.
            int radiusSquared = radius * radius;
            for (int y = Mathf.Max(0, cy - radius); y <= Mathf.Min(Size - 1, cy + radius); y++)
                for (int x = Mathf.Max(0, cx - radius); x <= Mathf.Min(Size - 1, cx + radius); x++)
                {
                    int dx = x - cx;
                    int dy = y - cy;
                    // Row-major index: pixel (x, y) sits at y * 96 + x.
                    if (dx * dx + dy * dy <= radiusSquared) pixels[y * Size + x] = color;
                }
        }

        private static void FillRect(Color[] pixels, int x0, int y0, int x1, int y1, Color color)
        {
            // Both bounds are inclusive, so (0, 0, 2, 1) fills a block 3 wide and 2 high.
            for (int y = Mathf.Max(0, y0); y <= Mathf.Min(Size - 1, y1); y++)
                for (int x = Mathf.Max(0, x0); x <= Mathf.Min(Size - 1, x1); x++)
                    pixels[y * Size + x] = color;
        }

        private static readonly Color[] Palette =
        {
            new Color(0.86f, 0.30f, 0.28f),
            new Color(0.25f, 0.47f, 0.75f),
            new Color(0.95f, 0.75f, 0.25f),
            new Color(0.35f, 0.65f, 0.40f),
            new Color(0.60f, 0.40f, 0.70f),
            new Color(0.93f, 0.55f, 0.30f),
            new Color(0.20f, 0.20f, 0.25f),
        };

        private static readonly Color[] Backgrounds =
        {
            new Color(0.96f, 0.93f, 0.86f),
            new Color(0.88f, 0.92f, 0.95f),
            new Color(0.94f, 0.89f, 0.92f),
            new Color(0.90f, 0.94f, 0.88f),
        };
    }
}
