using System.Collections.Generic;

/// <summary>
/// A player character descriptor whose per-part skin references can be
/// expanded into a flat list, and whose defaults can be built.
/// </summary>
public interface IUnpackablePlayerSkinData
{
    /// <summary>
    /// Flat skin list in part order.
    /// </summary>
    List<string> Unpack();

    /// <summary>
    /// Builds the defaults in the same flat form that Unpack returns.
    /// </summary>
    List<string> GetDefaultSkinConfiguration();
}
