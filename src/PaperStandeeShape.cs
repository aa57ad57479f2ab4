using UnityEngine;

/// <summary>
/// The standee backing's shape constants, in canvas units, and the field layout
/// sized from the drawn bounds.
/// </summary>
public static class PaperStandeeShape
{
	/// <summary>The extents are taken this much past the bounds.</summary>
	public const float Grow = 7f;

	public const float RedrawStep = 0.75f;
	public const float Lift = 3f;
	public const float Keyline = 3f;
	public const float KeylineSlant = 0.2f;
	public const float KeylineWander = 0.1f;
	public const float KeylineMax = 3.9f;
	public const float Swell = 1.2f;
	public const float SwellFeature = 10f;
	public const float Fillet = 6f;
	public const float HoleSpan = 64f;
	public const float FloorBand = 16f;
	public const float FootWidth = 40f;
	public const float FootCut = 12.099999f;

	/// <summary>The largest a slot may scale the figure, so the largest reach it can cast.</summary>
	public const float MaxPop = 1.25f;

	public const float TexelCanvasUnits = 2f;

	/// <summary>The widest field texture, in texels.</summary>
	public const int MaxTexels = 1024;

	public const int SnapTexels = 16;

	/// <summary>
	/// The foot cut scaled by the slot's scale; for example at MaxPop the reach is 12.1 × 1.25,
	/// about 15.1 canvas units.
	/// </summary>
	public static float Reach(float pop) => FootCut * pop;

	/// <summary>How far the field reaches past the drawn bounds, in canvas units.</summary>
	public static float Margin => Reach(MaxPop) + 3.75f;

	public static int RadiusTexels(float texelCanvas)
		=> Mathf.CeilToInt(Reach(MaxPop) / texelCanvas) + 2;

	public static int BandRows(float texelCanvas)
		=> Mathf.CeilToInt(FloorBand / texelCanvas);

	public static int FootColumns(float texelCanvas)
		=> Mathf.CeilToInt(FootWidth / texelCanvas);

	public static float FootCutRows(float texelCanvas)
		=> FootCut / texelCanvas;

	public static float HoleSpanTexels(float texelCanvas)
		=> HoleSpan / texelCanvas;

	/// <summary>
	/// The field in local space: the drawn bounds grown by <see cref="Margin"/>,
	/// snapped to whole texel blocks. The previous layout is kept while it still
	/// holds the grown bounds at the same scale.
	/// </summary>
	public static FieldLayout Layout(Rect bounds, float localPerCanvas, FieldLayout previous)
	{
		if (bounds.width <= 0f || bounds.height <= 0f || localPerCanvas <= 0f)
			return default;

		float grow = Margin * localPerCanvas;
		var grown = Rect.MinMaxRect(bounds.xMin - grow, bounds.yMin - grow, bounds.xMax + grow, bounds.yMax + grow);
		float span = Mathf.Max(grown.width, grown.height) / localPerCanvas;
		// 992 plus the 32 texels of padding below gives 1024, MaxTexels; larger figures get
		// coarser texels so the field stays within that width.
		float texelCanvas = Mathf.Max(TexelCanvasUnits, span / 992f);
		// Reusing the previous layout keeps the texture size steady while the figure moves inside
		// it, so Draw does not reallocate.
		if (previous.IsValid
			&& Mathf.Approximately(previous.LocalPerCanvas, localPerCanvas)
			&& Mathf.Approximately(previous.TexelCanvas, texelCanvas)
			&& Contains(previous.Local, grown))
			return previous;

		// For example a 400-unit-wide grown rect at one local unit per canvas unit and 2 units per
		// texel gives 200 + 32 = 232, snapped up to 240.
		int width = Snap(grown.width / localPerCanvas / texelCanvas + 32f);
		int height = Snap(grown.height / localPerCanvas / texelCanvas + 32f);
		// The local rect is built from the snapped size, so it is a little larger than the grown
		// bounds and stays centred on them.
		var size = new Vector2(width, height) * (texelCanvas * localPerCanvas);
		return new FieldLayout(new Rect(grown.center - size / 2f, size), width, height, texelCanvas, localPerCanvas);
	}

	private static int Snap(float texels)
		=> Mathf.Min(MaxTexels, Mathf.CeilToInt(texels / SnapTexels) * SnapTexels);

	private static bool Contains(Rect outer, Rect inner)
		=> outer.xMin <= inner.xMin && outer.yMin <= inner.yMin && outer.xMax >= inner.xMax && outer.yMax >= inner.yMax;

	public readonly struct FieldLayout
	{
		public FieldLayout(Rect local, int width, int height, float texelCanvas, float localPerCanvas)
		{
			Local = local;
			Width = width;
			Height = height;
			TexelCanvas = texelCanvas;
			LocalPerCanvas = localPerCanvas;
		}

		public Rect Local { get; }
		public int Width { get; }
		public int Height { get; }
		public float TexelCanvas { get; }
		public float LocalPerCanvas { get; }

		public bool IsValid => Width > 0 && Height > 0;

		public Vector2 CanvasSize => new Vector2(Width, Height) * TexelCanvas;
	}
}
