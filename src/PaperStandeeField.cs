using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The field half of the standee backing. The silhouette is drawn over the
/// artwork into the layout's local rectangle and run through the hole,
/// columns, spread, across and down passes of the field shader into
/// <see cref="Texture"/>.
/// </summary>
public sealed class PaperStandeeField
{
	public const string ShaderName = "Hidden/Syretec/PaperStandeeField";

	/// <summary>The name of the field's material, command buffer and profiler sample.</summary>
	public const string SampleName = "Paper standee field";

	private const int SilhouettePass = 0;
	private const int HolesPass = 1;
	private const int ColumnsPass = 2;
	private const int SpreadPass = 3;
	private const int AcrossPass = 4;
	private const int DownPass = 5;

	private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
	private static readonly int RadiusId = Shader.PropertyToID("_Radius");
	private static readonly int TexelCanvasId = Shader.PropertyToID("_TexelCanvas");
	private static readonly int HeightId = Shader.PropertyToID("_StandeeHeight");
	private static readonly int BandRowsId = Shader.PropertyToID("_BandRows");
	private static readonly int WindowColumnsId = Shader.PropertyToID("_WindowColumns");
	private static readonly int FootCutRowsId = Shader.PropertyToID("_FootCutRows");
	private static readonly int HoleSpanId = Shader.PropertyToID("_HoleSpan");
	private static readonly int FloorId = Shader.PropertyToID("_StandeeFloor");
	private static readonly int SilhouetteId = Shader.PropertyToID("_StandeeSilhouette");
	private static readonly int FilledId = Shader.PropertyToID("_StandeeFilled");

	/// <summary>The columns step's single-row result.</summary>
	private static readonly int ColumnsId = Shader.PropertyToID("_StandeeColumns");
	private static readonly int AcrossId = Shader.PropertyToID("_StandeeAcross");

	private readonly Material material;
	private readonly RenderTextureFormat pairFormat;
	private readonly RenderTextureFormat singleFormat;
	private readonly CommandBuffer commands = new CommandBuffer { name = SampleName };
	private readonly MaterialPropertyBlock art = new MaterialPropertyBlock();

	private PaperStandeeField(Shader shader)
	{
		material = new Material(shader) { name = SampleName, hideFlags = HideFlags.DontSave };
		// RGHalf holds the two channels the across and down passes write; ARGBHalf is the
		// fallback, and Create has already checked that it is supported.
		pairFormat = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGHalf) ? RenderTextureFormat.RGHalf : RenderTextureFormat.ARGBHalf;
		// Single-row results fall back to the pair format when RHalf is missing, so they never use
		// a format Create did not check.
		singleFormat = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RHalf) ? RenderTextureFormat.RHalf : pairFormat;
	}

	/// <summary>
	/// The computed field. `null` before the first draw.
	/// </summary>
	public RenderTexture Texture { get; private set; }

	public static PaperStandeeField Create()
	{
		var shader = Shader.Find(ShaderName);
		// Returns null rather than a half-working field, so callers must treat a missing field as
		// "no backing".
		if (shader == null || !shader.isSupported || !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf))
		{
			Debug.LogWarning($"[{nameof(PaperStandeeField)}] Shader '{ShaderName}' is missing or unsupported here; no standee backing is drawn.");
			return null;
		}

		return new PaperStandeeField(shader);
	}

	/// <summary>
	/// Recomputes the field into <see cref="Texture"/>.
	/// </summary>
	/// <param name="silhouette">
	/// The silhouette mesh, effect slots already removed, and the one from which
	/// <paramref name="layout"/> was built.
	/// </param>
	/// <param name="artwork">The drawn render target.</param>
	/// <param name="layout">The geometry, quantised by <see cref="PaperStandeeShape.Layout"/>.</param>
	public void Draw(Mesh silhouette, Texture artwork, PaperStandeeShape.FieldLayout layout)
	{
		// An invalid layout has zero width or height, so nothing is drawn and Texture keeps its
		// last contents.
		if (!layout.IsValid || silhouette == null || artwork == null)
			return;

		var blockColumns = layout.Width;
		var blockRows = layout.Height;
		// The texture is only reallocated when the snapped size changes, which Layout keeps rare
		// by reusing the previous layout.
		if (Texture == null || Texture.width != blockColumns || Texture.height != blockRows)
		{
			Release();
			Texture = new RenderTexture(blockColumns, blockRows, 0, pairFormat, RenderTextureReadWrite.Linear)
			{
				name = SampleName,
				filterMode = FilterMode.Bilinear,
				wrapMode = TextureWrapMode.Clamp,
				hideFlags = HideFlags.DontSave
			};
			Texture.Create();
		}

		// These are derived from the layout's texel size, so they change whenever Layout picks a
		// coarser texel for a large figure.
		material.SetFloat(RadiusId, PaperStandeeShape.RadiusTexels(layout.TexelCanvas));
		material.SetFloat(TexelCanvasId, layout.TexelCanvas);
		material.SetFloat(HeightId, blockRows);
		material.SetFloat(BandRowsId, PaperStandeeShape.BandRows(layout.TexelCanvas));
		material.SetFloat(WindowColumnsId, PaperStandeeShape.FootColumns(layout.TexelCanvas));
		material.SetFloat(FootCutRowsId, PaperStandeeShape.FootCutRows(layout.TexelCanvas));
		material.SetFloat(HoleSpanId, PaperStandeeShape.HoleSpanTexels(layout.TexelCanvas));
		art.SetTexture(MainTexId, artwork);

		// The silhouette is projected from the layout's local rectangle.
		var canvas = layout.Local;
		var commands = this.commands;
		commands.Clear();
		commands.BeginSample(SampleName);

		commands.GetTemporaryRT(SilhouetteId, blockColumns, blockRows, 0, FilterMode.Point, RenderTextureFormat.R8, RenderTextureReadWrite.Linear);
		commands.SetRenderTarget(SilhouetteId);
		// Only colour is cleared; the temporary targets have no depth buffer.
		commands.ClearRenderTarget(false, true, Color.clear);
		// The ortho projection maps exactly the layout's local rectangle onto the texture, so the
		// silhouette must be in the same local space the layout was built from.
		commands.SetViewProjectionMatrices(Matrix4x4.identity,
			Matrix4x4.Ortho(canvas.xMin, canvas.xMax, canvas.yMin, canvas.yMax, -1f, 1f));
		commands.DrawMesh(silhouette, Matrix4x4.identity, material, 0, SilhouettePass, art);

		commands.GetTemporaryRT(FilledId, blockColumns, blockRows, 0, FilterMode.Point, RenderTextureFormat.R8, RenderTextureReadWrite.Linear);
		commands.Blit(SilhouetteId, FilledId, material, HolesPass);

		// The columns and spread steps work on a single row, one texel per column.
		commands.GetTemporaryRT(ColumnsId, blockColumns, 1, 0, FilterMode.Point, singleFormat, RenderTextureReadWrite.Linear);
		commands.Blit(FilledId, ColumnsId, material, ColumnsPass);
		commands.GetTemporaryRT(FloorId, blockColumns, 1, 0, FilterMode.Point, singleFormat, RenderTextureReadWrite.Linear);
		commands.Blit(ColumnsId, FloorId, material, SpreadPass);

		// The floor row is bound as a global so the later passes can read it.
		commands.SetGlobalTexture(FloorId, FloorId);
		commands.GetTemporaryRT(AcrossId, blockColumns, blockRows, 0, FilterMode.Point, pairFormat, RenderTextureReadWrite.Linear);
		commands.Blit(FilledId, AcrossId, material, AcrossPass);
		commands.Blit(AcrossId, Texture, material, DownPass);

		// Temporaries are released in the buffer itself, so they live only while it executes.
		commands.ReleaseTemporaryRT(SilhouetteId);
		commands.ReleaseTemporaryRT(FilledId);
		commands.ReleaseTemporaryRT(ColumnsId);
		commands.ReleaseTemporaryRT(FloorId);
		commands.ReleaseTemporaryRT(AcrossId);
		commands.EndSample(SampleName);
		// Runs immediately, so Texture holds the new field once Draw returns.
		Graphics.ExecuteCommandBuffer(commands);
	}

	public void Release()
	{
		if (Texture == null)
			return;

		Texture.Release();
		// Release alone frees only the GPU memory; Destroy is needed because the texture is
		// DontSave and would otherwise leak.
		Object.Destroy(Texture);
		Texture = null;
	}

	public void Dispose()
	{
		Release();
		// After Dispose the field cannot draw again: the command buffer and material are gone.
		commands.Release();
		Object.Destroy(material);
	}
}
