/*
 * Draws a tilt-shift blur for one camera: a sharp horizontal band with blurred areas above and
 * below it, shown only while the overhead view (or preview mode) is on. LateUpdate moves the blend
 * value, and a per-camera URP render hook uses that value to fill a shader vector and queue a
 * two-blit pass. The material and pass are created the first time they are needed and torn down in
 * OnDisable. The pass has two paths, Execute and RecordRenderGraph, that do the same work: a
 * horizontal blit into a temporary texture, then a vertical blit back into the camera color.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.RenderGraphModule.Util;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Tilt-shift blur for the grid camera, rendered only while the overhead overview is
/// active, fading in during play and switching off as soon as the overview ends.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
[RequireComponent(typeof(Camera))]
public sealed class GridCameraTiltShift : MonoBehaviour
{
	/// <summary>
	/// One vector property carries all four settings to the shader, so one SetVector per frame
	/// updates the whole effect.
	/// </summary>
	private static readonly int SettingsId = Shader.PropertyToID("_TiltShiftSettings");

	[SerializeField, Range(0f, 6f), Tooltip("Maximum blur radius in pixels at 1080p. Zero disables the pass.")]
	private float blurRadius = 6f;
	[SerializeField, Range(0f, 1f), Tooltip("Vertical center of the sharp band.")]
	private float focusCenter = 0.41f;
	[SerializeField, Range(0f, 0.5f), Tooltip("Half of the sharp band's height, as a fraction of the screen.")]
	private float focusHalfWidth = 0.31f;
	[SerializeField, Range(0.01f, 0.5f), Tooltip("Distance over which the sharp band fades into full blur.")]
	private float feather = 0.237f;
	/// <summary>
	/// Serialized so preview mode survives editor reloads, but hidden because only the Initialize
	/// methods are meant to set it.
	/// </summary>
	[SerializeField, HideInInspector] private bool previewMode;

	private GridCameraController controller;
	private Material material;
	private TiltShiftPass pass;
	/// <summary>
	/// Blur strength from 0 to 1 in play mode. It scales the blur radius so the effect fades in
	/// rather than appearing at once.
	/// </summary>
	private float blend;
	/// <summary>
	/// Once set, no further shader loads are tried. OnDisable clears it, so disabling and
	/// re-enabling the component allows one more try.
	/// </summary>
	private bool shaderUnavailable;

	/// <summary>Binds the script to the controller that owns the focus and overview state.</summary>
	public void Initialize(GridCameraController owner)
	{
		controller = owner;
		previewMode = false;
	}

	/// <summary>Uses the same blur for the Art Tools preview, which owns its focus controls.</summary>
	public void InitializeForPreview()
	{
		controller = null;
		previewMode = true;
	}

	/// <summary>Whether the blur is intentionally in preview mode rather than game mode.</summary>
	public bool IsPreview => previewMode;

	private bool Overhead => previewMode || controller != null && controller.IsOverheadView;
	/// <summary>
	/// Preview mode blurs this GameObject's own camera. Game mode blurs the controller's camera and
	/// gets null, so no blur, before Initialize.
	/// </summary>
	private Camera Target => previewMode ? GetComponent<Camera>() : controller != null ? controller.Camera : null;

	private void OnEnable()
	{
		// The hook runs for every camera the pipeline renders. BeginCameraRendering filters for
		// the target, and OnDisable removes the hook again.
		RenderPipelineManager.beginCameraRendering += BeginCameraRendering;
	}

	private void LateUpdate()
	{
		// Rises at 4 units per second of unscaled time, so it reaches full blur in 0.25 s even
		// when the game is paused. It drops to zero at once when the overview ends.
		blend = !Overhead
			? 0f
			: Application.isPlaying
				? Mathf.MoveTowards(blend, 1f, Time.unscaledDeltaTime * 4f)
				: 1f;
	}

	private void BeginCameraRendering(ScriptableRenderContext context, Camera camera)
	{
		var target = Target;
		// Outside play mode the stored ramp is ignored and the blur is simply on or off depending
		// on Overhead.
		var effectiveBlend = Application.isPlaying ? blend : Overhead ? 1f : 0f;
		// The quality tier's TiltShift flag can turn the effect off even when everything else is
		// ready.
		if (target == null || camera != target || !Overhead || blurRadius <= 0f
			|| effectiveBlend <= 0f || shaderUnavailable || !Syretec.Quality.GameQualityService.Profile.TiltShift)
			return;

		if (!camera.TryGetComponent<UniversalAdditionalCameraData>(out var cameraData) || !cameraData.renderPostProcessing)
			return;

		if (material == null)
		{
			var shader = Resources.Load<Shader>("GridTiltShift");
			if (shader == null || !shader.isSupported)
			{
				shaderUnavailable = true; // Log once; compatible hardware stays on the normal path.
				Debug.LogWarning("[GridCameraTiltShift] Shader unavailable; tilt shift disabled.");
				return;
			}

			material = CoreUtils.CreateEngineMaterial(shader);
			pass = new TiltShiftPass(material);
		}

		// Example: radius 6 at blend 0.5 sends 3 as the w component. The feather is kept at or
		// above 0.01, which is also the slider's lower limit.
		material.SetVector(
			SettingsId,
			new Vector4(focusCenter, focusHalfWidth, Mathf.Max(0.01f, feather), blurRadius * effectiveBlend)
		);
		// The pass is queued again on every qualifying frame. Frames where the checks above return
		// early simply render without blur.
		cameraData.scriptableRenderer.EnqueuePass(pass);
	}

	private void OnDisable()
	{
		RenderPipelineManager.beginCameraRendering -= BeginCameraRendering;
		pass?.Dispose();
		pass = null;
		CoreUtils.Destroy(material);
		material = null;
		blend = 0f;
		shaderUnavailable = false;
	}

	private sealed class TiltShiftPass : ScriptableRenderPass
	{
		private readonly Material material;
		private RTHandle temporaryColor;

		public TiltShiftPass(Material material)
		{
			this.material = material;
			// Runs before URP's own post-processing, so the built-in effects are applied after the
			// blur.
			renderPassEvent = RenderPassEvent.BeforeRenderingPostProcessing;
			requiresIntermediateTexture = true;
			profilingSampler = new ProfilingSampler("Grid tilt shift");
		}

		public void Dispose()
		{
			temporaryColor?.Release();
			temporaryColor = null;
		}

		public override void OnCameraSetup(CommandBuffer cmd, ref RenderingData renderingData)
		{
			ResetTarget();
			// The temporary texture only holds color, so depth and MSAA are removed. Without this,
			// a multisampled camera would produce a texture that cannot be bound as a plain
			// texture.
			var descriptor = renderingData.cameraData.cameraTargetDescriptor;
			descriptor.depthBufferBits = 0;
			descriptor.msaaSamples = 1;
			descriptor.bindMS = false;
			// Creates a new texture only when the camera target's size or format changes;
			// otherwise the handle is reused from frame to frame.
			RenderingUtils.ReAllocateHandleIfNeeded(
				ref temporaryColor,
				ref descriptor,
				FilterMode.Bilinear,
				TextureWrapMode.Clamp,
				name: "_GridTiltShiftColor"
			);
		}

		public override void Execute(ScriptableRenderContext context, ref RenderingData renderingData)
		{
			var command = CommandBufferPool.Get("Grid tilt shift");
			try
			{
				var source = renderingData.cameraData.renderer.cameraColorTargetHandle;
				Blitter.BlitCameraTexture(command, source, temporaryColor, material, 0);
				Blitter.BlitCameraTexture(command, temporaryColor, source, material, 1);
				context.ExecuteCommandBuffer(command);
			}
			finally
			{
				CommandBufferPool.Release(command);
			}
		}

		public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
		{
			var resources = frameData.Get<UniversalResourceData>();
			// The pass reads the active color as a source, which cannot be done when URP is
			// drawing straight to the back buffer, so the blur is skipped.
			if (resources.isActiveTargetBackBuffer)
				return;

			var source = resources.activeColorTexture;
			var descriptor = renderGraph.GetTextureDesc(source);
			descriptor.name = "_GridTiltShiftColor";
			// No clear is needed because the first blit overwrites every pixel.
			descriptor.clearBuffer = false;
			descriptor.depthBufferBits = DepthBits.None;
			descriptor.msaaSamples = MSAASamples.None;
			// Keep a transient temporary rather than sharing an application global, which could alias another feature.
			var temporary = renderGraph.CreateTexture(descriptor);

			RenderGraphUtils.AddBlitPass(
				renderGraph,
				new RenderGraphUtils.BlitMaterialParameters(source, temporary, material, 0),
				"Grid tilt shift horizontal"
			);
			RenderGraphUtils.AddBlitPass(
				renderGraph,
				new RenderGraphUtils.BlitMaterialParameters(temporary, source, material, 1),
				"Grid tilt shift vertical"
			);
		}
	}
}
