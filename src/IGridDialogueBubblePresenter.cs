/// <summary>
/// The world-space speech bubble that can say anything at a seated entity's world position.
/// </summary>
public interface IGridDialogueBubblePresenter
{
    /// <summary>
    /// There is one bubble per entity id; a second call for the same id replaces the first.
    /// </summary>
    void ShowOrReplace(string entityId, string text, bool richText, bool byPlayer);
    void Dismiss(string entityId);
}
