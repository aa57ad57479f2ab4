using Syretec;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.UI.ProceduralImage;
using UnityEngine.UI;
using Spine.Unity;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A UI Character representation for Spine 2D skeletal animation characters.
/// Integration with the Spine workflow: https://github.com/EsotericSoftware/spine-unity/tree/4.2
/// </summary>
public class SpineUICharacterRepresentation : CharacterRepresentation
{
	/// <summary>
	/// Display name looked up in the SpineDataSO skin configurations; the lineup skin list is
	/// applied only when a configuration with exactly this name exists.
	/// </summary>
	public const string SKIN_CONFIGURATION_NAME_PLAYERSLOT_LINEUP = "PlayerSlot";

	public SpineUIAnimationController spineUIAnimationController;
	public SpineUISkinApplicator spineUISkinApplicator;

	[SerializeField] private GameObject visualsContainerHorizontalFlipper; //Optional root object for purpose of flipping Spine animation that has 0 x pivot offset

	// Lazily created on first access.
	private SpineCharacterOutline outline;
	public SpineCharacterOutline Outline =>
		outline ?? (outline = new SpineCharacterOutline(spineUIAnimationController, spineUISkinApplicator));

	public override Vector3 ActionTargetPosition => transform.position;

	protected override void OnDestroy()
	{
		outline?.Dispose();
		base.OnDestroy();
	}

	/// <summary>
	/// Initializes the Spine UI representation for the Non-Combat Stage such as Character Select and PlayerSLot Lineup. Note this method must run before 'SpineUIAnimationController.Start()` to ensure that the state is reliably set.
	/// </summary>
	public void InitializeForNonCombatStage()
	{
		// Without animation data neither skins nor the lineup offset are applied, but the idle
		// response below still runs.
		if (spineUIAnimationController != null && spineUIAnimationController.spineDataSO!= null)
		{
			var bodySectionSkinsList = spineUIAnimationController?.spineDataSO?.GetDefaultBodySectionSkinsList();
			if (bodySectionSkinsList != null && bodySectionSkinsList.Count > 0)
			{
				UpdateSpineSkin(bodySectionSkinsList);
			}

			//Offset the position of the character for the selection stage to look better
			transform.localPosition += new Vector3(0f, spineUIAnimationController.spineDataSO.verticalOffsetForCharacterSelectLineup, 0f);
		}

		// The character representation also activates a neutral idle response for character select
		ActivateAppropriateIdleResponse();
	}

	/// <summary>
	/// Initializes the Spine UI representation for the Player Slot Lineup such as the Pre-Battle and Battle. Note this method must run before 'SpineUIAnimationController.Start()` to ensure that the state is reliably set.
	/// </summary>
	public void InitializeForPlayerSlot()
	{
		// Runs the full non-combat setup first, so the lineup skin list below replaces the default
		// body skins it applied.
		InitializeForNonCombatStage();

		// The player slot lineup is "non-combat stage" but is also different from Character Select because the skeleton itself is scaled up by the asset's
		// internal scale + anchor chain... but the PlayerSlotLineup should trace a significantly larger portion of the character visual
		// and thus the "scale" property right above the skeleton container should be exposed to manual scaling in the prefab configuration from content creators
		if (spineUIAnimationController != null && spineUIAnimationController.spineDataSO != null)
		{
			SpineDataSO data = spineUIAnimationController.spineDataSO;

			if (data.TryGetSkinListByDisplayName(SKIN_CONFIGURATION_NAME_PLAYERSLOT_LINEUP, out List<string> skinList))
			{
				if (skinList != null)
				{
					// ReplaceSkin rebuilds the whole skin from this list, dropping anything
					// applied before it.
					spineUISkinApplicator.SetSkinFromList(skinList, SpineUISkinApplicator.SkinApplicationType.ReplaceSkin);
				}
			}

			if (data.hasCustomScaleForPlayerSlotLineup)
			{
				float scale = data.customScaleForPlayerSlotLineup;
				// Z stays 1 so only the on-screen size changes; the scale lands on the
				// controller's object, under this representation's transform.
				spineUIAnimationController.gameObject.transform.localScale = new Vector3(scale, scale, 1);
			}
		}

		// Attached after skin and scale are set, so the fit works on the final lineup look.
		PlayerSlotLineupFit.Attach(this);

		if (spineUIAnimationController?.skeletonGraphic != null)
		{
			// Animations run on unscaled time.
			spineUIAnimationController.skeletonGraphic.UnscaledTime = true;
		}
	}

	public override void InitializeForGridEnvironment()
	{
		base.InitializeForGridEnvironment();

		if (spineUIAnimationController != null && spineUIAnimationController.spineDataSO != null)
		{
			var bodySectionSkinsList = spineUIAnimationController?.spineDataSO?.GetDefaultBodySectionSkinsList();
			if (bodySectionSkinsList != null && bodySectionSkinsList.Count > 0)
			{
				UpdateSpineSkin(bodySectionSkinsList);
			}
		}
	}

	// Length of the body's death animation. Stays false without a DEAD response
	// or without the animation.
	public bool TryGetDeathClipSeconds(out float seconds)
	{
		seconds = 0f;
		// A missing DEAD response means no death is shown at all, so the clip length is not
		// reported even if the skeleton has the animation.
		if (responseHandler == null
			|| responseHandler.TryGettingResponseConfigByName(RESPONSE_STATE_DEAD) == null)
		{
			return false;
		}

		var clip = spineUIAnimationController?.skeletonGraphic?.SkeletonData?.FindAnimation(DEATH_ANIMATION_NAME);
		if (clip == null)
		{
			return false;
		}

		seconds = clip.Duration;
		return true;
	}

	public const string DEATH_ANIMATION_NAME = "death";

	// Plays a revive: the silent dead state first, then the revived reaction.
	public void PlayRevivedEntrance()
	{
		if (responseHandler == null)
		{
			return;
		}

		// The reaction below is activated even when the silent dead state could not be.
		if (responseHandler.ActivateResponse(RESPONSE_STATE_DEAD_SILENT))
		{
			// Apply the new animation state to the skeleton right away.
			var animationState = spineUIAnimationController?.skeletonGraphic;
			if (animationState?.AnimationState != null)
			{
				// Applying now poses the skeleton in the dead state before the revived reaction is
				// queued, so the old pose does not show for a frame.
				animationState.AnimationState.Apply(animationState.Skeleton);
			}
		}

		responseHandler.ActivateResponse(RESPONSE_REACTION_REVIVED);
	}

	public void UpdateSpineSkin(List<string> skinNames)
	{
		spineUISkinApplicator.SetSkinFromList(skinNames, SpineUISkinApplicator.SkinApplicationType.ReplaceSkin);
	}

	/// <summary>
	/// Applies the skins resolved from an authored look, either replacing the
	/// current skin or adding to it. No-op for empty selections.
	/// </summary>
	public void ApplyAuthoredLook(AuthoredCharacterLook authoredLook)
	{
		if (authoredLook == null || authoredLook.IsEmpty)
		{
			return;
		}

		List<string> lookSkins = AuthoredCharacterLookResolver.ResolveSkins(
			authoredLook,
			spineUIAnimationController?.spineDataSO,
			name);
		// Nothing resolved leaves the current skin untouched instead of replacing it with an empty
		// skin.
		if (lookSkins.Count == 0)
		{
			return;
		}

		spineUISkinApplicator?.SetSkinFromList(lookSkins, authoredLook.replaceSkin
			? SpineUISkinApplicator.SkinApplicationType.ReplaceSkin
			: SpineUISkinApplicator.SkinApplicationType.AddToSkin);
	}

	/// <summary>
	/// Applies a character's resolved cosmetics: skins replace the current skin,
	/// the authored look is layered on top, then color tints are set per slot.
	/// </summary>
	public void ApplyCosmetics(CharacterId characterId, PlayerEquipment equipment,
		AuthoredCharacterLook authoredLook = null)
	{
		// Twinkle tracking runs regardless of equipment.
		SpineGoldTwinkles.Track(this, characterId);

		var resolution = EquippedCosmeticsResolver.Resolve(characterId, equipment);
		bool hasAuthoredLook = authoredLook != null && !authoredLook.IsEmpty;
		// Returns early only when there is neither equipment nor an authored look; either one
		// alone is enough to continue.
		if (resolution == null && !hasAuthoredLook)
		{
			return;
		}

		// An empty skin list keeps the current skin, since ReplaceSkin would clear it.
		if (resolution != null && resolution.skins.Count > 0)
		{
			UpdateSpineSkin(resolution.skins);
		}

		// Authored look edits are layered on top of the cosmetic skins, before the tints below.
		ApplyAuthoredLook(authoredLook);

		// Tints come only from equipment; an authored look alone gets no tints.
		if (resolution == null)
		{
			return;
		}

		foreach (var tint in resolution.tints)
		{
			// Invalid hex strings are logged and skipped; the other tints are still applied.
			if (ColorUtility.TryParseHtmlString(tint.colorHex, out Color color))
			{
				spineUIAnimationController?.SetSlotColor(tint.slotName, color);
			}
			else
			{
				Debug.LogWarning($"[SpineUICharacterRepresentation] ApplyCosmetics: invalid tint color '{tint.colorHex}' for slot '{tint.slotName}'");
			}
		}
	}

	public void SetFacingDirection(bool faceRightward)
	{
		// Without the flipper object facing cannot change, and IsFacingRightward then reports the
		// skeleton's own facing.
		if (visualsContainerHorizontalFlipper == null) return;

		//The setupPoseFacingDirection exposed on SpineDataSO determines the flip option naturally from Spine's point of view.
		//Here the need for due diligence is to determine the skeleton's visuals are already facing the right direction or not
		//by comparing the setupPoseFacingDirection with the currently active FlipX returned by the animation controller.
		bool skeletonFacesRightward = SkeletonCurrentlyFacesRightward();

		//Then here flip anyway if it's already facing the right direction and the user is intending to change its direction, and vice versa.
		bool shouldConsiderFlipping = skeletonFacesRightward ^ faceRightward;

		Vector3 scale = visualsContainerHorizontalFlipper.transform.localScale;
		// Only the sign is set, using Abs, so any authored width is kept and repeated calls give
		// the same result.
		scale.x = shouldConsiderFlipping ? -Mathf.Abs(scale.x) : Mathf.Abs(scale.x);

		visualsContainerHorizontalFlipper.transform.localScale = scale;
	}

	public override void FaceTowards(Vector3 worldPosition)
	{
		//Compare current position to the target position to determine direction to face
		float directionToFace = worldPosition.x - transform.position.x;

		if (Mathf.Approximately(directionToFace, 0f))
		{
			// Target is vertically aligned — preserve current facing to avoid stutter jitter
			return;
		}

		SetFacingDirection(directionToFace > 0f);
	}

	public override bool IsFacingRightward()
	{
		// A negative x scale on the flipper counts as one extra flip on top of the skeleton's own
		// facing.
		bool invokedFlipXRightToLeft = visualsContainerHorizontalFlipper != null && visualsContainerHorizontalFlipper.transform.localScale.x < 0;
		bool skeletonFacesRightward = SkeletonCurrentlyFacesRightward();

		bool currentlyFacesRightward = skeletonFacesRightward ^ invokedFlipXRightToLeft;

		return currentlyFacesRightward;
	}

	private bool SkeletonCurrentlyFacesRightward()
	{
		bool flipXActive = spineUIAnimationController != null && spineUIAnimationController.GetFlipX();

		// Setup pose facing right, XORed with FlipX: right plus flip means left. With no
		// controller or data the setup pose counts as facing left.
		return
			(spineUIAnimationController != null
			&& spineUIAnimationController.spineDataSO != null
			&& spineUIAnimationController.spineDataSO.setupPoseFacingDirection == SpineDataSO.SetupPoseFacingDirection.Right) ^ flipXActive;
	}
}
