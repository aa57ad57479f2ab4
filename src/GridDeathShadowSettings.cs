using System;
using UnityEngine;

[Serializable]
public class GridDeathShadowSettings
{
    /// <summary>Default plan-scale multiplier applied to a dead character's ground shadow.</summary>
    public const float DefaultScale = 1.3f;

    /// <summary>Default extra local Z offset applied to a dead character's ground shadow.</summary>
    public const float DefaultDistanceOffset = 0.15f;

    /// <summary>Default multiplier applied to a dead character's living shadow alpha.</summary>
    public const float DefaultOpacityScalar = 0.8f;

    /// <summary>Default seconds for the ground shadow spread / dim and contract / brighten.</summary>
    public const float DefaultDuration = 0.75f;

    /// <summary>
    /// These fields start at the matching Default constants when serialized data does not set them.
    /// </summary>
    [Tooltip("Plan-scale multiplier applied to the ground shadow while this character is dead on the grid.")]
    public float scale = DefaultScale;

    [Tooltip("Additional local Z offset applied to the ground shadow while this character is dead on the grid.")]
    public float distanceOffset = DefaultDistanceOffset;

    [Tooltip("Multiplier applied to the living composed shadow alpha while this character is dead on the grid.")]
    public float opacityScalar = DefaultOpacityScalar;

    [Tooltip("Seconds the ground shadow takes to spread/dim on death and contract on revive.")]
    public float duration = DefaultDuration;
}
