/*
 * An asset, one per skeleton, that maps named animation tracks to indices and assembles skin name
 * lists for body-section selections. Configs and resolvers look up a track by the hash of its name
 * through GetAnimationTrackByHashValue, so a resolver's trackName must equal a link's trackName.
 * Skins are resolved by building a "section/option" key from skinBodySections, finding the
 * skinConfigurations entry with that display name, and concatenating its skin names. OnValidate
 * keeps the derived data in step: it copies a set skeletonDataAsset into each skin configuration,
 * rebuilds cachedTrackNames, and rehashes every track link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sirenix.OdinInspector;
using Spine.Unity;
using UnityEngine;

[CreateAssetMenu(fileName = "SpineDataSO - (new)", menuName = "Syretec Games/Scriptable Objects/Spine Data")]
public class SpineDataSO : ScriptableObject
{
    public enum UsageType 
    {
        Character,
        Environment,
    }

    public enum SetupPoseFacingDirection
    {
        Left,
        Right,
    }

    public SkeletonDataAsset skeletonDataAsset;
    public UsageType usageType;

    public SetupPoseFacingDirection setupPoseFacingDirection = SetupPoseFacingDirection.Left;
    public float verticalOffsetForCharacterSelectLineup = 0f;
    public float verticalOffsetForGridOverheadUI; // UI adjustment, player status floats above this.
    public float verticalOffsetFor2DCombat = 0f;
    public float customScaleForPlayerSlotLineup = 1f;
    public bool hasCustomScaleForPlayerSlotLineup = false;
    [TooltipAttribute("Stands the character on a ground shadow in 2D scenes (SceneCharacterShadow). Off for a rig whose art draws its own: the pixel-art sheets, the Mimic's Shadow slot.")]
    public bool requiresShadowSprite = true;
    public bool hasCustomShadowSpriteScale = false;
    public float customShadowSpriteScale = 1f;
    [SpaceAttribute(10f)] public GridDeathShadowSettings gridDeathShadow = new GridDeathShadowSettings();
    public bool hasDeathAnimation = false;

    [SpaceAttribute(30f)]
    public List<AnimationTrackNameLink> animationTrackDictionary;// contains the Hash Name ID and selected Track Index

    /// <summary>
    /// Rebuilt by OnValidate from animationTrackDictionary, in the same order.
    /// </summary>
    public string[] cachedTrackNames;

    /// <summary>
    /// A linear scan in which the first link whose hash matches wins, so duplicate track names
    /// resolve to the earlier index. A miss logs an error and returns 0, which cannot be told apart
    /// from a real track 0.
    /// </summary>
    public int GetAnimationTrackByHashValue(int trackNameHashValue)
    {
        foreach (var animationTrackNameLink in animationTrackDictionary)
        {
            if (animationTrackNameLink.GetHashValue() == trackNameHashValue)
            {
                return animationTrackNameLink.trackIndex;
            }
        }

        Debug.LogError("Hash Value was not found in list. Might be using two different Spine Data SOs?");

        return 0;
    }

    /// <summary>
    /// Editor hook that refreshes derived data after inspector edits.
    /// </summary>
    public void OnValidate()
    {

        if (skeletonDataAsset != null)
        {
            foreach (SpineNamedSkinConfiguration skinEntry in skinConfigurations)
            {
                skinEntry.skeletonDataAsset = skeletonDataAsset;
            }
        }

        // The array is resized to the list each time, so removed links drop out of the cached
        // names.
        cachedTrackNames = new string[animationTrackDictionary.Count];
        for (int i =0; i < animationTrackDictionary.Count; i++) 
        {
            cachedTrackNames[i] = animationTrackDictionary[i].trackName;
        }

        // The forced rehash keeps lookups correct after a track is renamed. Without it,
        // GetHashValue would keep returning the hash it cached earlier.
        foreach (var animationTrackNameLink in animationTrackDictionary)
        {
            animationTrackNameLink.ForceRecalculateHashValue();
        }


    }

    /// <summary>
    /// Returns the stored list itself, not a copy. A miss logs a warning and returns null.
    /// </summary>
    public List<string> GetSkinListByDisplayName(string displayName)
    {
        foreach (var entry in skinConfigurations)
        {
            if (entry.skinConfigurationDisplayName == displayName)
            {
                return entry.skinEntries;
            }
        }
        Debug.LogWarning("Skin not found: " + displayName);
        return null;
    }

    /// <summary>
    /// Silent variant for callers that handle a missing display name themselves.
    /// </summary>
    public bool TryGetSkinListByDisplayName(string displayName, out List<string> skinList)
    {
        foreach (var entry in skinConfigurations)
        {
            if (entry.skinConfigurationDisplayName == displayName)
            {
                skinList = entry.skinEntries;
                return true;
            }
        }
        skinList = null;
        return false;
    }

    public void DebugLogHashValues()
    {
        foreach (var animationTrackNameLink in animationTrackDictionary)
        {
            Debug.Log("DebugLog Hash Value: " + animationTrackNameLink.GetHashValue());
        }
    }

    /// <summary>
    /// For each body section, takes its default option and forms the key "SectionName/Option" (for
    /// example, "Hair" and "Long" give "Hair/Long"), then appends that configuration's skins.
    /// Sections with a bad index or no matching configuration are skipped, so the result may be
    /// partial or empty.
    /// </summary>
    public List<string> GetDefaultBodySectionSkinsList()
    {
        List<string> finalSkinEntries = new List<string>();

        foreach (var skinBodySection in skinBodySections)
        {
            var selectedSkinIndex = skinBodySection.GetIndexOfDefaultSelectableOption();
            // An index past the last option is skipped. With 3 options, index 3 fails because 3 >
            // 2.
            if (selectedSkinIndex > skinBodySection.displayedSelectableOptions.Count - 1)
            {
                Debug.Log($"Trying to load default skin for player, but the index of the selected skin was out of the bounds of the array. Body section name: {skinBodySection.displayedSkinSectionName}. Was trying to use selected index: {selectedSkinIndex}");
                continue;
            }
            var skinConfigurationKey =  skinBodySection.displayedSkinSectionName + "/" + skinBodySection.displayedSelectableOptions[selectedSkinIndex];

            List<string> skinEntries = GetSkinListByDisplayName(skinConfigurationKey);

            if (skinEntries == null)
            {
                Debug.LogError($"Couldn't find Skin Configuration entry on ClassDataSO (skipping): {skinConfigurationKey}");
                continue;
            }

            finalSkinEntries.AddRange(skinEntries);
        }

        return finalSkinEntries;
    }

    /// <summary>
    /// Like GetDefaultBodySectionSkinsList, but the option for each section comes from
    /// selectedBodySectionsByIndex, matched to skinBodySections by position. A list shorter than
    /// the sections skips the trailing sections with a warning.
    /// </summary>
    public List<string> GetAggregatedBodySectionSkinsList(List<int> selectedBodySectionsByIndex)
    {
        List<string> finalSkinEntries = new List<string>();

        foreach (var skinBodySection in skinBodySections)
        {
            // IndexOf gives this section's position. A section object listed twice would map both
            // times to its first position.
            var skinBodySectionIndex = skinBodySections.IndexOf(skinBodySection);

            // Safety: ensure profile has an entry for this body section
            if (skinBodySectionIndex >= selectedBodySectionsByIndex.Count)
            {
                Debug.LogWarning($"Index was out of bounds when trying to retrieve the selectedBodySectionsByIndex for index: {skinBodySectionIndex}", this);
                continue;
            }

            var selectedSkinIndex = selectedBodySectionsByIndex[skinBodySectionIndex];
            if (selectedSkinIndex >= skinBodySection.displayedSelectableOptions.Count)
            {
                Debug.Log($"Trying to load skin for player, but the index of the selected skin was out of the bounds of the array. Body section name: {skinBodySection.displayedSkinSectionName}. Was trying to use selected index: {selectedSkinIndex}");
                continue;
            }
            var skinConfigurationKey =  skinBodySection.displayedSkinSectionName + "/" + skinBodySection.displayedSelectableOptions[selectedSkinIndex];

            List<string> skinEntries = GetSkinListByDisplayName(skinConfigurationKey);

            if (skinEntries == null)
            {
                Debug.LogError($"Couldn't find Skin Configuration entry on ClassDataSO (skipping): {skinConfigurationKey}");
                continue;
            }

            finalSkinEntries.AddRange(skinEntries);
        }

        return finalSkinEntries;
    }

    /// <summary>
    /// A missing name logs an error and returns 0, the same result as the first section.
    /// </summary>
    public int GetBodySectionIndexByName(string bodySectionName)
    {
        for (int i = 0; i < skinBodySections.Count; i++)
        {
            if (skinBodySections[i].displayedSkinSectionName == bodySectionName)
            {
                return i;
            }
        }
        Debug.LogError($"GetBodySectionSkinIndexByName() couldn't find the bodySectionName: {bodySectionName}", this);
        return 0;
    }

    [SpaceAttribute(30f)]
    public List<SkinBodySectionData> skinBodySections = new List<SkinBodySectionData>();

    [SpaceAttribute(30f)]
    public List<SpineNamedSkinConfiguration> skinConfigurations = new List<SpineNamedSkinConfiguration>();

}

/// <summary>
/// Serialized link between a track name and its index. The private hash fields are not serialized,
/// so the hash is rebuilt after load.
/// </summary>
[System.Serializable]
public class AnimationTrackNameLink 
{
    public string trackName;
    public int trackIndex;
    private int trackNameHashValue;
    private bool hashCalculated = false;

    /// <summary>
    /// hashCalculated starts false after load, so the first call recomputes the hash from
    /// trackName.
    /// </summary>
    public int GetHashValue()// The track name is hashed once and cached for faster lookups.
    {
        if (!hashCalculated)
        {
            hashCalculated = true;
            trackNameHashValue = Animator.StringToHash(trackName);
        }
        return trackNameHashValue;
    }

    /// <summary>
    /// Updates the hash without setting hashCalculated, so the next GetHashValue may compute it
    /// again. Both give the same value for the same name.
    /// </summary>
    public void ForceRecalculateHashValue()
    {
        trackNameHashValue = Animator.StringToHash(trackName);
    }

}

/// <summary>
/// Names a track for lookup in a SpineDataSO. Its hash is passed to GetAnimationTrackByHashValue,
/// and a link whose trackName is identical yields its trackIndex.
/// </summary>
[System.Serializable]
public class SpineTrackResolver
{
    // class typically placed in Animation Profiles or PlayerSelectedAttackProfile
    public SpineDataSO spineDataSO;
    public string trackName;

    /// <summary>
    /// Public, so it serializes, but the first GetHashValue call still overwrites it from trackName
    /// because hashCalculated starts false.
    /// </summary>
    public int selectedTrackNameHashValue = 0;
    private bool hashCalculated = false;
    public int GetHashValue()
    {
        if (!hashCalculated)
        {
            hashCalculated = true;
            selectedTrackNameHashValue = Animator.StringToHash(trackName);
        }
        return selectedTrackNameHashValue;
    }
}
