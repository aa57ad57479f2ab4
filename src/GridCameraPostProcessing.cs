using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using MoreMountains.FeedbacksForThirdParty;
using Syretec.Quality;

/// <summary>Supplies the grid camera's reusable URP color grading volume and MMFeedbacks shaker components.</summary>
public static class GridCameraPostProcessing
{
	/// <summary>Attaches the reusable authored volume and feedback components to the grid camera's existing URP stack.</summary>
	public static Volume Attach(Camera camera)
	{
		if (camera == null)
			return null;

		var tier = GameQualityService.Profile;
		var cameraData = ConfigureCamera(camera);

		var volumeObject = new GameObject("GridCameraPostProcessing");
		volumeObject.transform.SetParent(camera.transform, false);

		var layer = volumeObject.layer;
		// Adds the new object's layer to the camera's volume mask so the global volume is picked
		// up by this camera.
		cameraData.volumeLayerMask = (LayerMask)((int)cameraData.volumeLayerMask | (1 << layer));

		var volume = volumeObject.AddComponent<Volume>();
		volume.isGlobal = true;
		volume.weight = 1f;
		// Share the project-authored graph instead of copying every override into a default in-memory profile.
		volume.sharedProfile = AuthoredProfile();

		volumeObject.AddComponent<MMVignetteShaker_URP>();
		volumeObject.AddComponent<MMChromaticAberrationShaker_URP>();
		ApplyBloom(volume, tier);
		// The grade sync only runs in the editor, where the authored profile can be edited live.
		if (Application.isEditor)
			GridCameraGradeSync.Attach(volume);
		Debug.Log($"[GridCameraPostProcessing] Volume and shakers attached ({tier.Tier}: {tier.Antialiasing}/{tier.AntialiasingQuality}, bloom {(tier.Bloom ? "on" : "off")})");

		return volume;
	}

	/// <summary>Applies the renderer, post pass, and the selected quality tier's anti-aliasing to one grid camera.</summary>
	public static UniversalAdditionalCameraData ConfigureCamera(Camera camera)
	{
		var tier = GameQualityService.Profile;
		var cameraData = camera.GetUniversalAdditionalCameraData();
		// Bind to the shared authored renderer, which owns the project render-feature wiring.
		var assets = PapercraftRoomAssets.Load();
		if (assets != null)
			cameraData.SetRenderer(assets.rendererIndex);
		cameraData.renderPostProcessing = true;
		// The depth texture is requested for the URP stack this camera now renders with.
		cameraData.requiresDepthTexture = true;
		ApplyAntialiasing(cameraData, tier);
		return cameraData;
	}

	/// <summary>Changes every owned camera and grading component without recreating live feedback state.</summary>
	public static void ApplyTier(Camera camera, Volume volume)
	{
		if (camera == null)
			return;

		var tier = GameQualityService.Profile;
		ApplyAntialiasing(camera.GetUniversalAdditionalCameraData(), tier);
		ApplyBloom(volume, tier);
	}

	/// <summary>Destroys the volume's instanced profile while leaving the project asset intact.</summary>
	public static void Release(Volume volume)
	{
		// Only an instanced copy is destroyed; the shared profile is a project asset and must stay
		// intact.
		if (volume == null || !volume.HasInstantiatedProfile())
			return;

		var profile = volume.profile;
		if (Application.isPlaying)
			Object.Destroy(profile);
		else
			Object.DestroyImmediate(profile);
	}

	/// <summary>Creates a runtime color grading profile with Papercraft Room-inspired default settings.</summary>
	public static VolumeProfile BuildDefaultProfile()
	{
		var profile = ScriptableObject.CreateInstance<VolumeProfile>();
		profile.name = "LabyrinthPostProcessing";

		// Components added with overrides off keep their defaults until an override is set;
		// vignette and chromatic aberration start active at zero so the shakers can drive them.
		var tonemapping = profile.Add<Tonemapping>(false);
		tonemapping.mode.Override(TonemappingMode.Neutral);

		var bloom = profile.Add<Bloom>(false);
		bloom.threshold.Override(1.2f);
		bloom.intensity.Override(0.1f);
		bloom.scatter.Override(0.55f);

		var colorAdjustments = profile.Add<ColorAdjustments>(false);
		colorAdjustments.postExposure.Override(0f);
		colorAdjustments.contrast.Override(16f);
		colorAdjustments.saturation.Override(0f);

		var vignette = profile.Add<Vignette>(true);
		vignette.intensity.value = 0f;

		var chromaticAberration = profile.Add<ChromaticAberration>(true);
		chromaticAberration.intensity.value = 0f;

		return profile;
	}

	private static VolumeProfile AuthoredProfile()
	{
		var assets = PapercraftRoomAssets.Load();
		if (assets != null && assets.postProcessing != null)
			return assets.postProcessing;

		Debug.LogWarning("[GridCameraPostProcessing] PapercraftRoomAssets has no post-processing profile; grading with the built-in defaults.");
		return BuildDefaultProfile();
	}

	private static void ApplyBloom(Volume volume, QualityTierProfile tier)
	{
		if (volume == null || volume.sharedProfile == null)
			return;

		// Reading profile here instantiates a per-volume copy, so the tier's bloom toggle never
		// edits the shared asset.
		if (volume.profile.TryGet<Bloom>(out var bloom))
			bloom.active = tier.Bloom;
	}

	private static void ApplyAntialiasing(UniversalAdditionalCameraData cameraData, QualityTierProfile tier)
	{
		cameraData.antialiasing = tier.Antialiasing;
		cameraData.antialiasingQuality = tier.AntialiasingQuality;
	}
}
