// Stand-in for the Universal Render Pipeline package: UnityEngine.Rendering.Universal (camera/light data, pipeline asset, post-processing components, render passes, 2D lights); settings are kept, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum AntialiasingQuality { Low = 0, Medium = 1, High = 2 }
    public enum CameraOverrideOption { Off = 0, On = 1, UsePipelineSettings = 2 }
    public enum CameraRenderType { Base = 0, Overlay = 1 }
    public enum SoftShadowQuality { UsePipelineSettings = 0, Low = 1, Medium = 2, High = 3 }
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }

    public enum RenderPassEvent
    {
        BeforeRendering = 0, BeforeRenderingShadows = 50, AfterRenderingShadows = 100, BeforeRenderingPrePasses = 150,
        AfterRenderingPrePasses = 200, BeforeRenderingGbuffer = 210, AfterRenderingGbuffer = 220,
        BeforeRenderingDeferredLights = 230, AfterRenderingDeferredLights = 240, BeforeRenderingOpaques = 250,
        AfterRenderingOpaques = 300, BeforeRenderingSkybox = 350, AfterRenderingSkybox = 400,
        BeforeRenderingTransparents = 450, AfterRenderingTransparents = 500, BeforeRenderingPostProcessing = 550,
        AfterRenderingPostProcessing = 600, AfterRendering = 1000
    }

    public partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        private readonly List<Camera> stack = new List<Camera>();

        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public bool requiresDepthTexture { get; set; }
        public bool requiresColorTexture { get; set; }
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public LayerMask volumeLayerMask { get; set; } = 1;
        public Transform volumeTrigger { get; set; }
        public bool stopNaN { get; set; }
        public bool dithering { get; set; }
        public CameraRenderType renderType { get; set; }
        public List<Camera> cameraStack => stack;
        public int RendererIndex { get; private set; } = -1;

        private ScriptableRenderer rendererValue;
        public ScriptableRenderer scriptableRenderer => rendererValue ??= new ScriptableRenderer();

        /// <summary>
        /// Only the index is stored; scriptableRenderer stays the same object whatever index is
        /// set, unlike URP, which picks the renderer at that index from the pipeline asset.
        /// </summary>
        public void SetRenderer(int index) => RendererIndex = index;
    }

    public partial class UniversalAdditionalLightData : MonoBehaviour
    {
        public bool usePipelineSettings { get; set; } = true;
        public SoftShadowQuality softShadowQuality { get; set; }
        public uint renderingLayers { get; set; } = 1;
    }

    public static partial class CameraExtensions
    {
        /// <summary>The camera's URP data component, added if it is not there yet.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            GameObject go = camera.gameObject;
            if (!go.TryGetComponent(out UniversalAdditionalCameraData data))
                data = go.AddComponent<UniversalAdditionalCameraData>();
            return data;
        }
    }

    public static partial class LightExtensions
    {
        public static UniversalAdditionalLightData GetUniversalAdditionalLightData(this Light light)
        {
            GameObject go = light.gameObject;
            if (!go.TryGetComponent(out UniversalAdditionalLightData data))
                data = go.AddComponent<UniversalAdditionalLightData>();
            return data;
        }
    }

    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsHDR { get; set; } = true;
        public float shadowDistance { get; set; } = 50f;
        public bool supportsCameraDepthTexture { get; set; }
        public bool supportsCameraOpaqueTexture { get; set; }
    }

    public sealed partial class UniversalRenderPipeline
    {
        private static UniversalRenderPipelineAsset active;

        /// <summary>The pipeline asset in use (one, made on first use).</summary>
        public static UniversalRenderPipelineAsset asset
        {
            get
            {
                // A pipeline asset is made and registered on first read, unlike URP, which gives
                // null when no URP asset is in use.
                if (active == null)
                {
                    active = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
                    active.name = "UniversalRenderPipelineAsset";
                    GraphicsSettings.QualitySettingsPipeline = active;
                }
                return active;
            }
        }
    }

    public partial class ScriptableRenderer
    {
        private readonly List<ScriptableRenderPass> queued = new List<ScriptableRenderPass>();

        public RTHandle cameraColorTargetHandle { get; internal set; }
        public RTHandle cameraDepthTargetHandle { get; internal set; }
        public IReadOnlyList<ScriptableRenderPass> QueuedPasses => queued;

        public void EnqueuePass(ScriptableRenderPass pass)
        {
            // Passes only pile up here; nothing runs or clears them, unlike URP, which runs the
            // queued passes and empties the queue every frame.
            if (pass != null) queued.Add(pass);
        }
    }

    public partial struct CameraData
    {
        public Camera camera;
        public RenderTextureDescriptor cameraTargetDescriptor;
        public ScriptableRenderer renderer;
    }

    public partial struct RenderingData
    {
        public CameraData cameraData;
    }

    public abstract partial class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; }
        public bool requiresIntermediateTexture { get; set; }
        public ProfilingSampler profilingSampler { get; set; }
        protected bool TargetWasReset { get; private set; }

        public void ResetTarget() => TargetWasReset = true;

        public virtual void OnCameraSetup(CommandBuffer cmd, ref RenderingData renderingData) { }
        public virtual void Execute(ScriptableRenderContext context, ref RenderingData renderingData) { }
        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
        public virtual void OnCameraCleanup(CommandBuffer cmd) { }
    }

    public partial class UniversalResourceData : ContextItem
    {
        public bool isActiveTargetBackBuffer { get; set; } = true;
        public TextureHandle activeColorTexture { get; set; }
        public TextureHandle activeDepthTexture { get; set; }
        public TextureHandle cameraColor { get; set; }
    }

    public static partial class RenderingUtils
    {
        /// <summary>Makes handle a texture matching descriptor (a new one only when the old one does not match); true if it was (re)made.</summary>
        public static bool ReAllocateHandleIfNeeded(ref RTHandle handle, ref RenderTextureDescriptor descriptor,
            FilterMode filterMode = FilterMode.Point, TextureWrapMode wrapMode = TextureWrapMode.Repeat,
            bool isShadowMap = false, int anisoLevel = 1, float mipMapBias = 0, string name = "")
        {
            RenderTexture rt = handle?.rt;
            if (rt != null && rt.width == descriptor.width && rt.height == descriptor.height &&
                rt.format == descriptor.colorFormat && rt.filterMode == filterMode && rt.wrapMode == wrapMode)
                return false;
            handle?.Release();
            rt = new RenderTexture(descriptor) { name = name, filterMode = filterMode, wrapMode = wrapMode, anisoLevel = anisoLevel, mipMapBias = mipMapBias };
            rt.Create();
            handle = RTHandles.Alloc(rt);
            return true;
        }
    }

    // Post-processing volume components (values only).

    public sealed partial class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed partial class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }

    public sealed partial class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
        public MinFloatParameter clamp = new MinFloatParameter(65472f, 0f);
        public ColorParameter tint = new ColorParameter(Color.white, false, false, true);
        public BoolParameter highQualityFiltering = new BoolParameter(false);
    }

    public sealed partial class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white, true, false, true);
        public ClampedFloatParameter hueShift = new ClampedFloatParameter(0f, -180f, 180f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed partial class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black, false, false, true);
        public Vector2Parameter center = new Vector2Parameter(new Vector2(0.5f, 0.5f));
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
        public BoolParameter rounded = new BoolParameter(false);
    }

    public sealed partial class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed partial class LiftGammaGain : VolumeComponent
    {
        public Vector4Parameter lift = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gamma = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gain = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
    }

    public sealed partial class SplitToning : VolumeComponent
    {
        public ColorParameter shadows = new ColorParameter(Color.grey, false, false, true);
        public ColorParameter highlights = new ColorParameter(Color.grey, false, false, true);
        public ClampedFloatParameter balance = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed partial class WhiteBalance : VolumeComponent
    {
        public ClampedFloatParameter temperature = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter tint = new ClampedFloatParameter(0f, -100f, 100f);
    }

    /// <summary>A 2D light (URP 2D renderer): settings kept, lights nothing.</summary>
    public sealed partial class Light2D : MonoBehaviour
    {
        public enum LightType { Parametric = 0, Freeform = 1, Sprite = 2, Point = 3, Global = 4 }

        public LightType lightType { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public int blendStyleIndex { get; set; }
        public int[] targetSortingLayers { get; set; } = { SortingLayer.NameToID("Default") };
        public float falloffIntensity { get; set; } = 0.5f;
        public float pointLightInnerRadius { get; set; }
        public float pointLightOuterRadius { get; set; } = 1f;
        public float pointLightInnerAngle { get; set; } = 360f;
        public float pointLightOuterAngle { get; set; } = 360f;
        public float shadowIntensity { get; set; }
        public bool shadowsEnabled { get; set; }
        public int lightOrder { get; set; }
    }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    /// <summary>A texture of the render graph (a description; no texture memory is made).</summary>
    public partial struct TextureHandle
    {
        internal TextureHandle(int id, TextureDesc desc)
        {
            Id = id;
            Desc = desc;
        }

        internal int Id { get; }
        internal TextureDesc Desc { get; }
        public bool IsValid() => Id != 0;
        public static TextureHandle nullHandle => default;
    }

    public partial struct TextureDesc
    {
        public TextureDesc(int width, int height)
        {
            this.width = width;
            this.height = height;
            name = "";
            clearBuffer = false;
            clearColor = Color.clear;
            depthBufferBits = DepthBits.None;
            msaaSamples = MSAASamples.None;
            colorFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm;
            filterMode = FilterMode.Bilinear;
            wrapMode = TextureWrapMode.Clamp;
            useMipMap = false;
            enableRandomWrite = false;
        }

        public int width;
        public int height;
        public string name;
        public bool clearBuffer;
        public Color clearColor;
        public DepthBits depthBufferBits;
        public MSAASamples msaaSamples;
        public UnityEngine.Experimental.Rendering.GraphicsFormat colorFormat;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public bool useMipMap;
        public bool enableRandomWrite;
    }

    /// <summary>Records the passes added to it; nothing executes them.</summary>
    public partial class RenderGraph
    {
        private readonly List<TextureDesc> textures = new List<TextureDesc> { default };
        private readonly List<string> passes = new List<string>();

        public RenderGraph() : this("RenderGraph") { }
        public RenderGraph(string name) { this.name = name; }

        public string name { get; }
        public IReadOnlyList<string> RecordedPasses => passes;

        public TextureHandle CreateTexture(TextureDesc desc)
        {
            textures.Add(desc);
            return new TextureHandle(textures.Count - 1, desc);
        }

        public TextureHandle CreateTexture(TextureHandle texture) => CreateTexture(GetTextureDesc(texture));

        public TextureDesc GetTextureDesc(TextureHandle texture) =>
            texture.Id > 0 && texture.Id < textures.Count ? textures[texture.Id] : texture.Desc;

        internal void AddPass(string passName) => passes.Add(passName);
    }
}

namespace UnityEngine.Rendering.RenderGraphModule.Util
{
    public static partial class RenderGraphUtils
    {
        public partial struct BlitMaterialParameters
        {
            public BlitMaterialParameters(TextureHandle source, TextureHandle destination, Material material, int shaderPass)
            {
                this.source = source;
                this.destination = destination;
                this.material = material;
                this.shaderPass = shaderPass;
            }

            public TextureHandle source;
            public TextureHandle destination;
            public Material material;
            public int shaderPass;
        }

        public static void AddBlitPass(RenderGraph graph, BlitMaterialParameters blitParameters, string passName = "Blit Pass Utility w. Material")
        {
            if (graph == null) throw new ArgumentNullException(nameof(graph));
            // Only the pass name is recorded; source, destination, material and shader pass are
            // ignored, unlike URP, which adds a pass that blits through the material.
            graph.AddPass(passName);
        }
    }
}
