using Spine.Unity;
using UnityEngine;

/// <summary>
/// Ties the standee's backing to its rig's lifetime: when the rig is destroyed,
/// the backing's object goes with it.
/// </summary>
[DisallowMultipleComponent]
public sealed class PaperStandeeRigWatch : MonoBehaviour
{
	private SkeletonGraphicPaperStandee backing;

	public static void Watch(SkeletonGraphic rig, SkeletonGraphicPaperStandee backing)
	{
		if (rig == null || backing == null)
			return;

		// Reuses an existing watch, so a rig only ever tracks its latest backing and an earlier
		// one is no longer destroyed with it.
		var watch = rig.GetComponent<PaperStandeeRigWatch>();
		if (watch == null)
			watch = rig.gameObject.AddComponent<PaperStandeeRigWatch>();

		watch.backing = backing;
	}

	private void OnDestroy()
	{
		// Unity's null check also covers a backing that was already destroyed.
		if (backing != null)
			Object.Destroy(backing.gameObject);
	}
}
