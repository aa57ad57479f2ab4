/*
 * Serializable duration entered either in seconds or in Spine frames, which GetValueInSeconds
 * turns into seconds.
 */
using System;
using UnityEngine;

[System.Serializable]
public class SpineTimeOptions
{
    public TimeType timeType;
    public float rawTypeValue;

    public enum TimeType
    {
        Seconds,
        SpineFrames
    }

    public float GetValueInSeconds()
    {
        switch (timeType) {
            case TimeType.Seconds:
                return rawTypeValue;
            case TimeType.SpineFrames:
                // At 30 frames per second, 15 frames becomes 0.5 seconds.
                return rawTypeValue / 30.0f; // 30 Frames per second
            default:
                return rawTypeValue;
        }
    }

    
}
