using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Open hole in the floor: a beveled void mesh, dark at the rim and near black
/// at the core, sunk below the floor.
/// </summary>
public sealed class PaperHoleView : GridInteractable
{
    public const float VoidDepth = 0.255f;
    private const float UnderlapCells = 0.06f;           // void under the floor bevel
    private const float RimCells = 0.32f;                // meniscus breadth

    [SerializeField, Tooltip("Syretec/PapercraftPrinted with _VertexPalette on: the void is pure vertex colour.")]
    private Material voidMaterial;

    public Vector2Int Footprint { get; private set; }
    private Mesh mesh;
    private bool built;

    public override void SetInitialState(RoomObjectState state)
    {
        // A missing or short Size falls back to 1 on that axis. Build then clamps each axis to at
        // least 1.
        int width = state?.Size != null && state.Size.Length > 0 ? state.Size[0] : 1;
        int depth = state?.Size != null && state.Size.Length > 1 ? state.Size[1] : 1;
        Build(width, depth);
        // The void is built before the base state is applied.
        base.SetInitialState(state);
    }

    /// <summary>Builds the void for a width x depth (cells) footprint, once.</summary>
    public void Build(int widthCells, int depthCells)
    {
        // Build runs only once per view. Later calls with a different size are ignored, so the
        // footprint never changes after the first build.
        if (built)
            return;
        built = true;
        Footprint = new Vector2Int(Mathf.Max(1, widthCells), Mathf.Max(1, depthCells));

        mesh = BuildVoidMesh(Footprint.x, Footprint.y);

        var go = new GameObject("Void");
        go.transform.SetParent(transform, false);
        // The void sits VoidDepth below the floor plane, so it reads as a pit.
        go.transform.localPosition = new Vector3(0f, -VoidDepth, 0f);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var rend = go.AddComponent<MeshRenderer>();
        rend.sharedMaterial = voidMaterial;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    // Vertex colours read through the material's _VertexPalette.
    private static readonly Color RimColor = new Color(0.13f, 0.105f, 0.09f);
    private static readonly Color CoreColor = new Color(0.012f, 0.01f, 0.01f);

    /// <summary>Four bevel quads from the outer rectangle down to an inner one,
    /// plus the inner face: charcoal at the outer edge, near-black at the core.</summary>
    internal static Mesh BuildVoidMesh(int widthCells, int depthCells)
    {
        // The outer edge extends UnderlapCells past the footprint, so the void also sits under the
        // floor bevel. For a 1-cell width, halfX = 0.5 + 0.06 = 0.56.
        float halfX = widthCells * 0.5f + UnderlapCells;
        float halfZ = depthCells * 0.5f + UnderlapCells;
        // The inner rectangle is clamped to 0.05 so it never inverts. For 1 cell, 0.5 - 0.32 =
        // 0.18.
        float innerX = Mathf.Max(0.05f, widthCells * 0.5f - RimCells);
        float innerZ = Mathf.Max(0.05f, depthCells * 0.5f - RimCells);

        // 0-3 the outer rectangle, 4-7 the same rectangle shrunk inward.
        var verts = new List<Vector3>
        {
            new Vector3(-halfX, 0, -halfZ), new Vector3(halfX, 0, -halfZ),
            new Vector3(halfX, 0, halfZ), new Vector3(-halfX, 0, halfZ),
            new Vector3(-innerX, 0, -innerZ), new Vector3(innerX, 0, -innerZ),
            new Vector3(innerX, 0, innerZ), new Vector3(-innerX, 0, innerZ)
        };
        var colors = new List<Color>
        {
            RimColor, RimColor, RimColor, RimColor,
            CoreColor, CoreColor, CoreColor, CoreColor
        };
        var tris = new List<int>();
        for (int i = 0; i < 4; i++)
        {
            int j = (i + 1) % 4;
            // Each side is one bevel quad, made of two triangles joining outer edge i→j to inner
            // edge i+4→j+4.
            tris.AddRange(new[] { i, i + 4, j + 4, i, j + 4, j });
        }
        tris.AddRange(new[] { 4, 7, 6, 4, 6, 5 });            // the inner face

        var m = new Mesh { name = $"PaperHoleVoid_{widthCells}x{depthCells}" };
        m.SetVertices(verts);
        m.SetColors(colors);
        // Every normal points up, because the colour comes only from vertex colours.
        m.SetNormals(Enumerable(Vector3.up, verts.Count));
        m.SetUVs(0, Enumerable(Vector2.zero, verts.Count));
        m.SetTriangles(tris, 0);
        m.RecalculateBounds();
        return m;
    }

    private static List<T> Enumerable<T>(T value, int count)
    {
        var list = new List<T>(count);
        for (int i = 0; i < count; i++)
            list.Add(value);
        return list;
    }

    /// <summary>
    /// The mesh was created at runtime by this view, so it is destroyed here with the view.
    /// </summary>
    void OnDestroy()
    {
        if (mesh != null)
            Destroy(mesh);
    }
}
