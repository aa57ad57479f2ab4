using UnityEngine;

/// <summary>
/// A riser's printed wallpaper face: a child object carrying the mesh built
/// by PapercraftRiserLayout in the wall module's material.
/// </summary>
[ExecuteAlways]
public sealed class PapercraftRiserPrint : MonoBehaviour
{
    public const string ObjectName = "RiserPrint";

    Mesh mesh;

    internal Mesh Mesh => mesh;

    /// <summary>
    /// The shared material of the first renderer under the wall module, or
    /// null when there is no module or no renderer.
    /// </summary>
    public static Material MaterialFrom(GameObject wallModule)
    {
        var renderer = wallModule != null ? wallModule.GetComponentInChildren<Renderer>(true) : null;
        return renderer != null ? renderer.sharedMaterial : null;
    }

    /// <summary>
    /// Creates the child carrying the print: the given mesh data in the given
    /// material, casting no shadows.
    /// </summary>
    /// <param name="parent">The object the print hangs under.</param>
    public static PapercraftRiserPrint Create(
        Transform parent,
        (Vector3[] vertices, Vector3[] normals, Vector2[] uvs, int[] triangles) data,
        Material material)
    {
        var node = new GameObject(ObjectName);
        // false keeps the local transform at identity, so the mesh's parent-relative coordinates
        // are used as built.
        node.transform.SetParent(parent, false);
        var print = node.AddComponent<PapercraftRiserPrint>();

        // Each print owns its own mesh, which OnDestroy frees.
        print.mesh = new Mesh
        {
            name = ObjectName,
        };
        print.mesh.vertices = data.vertices;
        print.mesh.normals = data.normals;
        print.mesh.uv = data.uvs;
        print.mesh.triangles = data.triangles;
        print.mesh.RecalculateBounds();

        node.AddComponent<MeshFilter>().sharedMesh = print.mesh;
        var renderer = node.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        // A thin layer standing off the face, so it casts no shadow of its own.
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return print;
    }

    void OnDestroy()
    {
        if (mesh == null)
        {
            return;
        }

        // Destroy is not allowed in edit mode, where ExecuteAlways also runs this, so
        // DestroyImmediate is used there.
        if (Application.isPlaying)
        {
            Destroy(mesh);
        }
        else
        {
            DestroyImmediate(mesh);
        }

        mesh = null;
    }
}
