// Stand-in for the Unity engine: Graphics, GL, ScreenCapture, DynamicGI, RenderSettings, SortingLayer. Copies move pixels between textures; nothing is drawn on screen.
using System;

namespace UnityEngine
{
    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // With no target the copy goes to the screen, which shows nothing here.
            RenderTexture target = dest;
            if (target == null) return;
            Color[] outPixels = target.Pixels();
            int w = target.width, h = target.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w * scale.x + offset.x;
                    float v = (y + 0.5f) / h * scale.y + offset.y;
                    outPixels[y * w + x] = TextureSampler.Sample(source, u, v);
                }
        }

        // A material's shader is not run: the pass copies the source through unchanged.
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Blit(source, dest);
        public static void Blit(Texture source, Material mat) { }
        public static void Blit(Texture source, Material mat, int pass) { }

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src == null || dst == null) throw new ArgumentNullException(src == null ? nameof(src) : nameof(dst));
            if (src.width != dst.width || src.height != dst.height)
                throw new ArgumentException("Graphics.CopyTexture called with mismatching texture sizes");
            Color[] from = TextureSampler.PixelsOf(src);
            Color[] to = dst is Texture2D t2 ? t2.RawPixels : dst is RenderTexture rt ? rt.Pixels() : null;
            if (from == null || to == null) return;
            Array.Copy(from, to, Math.Min(from.Length, to.Length));
        }

        public static void ExecuteCommandBuffer(UnityEngine.Rendering.CommandBuffer buffer) => buffer?.ExecuteNow();

        /// <summary>
        /// Unity queues the mesh to be drawn this frame; here both calls draw nothing.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawTexture(Rect screenRect, Texture texture) { }
        public static void SetRenderTarget(RenderTexture rt) => RenderTexture.active = rt;
    }

    internal static class TextureSampler
    {
        public static Color[] PixelsOf(Texture t)
        {
            if (t is Texture2D t2) return t2.RawPixels;
            if (t is RenderTexture rt) return rt.Pixels();
            return null;
        }

        /// <summary>Bilinear sample with clamped edges; white for a texture that keeps no pixels.</summary>
        public static Color Sample(Texture t, float u, float v)
        {
            if (t == null) return Color.black;
            Color[] p = PixelsOf(t);
            int w = t.width, h = t.height;
            if (p == null || w == 0 || h == 0 || p.Length < w * h) return Color.white;
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            if (t.filterMode == FilterMode.Point) return p[Clamp(y0 + (fy >= 0.5f ? 1 : 0), h) * w + Clamp(x0 + (fx >= 0.5f ? 1 : 0), w)];
            Color c00 = p[Clamp(y0, h) * w + Clamp(x0, w)], c10 = p[Clamp(y0, h) * w + Clamp(x0 + 1, w)];
            Color c01 = p[Clamp(y0 + 1, h) * w + Clamp(x0, w)], c11 = p[Clamp(y0 + 1, h) * w + Clamp(x0 + 1, w)];
            return Color.Lerp(Color.Lerp(c00, c10, fx), Color.Lerp(c01, c11, fx), fy);
        }

        private static int Clamp(int i, int size) => i < 0 ? 0 : (i >= size ? size - 1 : i);
    }

    public static partial class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) => Clear(clearDepth, clearColor, backgroundColor, 1f);

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            // The depth arguments are ignored. With no active render texture nothing is cleared,
            // while Unity clears the screen and its depth buffer.
            if (clearColor) RenderTexture.active?.Clear(backgroundColor);
        }

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Flush() { }
        public static void IssuePluginEvent(IntPtr callback, int eventID) { }
    }

    public static partial class ScreenCapture
    {
        /// <summary>A screen-sized copy of the (blank) screen.</summary>
        public static Texture2D CaptureScreenshotAsTexture() => CaptureScreenshotAsTexture(1);

        public static Texture2D CaptureScreenshotAsTexture(int superSize)
        {
            int w = Math.Max(1, Screen.width) * Math.Max(1, superSize);
            int h = Math.Max(1, Screen.height) * Math.Max(1, superSize);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Unity returns what is on the screen; here the capture is always solid black.
            var black = new Color[w * h];
            for (int i = 0; i < black.Length; i++) black[i] = Color.black;
            tex.SetPixels(black);
            return tex;
        }

        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);

        public static void CaptureScreenshot(string filename, int superSize)
        {
            // The file is written at once. Unity takes the shot at the end of the frame.
            Texture2D shot = CaptureScreenshotAsTexture(superSize);
            string path = System.IO.Path.IsPathRooted(filename) ? filename : System.IO.Path.Combine(Environment.CurrentDirectory, filename);
            string dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllBytes(path, shot.EncodeToPNG());
        }
    }

    public static partial class DynamicGI
    {
        public static int UpdateEnvironmentCalls { get; private set; }
        public static void UpdateEnvironment() => UpdateEnvironmentCalls++;
    }

    public static partial class RenderSettings
    {
        public static Texture customReflectionTexture { get; set; }
        public static Cubemap customReflection { get => customReflectionTexture as Cubemap; set => customReflectionTexture = value; }
        public static Light sun { get; set; }
        public static UnityEngine.Rendering.DefaultReflectionMode defaultReflectionMode { get; set; }
        public static UnityEngine.Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
    }

    public partial struct SortingLayer
    {
        private static readonly SortingLayer[] defined = { new SortingLayer(0, "Default", 0) };

        private SortingLayer(int id, string name, int value)
        {
            this.id = id;
            this.name = name;
            this.value = value;
        }

        public int id { get; }
        public string name { get; }
        public int value { get; }

        public static SortingLayer[] layers => (SortingLayer[])defined.Clone();

        public static int NameToID(string name)
        {
            foreach (var l in defined) if (l.name == name) return l.id;
            return 0;
        }

        public static string IDToName(int id)
        {
            foreach (var l in defined) if (l.id == id) return l.name;
            return "<unknown layer>";
        }

        public static int GetLayerValueFromID(int id)
        {
            foreach (var l in defined) if (l.id == id) return l.value;
            return 0;
        }
    }
}
