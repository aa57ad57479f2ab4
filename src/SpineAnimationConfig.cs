/*
 * Describes one Spine animation request (which animation, fixed or weighted random; which track;
 * and how it is set, queued or mixed) and applies it through a SpineUIAnimationController. Each
 * Activate method first samples the track's current progress, then asks the controller to set or
 * queue the animation. It then passes the returned track entries to
 * ApplyAnimationConfigSettingsToTrackEntries, which applies speed, direction, blend, start
 * position and callbacks. The recorded percentage is the only state carried between these steps,
 * so it must be taken before the controller replaces the current entry. SyncSpineDataSO keeps the
 * skeleton data asset fields aligned with the chosen SpineDataSO.
 */
using System.Collections.Generic;
using Sirenix.OdinInspector;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.Events;

[System.Serializable]
public class SpineAnimationConfig
{
    /// <summary>
    /// Set by SyncSpineDataSO. While it is non-null and there is no manual override, animation
    /// names and track indices come from this asset.
    /// </summary>
    [HideInInspector] public SpineDataSO spineDataSO;
    /// <summary>
    /// Feeds the SpineAnimation dropdowns below through their dataField. SyncSpineDataSO fills it
    /// from the SpineDataSO.
    /// </summary>
    [HideInInspector] public SkeletonDataAsset spineDataSO_SkeletonDataAsset;
    /// <summary>
    /// When true, single-animation names and track indices ignore the SpineDataSO and use
    /// animationName and trackIndex_DirectValue.
    /// </summary>
    public bool manuallyEnterDataOverride = false;

    public enum AnimationSelectionOption
    {
        SingleAnimation,
        RandomAnimation,
    }
    /// <summary>
    /// Chooses which controller call is made. Set passes only the after-empty mix time plus
    /// holdPrevious, while Queue and Set_MixIfEmpty pass both empty mix times.
    /// </summary>
    public enum ApplyAnimationType
    {
        Set_MixIfEmpty,
        Set,
        Queue,
    }
    public enum QueueAnimationOptions
    {
        Default,
        ReplaceNext,
        MaxQueueReplace,
        MaxQueueCancel,
    }
    /// <summary>
    /// MatchCurrentAnimationPercentage uses the value captured by
    /// RecordPreviousSettings_SpineUIAnimationController just before the new animation is applied.
    /// </summary>
    public enum AnimationStartingPositionType
    {
        SpineFrame,
        Percent,
        MatchCurrentAnimationPercentage,
    }
    /// <summary>
    /// Only Additive changes an entry. Default leaves MixBlend as the controller left it.
    /// </summary>
    public enum TrackBlendType
    {
        Default,
        Additive,
    }


    /// <summary>
    /// One weighted choice for RandomAnimation. Its own data asset field feeds the dropdown, and
    /// SyncSpineDataSO refreshes that field.
    /// </summary>
    [System.Serializable]
    public class RandomSpineAnimationList
    {
        [HideInInspector] public SkeletonDataAsset spineDataSO_SkeletonDataAsset;
        [SpineAnimation(dataField: "spineDataSO_SkeletonDataAsset")] public string animationName_DataAsset;
        /// <summary>
        /// Relative weight. With weights 1 and 3, the second entry is picked about three times in
        /// four.
        /// </summary>
        public float weight = 1f;
    }

    [HeaderAttribute("Main Configuration")]
    public AnimationSelectionOption animationSelectionOption = AnimationSelectionOption.SingleAnimation;// Drop down selection (Single Animation, Random Animation)                                                                      
    public List<RandomSpineAnimationList> randomAnimationList = new List<RandomSpineAnimationList>();// A list of spineAnimation entries to randomize pick from

    /// <summary>
    /// Used only for SingleAnimation when the manual override is on or no SpineDataSO is set.
    /// </summary>
    public string animationName;
    [SpineAnimation(dataField: "spineDataSO_SkeletonDataAsset")] public string animationName_DataAsset;

    public SpineTrackResolver trackIndex_TrackResolver = new SpineTrackResolver();
    public int trackIndex_DirectValue;

    public ApplyAnimationType applyType = ApplyAnimationType.Set;// Drop down selection (Set Animation Include Empty Mix if Needed, Set Animation, Add Animation)
    public bool loop = false;

    public QueueAnimationOptions queueAnimationOptions = QueueAnimationOptions.Default;// Drop down selection (Default, ReplaceNext, MaxQueueReplace, MaxQueueCancel)
    public int queueAnimationMaxQueue = 3;
    public bool useCustomBlendType = false;// bolean. show drop down if true (Blend Type: Default and Additive)
    public TrackBlendType customBlendType = TrackBlendType.Default;// Drop down selection (Default, Additive)

    public bool useAnimationSpeed = false;// boolean. Show slider if true
    /// <summary>
    /// The x and y values are handed as bounds to SpineFunctions.RandomizeAnimationSpeed when
    /// useAnimationSpeed is on.
    /// </summary>
    public Vector2 animationSpeedRange = new Vector2(1f, 1f);
    public bool reverseAnimation = false;
    public bool useCustomMixTime = false;// boolean. show field if true (Enter Custom Mix Time)
    public float customMixTime = 0.1f;
    public bool useEmptyAnimBefore = false;// boolean. Reveal fields if true
    public float emptyAnimBeforeMixTime;
    public bool useEmptyAnimAfter = false;// boolean. Reveal fields if true
    public float emptyAnimAfterMixTime;
    public bool holdPrevious = false;
    /// <summary>
    /// Defaults to true, so AreAnyCustomSettingsNotDefault treats false as a custom setting.
    /// </summary>
    public bool bypassCurrentlyActiveCheck = true;
    public bool useSpecificStartingPosition = false;// boolean. reveal new fields if true
    public AnimationStartingPositionType startingPositionType = AnimationStartingPositionType.SpineFrame;// Drop down selection (Spine Frame, Percent)
    public float specificStartPositionSpineFrame = 0f;
    [Range(0f, 1f)] public float specificStartPositionPercent = 0f;// Slider

    private float matchCurrentAnimationPercentage_RecordedPercentage = 0f;// recorded value of the percentage of the current animation on same track before applying a new one.
    public bool invertStartingPosition = false;// Invert the old percentage. 1 - oldPercentage.

    public bool useRandomStartingPosition = false;// boolean. Start the animation at a random point, randomly chosen between two values
    /// <summary>
    /// The x and y values are handed as bounds to SpineFunctions.RandomizeTrackPosition when
    /// useRandomStartingPosition is on.
    /// </summary>
    public Vector2 randomStartPositionRange = new Vector2(0f, 1f);

    /// <summary>
    /// Gates all three UnityEvents. When it is false, no handlers are attached to the track
    /// entries.
    /// </summary>
    public bool useCallbackEvents = false;

    [Tooltip("This is called when the animation starts.")] public UnityEvent onAnimationStart;// UnityEvent callback;
    [Tooltip("This is called when the animation is cleared from the track. Happens when another animation overrides it (SetAnimation) or the track is cleared.")]
    public UnityEvent onAnimationEnd;// UnityEvent callback;
    [Tooltip("This is called when the end of the animation is reached. If the animation loops, it will be called at the end of each loop.")]
    public UnityEvent onAnimationComplete;// UnityEvent callback;

    /// <summary>
    /// Pushes the SpineDataSO into this config, into its track resolver and, for random selection,
    /// into each non-null list entry, so the dropdowns and the lookups refer to the same skeleton.
    /// Passing null clears the asset references. When the selection is single, randomAnimationList
    /// entries keep whatever asset they had.
    /// </summary>
    public void SyncSpineDataSO(SpineDataSO incomingSpineData)
    {
        spineDataSO = incomingSpineData;
        if (trackIndex_TrackResolver != null)
            trackIndex_TrackResolver.spineDataSO = incomingSpineData;
        if (incomingSpineData != null)
        {
            spineDataSO_SkeletonDataAsset = incomingSpineData.skeletonDataAsset;
        }
        else
        {
            spineDataSO_SkeletonDataAsset = null;
        }
        if (animationSelectionOption == AnimationSelectionOption.RandomAnimation && randomAnimationList != null)
        {
            foreach (RandomSpineAnimationList entry in randomAnimationList)
            {
                if (entry != null)
                    entry.spineDataSO_SkeletonDataAsset = incomingSpineData != null ? incomingSpineData.skeletonDataAsset : null;
            }
        }
    }

    /// <summary>
    /// Reports whether any optional toggle differs from its declared default. Only the toggles are
    /// compared, so values such as customMixTime behind a disabled flag never count.
    /// </summary>
    public bool AreAnyCustomSettingsNotDefault()
    {
        if (useCustomBlendType == true || useAnimationSpeed == true || reverseAnimation == true || useCustomMixTime == true
         || useEmptyAnimBefore == true || useEmptyAnimAfter == true || holdPrevious == true || bypassCurrentlyActiveCheck == false
         || useSpecificStartingPosition == true || useRandomStartingPosition == true || useCallbackEvents == true)
        {
            return true;
        }
        else return false;
    }

    /// <summary>
    /// The single switch for the data source. Using the SpineDataSO requires both no override and
    /// an assigned asset.
    /// </summary>
    private bool ShouldUseDataFromSpineDataSO()
    {
        return !manuallyEnterDataOverride && spineDataSO != null;
    }

    /// <summary>
    /// Returns the name to play, or null when nothing can be chosen.
    /// </summary>
    public string GetAnimationName()
    {
        switch (animationSelectionOption)
        {
            case AnimationSelectionOption.SingleAnimation:
                // Takes the dropdown name from the data asset or the typed name, depending on the
                // data source.
                return ShouldUseDataFromSpineDataSO() ? animationName_DataAsset : animationName;
            case AnimationSelectionOption.RandomAnimation:
                {
                    if (randomAnimationList == null || randomAnimationList.Count == 0)
                    {
                        Debug.LogError("SpineAnimationSetter -> trying to get a 'randomly selected animation' but the list of animations is empty.");
                        return null;
                    }
                    // Calculate total weight
                    float totalWeight = 0;
                    // Null entries are skipped both here and in the pick loop, so they take no
                    // share of the weight.
                    foreach (var entry in randomAnimationList)
                    {
                        if (entry != null)
                            totalWeight += entry.weight;
                    }
                    // Generate a random value between 0 and totalWeight
                    float randomValue = Random.Range(0f, totalWeight);
                    // Walk the entries, adding weights until the draw falls below the running sum.
                    // With weights 1 and 3 (total 4) and a draw of 2.5, the running sum reaches 1
                    // after entry one and 4 at entry two, where it stops.
                    float cumulativeWeight = 0;
                    // Find the selected entry
                    foreach (var entry in randomAnimationList)
                    {
                        if (entry != null)
                        {
                            cumulativeWeight += entry.weight;

                            if (randomValue < cumulativeWeight)
                            {
                                // The random path always returns the data-asset name, whatever
                                // manuallyEnterDataOverride says.
                                return entry.animationName_DataAsset;
                            }
                        }
                    }
                    // Reached when the total weight is zero or the draw equals the total, because
                    // the comparison above is strict.
                    return null;
                }
        }

        return null;
    }

    /// <summary>
    /// A manual override or a missing SpineDataSO gives trackIndex_DirectValue. Otherwise the
    /// resolver's track-name hash is looked up in spineDataSO, which logs an error and yields 0
    /// when the name is absent.
    /// </summary>
    public int GetTrackIndex()
    {
        if (!ShouldUseDataFromSpineDataSO() || trackIndex_TrackResolver == null)
        {
            return trackIndex_DirectValue;
        }
        else
        {
            return spineDataSO.GetAnimationTrackByHashValue(trackIndex_TrackResolver.GetHashValue());
        }
    }

    /// <summary>
    /// Returns 0 while useEmptyAnimBefore is off, so a stored time has no effect until the flag is
    /// enabled.
    /// </summary>
    public float GetEmptyAnimBeforeMixTime()
    {
        if (!useEmptyAnimBefore)
        {
            return 0;
        }
        else
        {
            return emptyAnimBeforeMixTime;
        }
    }
    /// <summary>
    /// Returns 0 while useEmptyAnimAfter is off, mirroring the before-mix getter.
    /// </summary>
    public float GetEmptyAnimAfterMixTime()
    {
        if (!useEmptyAnimAfter)
        {
            return 0;
        }
        else
        {
            return emptyAnimAfterMixTime;
        }
    }

    /// <summary>
    /// Returns the controller's track entries after this config's settings have been written onto
    /// them. Returns null for a null controller or an unhandled applyType.
    /// </summary>
    public List<TrackEntry> Activate_SpineUIAnimationController(SpineUIAnimationController spineUIController)
    {
        if (spineUIController == null)
        {
            Debug.LogWarning("[SpineAnimationConfig] Activate_SpineUIAnimationController called with a null controller.");
            return null;
        }

        switch (applyType)
        {
            case ApplyAnimationType.Set:
                // Sampled before SetSpineAnimation so that the percentage comes from the entry
                // that is about to be replaced.
                RecordPreviousSettings_SpineUIAnimationController(spineUIController);
                // Set hands the controller only the after-empty mix time, plus holdPrevious.
                List<TrackEntry> animSetTrackEntries = spineUIController.SetSpineAnimation(GetAnimationName(), GetTrackIndex(), loop, GetEmptyAnimAfterMixTime(), holdPrevious, bypassCurrentlyActiveCheck);
                ApplyAnimationConfigSettingsToTrackEntries(animSetTrackEntries);
                return animSetTrackEntries;
            case ApplyAnimationType.Queue:
                RecordPreviousSettings_SpineUIAnimationController(spineUIController);
                // Queue passes both the before and after empty mix times.
                List<TrackEntry> animAddedTrackEntries = spineUIController.AddSpineAnimation(GetAnimationName(), GetTrackIndex(), loop, GetEmptyAnimBeforeMixTime(), GetEmptyAnimAfterMixTime(), bypassCurrentlyActiveCheck);
                ApplyAnimationConfigSettingsToTrackEntries(animAddedTrackEntries);
                return animAddedTrackEntries;
            case ApplyAnimationType.Set_MixIfEmpty:
                RecordPreviousSettings_SpineUIAnimationController(spineUIController);
                // This controller call takes the track index first and the name second, unlike the
                // other two branches.
                List<TrackEntry> animSetNotEmptyTrackEntries = spineUIController.SetAnimationIncludeEmptyMixIfNeeded(GetTrackIndex(), GetAnimationName(), loop, GetEmptyAnimBeforeMixTime(), bypassCurrentlyActiveCheck, GetEmptyAnimAfterMixTime());
                ApplyAnimationConfigSettingsToTrackEntries(animSetNotEmptyTrackEntries);
                return animSetNotEmptyTrackEntries;
            default:
                Debug.LogError("Error: No tracks applied. Returning Null");
                return null;
        }
    }

    /// <summary>
    /// Runs the same three branches as Activate_SpineUIAnimationController, then sets each non-null
    /// entry's Alpha to animationAlpha. Because this happens after the config settings, the alpha
    /// is the last value written.
    /// </summary>
    public List<TrackEntry> ActivateWithAlpha_SpineUIAnimationController(SpineUIAnimationController spineUIController, float animationAlpha)
    {
        if (spineUIController == null)
        {
            Debug.LogWarning("[SpineAnimationConfig] ActivateWithAlpha_SpineUIAnimationController called with a null controller.");
            return null;
        }

        switch (applyType)
        {
            case ApplyAnimationType.Set:
                RecordPreviousSettings_SpineUIAnimationController(spineUIController);
                List<TrackEntry> animSetTrackEntries = spineUIController.SetSpineAnimation(GetAnimationName(), GetTrackIndex(), loop, GetEmptyAnimAfterMixTime(), holdPrevious, bypassCurrentlyActiveCheck);
                ApplyAnimationConfigSettingsToTrackEntries(animSetTrackEntries);
                if (animSetTrackEntries != null)
                {
                    foreach (TrackEntry entry in animSetTrackEntries)
                    {
                        if (entry != null)
                            entry.Alpha = animationAlpha;
                    }
                }
                return animSetTrackEntries;
            case ApplyAnimationType.Queue:
                RecordPreviousSettings_SpineUIAnimationController(spineUIController);
                List<TrackEntry> animAddedTrackEntries = spineUIController.AddSpineAnimation(GetAnimationName(), GetTrackIndex(), loop, GetEmptyAnimBeforeMixTime(), GetEmptyAnimAfterMixTime(), bypassCurrentlyActiveCheck);
                ApplyAnimationConfigSettingsToTrackEntries(animAddedTrackEntries);
                if (animAddedTrackEntries != null)
                {
                    foreach (TrackEntry entry in animAddedTrackEntries)
                    {
                        if (entry != null)
                            entry.Alpha = animationAlpha;
                    }
                }
                return animAddedTrackEntries;
            case ApplyAnimationType.Set_MixIfEmpty:
                RecordPreviousSettings_SpineUIAnimationController(spineUIController);
                List<TrackEntry> animSetNotEmptyTrackEntries = spineUIController.SetAnimationIncludeEmptyMixIfNeeded(GetTrackIndex(), GetAnimationName(), loop, GetEmptyAnimBeforeMixTime(), bypassCurrentlyActiveCheck, GetEmptyAnimAfterMixTime());
                ApplyAnimationConfigSettingsToTrackEntries(animSetNotEmptyTrackEntries);
                if (animSetNotEmptyTrackEntries != null)
                {
                    foreach (TrackEntry entry in animSetNotEmptyTrackEntries)
                    {
                        if (entry != null)
                            entry.Alpha = animationAlpha;
                    }
                }
                return animSetNotEmptyTrackEntries;
            default:
                Debug.LogError("Error: No tracks applied. Returning Null");
                return null;
        }
    }

    /// <summary>
    /// Stores in matchCurrentAnimationPercentage_RecordedPercentage how far the current entry on
    /// this config's track has progressed. It only acts in MatchCurrentAnimationPercentage mode and
    /// leaves the stored value untouched for other modes.
    /// </summary>
    public void RecordPreviousSettings_SpineUIAnimationController(SpineUIAnimationController spineUIController)
    {
        if (spineUIController == null)
        {
            Debug.LogWarning("[SpineAnimationConfig] RecordPreviousSettings_SpineUIAnimationController called with a null controller.");
            return;
        }

        if (useSpecificStartingPosition)
        {
            if (startingPositionType == AnimationStartingPositionType.MatchCurrentAnimationPercentage)
            {
                // Guard the skeleton state: the controller can be a plain, inactive parent the
                // skeleton is never initialized on, so its AnimationState is null.
                if (spineUIController.skeletonGraphic == null || spineUIController.skeletonGraphic.AnimationState == null)
                {
                    matchCurrentAnimationPercentage_RecordedPercentage = 0f;
                    return;
                }
                TrackEntry currentTrackEntry = spineUIController.skeletonGraphic.AnimationState.GetCurrent(GetTrackIndex());
                if (currentTrackEntry == null)
                {
                    // An empty track records 0.
                    matchCurrentAnimationPercentage_RecordedPercentage = 0f;
                    return;
                }
                matchCurrentAnimationPercentage_RecordedPercentage = spineUIController.GetTrackDecimalPercentComplete(GetTrackIndex());
                // A reversed entry's percentage is flipped before it is stored. For example, 0.3
                // becomes 0.7.
                if (currentTrackEntry.Reverse)
                {
                    matchCurrentAnimationPercentage_RecordedPercentage = 1f - matchCurrentAnimationPercentage_RecordedPercentage;
                }
            }
        }
    }
    /// <summary>
    /// Writes this config's options onto each non-null entry. Reverse and HoldPrevious are always
    /// overwritten, while mix time, speed, blend, start position and callbacks only change when
    /// their flags are on.
    /// </summary>
    public void ApplyAnimationConfigSettingsToTrackEntries(List<TrackEntry> trackEntries)
    {
        if (trackEntries == null)
            return;

        foreach (TrackEntry trackEntry in trackEntries)
        {
            if (trackEntry != null)
            {
                if (useCustomMixTime == true)
                {
                    trackEntry.MixDuration = customMixTime;
                }
                if (useAnimationSpeed == true)
                {
                    SpineFunctions.RandomizeAnimationSpeed(trackEntry, animationSpeedRange.x, animationSpeedRange.y);
                }
                // Reverse is set before any start position below is applied.
                trackEntry.Reverse = reverseAnimation;
                trackEntry.HoldPrevious = holdPrevious;
                if (useCustomBlendType == true)
                {
                    // Default leaves MixBlend unchanged rather than resetting it.
                    if (customBlendType == TrackBlendType.Additive)
                        trackEntry.MixBlend = MixBlend.Add;
                }
                if (useSpecificStartingPosition == true)
                {
                    switch (startingPositionType)
                    {
                        case AnimationStartingPositionType.SpineFrame:
                            SpineFunctions.SetTrackPositionBySpineFrame(trackEntry, specificStartPositionSpineFrame);
                            break;
                        case AnimationStartingPositionType.Percent:
                            SpineFunctions.SetTrackPositionByPercentage(trackEntry, specificStartPositionPercent);
                            break;
                        case AnimationStartingPositionType.MatchCurrentAnimationPercentage:
                            // Start from the recorded percentage, flipped when the new animation
                            // is reversed and flipped again when invertStartingPosition is set.
                            // Recorded 0.7 with reverse gives 0.3, and with invert as well gives
                            // 0.7 again.
                            float percentToApply = reverseAnimation ? 1f - matchCurrentAnimationPercentage_RecordedPercentage : matchCurrentAnimationPercentage_RecordedPercentage;
                            if (invertStartingPosition == true)
                            {
                                percentToApply = 1f - percentToApply;
                            }
                            SpineFunctions.SetTrackPositionByPercentage(trackEntry, percentToApply);
                            break;
                        default:
                            break;
                    }
                }
                // Runs after the specific start position, so when both are enabled this call is
                // the last to set the position.
                if (useRandomStartingPosition == true)
                {
                    SpineFunctions.RandomizeTrackPosition(trackEntry, randomStartPositionRange.x, randomStartPositionRange.y);
                }
                // Entries with no animation, or with Spine's empty animation, get no callbacks.
                if (trackEntry.Animation != null && trackEntry.Animation.Name != "<empty>")
                {
                    if (useCallbackEvents == true)
                    {
                        // Handlers are attached only for events that have inspector-assigned
                        // listeners, because GetPersistentEventCount does not count listeners
                        // added at runtime.
                        if (onAnimationStart.GetPersistentEventCount() > 0)
                            trackEntry.Start += (TrackEntry entry) => onAnimationStart.Invoke();// Notifies when the animation is applied to a track and becomes the current animation (may happen outside an update if the animation is queued.
                        if (onAnimationEnd.GetPersistentEventCount() > 0)
                            trackEntry.End += (TrackEntry entry) => onAnimationEnd.Invoke();// Notifies when the track entry is no longer applied to a track because it was replaced or cleared. When an animation is replaced, the previous animation entries Start is called before the next animation entry's Start.
                        if (onAnimationComplete.GetPersistentEventCount() > 0)
                            trackEntry.Complete += (TrackEntry entry) => onAnimationComplete.Invoke();// Notifies when the track entry will not apply again this frame and will not be queued again because it was set to not loop and it reached the end of the animation or looped.
                    }
                }
            }
        }
    }
}
