using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The shared art of every paper room, as one asset loaded from Resources:
/// the tabletop material, the character paper material, the lighting
/// profile and the post-processing volume profile.
/// </summary>
public sealed class PapercraftRoomAssets : ScriptableObject
{
    const string ResourcePath = "PapercraftRoomAssets";

    static PapercraftRoomAssets cached;

    /// <summary>
    /// Loads the asset from Resources once and caches it, or returns null
    /// when it hasn't been authored.
    /// </summary>
    public static PapercraftRoomAssets Load()
    {
        // Loads again while null, so an unauthored asset costs a Resources lookup on every call.
        if (cached == null)
        {
            cached = Resources.Load<PapercraftRoomAssets>(ResourcePath);
        }

        return cached;
    }

    public Material tabletop;
    public Material characterPaper;

    /// <summary>
    /// The lighting profile the paper rooms light themselves by.
    /// </summary>
    public PapercraftLightingProfile lighting;

    /// <summary>
    /// The paper rooms' post-processing volume profile.
    /// </summary>
    public VolumeProfile postProcessing;

    public int rendererIndex = 2;
}
