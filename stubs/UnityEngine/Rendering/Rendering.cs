// Stand-in for the Unity engine and its Core render-pipeline package: UnityEngine.Rendering (command buffers that copy textures, render-pipeline events, settings enums); nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, PlayStation3 = 3, Null = 4, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum DepthBits { None = 0, Depth8 = 8, Depth16 = 16, Depth24 = 24, Depth32 = 32 }
    public enum MSAASamples { None = 1, MSAA2x = 2, MSAA4x = 4, MSAA8x = 8 }
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }

    /// <summary>Where a command draws: a texture, a temporary texture by property id, or the camera target.</summary>
    public partial struct RenderTargetIdentifier
    {
        internal readonly Texture Texture;
        internal readonly int NameId;
        internal readonly BuiltinRenderTextureType Builtin;

        public RenderTargetIdentifier(Texture tex) { Texture = tex; NameId = 0; Builtin = BuiltinRenderTextureType.None; }
        public RenderTargetIdentifier(int nameID) { Texture = null; NameId = nameID; Builtin = BuiltinRenderTextureType.None; }
        public RenderTargetIdentifier(string name) : this(Shader.PropertyToID(name)) { }
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { Texture = null; NameId = 0; Builtin = type; }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(RenderTexture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
    }

    /// <summary>Records commands; executing it runs the texture work (temporaries, clears, copies, globals). Draw calls draw nothing.</summary>
    public partial class CommandBuffer : IDisposable
    {
        private readonly List<Action<State>> commands = new List<Action<State>>();

        internal sealed class State
        {
            public readonly Dictionary<int, RenderTexture> Temporaries = new Dictionary<int, RenderTexture>();
            public RenderTexture Target;
        }

        private static readonly State shared = new State();

        public CommandBuffer() { }

        public string name { get; set; }
        /// <summary>
        /// A fixed 16 bytes per recorded command, whatever the command holds, unlike Unity, which
        /// reports the buffer's actual size.
        /// </summary>
        public int sizeInBytes => commands.Count * 16;

        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
        public void Dispose() => Release();

        internal void ExecuteNow()
        {
            foreach (var c in commands) c(shared);
        }

        private static Texture Resolve(State s, RenderTargetIdentifier id)
        {
            if (id.Texture != null) return id.Texture;
            if (id.NameId != 0)
            {
                if (s.Temporaries.TryGetValue(id.NameId, out RenderTexture rt)) return rt;
                return Shader.GetGlobalTexture(id.NameId);
            }
            if (id.Builtin == BuiltinRenderTextureType.CurrentActive) return s.Target ?? RenderTexture.active;
            return null;
        }

        public void GetTemporaryRT(int nameID, int width, int height) => GetTemporaryRT(nameID, width, height, 0, FilterMode.Point, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer) => GetTemporaryRT(nameID, width, height, depthBuffer, FilterMode.Point, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter) => GetTemporaryRT(nameID, width, height, depthBuffer, filter, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) => GetTemporaryRT(nameID, width, height, depthBuffer, filter, format, RenderTextureReadWrite.Default);

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            commands.Add(s =>
            {
                RenderTexture rt = RenderTexture.GetTemporary(width, height, depthBuffer, format, readWrite);
                rt.filterMode = filter;
                s.Temporaries[nameID] = rt;
            });
        }

        public void GetTemporaryRT(int nameID, RenderTextureDescriptor desc, FilterMode filter = FilterMode.Point)
        {
            commands.Add(s =>
            {
                RenderTexture rt = RenderTexture.GetTemporary(desc);
                rt.filterMode = filter;
                s.Temporaries[nameID] = rt;
            });
        }

        public void ReleaseTemporaryRT(int nameID)
        {
            commands.Add(s =>
            {
                if (s.Temporaries.TryGetValue(nameID, out RenderTexture rt))
                {
                    s.Temporaries.Remove(nameID);
                    RenderTexture.ReleaseTemporary(rt);
                }
            });
        }

        public void SetRenderTarget(RenderTargetIdentifier rt) => commands.Add(s => s.Target = Resolve(s, rt) as RenderTexture);
        /// <summary>
        /// The mip level is ignored and the whole target is used, unlike Unity, which renders into
        /// the given mip.
        /// </summary>
        public void SetRenderTarget(RenderTargetIdentifier rt, int mipLevel) => SetRenderTarget(rt);

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => ClearRenderTarget(clearDepth, clearColor, backgroundColor, 1f);

        /// <summary>
        /// Only the color is cleared; clearDepth and depth are ignored, unlike Unity, which also
        /// clears the depth buffer when asked.
        /// </summary>
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            commands.Add(s => { if (clearColor) s.Target?.Clear(backgroundColor); });
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Blit(source, dest, null, -1);
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => Blit(source, dest, mat, -1);

        /// <summary>
        /// The material and pass are ignored and the source is copied as it is, unlike Unity, which
        /// draws the copy with the given material and pass.
        /// </summary>
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass)
        {
            commands.Add(s =>
            {
                Texture from = Resolve(s, source);
                if (Resolve(s, dest) is RenderTexture to) Graphics.Blit(from, to);
            });
        }

        public void Blit(Texture source, RenderTargetIdentifier dest) => Blit(new RenderTargetIdentifier(source), dest, null, -1);
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat) => Blit(new RenderTargetIdentifier(source), dest, mat, -1);
        public void Blit(Texture source, RenderTargetIdentifier dest, Material mat, int pass) => Blit(new RenderTargetIdentifier(source), dest, mat, pass);

        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => commands.Add(s => Shader.SetGlobalTexture(nameID, Resolve(s, value)));
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => SetGlobalTexture(Shader.PropertyToID(name), value);
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) => commands.Add(s => Shader.SetGlobalMatrix(nameID, value));
        public void SetGlobalMatrix(string name, Matrix4x4 value) => SetGlobalMatrix(Shader.PropertyToID(name), value);
        public void SetGlobalVector(int nameID, Vector4 value) => commands.Add(s => Shader.SetGlobalVector(nameID, value));
        public void SetGlobalFloat(int nameID, float value) => commands.Add(s => Shader.SetGlobalFloat(nameID, value));
        public void SetGlobalColor(int nameID, Color value) => commands.Add(s => Shader.SetGlobalColor(nameID, value));

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties) { }
        public void DrawRenderer(Renderer renderer, Material material) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
        public void BeginSample(string name) { }
        public void EndSample(string name) { }
        public void SetViewport(Rect pixelRect) { }
    }

    public static partial class CommandBufferPool
    {
        private static readonly Stack<CommandBuffer> pool = new Stack<CommandBuffer>();

        public static CommandBuffer Get() => Get(null);

        public static CommandBuffer Get(string name)
        {
            CommandBuffer cmd;
            lock (pool) cmd = pool.Count > 0 ? pool.Pop() : new CommandBuffer();
            cmd.name = name;
            return cmd;
        }

        public static void Release(CommandBuffer buffer)
        {
            if (buffer == null) return;
            buffer.Clear();
            lock (pool) pool.Push(buffer);
        }
    }

    public partial struct ScriptableRenderContext
    {
        /// <summary>
        /// The commands run at once, on this call, unlike Unity, which only schedules them and runs
        /// them on Submit.
        /// </summary>
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) => commandBuffer?.ExecuteNow();
        public void Submit() { }
    }

    /// <summary>The render pipeline's events; no frame is rendered here, so they are raised only by whoever renders.</summary>
    public static partial class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        /// <summary>Raises the events of one rendered frame for these cameras (nothing is drawn).</summary>
        internal static void RaiseFrame(List<Camera> cameras)
        {
            var context = new ScriptableRenderContext();
            beginContextRendering?.Invoke(context, cameras);
            foreach (Camera c in cameras)
            {
                beginCameraRendering?.Invoke(context, c);
                endCameraRendering?.Invoke(context, c);
            }
            endContextRendering?.Invoke(context, cameras);
        }
    }

    public static partial class GraphicsSettings
    {
        public static bool lightsUseLinearIntensity { get; set; }
        public static bool lightsUseColorTemperature { get; set; }
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => QualitySettingsPipeline ?? defaultRenderPipeline;
        internal static RenderPipelineAsset QualitySettingsPipeline;
    }

    public abstract partial class RenderPipelineAsset : ScriptableObject { }

    public partial class ProfilingSampler
    {
        public ProfilingSampler(string name) { this.name = name; }
        public string name { get; }
    }

    /// <summary>A render texture handle, as the Core pipeline allocates them.</summary>
    public partial class RTHandle
    {
        internal RTHandle(RenderTexture rt, string name)
        {
            this.rt = rt;
            this.name = name;
        }

        public RenderTexture rt { get; private set; }
        public string name { get; }
        public Texture externalTexture => null;
        public RenderTargetIdentifier nameID => new RenderTargetIdentifier(rt);

        public void Release()
        {
            if (rt != null) rt.Release();
            rt = null;
        }

        public static implicit operator RenderTargetIdentifier(RTHandle handle) => handle == null ? default : new RenderTargetIdentifier(handle.rt);
        public static implicit operator Texture(RTHandle handle) => handle?.rt;
        public static implicit operator RenderTexture(RTHandle handle) => handle?.rt;
    }

    public static partial class RTHandles
    {
        public static RTHandle Alloc(RenderTexture texture) => new RTHandle(texture, texture != null ? texture.name : null);
        public static void Release(RTHandle handle) => handle?.Release();
    }

    public static partial class Blitter
    {
        public static void BlitCameraTexture(CommandBuffer cmd, RTHandle source, RTHandle destination) => cmd.Blit(source, destination);
        public static void BlitCameraTexture(CommandBuffer cmd, RTHandle source, RTHandle destination, Material material, int pass) => cmd.Blit(source, destination, material, pass);
    }

    public static partial class CoreUtils
    {
        public static Material CreateEngineMaterial(Shader shader)
        {
            if (shader == null)
            {
                Debug.LogError("Cannot create required material because shader is null");
                return null;
            }
            return new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        }

        public static Material CreateEngineMaterial(string shaderPath) => CreateEngineMaterial(Shader.Find(shaderPath));

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (Application.isPlaying) Object.Destroy(obj);
            else Object.DestroyImmediate(obj);
        }
    }

    /// <summary>Frame data a render-graph pass reads, by type.</summary>
    public partial class ContextContainer
    {
        private readonly Dictionary<Type, ContextItem> items = new Dictionary<Type, ContextItem>();

        public T Get<T>() where T : ContextItem, new()
        {
            if (!items.TryGetValue(typeof(T), out ContextItem item))
            {
                item = new T();
                items[typeof(T)] = item;
            }
            return (T)item;
        }

        public T Create<T>() where T : ContextItem, new()
        {
            var item = new T();
            items[typeof(T)] = item;
            return item;
        }

        public bool Contains<T>() where T : ContextItem, new() => items.ContainsKey(typeof(T));
    }

    public abstract partial class ContextItem
    {
        public virtual void Reset() { }
    }
}
