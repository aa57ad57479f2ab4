/*
 * Holds a serializable set of animation configurations and track-clear entries for a Spine UI
 * element. SyncSpineDataSO pushes one SpineDataSO to the profile, each configuration and each
 * clear entry's track resolver. The two activate methods apply every clear entry before any
 * configuration. Null lists and null entries are skipped throughout.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Animation profile: preconfigured animations and track clears for a Spine element.
/// </summary>
[System.Serializable]
public class SpineAnimationProfile
{
    /// <summary>
    /// Hidden in the inspector because SyncSpineDataSO assigns this value.
    /// </summary>
    [HideInInspector]
    public SpineDataSO spineDataSO;
    public List<SpineAnimationConfig> animationConfigurationList = new List<SpineAnimationConfig>();
    /// <summary>
    /// Unlike the configuration list, this list has no initializer and may be null; every loop over
    /// it checks for that.
    /// </summary>
    public List<SpineAnimationClearConfig> animationLayerClearList;

    public void SyncSpineDataSO(SpineDataSO incomingSpineData)
    {
        spineDataSO = incomingSpineData;

        if (animationConfigurationList != null)
        {
            foreach (SpineAnimationConfig cfg in animationConfigurationList)
            {
                if (cfg != null)
                    cfg.SyncSpineDataSO(incomingSpineData);
            }
        }

        if (animationLayerClearList != null)
        {
            foreach (SpineAnimationClearConfig clarConfig in animationLayerClearList)
            {
                // An entry with no resolver is skipped. The resolver receives the data directly,
                // not through a sync method.
                if (clarConfig?.trackIndex_TrackResolver != null)
                    clarConfig.trackIndex_TrackResolver.spineDataSO = incomingSpineData;
            }
        }
    }

    public virtual void Activate_SpineUIAnimationController(SpineUIAnimationController spineUIAnimationController)
    {
        if (spineUIAnimationController == null)
        {
            Debug.LogWarning("[SpineAnimationProfile] Activate_SpineUIAnimationController called with a null controller.");
            return;
        }

        // The clears run first, so any track a clear touches is cleared before the configurations
        // are applied.
        if (animationLayerClearList != null)
        {
            foreach (SpineAnimationClearConfig clearConfig in animationLayerClearList)
            {
                if (clearConfig != null)
                    clearConfig.Activate_SpineUIAnimationController(spineUIAnimationController);
            }
        }

        if (animationConfigurationList != null)
        {
            foreach (SpineAnimationConfig configuration in animationConfigurationList)
            {
                if (configuration != null)
                    configuration.Activate_SpineUIAnimationController(spineUIAnimationController);
            }
        }
    }

    public virtual void ActivateWithAlpha_SpineUIAnimationController(SpineUIAnimationController spineUIAnimationController, float animAlpha)
    {
        if (spineUIAnimationController == null)
        {
            Debug.LogWarning("[SpineAnimationProfile] ActivateWithAlpha_SpineUIAnimationController called with a null controller.");
            return;
        }

        if (animationLayerClearList != null)
        {
            foreach (SpineAnimationClearConfig clearConfig in animationLayerClearList)
            {
                // The clear entries take no alpha; only the configurations below receive
                // animAlpha.
                if (clearConfig != null)
                    clearConfig.Activate_SpineUIAnimationController(spineUIAnimationController);
            }
        }

        if (animationConfigurationList != null)
        {
            foreach (SpineAnimationConfig configuration in animationConfigurationList)
            {
                if (configuration != null)
                    configuration.ActivateWithAlpha_SpineUIAnimationController(spineUIAnimationController, animAlpha);
            }
        }
    }
}
