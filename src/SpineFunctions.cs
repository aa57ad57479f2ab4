/*
 * Static helpers that convert between seconds and Spine frames at a fixed 30 frames per second.
 * They also reposition or retime a Spine track entry, placing it at a given frame, at a fraction
 * of the animation's duration, or at a random point.
 */
using UnityEngine;


using Spine;
using System;
using Spine.Unity;


public class SpineFunctions : MonoBehaviour
{
    //Spine data
    public static float FramesToTime(float frames)
    {
        return frames / 30;
    }

    public static float TimeToFrames(float time)
    {
        return time * 30f;
    }

    /// <summary>
    /// Time scale for playing this animation while blended toward the other. With durations 1 and 2
    /// and weight 0.5, the result is 1 / (1 + 1 * 0.5), about 0.667.
    /// </summary>
    public static float GetAnimationBlendedTimescale(Spine.Animation thisAnimation, Spine.Animation otherAnimation, float myBlendWeightDecimal)
    {
        return thisAnimation.Duration / (thisAnimation.Duration + (otherAnimation.Duration - thisAnimation.Duration) * (1 - myBlendWeightDecimal));
    }

    public static float RandomizeAnimationSpeed(TrackEntry trackEntry, float minPercent, float maxPercent)
    {
        float result = UnityEngine.Random.Range(minPercent, maxPercent);
        trackEntry.TimeScale = result;

        return result;
    }


    public static float SetTrackPositionBySpineFrame(TrackEntry trackEntry, float spineFrame)
    {
        float secondsTarget = FramesToTime(spineFrame);

        //Force error if secondsTarget is more than animation duration
        if (trackEntry.Animation.Duration < secondsTarget) {
            Debug.LogError("Trying to Set Track Position to " + secondsTarget + " when animation duration is " + trackEntry.Animation.Duration + ". Animation is: " + trackEntry.Animation.Name);
        }

        trackEntry.TrackTime = secondsTarget;

        return secondsTarget;
    }


    /// <summary>
    /// percentagePosition is a 0 to 1 fraction, so 0.5 on a 2-second animation sets TrackTime to 1.
    /// </summary>
    public static float SetTrackPositionByPercentage(TrackEntry trackEntry, float percentagePosition)
    {
        trackEntry.TrackTime = (trackEntry.Animation.Duration * percentagePosition);

        return percentagePosition;
    }

    public static float RandomizeTrackPosition(TrackEntry trackEntry, float minPercent, float maxPercent)
    {
        float result = UnityEngine.Random.Range(minPercent, maxPercent);
        trackEntry.TrackTime = (trackEntry.Animation.Duration * result);

        return result;
    }

}
