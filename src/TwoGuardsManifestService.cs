using Syretec;
using UnityEngine;

/// Loads `sequence.json` manifests as TextAsset, separately from the frame sprites.
public class TwoGuardsManifestService : SyretecAddressableService<TextAsset>
{
    public TwoGuardsManifestService() { }
    internal TwoGuardsManifestService(IAddressableLoader<TextAsset> loader) : base(loader) { }

    /// <summary>
    /// Kept apart from the sprite service because the base cache is typed per asset type.
    /// </summary>
    public System.Threading.Tasks.Task<TextAsset> LoadAsync(string address)
    {
        return LoadAndCacheAsync(address);
    }

    public void Release(string address)
    {
        ReleaseOne(address);
    }
}
