using UnityEngine;
using UnityEngine.UI;

namespace Syretec {
	/// <summary>
	/// A small triangle that always aims at a target: how a speech bubble
	/// shows who is talking.
	///
	/// Two local vertices set the base; the third is the target's position,
	/// so the tip lands exactly on the target. No child rect is needed, so
	/// the tail keeps drawing even when the target itself is inactive.
	/// </summary>
	[ExecuteAlways]
	public class BubbleTail : MaskableGraphic {
		[SerializeField] RectTransform target;   // not a sibling: cross-canvas targets work

		/// <summary>Aim at a new target.</summary>
		public void SetTarget(RectTransform value) {
			target = value;
			SetVerticesDirty();
		}

		protected override void OnEnable() {
			base.OnEnable();
			raycastTarget = false;                // visual only
		}

		// Layout may move the target without touching this graphic, so the
		// tail checks the tip every frame and rebuilds only when it has
		// actually moved.
		void Update() {
			if (target == null) return;
			// The 0.01 threshold is on squared distance, so the tip must move about a tenth of a
			// local unit before the mesh is rebuilt.
			if ((LocalTip() - lastTip).sqrMagnitude > 0.01f) SetVerticesDirty();
		}

		Vector2 LocalTip() => rectTransform
			.InverseTransformPoint(target.position);

		Vector2 lastTip;
		float baseWidth = 70f;                    // local units

		protected override void OnPopulateMesh(VertexHelper vh) {
			vh.Clear();
			if (target == null) return;

			// A tip on the base's center has no direction: aim straight down.
			Vector2 tip = LocalTip();
			// Recorded here so Update compares against the tip that was actually drawn.
			lastTip = tip;
			Vector2 direction = tip.sqrMagnitude > 0.0001f
				? tip.normalized : Vector2.down;
			// Perpendicular to the aim, half the base width each way: with 70 units the base
			// corners sit 35 units either side of the pivot.
			Vector2 across = new Vector2(-direction.y, direction.x) * (baseWidth / 2);

			var v = UIVertex.simpleVert;
			v.color = color;
			v.position = across;     vh.AddVert(v);
			v.position = -across;    vh.AddVert(v);
			v.position = tip;        vh.AddVert(v);
			vh.AddTriangle(0, 1, 2);
			// Adding the reverse winding too means the triangle shows whichever way the tip
			// points, including when the tail is mirrored.
			vh.AddTriangle(2, 1, 0);               // double-sided: fill winding is not ours
		}
	}
}
