/*
 * Builds a 128-pixel white disc texture with a one-pixel soft edge the first time it is asked for,
 * and keeps it in static fields. Get returns a plain sprite of it. GetSliced wraps the same
 * texture in a nine-sliced sprite and creates the plain one first if needed.
 */
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Procedural soft-edged white disc, generated once at runtime.
    /// </summary>
    public static class RuntimeDiscSprite
    {
        private const int Size = 128;
        private static Sprite cached;
        private static Sprite sliced;

        /// <summary>The plain disc sprite.</summary>
        public static Sprite Get()
        {
            if (cached != null) return cached;
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            { name = "RuntimeDisc" };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            Color32[] pixels = new Color32[Size * Size];
            const float centre = (Size - 1) * 0.5f;
            const float radius = 63f;
            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                float distance = Mathf.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre));
                // Alpha is 1 within 62.5 pixels of the centre, 0 beyond 63.5, and linear between;
                // a pixel 63 away gets half, byte 128.
                float alpha = Mathf.Clamp01(radius - distance + 0.5f);
                pixels[y * Size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }
            texture.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU copy, so the pixels can't be read back
            // afterwards.
            texture.Apply(false, true);
            cached = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            cached.name = "RuntimeDisc";
            cached.hideFlags = HideFlags.HideAndDontSave;
            return cached;
        }

        /// <summary>Full-rect sprite with borders, for sliced images.</summary>
        public static Sprite GetSliced()
        {
            if (sliced != null) return sliced;
            sliced = Sprite.Create(Get().texture, new Rect(0, 0, Size, Size),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                new Vector4(63f, 63f, 63f, 63f));
            sliced.name = "RuntimeDiscSliced";
            sliced.hideFlags = HideFlags.HideAndDontSave;
            return sliced;
        }
    }
}
