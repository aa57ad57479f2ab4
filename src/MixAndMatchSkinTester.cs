/*
 * Turns a hand-set list of per-section indices into skin names through the rig's data asset, then
 * passes those names to the character to update its skin.
 */
using System.Collections.Generic;
using UnityEngine;

public class MixAndMatchSkinTester : MonoBehaviour
{
	public SpineUICharacterRepresentation spineUICharacterRepresentation;

	public List<int> pseudoSkinBodyPartIndexSelections = new List<int>();

	public void ApplyPseudoSelections()
	{
		// The indices are passed unchanged, so GetAggregatedBodySectionSkinsList decides what each
		// one selects.
		List<string> aggregatedBodySectionSkinsList = spineUICharacterRepresentation.spineUIAnimationController.spineDataSO.GetAggregatedBodySectionSkinsList(pseudoSkinBodyPartIndexSelections);
		spineUICharacterRepresentation.UpdateSpineSkin(aggregatedBodySectionSkinsList);
	}
}
