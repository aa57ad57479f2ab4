/// <summary>
/// Describes a scene transition between two environments.
/// </summary>
public struct EnvironmentTransitionSpec
{
    /// <summary>ID of the destination environment.</summary>
    public string EnvironmentId;

    /// <summary>Direction the player exited the current scene (if restricted).</summary>
    public SceneTransitionDirection? ExitDirection;

    /// <summary>Direction the player enters the destination scene from (if restricted).</summary>
    public SceneTransitionDirection? EnterDirection;

    /// <summary>When true, the target scene's environment-anchored drawings are applied after the transition.
    /// The 3D path ignores it.</summary>
    public bool ApplyEnvironmentDrawings;

    /// <summary>True when the transition is a move between places.</summary>
    public bool IsPlaceChange;

    /// <summary>
    /// Build a spec from a SceneConnection's restrictions for the given environment.
    /// </summary>
    public static EnvironmentTransitionSpec FromConnection(
        string environmentId,
        SceneConnection connection,
        bool applyEnvironmentDrawings = false,
        bool placeChange = false)
    {
        return new EnvironmentTransitionSpec
        {
            EnvironmentId = string.IsNullOrEmpty(environmentId) ? null : environmentId,
            ExitDirection = connection?.ExitDirection,
            EnterDirection = connection?.EnterDirectionTargetScene,
            ApplyEnvironmentDrawings = applyEnvironmentDrawings,
            IsPlaceChange = placeChange
        };
    }
}
