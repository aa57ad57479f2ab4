/*
 * Holds the settings for clearing one Spine track and hands them to a SpineUIAnimationController.
 * The track index is found by name through the resolver's SpineDataSO when one is assigned, and
 * otherwise comes from a fixed number.
 */
using UnityEngine;

[System.Serializable]
public class SpineAnimationClearConfig
{

    public SpineTrackResolver trackIndex_TrackResolver = new SpineTrackResolver();
    public int trackIndex_DirectValue;

    public bool useEmptyAnimationAfter;
    public float emptyAnimationAfterMixDuration;

    /// <summary>
    /// The resolver path is taken whenever the resolver has its own SpineDataSO. There is no manual
    /// override here, so trackIndex_DirectValue only applies while that asset is unset.
    /// </summary>
    public int GetTrackIndex()
    {
        if (trackIndex_TrackResolver != null && trackIndex_TrackResolver.spineDataSO != null)
        {
            // If the name is missing from the SpineDataSO, it logs an error and resolves to track
            // 0, so the clear then hits track 0.
            return trackIndex_TrackResolver.spineDataSO.GetAnimationTrackByHashValue(trackIndex_TrackResolver.GetHashValue());
        }
        else
        {
            return trackIndex_DirectValue;
        }
    }

    public void Activate_SpineUIAnimationController(SpineUIAnimationController spineUIController)
    {
        if (spineUIController == null)
        {
            Debug.LogWarning("[SpineAnimationClearConfig] Activate_SpineUIAnimationController called with a null controller.");
            return;
        }
        spineUIController.ClearSpineAnimationTrack(GetTrackIndex(), emptyAnimationAfterMixDuration);
    }
}
