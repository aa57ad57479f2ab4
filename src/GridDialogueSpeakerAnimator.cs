using UnityEngine;
using Syretec;

/// <summary>
/// Real <see cref="IGridDialogueSpeakerAnimator"/>: drives a room NPC's
/// talk animation through its registered <see cref="GridCharacterVisual"/>.
/// A speaker with no room character visual in this scene resolves to
/// nothing and is simply not animated.
/// </summary>
public class GridDialogueSpeakerAnimator : IGridDialogueSpeakerAnimator
{
    readonly GridManager gridManager;

    public GridDialogueSpeakerAnimator(GridManager gridManager)
    {
        this.gridManager = gridManager;
    }

    public void PlayTalking(string roomObjectId, float seconds)
    {
        // Zero or negative durations do nothing; StopTalking ends the animation instead.
        if (seconds <= 0f)
            return;

        Resolve(roomObjectId)?.PlayTalkingForDuration(seconds);
    }

    public void StopTalking(string roomObjectId)
    {
        Resolve(roomObjectId)?.StopTalking();
    }

    GridCharacterVisual Resolve(string roomObjectId)
    {
        if (gridManager == null || string.IsNullOrEmpty(roomObjectId))
            return null;

        // Only room character visuals are looked up, so player ids resolve to nothing.
        return gridManager.CharacterVisuals.TryGetRoomCharacterVisual(
            roomObjectId, out GridCharacterVisual visual)
            ? visual
            : null;
    }
}
