/// <summary>
/// Starts a timed talking state for a room object, or stops it.
/// </summary>
public interface IGridDialogueSpeakerAnimator
{
    void PlayTalking(string roomObjectId, float seconds);
    void StopTalking(string roomObjectId);
}
