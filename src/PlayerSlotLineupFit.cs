using Spine.Unity;
using UnityEngine;

/// <summary>
/// Scales a lineup figure down so that its drawn extent fits inside
/// <see cref="Envelope"/>, measured over its first mesh updates.
/// </summary>
public static class PlayerSlotLineupFit
{
	/// <summary>
	/// How many mesh updates the fit measures before it unsubscribes.
	/// </summary>
	public const int SettleMeshes = 6;

	/// <summary>The size of the slot the figure is fitted into.</summary>
	public static readonly Vector2 Envelope = new Vector2(350, 400);

	/// <param name="rig">A skeleton whose controller has assets loaded.</param>
	public static void Attach(SpineUICharacterRepresentation rig)
	{
		var controller = rig != null ? rig.spineUIAnimationController : null;
		var graphic = controller != null ? controller.skeletonGraphic : null;

		if (graphic == null)
		{
			return;
		}

		var space = rig.transform;
		var authored = controller.transform.localScale;
		var applied = 1f;
		var largest = Vector2.zero;
		var meshes = 0;

		// The handler is only removed after SettleMeshes updates; a rig destroyed earlier is never
		// unsubscribed here.
		graphic.OnMeshAndMaterialsUpdated += OnMesh;

		void OnMesh(SkeletonGraphic drawn)
		{
			// The update that reaches the count is still measured before the handler stops.
			if (++meshes >= SettleMeshes)
			{
				drawn.OnMeshAndMaterialsUpdated -= OnMesh;
			}

			if (!SkeletonGraphicExtent.TryMeasure(drawn, space, out var drawnExtent))
			{
				return;
			}

			// The mesh already carries the scale of the pass that drew it, so the
			// absolute figure is recovered before being judged against anything.
			largest = Vector2.Max(largest, drawnExtent.size / applied);

			var scale = ScaleToFit(largest, Envelope);

			// The scale only ever shrinks, so a pose measured later can never enlarge the figure
			// again.
			if (scale < applied)
			{
				applied = scale;
				// Z is left authored because only the 2D extent is fitted.
				controller.transform.localScale = new Vector3(authored.x * scale, authored.y * scale, authored.z);
			}
		}
	}

	/// <summary>
	/// The largest uniform scale, at most 1, that keeps the figure inside the envelope.
	/// </summary>
	/// <param name="figure">The drawn extent with the current scale divided out: what the figure is worth at scale 1.</param>
	/// <returns>The scale to apply: 1 when the figure already fits, below 1 when it does not.</returns>
	public static float ScaleToFit(Vector2 figure, Vector2 envelope)
	{
		if (figure.x <= 0 || figure.y <= 0)
		{
			return 1;
		}

		// Never above the authored scale.
		return Mathf.Min(1, Mathf.Min(envelope.x / figure.x, envelope.y / figure.y));
	}
}
