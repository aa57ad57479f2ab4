using UnityEngine;

/// <summary>
/// One floor tile's variant: the atlas cell it prints and the exposed edges whose strips
/// are shown.  The atlas transform is set per renderer through a property block, so tiles
/// sharing a material each keep their own cell.
/// </summary>
[ExecuteAlways]
public sealed class PapercraftFloorTile : MonoBehaviour
{
    private static readonly int ArtworkTransformId = Shader.PropertyToID("_BaseMap_ST");
    private static readonly int FloorTrimId = Shader.PropertyToID("_FloorTrim");

    [SerializeField, Range(0, 7)] private int atlasVariant = 0;
    [SerializeField] private Renderer printedSurface;
    [SerializeField] private GameObject northEdge;
    [SerializeField] private GameObject eastEdge;
    [SerializeField] private GameObject southEdge;
    [SerializeField] private GameObject westEdge;
    [SerializeField] private Mesh panelBackingMesh;
    [SerializeField] private Material panelBackingMaterial;
    private MaterialPropertyBlock artworkProperties;

    public Mesh PanelBackingMesh => panelBackingMesh;
    public Material PanelBackingMaterial => panelBackingMaterial;

    private void OnEnable()
    {
        if (printedSurface == null) return;
        Vector2 scale = FloorTileAtlas.GetScale();
        // The atlas transform is applied once, in OnEnable; changing the variant later takes
        // effect only when the tile is enabled again.
        Vector2 offset = FloorTileAtlas.GetOffset(atlasVariant);

        var atlas = new Vector4(scale.x, scale.y, offset.x, offset.y);
        ApplyArtwork(printedSurface, 0, atlas);

        // Edge strips whose material takes the floor trim print the artwork on their first
        // material; the others print it on their second.
        foreach (var edge in new[] { northEdge, eastEdge, southEdge, westEdge })
        {
            if (edge == null) continue;
            var renderer = edge.GetComponent<Renderer>();
            var material = renderer != null ? renderer.sharedMaterial : null;
            bool trimmed = material != null && material.HasProperty(FloorTrimId)
                && material.GetFloat(FloorTrimId) > 0.5f;
            ApplyArtwork(renderer, trimmed ? 0 : 1, atlas);
        }
    }

    private void ApplyArtwork(Renderer renderer, int materialIndex, Vector4 atlas)
    {
        if (renderer == null) return;
        artworkProperties ??= new MaterialPropertyBlock();
        // The existing block is read first, so other properties set on this renderer are kept and
        // only the atlas transform is overwritten.
        renderer.GetPropertyBlock(artworkProperties, materialIndex);
        artworkProperties.SetVector(ArtworkTransformId, atlas);
        renderer.SetPropertyBlock(artworkProperties, materialIndex);
    }

    /// <summary>
    /// Toggles the four edge children from exposed-edge bitmask flags; the caller
    /// computes the mask from which of the four neighbouring cells are occupied.
    /// </summary>
    public void SetExposedEdges(PapercraftFloorLayout.Edges edges)
    {
        if (northEdge != null) northEdge.SetActive((edges & PapercraftFloorLayout.Edges.North) != 0);
        if (eastEdge != null) eastEdge.SetActive((edges & PapercraftFloorLayout.Edges.East) != 0);
        if (southEdge != null) southEdge.SetActive((edges & PapercraftFloorLayout.Edges.South) != 0);
        if (westEdge != null) westEdge.SetActive((edges & PapercraftFloorLayout.Edges.West) != 0);
    }
}
