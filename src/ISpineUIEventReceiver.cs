/// <summary>
/// Receiver for events fired by SpineUIAnimationController.
/// </summary>
public interface ISpineUIEventReceiver
{
    /// <summary>
    /// Receives SpineEventData from SpineUIAnimationController.
    /// </summary>
    void HandleSpineEvent(SpineUIAnimationController.SpineEventData eventData);
}
