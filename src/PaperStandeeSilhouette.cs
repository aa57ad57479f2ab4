using System;
using System.Collections.Generic;
using Spine;
using Spine.Unity;
using UnityEngine;

/// <summary>
/// The silhouette mesh the field pass reads each frame: the drawn skeleton's
/// geometry with effect slots' alpha zeroed, in the rig's local space.
/// </summary>
public sealed class PaperStandeeSilhouette
{
	/// <summary>
	/// Every sequence-driven region or mesh attachment, and every slot whose name
	/// says glow.
	/// </summary>
	public static bool IsEffect(Slot slot) =>
		(slot.Attachment is RegionAttachment region && region.Sequence != null) ||
		(slot.Attachment is MeshAttachment mesh && mesh.Sequence != null) ||
		slot.Data.Name.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0;

	/// <summary>
	/// Marks, in vertex order, which drawn vertices belong to an effect slot, by
	/// walking the visible slots in draw order. False when the marks do not
	/// account for every drawn vertex.
	/// </summary>
	public static bool MarkEffectVertices(Skeleton skeleton, int drawnCount, List<bool> effect)
	{
		effect.Clear();
		if (skeleton == null)
			return false;

		var items = skeleton.DrawOrder.Items;
		for (int i = 0, count = skeleton.DrawOrder.Count; i < count; i++)
		{
			var slot = items[i];
			// These skips must match the slots the generator leaves out, or the vertex count will
			// not match and every mark is dropped.
			if (!slot.Bone.Active || slot.A == 0f)
				continue;

			var attachment = slot.Attachment;
			int vertices;
			if (attachment is RegionAttachment)
				vertices = 4;
			else if (attachment is MeshAttachment mesh)
				vertices = mesh.WorldVerticesLength >> 1;
			else
				vertices = 0;

			if (vertices == 0)
				continue;

			var isEffect = IsEffect(slot);
			for (int j = 0; j < vertices; j++)
				effect.Add(isEffect);
		}

		// A count mismatch means the walk cannot be lined up with the drawn buffer, so the caller
		// must not use the marks.
		return effect.Count == drawnCount;
	}

	/// <summary>
	/// The silhouette's extent in the rig's local space, measured from the
	/// geometry the rig last produced, leaving out transparent and effect
	/// vertices.
	/// </summary>
	public static bool TryDrawnBounds(SkeletonGraphic rig, List<bool> effects, out Rect bounds)
	{
		bounds = default;
		effects.Clear();
		// With several canvas renderers the last mesh is not the whole figure, so nothing is
		// measured.
		Mesh cached = rig != null && rig.IsValid && !rig.allowMultipleCanvasRenderers
			? rig.GetLastMesh()
			: null;
		MeshGenerator meshGenerator = cached != null
			? rig.MeshGenerator
			: null;
		var drawnVertices = meshGenerator != null && cached.subMeshCount > 0
			? meshGenerator.VertexCount
			: 0;

		if (drawnVertices == 0)
			return false;

		// When the walk does not reproduce this mesh, no vertex is called an effect.
		if (!MarkEffectVertices(rig.Skeleton, drawnVertices, effects))
		{
			effects.Clear();
		}

		var buffers = meshGenerator.Buffers;
		var min = new Vector2(float.MaxValue, float.MaxValue);
		var max = new Vector2(float.MinValue, float.MinValue);

		for (var i = 0; i < drawnVertices; i++)
		{
			// Fully transparent vertices are left out so hidden attachments do not widen the
			// bounds.
			if (buffers.colorBuffer[i].a == 0)
				continue;

			if (i < effects.Count && effects[i])
				continue;

			var point = buffers.vertexBuffer[i];
			min = Vector2.Min(min, point);
			max = Vector2.Max(max, point);
		}

		// Every vertex was skipped, so there are no bounds to report.
		if (max.x < min.x)
			return false;

		bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
		return true;
	}

	/// <summary>
	/// The drawn bounds' two corners carried through the rig's transform and back
	/// through `space`'s inverse.
	/// </summary>
	public static bool TryDrawnBoundsIn(SkeletonGraphic rig, Transform space, List<bool> effects, out Rect bounds)
	{
		if (!TryDrawnBounds(rig, effects, out var local))
		{
			bounds = default;
			return false;
		}

		var rigTransform = rig.transform;
		// Only two corners are carried across, so under rotation the result covers those corners,
		// not the full rotated rectangle.
		var min = space.InverseTransformPoint(rigTransform.TransformPoint(local.min));
		var max = space.InverseTransformPoint(rigTransform.TransformPoint(local.max));
		bounds = Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
		return true;
	}

	private readonly List<int> sourceTriangles = new List<int>();
	private readonly List<int> builtTriangles = new List<int>();
	private readonly List<bool> effectVertices = new List<bool>();
	private Color32[] colors = new Color32[0];
	private Vector3[] positions = new Vector3[0];
	private Vector3[] drawnPositions = new Vector3[0];
	private Color32[] drawnColors = new Color32[0];
	private int drawnCount = -1;
	private float movedSq;
	private bool alphaChanged;

	public Mesh Mesh { get; private set; }
	public int Vertices { get; private set; }
	public int EffectVertices { get; private set; }

	public bool MovedSinceDrawn(float step)
		=> drawnCount != Vertices || alphaChanged || movedSq > step * step;

	public void MarkDrawn()
	{
		var count = Vertices;
		if (drawnPositions.Length < count)
		{
			Array.Resize(ref drawnPositions, count);
		}

		if (drawnColors.Length < count)
		{
			Array.Resize(ref drawnColors, count);
		}

		Array.Copy(positions, drawnPositions, count);
		Array.Copy(colors, drawnColors, count);
		drawnCount = count;
		movedSq = 0f;
		alphaChanged = false;
	}

	/// <summary>
	/// Copies the generator's geometry with effect vertices' alpha zeroed, and
	/// gives the drawn bounds in the rig's local space.
	/// </summary>
	public bool Copy(SkeletonGraphic rig, out Rect bounds)
	{
		// Copy also fills effectVertices, so the marks used below come from the same frame.
		if (!TryDrawnBounds(rig, effectVertices, out bounds))
			return false;

		var meshGenerator = rig.MeshGenerator;
		var drawnVertices = meshGenerator.VertexCount;

		if (Mesh == null)
		{
			Mesh = new Mesh { name = "Paper standee silhouette", hideFlags = HideFlags.DontSave };
		}

		var buffers = meshGenerator.Buffers;
		if (colors.Length < drawnVertices)
		{
			Array.Resize(ref colors, drawnVertices);
		}

		if (positions.Length < drawnVertices)
		{
			Array.Resize(ref positions, drawnVertices);
		}

		Array.Copy(buffers.vertexBuffer, positions, drawnVertices);

		// Alpha and drift are measured against the copy taken at the last draw.
		var comparable = drawnCount == drawnVertices;
		float worst = 0f;
		bool alphaChanged = false;
		int effects = 0;
		for (int i = 0; i < drawnVertices; i++)
		{
			var isEffect = i < effectVertices.Count && effectVertices[i];
			effects += isEffect ? 1 : 0;
			var color = buffers.colorBuffer[i];
			if (isEffect)
			{
				color.a = 0;
			}

			colors[i] = color;

			if (!comparable)
				continue;

			// Compared after effect zeroing, so effect slots fading never trigger a redraw.
			alphaChanged |= color.a != drawnColors[i].a;
			var drift = (positions[i] - drawnPositions[i]).sqrMagnitude;
			if (drift > worst)
				worst = drift;
		}

		movedSq = worst;
		this.alphaChanged = alphaChanged;

		rig.GetLastMesh().GetTriangles(sourceTriangles, 0);
		// Triangles are only rebuilt when the count or indices change, keeping the usual frame to
		// a vertex, UV and colour update.
		var rebuild = Mesh.vertexCount != drawnVertices || !SameTriangles(sourceTriangles, builtTriangles);
		if (rebuild)
		{
			// Clear comes before SetVertices so old triangles cannot point past a shorter vertex
			// list.
			Mesh.Clear();
		}

		Mesh.SetVertices(buffers.vertexBuffer, 0, drawnVertices);
		if (rebuild)
		{
			Mesh.SetTriangles(sourceTriangles, 0, false);
			builtTriangles.Clear();
			builtTriangles.AddRange(sourceTriangles);
		}
		Mesh.SetUVs(0, buffers.uvBuffer, 0, drawnVertices);
		Mesh.SetColors(colors, 0, drawnVertices);

		Vertices = drawnVertices;
		EffectVertices = effects;
		return true;
	}

	public void Dispose()
	{
		// Safe to call more than once; a later Copy creates a fresh mesh.
		if (Mesh != null)
		{
			UnityEngine.Object.Destroy(Mesh);
		}

		Mesh = null;
	}

	private static bool SameTriangles(List<int> a, List<int> b)
	{
		if (a.Count != b.Count)
			return false;

		for (int i = 0; i < a.Count; i++)
		{
			if (a[i] != b[i])
				return false;
		}

		return true;
	}
}
