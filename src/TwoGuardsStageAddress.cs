using UnityEngine;

/// Addressable address conventions for the Two Guards bespoke stage.
///
/// Every address lives under one root:
///
///   <Root>/background.png                  one-off pixel background
///   <Root>/<sequence>/sequence.json        sprite-sequence manifest
///   <Root>/<sequence>/<frame>.png          individual frame addresses
public static class TwoGuardsStageAddress
{
    /// <summary>
    /// Addresses are plain string concatenations on this root, so it must match the Addressables
    /// group path exactly.
    /// </summary>
    public const string Root = "Assets/MelsaVik/Addressable Groups/TwoGuards";

    /// <summary>
    /// Relative to Root; pass through For to get the full address.
    /// </summary>
    public const string BackgroundPath = "background.png";
    public const string ManifestFileName = "sequence.json";

    /// Address of any asset under the Two Guards root, given its path relative to it.
    public static string For(string relativePath)
    {
        // No separator normalisation: a leading slash in relativePath yields a double slash and a
        // different address.
        return Root + "/" + relativePath;
    }
}
