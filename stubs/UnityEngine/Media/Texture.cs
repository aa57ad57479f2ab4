// Stand-in for the Unity engine: textures (Texture, Texture2D, RenderTexture, Cubemap) that keep their size and pixels; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        R8 = 63, RG16 = 62
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15,
        R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24,
        RG16 = 25, R16 = 28
    }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    public partial class Texture : Object
    {
        private int widthValue;
        private int heightValue;

        public virtual int width { get => widthValue; set => widthValue = value; }
        public virtual int height { get => heightValue; set => heightValue = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        /// <summary>
        /// wrapModeU and wrapModeV both read and write wrapMode in this stub, so setting one axis
        /// also changes the other; in Unity each axis is set on its own.
        /// </summary>
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount { get; protected set; } = 1;
        public virtual bool isReadable { get; protected set; } = true;
        public Vector2 texelSize => new Vector2(widthValue > 0 ? 1f / widthValue : 0f, heightValue > 0 ? 1f / heightValue : 0f);

        /// <summary>
        /// Always 0 in this stub; Unity reports the memory that textures actually take.
        /// </summary>
        public static ulong currentTextureMemory => 0;
        public static ulong totalTextureMemory => 0;

        internal static int MipCount(int w, int h, bool mipChain)
        {
            if (!mipChain) return 1;
            int size = Math.Max(1, Math.Max(w, h));
            int count = 1;
            while (size > 1) { size >>= 1; count++; }
            return count;
        }
    }

    public partial class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must not be negative");
            base.width = width;
            base.height = height;
            format = textureFormat;
            mipmapCount = MipCount(width, height, mipChain);
            this.linear = linear;
            // A new texture is filled with grey before anything is written, as in the engine.
            pixels = new Color[width * height];
            Fill(new Color(0.804f, 0.804f, 0.804f, 1f));
        }

        /// <summary>
        /// The GraphicsFormat argument is ignored and RGBA32 is used, whereas Unity creates the
        /// texture in the format given.
        /// </summary>
        public Texture2D(int width, int height, UnityEngine.Experimental.Rendering.GraphicsFormat format, UnityEngine.Experimental.Rendering.TextureCreationFlags flags)
            : this(width, height, TextureFormat.RGBA32, (flags & UnityEngine.Experimental.Rendering.TextureCreationFlags.MipChain) != 0, false) { }

        public TextureFormat format { get; private set; }
        internal bool linear { get; private set; }

        internal override Object CloneForInstantiate()
        {
            var copy = new Texture2D(base.width, base.height, format, mipmapCount > 1, linear)
            {
                filterMode = filterMode, wrapMode = wrapMode, anisoLevel = anisoLevel, mipMapBias = mipMapBias, ignoreMipmapLimit = ignoreMipmapLimit
            };
            copy.pixels = (Color[])pixels.Clone();
            return copy;
        }

        /// <summary>Whether the quality setting's mipmap limit passes this texture by.</summary>
        public bool ignoreMipmapLimit { get; set; }

        /// <summary>Mip levels dropped from the top by the quality setting (none for a texture without mips).</summary>
        public int activeMipmapLimit => ignoreMipmapLimit || mipmapCount <= 1 ? 0 : Math.Min(QualitySettings.globalTextureMipmapLimit, mipmapCount - 1);

        public override int width { get => base.width; set => throw new InvalidOperationException("Texture2D width is set by Reinitialize"); }
        public override int height { get => base.height; set => throw new InvalidOperationException("Texture2D height is set by Reinitialize"); }

        private static Texture2D white, black, gray, red;
        public static Texture2D whiteTexture => white ??= Solid("White", Color.white);
        public static Texture2D blackTexture => black ??= Solid("Black", new Color(0f, 0f, 0f, 0f));
        public static Texture2D grayTexture => gray ??= Solid("Gray", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        public static Texture2D redTexture => red ??= Solid("Red", new Color(1f, 0f, 0f, 1f));

        private static Texture2D Solid(string n, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            t.Fill(c);
            return t;
        }

        private void Fill(Color c)
        {
            for (int i = 0; i < pixels.Length; i++) pixels[i] = c;
        }

        private void CheckReadable()
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        private static Color Store(TextureFormat f, Color c)
        {
            switch (f)
            {
                case TextureFormat.RGB24:
                case TextureFormat.RGB565:
                case TextureFormat.DXT1:
                    c.a = 1f;
                    break;
                case TextureFormat.R8:
                case TextureFormat.R16:
                case TextureFormat.RHalf:
                case TextureFormat.RFloat:
                    c.g = 0f; c.b = 0f; c.a = 1f;
                    break;
                case TextureFormat.Alpha8:
                    c.r = 1f; c.g = 1f; c.b = 1f;
                    break;
            }
            switch (f)
            {
                case TextureFormat.RHalf:
                case TextureFormat.RGHalf:
                case TextureFormat.RGBAHalf:
                case TextureFormat.RFloat:
                case TextureFormat.RGFloat:
                case TextureFormat.RGBAFloat:
                    return c;
                default:
                    // 8-bit channels: clamp and quantise as the engine stores them.
                    return new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
            }
        }

        private static float Q(float v) => Mathf.Round(Mathf.Clamp01(v) * 255f) / 255f;

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            if (base.width == 0 || base.height == 0) return Color.clear;
            x = Wrap(x, base.width);
            y = Wrap(y, base.height);
            return pixels[y * base.width + x];
        }

        /// <summary>
        /// This stub keeps only level 0. mipLevel is ignored here and in the SetPixel, GetPixels
        /// and SetPixels overloads, while Unity reads and writes the given mip level.
        /// </summary>
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);

        private int Wrap(int v, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat) { v %= size; return v < 0 ? v + size : v; }
            return v < 0 ? 0 : (v >= size ? size - 1 : v);
        }

        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * base.width - 0.5f, y = v * base.height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(a, b, fy);
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= base.width || y >= base.height) return;
            pixels[y * base.width + x] = Store(format, color);
        }

        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);

        public Color[] GetPixels() => GetPixels(0, 0, base.width, base.height);
        public Color[] GetPixels(int miplevel) => GetPixels();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > base.width || y + blockHeight > base.height)
                throw new ArgumentException("Texture2D.GetPixels: the block is outside the texture");
            var result = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(pixels, (y + row) * base.width + x, result, row * blockWidth, blockWidth);
            return result;
        }

        public Color32[] GetPixels32() => GetPixels32(0);

        public Color32[] GetPixels32(int miplevel)
        {
            CheckReadable();
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, base.width, base.height, colors);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Texture2D.SetPixels: the array is smaller than the block");
            if (x < 0 || y < 0 || x + blockWidth > base.width || y + blockHeight > base.height)
                throw new ArgumentException("Texture2D.SetPixels: the block is outside the texture");
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                    pixels[(y + row) * base.width + x + col] = Store(format, colors[row * blockWidth + col]);
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);

        public void SetPixels32(Color32[] colors, int miplevel)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: the array is smaller than the texture");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Store(format, colors[i]);
        }

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            var c = new Color[colors.Length];
            for (int i = 0; i < c.Length; i++) c[i] = colors[i];
            SetPixels(x, y, blockWidth, blockHeight, c);
        }

        /// <summary>Raw bytes in the texture's format (RGBA32/ARGB32/RGB24/R8/Alpha8 are read here).</summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            CheckReadable();
            byte[] bytes;
            if (data is byte[] b) bytes = b;
            else
            {
                int size = System.Runtime.InteropServices.Marshal.SizeOf<T>();
                bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan()).ToArray();
                sourceDataStartIndex *= size;
            }
            LoadRaw(bytes, sourceDataStartIndex);
        }

        public void LoadRawTextureData(byte[] data) => LoadRaw(data, 0);

        private void LoadRaw(byte[] bytes, int offset)
        {
            int n = pixels.Length;
            switch (format)
            {
                case TextureFormat.RGBA32:
                    for (int i = 0; i < n && offset + i * 4 + 3 < bytes.Length; i++)
                        pixels[i] = new Color32(bytes[offset + i * 4], bytes[offset + i * 4 + 1], bytes[offset + i * 4 + 2], bytes[offset + i * 4 + 3]);
                    break;
                case TextureFormat.ARGB32:
                    for (int i = 0; i < n && offset + i * 4 + 3 < bytes.Length; i++)
                        pixels[i] = new Color32(bytes[offset + i * 4 + 1], bytes[offset + i * 4 + 2], bytes[offset + i * 4 + 3], bytes[offset + i * 4]);
                    break;
                case TextureFormat.BGRA32:
                    for (int i = 0; i < n && offset + i * 4 + 3 < bytes.Length; i++)
                        pixels[i] = new Color32(bytes[offset + i * 4 + 2], bytes[offset + i * 4 + 1], bytes[offset + i * 4], bytes[offset + i * 4 + 3]);
                    break;
                case TextureFormat.RGB24:
                    for (int i = 0; i < n && offset + i * 3 + 2 < bytes.Length; i++)
                        pixels[i] = new Color32(bytes[offset + i * 3], bytes[offset + i * 3 + 1], bytes[offset + i * 3 + 2], 255);
                    break;
                case TextureFormat.R8:
                    for (int i = 0; i < n && offset + i < bytes.Length; i++)
                        pixels[i] = new Color32(bytes[offset + i], 0, 0, 255);
                    break;
                case TextureFormat.Alpha8:
                    for (int i = 0; i < n && offset + i < bytes.Length; i++)
                        pixels[i] = new Color32(255, 255, 255, bytes[offset + i]);
                    break;
                default:
                    throw new NotSupportedException("Raw data for texture format " + format + " is not read by this stand-in");
            }
        }

        /// <summary>
        /// Always gives four bytes per pixel in R, G, B, A order, whatever the format; Unity
        /// returns the bytes in the texture's own format.
        /// </summary>
        public byte[] GetRawTextureData()
        {
            var result = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                result[i * 4] = c.r; result[i * 4 + 1] = c.g; result[i * 4 + 2] = c.b; result[i * 4 + 3] = c.a;
            }
            return result;
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        /// <summary>
        /// Only readability changes in this stub. Unity also uploads the pixels and, when
        /// updateMipmaps is true, rebuilds the mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) isReadable = false;
        }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, mipmapCount > 1);

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            base.width = width;
            base.height = height;
            this.format = format;
            mipmapCount = MipCount(width, height, hasMipMap);
            pixels = new Color[width * height];
            return true;
        }

        /// <summary>Reads the active RenderTexture (or a blank screen) into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture from = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < 0 || ty < 0 || tx >= base.width || ty >= base.height) continue;
                    Color c = from != null ? from.ReadPixel(sx + x, sy + y) : Color.black;
                    pixels[ty * base.width + tx] = Store(format, c);
                }
        }

        internal Color[] RawPixels => pixels;

        internal void ReplacePixels(int w, int h, Color[] data)
        {
            base.width = w;
            base.height = h;
            format = TextureFormat.RGBA32;
            pixels = data;
            mipmapCount = mipmapCount > 1 ? MipCount(w, h, true) : 1;
        }

        internal void MarkNonReadable() => isReadable = false;
    }

    public partial class Cubemap : Texture
    {
        private readonly Color[][] faces = new Color[6][];

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = width;
            format = textureFormat;
            mipmapCount = MipCount(width, width, mipChain);
            for (int i = 0; i < 6; i++) faces[i] = new Color[width * width];
        }

        public TextureFormat format { get; }

        internal override Object CloneForInstantiate()
        {
            var copy = new Cubemap(base.width, format, mipmapCount > 1) { filterMode = filterMode, wrapMode = wrapMode };
            for (int i = 0; i < 6; i++) copy.faces[i] = (Color[])faces[i].Clone();
            return copy;
        }

        public void SetPixels(Color[] colors, CubemapFace face) => SetPixels(colors, face, 0);

        public void SetPixels(Color[] colors, CubemapFace face, int miplevel)
        {
            if (face < CubemapFace.PositiveX || face > CubemapFace.NegativeZ) throw new ArgumentException("Invalid cubemap face");
            Array.Copy(colors, faces[(int)face], Math.Min(colors.Length, faces[(int)face].Length));
        }

        public Color[] GetPixels(CubemapFace face) => (Color[])faces[(int)face].Clone();

        public void SetPixel(CubemapFace face, int x, int y, Color color) => faces[(int)face][y * width + x] = color;
        public Color GetPixel(CubemapFace face, int x, int y) => faces[(int)face][y * width + x];

        /// <summary>
        /// Does nothing in this stub, whereas Unity uploads the faces.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0, R8_SRGB = 1, R8G8B8A8_SRGB = 8, R8_UNorm = 5, R8G8B8A8_UNorm = 4, R16G16B16A16_SFloat = 48, R32G32B32A32_SFloat = 52,
        B8G8R8A8_SRGB = 88, B8G8R8A8_UNorm = 87
    }

    [Flags]
    public enum TextureCreationFlags { None = 0, MipChain = 1, Crunch = 64 }
}
