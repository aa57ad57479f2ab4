using Spine;
using Spine.Unity;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Applies a list of skins to a <see cref="SkeletonGraphic"/> at runtime, either
/// replacing the current skin with their combination or adding each to the current
/// skin, and re-applies them whenever the skeleton graphic is rebuilt.
/// </summary>
[ExecuteInEditMode]
public class SpineUISkinApplicator : MonoBehaviour {
	public enum SkinApplicationType {
		ReplaceSkin,
		AddToSkin
	}
		
	public enum AutomaticApplicationOption {
		None, OnStart
	}

	public SkeletonGraphic targetSkeletonGraphic;
	public bool ignoreSkinNotFoundError;

	public AutomaticApplicationOption automaticApplyOption = AutomaticApplicationOption.OnStart;
	public SkinApplicationType applicationType = SkinApplicationType.ReplaceSkin;
	public bool replaceSkinApplyInEditMode = true;

	public event System.Action SkinApplied;
	
	[SpineSkin(dataField:"targetSkeletonGraphic")]
	public List<string> skinEntries = new List<string>(1);

	/// <summary>
	/// Remembers which graphic holds the rebuild handler, so changing the target in the inspector
	/// unsubscribes the old one.
	/// </summary>
	private SkeletonGraphic subscribedTarget;

	void Start () {
		// In the editor only ReplaceSkin is applied automatically; AddToSkin would stack the skins
		// again each time.
		if (Application.isPlaying == false && applicationType == SkinApplicationType.ReplaceSkin && replaceSkinApplyInEditMode) {
			Activate();
		}
		
		if (Application.isPlaying && automaticApplyOption == AutomaticApplicationOption.OnStart) {
			Activate();
		}
	}

	private void OnEnable () {
		SubscribeToRebuild();
	}

	private void OnDisable () {
		UnsubscribeFromRebuild();
	}

	private void OnValidate () {
		if(Application.isPlaying)
			return;
		
		if(targetSkeletonGraphic == null)
			targetSkeletonGraphic = GetComponent<SkeletonGraphic>();

		if (targetSkeletonGraphic == null) {
			targetSkeletonGraphic = GetComponentInParent<SkeletonGraphic>();
		}

		// OnValidate can change the target while enabled, so the subscription is refreshed here
		// too.
		SubscribeToRebuild();

		if (targetSkeletonGraphic != null && applicationType == SkinApplicationType.ReplaceSkin && replaceSkinApplyInEditMode) {
			Activate();
		}
	}

	private void OnDestroy () {
		UnsubscribeFromRebuild();
	}

	private void SubscribeToRebuild () {
		// Avoids adding HandleRebuild twice to the same graphic.
		if (targetSkeletonGraphic == subscribedTarget) return;
		UnsubscribeFromRebuild();
		if (targetSkeletonGraphic != null) {
			targetSkeletonGraphic.OnRebuild += HandleRebuild;
			subscribedTarget = targetSkeletonGraphic;
		}
	}

	private void UnsubscribeFromRebuild () {
		if (subscribedTarget != null) {
			subscribedTarget.OnRebuild -= HandleRebuild;
			subscribedTarget = null;
		}
	}

	/// <summary>
	/// A rebuild resets the skeleton's skin, so the entries are applied again to keep the chosen
	/// look.
	/// </summary>
	private void HandleRebuild (SkeletonGraphic skeletonGraphic) {
		// Inactive or disabled appliers do not re-apply skins on rebuilds.
		if (!isActiveAndEnabled) {
			return;
		}

		if (Application.isPlaying) {
			if (automaticApplyOption == AutomaticApplicationOption.None) {
				return;
			}
		}
		else {
			// Only re-apply during play mode or the Replace mode in the editor.
			if (applicationType != SkinApplicationType.ReplaceSkin || !replaceSkinApplyInEditMode) {
				return;
			}
		}
		Activate();
	}
	
	public void Activate () {
		if (!ValidTargetAndSkeleton()) {
			return;
		}

		switch (applicationType) {
			case SkinApplicationType.ReplaceSkin: {
				ApplyAsReplace();
				break;
			}
			case SkinApplicationType.AddToSkin: {
				ApplyAsAddToSkin();
				break;
			}
		}
	}

	public void ApplyAsReplace () {
		if (SkippedForMissingSkeleton()) {
			return;
		}

		// Combine all listed skins into a fresh skin and swap it in at once.
		Skin builtSkin = new Skin("buildSkin");
		// Empty names are skipped and missing skins are logged unless ignoreSkinNotFoundError is
		// set; a list with no valid skins still swaps in an empty skin.
		foreach (var skinName in skinEntries) {
			if (string.IsNullOrEmpty(skinName)) {
				continue;
			}

			Skin skin = targetSkeletonGraphic.Skeleton.Data.FindSkin(skinName);
			if (skin != null) {
				builtSkin.AddSkin(skin);
			} else if (!ignoreSkinNotFoundError) {
				Debug.LogError("Error: skin not found, skinName: " + skinName, gameObject);
			}
		}

		targetSkeletonGraphic.Skeleton.SetSkin(builtSkin);
		// Slots are reset so attachments from the previous skin do not stay visible.
		targetSkeletonGraphic.Skeleton.SetSlotsToSetupPose();
		SkinApplied?.Invoke();
	}

	public void ApplyAsAddToSkin () {
		if (SkippedForMissingSkeleton()) {
			return;
		}

		foreach (var skinName in skinEntries) {
			if (string.IsNullOrEmpty(skinName)) {
				continue;
			}

			// Each found skin makes a new combined skin, so the entries stack in list order on top
			// of whatever was current.
			Skin skin = targetSkeletonGraphic.Skeleton.Data.FindSkin(skinName);
			if (skin != null) {
				// Combine the current skin with the new one into a fresh skin.
				Skin currentSkin = targetSkeletonGraphic.Skeleton.Skin;
				Skin combinedSkin = new Skin("combinedSkin");
				if (currentSkin != null) {
					combinedSkin.AddSkin(currentSkin);
				}
				combinedSkin.AddSkin(skin);
				targetSkeletonGraphic.Skeleton.SetSkin(combinedSkin);
				targetSkeletonGraphic.Skeleton.SetSlotsToSetupPose();
			} else if (!ignoreSkinNotFoundError) {
				Debug.LogError("Error: skin not found, skinName: " + skinName, gameObject);
			}
		}

		// Always invoke SkinApplied whether or not a skin was found or added
		SkinApplied?.Invoke();
	}

	/// <summary>
	/// Replaces the skin entries with the supplied skin names and applies them
	/// with the given application type.
	/// </summary>
	public void SetSkinFromList (List<string> skinNames, SkinApplicationType applicationType) {
		if (skinNames == null) {
			return;
		}

		// The list is copied into skinEntries, so rebuilds re-apply these names even if the caller
		// later changes its own list.
		skinEntries.Clear();
		foreach (var skinName in skinNames) {
			skinEntries.Add(skinName);
		}

		// The type given here applies only to this call; the applicationType field used by
		// Activate and rebuilds is not changed.
		switch (applicationType) {
			case SkinApplicationType.ReplaceSkin:
				ApplyAsReplace();
				break;
			case SkinApplicationType.AddToSkin:
				ApplyAsAddToSkin();
				break;
		}
	}

	public void RevertToDefaultSkin () {
		targetSkeletonGraphic.Skeleton.SetSkin(targetSkeletonGraphic.Skeleton.Data.DefaultSkin);
	}

	// Logs a warning and skips skin application when no skeleton is initialized.
	private bool SkippedForMissingSkeleton() {
		if (ValidTargetAndSkeleton()) {
			return false;
		}

		Debug.LogWarning("[SpineUISkinApplicator] No initialized skeleton on '" + name
			+ "' (SkeletonDataAsset '" + targetSkeletonGraphic?.SkeletonDataAsset?.name
			+ "' failed to load?); skin application skipped.", gameObject);
		return true;
	}

	/// <summary>
	/// A graphic whose SkeletonDataAsset failed to load has no Skeleton, so checking the reference
	/// alone is not enough.
	/// </summary>
	public bool ValidTargetAndSkeleton () {
		if (targetSkeletonGraphic == null) {
			return false;
		}

		return targetSkeletonGraphic.Skeleton != null;
	}
}
