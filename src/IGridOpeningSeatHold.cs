/// <summary>
/// Holds the controls while the room behind the opening copy appears.
/// </summary>
public interface IGridOpeningSeatHold
{
    /// <summary>
    /// Every BeginOpeningHold needs a matching EndOpeningHold, or the controls stay held.
    /// </summary>
    void BeginOpeningHold();
    void EndOpeningHold();
}
