using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Where a combat action landed: the aimed cell's world position, the characters it hits and the
/// world positions of the cells in its area. Passed by value from the action coordinators to the
/// performer's choreography and its response feedbacks. <c>default</c> (and <see cref="None"/>) means
/// no runtime target: nothing is aimed, no one is hit and no cells are affected.
/// </summary>
public readonly struct ActionTargetData
{
    private static readonly Vector3[] NoCells = new Vector3[0];
    private static readonly CharacterRepresentation[] NoCharacters = new CharacterRepresentation[0];

    /// <summary>No runtime target.</summary>
    public static ActionTargetData None => default;

    private readonly Vector3? aimedPosition;
    private readonly List<CharacterRepresentation> targetCharacters;
    private readonly List<Vector3> affectedCellPositions;

    public ActionTargetData(Vector3 aimedPosition, List<CharacterRepresentation> targetCharacters, List<Vector3> affectedCellPositions)
    {
        this.aimedPosition = aimedPosition;
        this.targetCharacters = targetCharacters;
        this.affectedCellPositions = affectedCellPositions;
    }

    /// <summary>World position of the aimed cell; null when there is no runtime target.</summary>
    public Vector3? AimedPosition => aimedPosition;

    /// <summary>The characters the action hits (never null; may be empty).</summary>
    public IReadOnlyList<CharacterRepresentation> TargetCharacters =>
        (IReadOnlyList<CharacterRepresentation>)targetCharacters ?? NoCharacters;

    public bool HasTargetCharacters => targetCharacters != null && targetCharacters.Count > 0;

    /// <summary>World positions of the cells in the action's area (never null; may be empty).</summary>
    public IReadOnlyList<Vector3> AffectedCellPositions =>
        (IReadOnlyList<Vector3>)affectedCellPositions ?? NoCells;

    /// <summary>
    /// Clears <paramref name="buffer"/> and fills it with each live target's action target position.
    /// Destroyed or null targets are skipped.
    /// </summary>
    public void CollectTargetCharacterPositions(List<Vector3> buffer)
    {
        if (buffer == null) return;
        buffer.Clear();
        if (targetCharacters == null) return;
        foreach (CharacterRepresentation target in targetCharacters)
        {
            if (target != null) buffer.Add(target.ActionTargetPosition);
        }
    }
}
