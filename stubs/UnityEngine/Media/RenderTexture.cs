// Stand-in for the Unity engine: RenderTexture and its descriptor; it keeps its size and pixels (Blit copies into it), nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat) : this(width, height, colorFormat, 0) { }

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
            volumeDepth = 1;
            mipCount = -1;
            useMipMap = false;
            autoGenerateMips = true;
            bindMS = false;
            sRGB = false;
            enableRandomWrite = false;
            useDynamicScale = false;
            graphicsFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm;
        }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public UnityEngine.Experimental.Rendering.GraphicsFormat graphicsFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int mipCount { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool bindMS { get; set; }
        public bool sRGB { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool useDynamicScale { get; set; }
    }

    public partial class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> temporaryPool = new List<RenderTexture>();
        private Color[] pixels;
        private RenderTextureDescriptor desc;
        private bool created;

        public RenderTexture(int width, int height, int depth)
            : this(new RenderTextureDescriptor(width, height, RenderTextureFormat.Default, depth)) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(new RenderTextureDescriptor(width, height, format, depth)) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(new RenderTextureDescriptor(width, height, format, depth) { sRGB = readWrite == RenderTextureReadWrite.sRGB }) { }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            this.desc = desc;
            base.width = desc.width;
            base.height = desc.height;
        }

        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.descriptor) { }

        internal override Object CloneForInstantiate()
        {
            var copy = new RenderTexture(descriptor) { filterMode = filterMode, wrapMode = wrapMode };
            if (pixels != null) copy.pixels = (Color[])pixels.Clone();
            return copy;
        }

        public static RenderTexture active { get; set; }

        public override int width { get => base.width; set { base.width = value; desc.width = value; pixels = null; } }
        public override int height { get => base.height; set { base.height = value; desc.height = value; pixels = null; } }
        public int depth { get => desc.depthBufferBits; set => desc.depthBufferBits = value; }
        public RenderTextureFormat format { get => desc.colorFormat; set => desc.colorFormat = value; }
        public UnityEngine.Experimental.Rendering.GraphicsFormat graphicsFormat { get => desc.graphicsFormat; set => desc.graphicsFormat = value; }
        public int antiAliasing { get => desc.msaaSamples; set => desc.msaaSamples = value; }
        public bool useMipMap { get => desc.useMipMap; set => desc.useMipMap = value; }
        public bool autoGenerateMips { get => desc.autoGenerateMips; set => desc.autoGenerateMips = value; }
        public bool enableRandomWrite { get => desc.enableRandomWrite; set => desc.enableRandomWrite = value; }
        public bool sRGB => desc.sRGB;
        public bool bindTextureMS { get => desc.bindMS; set => desc.bindMS = value; }
        public RenderTextureDescriptor descriptor
        {
            get { var d = desc; d.width = base.width; d.height = base.height; return d; }
            set { desc = value; base.width = value.width; base.height = value.height; pixels = null; }
        }

        public bool Create()
        {
            created = true;
            Pixels();
            return true;
        }

        public bool IsCreated() => created;

        public void Release()
        {
            created = false;
            pixels = null;
        }

        /// <summary>
        /// These do nothing here; in Unity they discard the contents, build the mip levels and mark
        /// an expected restore.
        /// </summary>
        public void DiscardContents() { }
        public void GenerateMips() { }
        public void MarkRestoreExpected() { }

        internal Color[] Pixels()
        {
            int n = Math.Max(0, base.width * base.height);
            if (pixels == null || pixels.Length != n) pixels = new Color[n];
            created = true;
            return pixels;
        }

        internal Color ReadPixel(int x, int y)
        {
            if (x < 0 || y < 0 || x >= base.width || y >= base.height) return Color.black;
            return Pixels()[y * base.width + x];
        }

        internal void Clear(Color color)
        {
            var p = Pixels();
            for (int i = 0; i < p.Length; i++) p[i] = color;
        }

        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            lock (temporaryPool)
            {
                for (int i = 0; i < temporaryPool.Count; i++)
                {
                    RenderTexture rt = temporaryPool[i];
                    RenderTextureDescriptor d = rt.desc;
                    // Antialiasing and the other descriptor fields are not compared here, so a
                    // pooled texture may differ from the one asked for in those fields.
                    if (d.width == desc.width && d.height == desc.height && d.colorFormat == desc.colorFormat &&
                        d.depthBufferBits == desc.depthBufferBits && d.sRGB == desc.sRGB && d.useMipMap == desc.useMipMap)
                    {
                        temporaryPool.RemoveAt(i);
                        return rt;
                    }
                }
            }
            var created = new RenderTexture(desc) { name = "TempBuffer" };
            created.Create();
            return created;
        }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) =>
            GetTemporary(new RenderTextureDescriptor(width, height, RenderTextureFormat.Default, depthBuffer));
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            GetTemporary(new RenderTextureDescriptor(width, height, format, depthBuffer));
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            GetTemporary(new RenderTextureDescriptor(width, height, format, depthBuffer) { sRGB = readWrite == RenderTextureReadWrite.sRGB });
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing) =>
            GetTemporary(new RenderTextureDescriptor(width, height, format, depthBuffer) { sRGB = readWrite == RenderTextureReadWrite.sRGB, msaaSamples = antiAliasing });

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            // Pooled textures stay until reused, unlike Unity, which frees temporary textures left
            // unused for a few frames.
            lock (temporaryPool)
                if (!temporaryPool.Contains(temp)) temporaryPool.Add(temp);
        }
    }
}
