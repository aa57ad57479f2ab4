using System;
using System.Linq;
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using Spine;
using Spine.Unity;
using Sirenix.OdinInspector;

public class SpineUIAnimationController : MonoBehaviour
{
    public float defaultMix = 0.2f;

    /// <summary>
    /// Receivers are called in list order for every Spine event.
    /// </summary>
    [Header("Spine Events")] public List<ISpineUIEventReceiver> eventReceivers = new List<ISpineUIEventReceiver>();
    [SerializeField]
    private Color currentTintBlackColor = Color.black;

    /// <summary>
    /// Filled in Start only when tint black is on, and only with slots that have a second colour;
    /// SetSkeletonColor writes to these.
    /// </summary>
    [SerializeField]
    private List<Slot> slotsWithTintBlack = new List<Slot>();

    /// <summary>
    /// Holds the drawing currently worn and is released in OnDestroy.
    /// </summary>
    private readonly WornDrawing wornDrawing = new WornDrawing();



    public class SpineEventData
    {
        public SpineUIAnimationController spineController;
        public Spine.TrackEntry trackEntry;
        public Spine.Event e;

        public SpineEventData(SpineUIAnimationController animationController, TrackEntry trackEntry, Spine.Event e)
        {
            this.spineController = animationController;
            this.trackEntry = trackEntry;
            this.e = e;
        }
    }

    public SkeletonGraphic skeletonGraphic;
    public SpineDataSO spineDataSO;


    public Material defaultMaterial;
    public Material colorizeMaterial;

    public Tween skeletonColorTween;

    private bool usesTintBlack;


    public virtual void Awake() {
        TryGetComponentReferences();
    }


    public virtual void Start()
    {
        // Subscribed before the null check below, so a missing SkeletonGraphic throws here.
        skeletonGraphic.AnimationState.Event += HandleEvent;

        if (skeletonGraphic != null && skeletonGraphic.MeshGenerator != null) {
            usesTintBlack = skeletonGraphic.MeshGenerator.settings.tintBlack;
            if (usesTintBlack) {
                // Captured once at start; slots added later by a skin change are not included.
                slotsWithTintBlack = skeletonGraphic.Skeleton.Slots.ToList().Where(slot => slot.HasSecondColor).ToList();
            }
        }
    }

    private void OnDestroy() {
        // Killed first so a running tween does not call SetSkeletonColor after the object is gone.
        skeletonColorTween?.Kill();
        wornDrawing.Release();
    }

    private void OnValidate() {
        TryGetComponentReferences();
    }


    public void TryGetComponentReferences() {
        if (skeletonGraphic == null)
            skeletonGraphic = this.GetComponent<SkeletonGraphic>();
    }


    #region Spine Events

    /// <summary>
    /// Removing before adding keeps each receiver in the list once and moves it to the end.
    /// </summary>
    public void RegisterEventReceiver(ISpineUIEventReceiver iSpineEventReceiver)
    {
        eventReceivers.Remove(iSpineEventReceiver);
        eventReceivers.Add(iSpineEventReceiver);
    }

    public void UnregisterEventReceiver(ISpineUIEventReceiver iSpineEventReceiver)
    {
        eventReceivers.Remove(iSpineEventReceiver);
    }


    /// <summary>
    /// The event data object is built only when someone listens, and one instance is shared by all
    /// receivers.
    /// </summary>
    void HandleEvent(TrackEntry trackEntry, Spine.Event e)
    {
        if (eventReceivers.Count > 0) {
            SpineEventData spineEventData = new SpineEventData(this, trackEntry, e);

            foreach (ISpineUIEventReceiver receiver in eventReceivers) {
                receiver.HandleSpineEvent(spineEventData);
            }
        }
    }

    #endregion

    #region Spine Animations


    /// <summary>
    /// Returns a substitute name from SpineAnimationFallback when the requested one is missing, or
    /// null when nothing fits.
    /// </summary>
    private string ResolvePlayableAnimation(string animationName, bool suppressWarning = false)
    {
        string resolved = SpineAnimationFallback.Resolve(
            animationName,
            name => skeletonGraphic.SkeletonData.FindAnimation(name) != null);

        if (resolved == null && !suppressWarning)
            Debug.LogWarning("Warning: Trying to play animation that doesn't exist on this character: "
                             + animationName + ". This character's spine name is: " + skeletonGraphic.SkeletonDataAsset.name);

        return resolved;
    }


    public List<Spine.TrackEntry> SetSpineAnimation(string animationName, int trackIndex, bool loop)
    {
        return SetSpineAnimation(animationName, trackIndex, loop, 0f);
    }

    /// <summary>
    /// Variant that can silence the missing-animation warning.
    /// </summary>
    public List<Spine.TrackEntry> SetSpineAnimation(string animationName, int trackIndex, bool loop, bool suppressWarning)
    {
        return SetSpineAnimation(animationName, trackIndex, loop, 0f, false, true, false, suppressWarning);
    }


    public List<Spine.TrackEntry> SetSpineAnimation(string animationName, int trackIndex, bool loop, float emptyAnimAfterMixTime)
    {
        return SetSpineAnimation(animationName, trackIndex, loop, emptyAnimAfterMixTime, false);
    }

    public List<Spine.TrackEntry> SetSpineAnimation(string animationName, int trackIndex, bool loop, float emptyAnimAfterMixTime, bool holdPrevious)
    {
        return SetSpineAnimation(animationName, trackIndex, loop, emptyAnimAfterMixTime, holdPrevious, true);
    }

    public List<Spine.TrackEntry> SetSpineAnimation(string animationName, int trackIndex, bool loop, float emptyAnimAfterMixTime, bool holdPrevious, bool bypassCurrentlyActiveCheck)
    {
        return SetSpineAnimation(animationName, trackIndex, loop, emptyAnimAfterMixTime, holdPrevious, bypassCurrentlyActiveCheck, false);
    }

    /// <summary>
    /// Set the animation on a track, with options to enable matching the previous animation's percent complete, 
    /// to add an empty animation after the set animation, and to prevent the same animation from being set twice in a row.
    /// </summary>
    public List<Spine.TrackEntry> SetSpineAnimation(string animationName, int trackIndex, bool loop, float emptyAnimAfterMixTime, bool holdPrevious, bool bypassCurrentlyActiveCheck, bool matchCurrentAnimPercentComplete)
    {
        return SetSpineAnimation(animationName, trackIndex, loop, emptyAnimAfterMixTime, holdPrevious, bypassCurrentlyActiveCheck, matchCurrentAnimPercentComplete, false);
    }

    /// <summary>
    /// Returns an empty list when no animation resolves or the same animation is already current
    /// and the check is not bypassed. Otherwise the first entry is the animation, followed by the
    /// trailing empty entry if there is one.
    /// </summary>
    public List<Spine.TrackEntry> SetSpineAnimation(string animationName, int trackIndex, bool loop, float emptyAnimAfterMixTime, bool holdPrevious, bool bypassCurrentlyActiveCheck, bool matchCurrentAnimPercentComplete, bool suppressWarning)
    {
        List<Spine.TrackEntry> result = new List<Spine.TrackEntry>();

        animationName = ResolvePlayableAnimation(animationName, suppressWarning);
        if (animationName == null)
            return result; // No playable animation found and none to borrow

        //Do not call the same animation on top of itself
        if (bypassCurrentlyActiveCheck || !CheckSpineAnimActive(skeletonGraphic.AnimationState, trackIndex, animationName)) {

            // Read before SetAnimation, because afterwards the current entry is the new one.
            float originalTrackAnimPercentComplete = GetAnimationTrackDecimalPercentComplete(skeletonGraphic.AnimationState, trackIndex);

            //Play the animation. We do not need to call AddEmptyAnimation before because loop animation are always "Set", thus will clear all previous animations
            Spine.TrackEntry trackEntry = skeletonGraphic.AnimationState.SetAnimation(trackIndex, animationName, loop);
            // HoldPrevious keeps the outgoing animation applied fully during the mix instead of
            // fading it.
            trackEntry.HoldPrevious = holdPrevious;
            if (matchCurrentAnimPercentComplete) {
                SpineFunctions.SetTrackPositionByPercentage(trackEntry, originalTrackAnimPercentComplete);
            }

            result.Add(trackEntry);

            //Add an empty animation after the set animation if there is time specified
            if (emptyAnimAfterMixTime > 0.001f) {

                // Delay 0 on AddEmptyAnimation queues it to start when the animation completes,
                // with the given mix out to the setup pose.
                Spine.TrackEntry emptyTrackEntry = skeletonGraphic.AnimationState.AddEmptyAnimation(trackIndex, emptyAnimAfterMixTime, 0);
                result.Add(emptyTrackEntry);
            }
        }
        return result;
    }


    /// <summary>
    /// AddEmpty animation has 2 separate usages: 1) before an animation, to make a dedicated mix before -> then the animation, 2) after an animation, to add a hold on the last frame until the next animation triggers.
    /// <para/> Difference between mixTime of a trackEntry and adding an empty animation is that an empty animation will wait until the current animation is complete, then start the mix before the next track entry.
    /// <para/> So a mixTime of 1.5 would start the mix during the current animation, then the next track entry wont start until the mix is complete. An empty animation of 1.5 would wait until the current animation is complete, then start the mix before the next track entry, meaning the next animation will start 1.5 seconds after the current before starshing the mix into the next track entry.
    /// </summary>
    public List<Spine.TrackEntry> AddSpineAnimation(string animationName, int trackIndex, bool loop, float emptyAnimBeforeMixTime, float emptyAnimAfterMixTime)
    {
        return AddSpineAnimation(animationName, trackIndex, loop, emptyAnimBeforeMixTime, emptyAnimAfterMixTime, false);
    }


    /// <summary>
    /// AddEmpty animation has 2 separate usages: 1) before an animation, to make a dedicated mix before -> then the animation, 2) after an animation, to add a hold on the last frame until the next animation triggers.
    /// <para/> Difference between mixTime of a trackEntry and adding an empty animation is that an empty animation will wait until the current animation is complete, then start the mix before the next track entry.
    /// <para/> So a mixTime of 1.5 would start the mix during the current animation, then the next track entry wont start until the mix is complete. An empty animation of 1.5 would wait until the current animation is complete, then start the mix before the next track entry, meaning the next animation will start 1.5 seconds after the current before starshing the mix into the next track entry.
    /// </summary>
    public List<Spine.TrackEntry> AddSpineAnimation(string animationName, int trackIndex, bool loop, float emptyAnimBeforeMixTime, float emptyAnimAfterMixTime, bool bypassCurrentlyActiveCheck)
    {
        // List order is optional empty-before, then the animation, then optional empty-after.
        List<Spine.TrackEntry> result = new List<Spine.TrackEntry>();

        animationName = ResolvePlayableAnimation(animationName);
        if (animationName == null)
            return result; // No playable animation found and none to borrow

        //Do not call the same animation on top of itself
        if (bypassCurrentlyActiveCheck || !CheckSpineAnimActive(skeletonGraphic.AnimationState, trackIndex, animationName)) {
            //AddEmptyAnimation will wait until the previous animations are completed before starting the mix time to make the next animation TRansition.
            //We should always use it before an animation when we're using "add".
            if (emptyAnimBeforeMixTime > 0.001f) {
                // The leading empty animation gets a zero mix; the mix time is put on the
                // animation that follows it.
                Spine.TrackEntry emptyBeforeTrackEntry = skeletonGraphic.AnimationState.AddEmptyAnimation(trackIndex, 0.0f, 0);
                result.Add(emptyBeforeTrackEntry);
            }

            //Add the animation
            Spine.TrackEntry trackEntry = skeletonGraphic.AnimationState.AddAnimation(trackIndex, animationName, loop, 0);

            //If we have specified an empty animation before, the mixtime of the animation is ignored because the emptyAnimaiton takes care of it, so we assign the mix to it.
            if (emptyAnimBeforeMixTime > 0.001f) {
                // Mixing from the empty entry, this gives a fade in from the setup pose lasting
                // emptyAnimBeforeMixTime.
                trackEntry.MixDuration = emptyAnimBeforeMixTime;
            }

            result.Add(trackEntry);

            //Add an empty animation after the set animation if there is time specified
            if (emptyAnimAfterMixTime > 0.001f) {
                Spine.TrackEntry emptyTrackEntry = skeletonGraphic.AnimationState.AddEmptyAnimation(trackIndex, emptyAnimAfterMixTime, 0);
                result.Add(emptyTrackEntry);
            }
        }

        return result;
    }


    public List<TrackEntry> SetAnimationIncludeEmptyMixIfNeeded(int trackNum, string animName, bool loop, float emptyMixTimeBefore, bool bypassCurrentlyActiveCheck)
    {
        return SetAnimationIncludeEmptyMixIfNeeded(trackNum, animName, loop, emptyMixTimeBefore, bypassCurrentlyActiveCheck, 0f);
    }

    public List<TrackEntry> SetAnimationIncludeEmptyMixIfNeeded(int trackNum, string animName, bool loop, float emptyMixTimeBefore, bool bypassCurrentlyActiveCheck, float emptyMixTimeAfter)
    {
        return SetAnimationIncludeEmptyMixIfNeeded(trackNum, animName, loop, emptyMixTimeBefore, bypassCurrentlyActiveCheck, emptyMixTimeAfter, false, false);
    }

    /// <summary>
    /// If the track is empty, we can't set a mixTime for the first animation because there is no animation to mix FROM.
    /// <para/> To create a mix, set the animation with a delayed start time using the AddSpineAnimation(), and add the empty animation before the set animation. Then the animation with a mix will set when the empty animation is done.
    /// </summary>
    public List<TrackEntry> SetAnimationIncludeEmptyMixIfNeeded(int trackNum, string animName, bool loop, float emptyMixTimeBefore, bool bypassCurrentlyActiveCheck, float emptyMixTimeAfter, bool holdPrevious, bool matchCurrentAnimPercentComplete)
    {
        // Branch on the track state, because a mix needs an existing animation to blend from.
        // Percent matching and holdPrevious only apply in the Set branch.
        List<Spine.TrackEntry> result = new List<TrackEntry>();

        if (IsAnimationTrackEmpty(trackNum)) {
            //This animation will wait until any previous empty animations completes before setting the GameObject to use a mix time.
            List<Spine.TrackEntry> entries = AddSpineAnimation(animName, trackNum, loop, emptyMixTimeBefore, emptyMixTimeAfter, bypassCurrentlyActiveCheck);
            result.AddRange(entries);
        } else {
            //Do not add an empty animation to the track because the animation already has a mix time since we're calling "set" and not "add".
            List<Spine.TrackEntry> entries = SetSpineAnimation(animName, trackNum, loop, emptyMixTimeAfter, holdPrevious, bypassCurrentlyActiveCheck, matchCurrentAnimPercentComplete);
            result.AddRange(entries);
        }

        return result;
    }


    public Spine.TrackEntry GetCurrentTrackEntry(int trackIndex)
    {
        return skeletonGraphic.AnimationState.GetCurrent(trackIndex);
    }

    public void SetAnimationTrackAlpha(int trackIndex, float alpha)
    {
        // Indexes Tracks.Items directly, so an index past the array length throws instead of being
        // skipped.
        if (skeletonGraphic.AnimationState.Tracks.Items[trackIndex] != null) {
            skeletonGraphic.AnimationState.Tracks.Items[trackIndex].Alpha = alpha;
        }
    }

    public void SetAnimationTrackAlphaIncludingPreviousEntries(int trackIndex, float alpha)
    {
        if (skeletonGraphic.AnimationState.Tracks.Items[trackIndex] != null) {
            skeletonGraphic.AnimationState.Tracks.Items[trackIndex].Alpha = alpha;
            Spine.TrackEntry previous = skeletonGraphic.AnimationState.Tracks.Items[trackIndex];
            // Walks the whole mixing chain so the alpha also applies to entries still fading out.
            while (previous.MixingFrom != null) {
                previous = previous.MixingFrom;
                previous.Alpha = alpha;
            }
        }
    }

    /// <summary>
    /// Throws when the track has no current entry.
    /// </summary>
    public float GetAnimationTrackAlpha(int trackIndex)
    {
        return skeletonGraphic.AnimationState.Tracks.Items[trackIndex].Alpha;
    }

    public void SetAnimationTrackTimescale(int trackIndex, float timeScale)
    {
        // Throws when the track has no current entry.
        skeletonGraphic.AnimationState.Tracks.Items[trackIndex].TimeScale = timeScale;
    }

    /// <summary>
    /// The modulo makes looping entries report the position within the current loop. With track
    /// time 3.5 on a 2 second animation the result is 0.75. Zero-duration animations return 0 to
    /// avoid dividing by zero.
    /// </summary>
    public static float GetAnimationTrackDecimalPercentComplete(Spine.AnimationState animState, int trackIndex)
    {
        // Only logs; a null state still throws on the next line.
        if (animState == null) {
            Debug.Log("CheckSpineAnimActive: ANIM STATE NULL");
        }
        if (animState.GetCurrent(trackIndex) != null) {
            if (animState.GetCurrent(trackIndex).Animation.Duration == 0) {
                return 0;
            } else {
                return animState.GetCurrent(trackIndex).TrackTime % animState.GetCurrent(trackIndex).Animation.Duration / animState.GetCurrent(trackIndex).Animation.Duration;
            }
        } else {
            return 0;
        }
    }


    public float GetTrackDecimalPercentComplete(int trackIndex)
    {
        if (skeletonGraphic.AnimationState.GetCurrent(trackIndex) != null) {
            if (skeletonGraphic.AnimationState.GetCurrent(trackIndex).Animation.Duration == 0) {
                return 0;
            } else {
                return skeletonGraphic.AnimationState.GetCurrent(trackIndex).TrackTime % skeletonGraphic.AnimationState.GetCurrent(trackIndex).Animation.Duration / skeletonGraphic.AnimationState.GetCurrent(trackIndex).Animation.Duration;
            }
        } else {
            return 0;
        }
    }

    public void SetTrackDecimalPercentComplete(int trackIndex, float setToDecimalPercentComplete)
    {
        // No wrap or clamp: a value above 1 places the track past the end of the animation.
        skeletonGraphic.AnimationState.Tracks.Items[trackIndex].TrackTime = skeletonGraphic.AnimationState.Tracks.Items[trackIndex].Animation.Duration * setToDecimalPercentComplete;
    }


    //Checks to see if track animation is null
    public bool IsAnimationTrackEmpty(int trackIndex)
    {
        // An index past the allocated track array counts as empty rather than throwing.
        if (skeletonGraphic.AnimationState.Tracks.Items.Length <= trackIndex) {
            return true;
        } else {
            if (skeletonGraphic.AnimationState.Tracks.Items[trackIndex] == null) {
                return true;
            } else {
                if (skeletonGraphic.AnimationState.Tracks.Items[trackIndex].Animation == null) {
                    return true;
                }
            }
        }
        return false;
    }


    /// <summary>
    /// A missing track counts as complete, so callers waiting for completion do not stall.
    /// </summary>
    public bool IsAnimationTrackComplete(int trackIndex)
    {
        if (skeletonGraphic.AnimationState.Tracks.Items.Length <= trackIndex) {
            return true;
        } else {
            if (skeletonGraphic.AnimationState.Tracks.Items[trackIndex] == null) {
                return true;
            } else {
                return skeletonGraphic.AnimationState.Tracks.Items[trackIndex].IsComplete;
            }
        }
    }

    /// <summary>
    /// True when nothing is queued after the current entry.
    /// </summary>
    public bool IsAnimationTrackQueueEmpty(int trackIndex)
    {
        if (skeletonGraphic.AnimationState.Tracks.Items.Length <= trackIndex) {
            return true;
        } else {
            if (skeletonGraphic.AnimationState.Tracks.Items[trackIndex] == null) {
                return true;
            } else {
                return skeletonGraphic.AnimationState.Tracks.Items[trackIndex].Next == null;
            }
        }
    }


    public float RandomizeTrackPosition(int trackIndex)
    {
        return RandomizeTrackPosition(trackIndex, 0.0f, 1.0f);
    }

    public float RandomizeTrackPosition(int trackIndex, float minPercent, float maxPercent)
    {
        // Throws when the track has no current entry.
        return SpineFunctions.RandomizeTrackPosition(skeletonGraphic.AnimationState.GetCurrent(trackIndex), minPercent, maxPercent);
    }


    public void ClearAllAnimationTracks(float emptyAnimationTime)
    {
        // Every track mixes out to the setup pose over the given time instead of cutting off at
        // once.
        skeletonGraphic.AnimationState.SetEmptyAnimations(emptyAnimationTime);
    }


    public void ClearSpineAnimationTrack(int trackIndex, float emptyAnimationTime)
    {
        skeletonGraphic.AnimationState.SetEmptyAnimation(trackIndex, emptyAnimationTime);
    }


    /// <summary>
    /// Replaces the track's current entry with an empty one, rather than queuing after it like
    /// AddEmptyAnimation on AnimationState.
    /// </summary>
    public void AddEmptyAnimation(int trackIndex, float emptyAnimationTime)
    {
        skeletonGraphic.AnimationState.SetEmptyAnimation(trackIndex, emptyAnimationTime);
    }


    /// <summary>
    /// Starts only when the track is empty or its entry has completed, whatever the allow flag
    /// says. The animation is layered with additive blending.
    /// </summary>
    public void SetAdditiveMixBlendAnimation(string blendedAnimName, int blendedAnimTrack, bool allowTriggerIfPreviousAnimNotComplete)
    {
        TrackEntry previousTrackEntry = skeletonGraphic.AnimationState.GetCurrent(blendedAnimTrack);
        bool shouldProceed = false;

        if (previousTrackEntry != null) {
            if (previousTrackEntry.IsComplete) {
                shouldProceed = true;
            }
        } else {
            shouldProceed = true;
        }



        if (shouldProceed) {
            //Clear the track first to prevent replacing the same animation onto the track.
            skeletonGraphic.AnimationState.ClearTrack(blendedAnimTrack);

            // No name resolution here, unlike SetSpineAnimation.
            skeletonGraphic.AnimationState.SetAnimation(blendedAnimTrack, blendedAnimName, false).MixBlend = Spine.MixBlend.Add;
        }
    }


    //Static so it can be called from other classes
    public static bool CheckSpineAnimActive(Spine.AnimationState animState, int trackIndex, string string1)
    {
        if (animState == null) {
            Debug.Log("CheckSpineAnimActive: ANIM STATE NULL");
        }
        if (animState.GetCurrent(trackIndex) != null && animState.GetCurrent(trackIndex).Animation.Name.Equals(string1, StringComparison.OrdinalIgnoreCase)) {
            return true;
        } else {
            return false;
        }
    }




    
    public virtual void SetSpecificMix(string fromAnim, string toAnim, float mixTime)
    {
        SetSpecificMix(fromAnim, toAnim, mixTime, false);
    }
    /// <summary>
    /// With the flag set, unknown names are skipped quietly; otherwise SetMix is called for them
    /// anyway.
    /// </summary>
    public virtual void SetSpecificMix(string fromAnim, string toAnim, float mixTime, bool preventAnimationNotFoundError)
    {
        if (preventAnimationNotFoundError) {
            if (skeletonGraphic.Skeleton.Data.FindAnimation(fromAnim) == null || skeletonGraphic.Skeleton.Data.FindAnimation(toAnim) == null) {
                return; //If either one is null, return now because mix times can't be changed if a animation is null
            }
        }

        skeletonGraphic.AnimationState.Data.SetMix(fromAnim, toAnim, mixTime);
    }

    /// <summary>
    /// Stores the value and also writes it to the shared state data, so it affects every mix
    /// without a specific time.
    /// </summary>
    public virtual void SetDefaultMix(float mixTime)
    {
        defaultMix = mixTime;
        skeletonGraphic.AnimationState.Data.DefaultMix = defaultMix;
    }



    public virtual void SetFlipX(bool flipXNew)
    {
        if (skeletonGraphic == null)
            TryGetComponentReferences();

        if (skeletonGraphic == null)
            return;

        if (skeletonGraphic.Skeleton != null) {
            // Flipping replaces ScaleX with ±1, so any other X scale on the skeleton is lost.
            skeletonGraphic.Skeleton.ScaleX = flipXNew ? -1f : 1f;
        }
    }

    public virtual bool GetFlipX() {
        if (skeletonGraphic == null)
            TryGetComponentReferences();

        if (skeletonGraphic == null)
            return false;

        return skeletonGraphic.Skeleton != null && skeletonGraphic.Skeleton.ScaleX < 0;
    }

    public virtual void SetSkin(Skin skin)
    {
        // Slots go back to setup pose after the skin change, so colours or attachments set by hand
        // are reset; Apply then puts the current animations back on top.
        skeletonGraphic.Skeleton.SetSkin(skin);
        skeletonGraphic.Skeleton.SetSlotsToSetupPose();
        skeletonGraphic.AnimationState.Apply(skeletonGraphic.Skeleton);
    }
    
    public virtual void SetSkin(string skinName)
    {
        skeletonGraphic.Skeleton.SetSkin(skinName);
        skeletonGraphic.Skeleton.SetSlotsToSetupPose();
        skeletonGraphic.AnimationState.Apply(skeletonGraphic.Skeleton);
    }

    public virtual void SetAttachment(string slotName, string attachmentName)
    {
        skeletonGraphic.Skeleton.SetAttachment(slotName, attachmentName);
    }

    public virtual void SetSlotColor(string slotName, Color color) {
        Slot slot = skeletonGraphic.Skeleton.FindSlot(slotName);
        if (slot == null) {
            Debug.LogWarning($"[SpineUIAnimationController] SetSlotColor: slot '{slotName}' not found on {skeletonGraphic.SkeletonDataAsset?.name}");
            return;
        }
        slot.R = color.r;
        slot.G = color.g;
        slot.B = color.b;
        // Alpha is written too, so pass the colour with its intended alpha.
        slot.A = color.a;
    }

    public virtual Color GetSkeletonColor()
    {
        return skeletonGraphic.color;
    }
    public virtual void SetSkeletonColor(Color color, bool alsoSetTintBlack = false)
    {
        skeletonGraphic.color = color;

        // The non-short-circuit & only changes evaluation, not the result. The second colour is
        // written only when tint black is enabled and requested, and only to the slots captured in
        // Start.
        if (usesTintBlack & alsoSetTintBlack) {
            currentTintBlackColor = color;
            foreach (Slot slot in slotsWithTintBlack) {
                slot.R2 = currentTintBlackColor.r;
                slot.G2 = currentTintBlackColor.g;
                slot.B2 = currentTintBlackColor.b;
            }
        }
    }

    public virtual void TweenSkeletonColor(Color targetColor, float duration = 0.3f, bool alsoSetTintBlack = false)
    {
        skeletonColorTween?.Kill();

        // Starts from the current graphic colour and goes through SetSkeletonColor so tint black
        // follows each step. Starting a new tween kills the previous one.
        skeletonColorTween = DOTween.To(() => skeletonGraphic.color, color => SetSkeletonColor(color, alsoSetTintBlack), targetColor, duration);
    }

    public virtual float GetSkeletonAlpha()
    {
        return skeletonGraphic.color.a;
    }
    public virtual void SetSkeletonAlpha(float alpha)
    {
        skeletonGraphic.SetAlphaExtension(alpha);
    }

    public virtual void SetSkeletonToSetupPose()
    {
        skeletonGraphic.Skeleton.SetToSetupPose();
    }

    /// <summary>
    /// True when the character has a <see cref="SkeletonGraphicMeshAttachmentReplacer"/>
    /// configured, i.e. it supports wearing drawings.
    /// </summary>
    public virtual bool CanReplaceMeshAttachment {
        get { return GetComponent<SkeletonGraphicMeshAttachmentReplacer>() != null; }
    }

    /// <summary>
    /// The drawing currently worn on the body.
    /// </summary>
    public Sprite AppliedDrawingSprite {
        get { return wornDrawing.Sprite; }
    }

    /// <summary>
    /// Returns false when there is no replacer component or the replacer rejects the texture. Only
    /// a successful replacement updates the worn drawing.
    /// </summary>
    public virtual bool ReplaceMeshAttachment(Texture2D texture)
    {
        var replacer = GetComponent<SkeletonGraphicMeshAttachmentReplacer>();
        if (replacer == null) {
            Debug.LogWarning("[SpineUIAnimationController] No SkeletonGraphicMeshAttachmentReplacer found on the game object.", this);
            return false;
        }
        if (!replacer.ApplyReplacement(texture))
            return false;

        wornDrawing.Wear(texture);
        return true;
    }

    public virtual Vector3 GetBonePositionWorld(string boneName)
    {
        var bone = skeletonGraphic.Skeleton.FindBone(boneName);
        // Throws when no bone has that name.
        return bone.GetWorldPosition(gameObject.transform);
    }

    #endregion


}
