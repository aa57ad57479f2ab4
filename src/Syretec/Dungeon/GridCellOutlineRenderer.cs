/*
 * A MonoBehaviour that owns a single mesh and material and shows the cell outlines built by
 * GridCellOutlineMeshBuilder. Create sets up the object at the world origin with the renderer
 * disabled. SetShapes rebuilds the mesh from shape data using the grid's world conversion.
 * SetVisible then turns it on only when the shader was found. The mesh and material are created
 * here and destroyed in OnDestroy.
 */
using UnityEngine;

namespace Syretec.Dungeon
{
    public class GridCellOutlineRenderer : MonoBehaviour
    {
        public const string ShaderName = "Syretec/GridCellOutline";

        private MeshRenderer meshRenderer;
        private Mesh mesh;
        private Material material;

        public static GridCellOutlineRenderer Create(Transform parent)
        {
            var go = new GameObject("GridCellOutline");
            // The mesh vertices come out in world coordinates. Because the parent is kept in world
            // space, placing the object at the world origin with identity rotation puts those
            // vertices where they were computed.
            if (parent != null) go.transform.SetParent(parent, true);
            go.transform.position = Vector3.zero;
            go.transform.rotation = Quaternion.identity;

            var outline = go.AddComponent<GridCellOutlineRenderer>();
            var filter = go.AddComponent<MeshFilter>();
            outline.meshRenderer = go.AddComponent<MeshRenderer>();
            outline.meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            outline.meshRenderer.receiveShadows = false;
            // Stays hidden until outlines are shown.
            outline.meshRenderer.enabled = false;

            outline.mesh = new Mesh { name = "GridCellOutlineMesh" };
            filter.sharedMesh = outline.mesh;

            var shader = Shader.Find(ShaderName);
            if (shader != null)
            {
                outline.material = new Material(shader);
                outline.meshRenderer.sharedMaterial = outline.material;
            }
            else
            {
                // Without the shader, material stays null and SetVisible keeps the renderer off.
                Debug.LogWarning($"[GridCellOutlineRenderer] Shader '{ShaderName}' not found; outlines disabled");
            }

            return outline;
        }

        public void SetShapes(
            System.Collections.Generic.IReadOnlyList<(System.Collections.Generic.IReadOnlyCollection<(int x, int y)> cells, Color color)> shapes,
            GridCoordinateConverter coordinates,
            float cellSize)
        {
            // The mesh is null when the component was not made through Create, or after OnDestroy.
            if (mesh == null) return;
            // The old mesh is cleared first, so null or empty input leaves no outline behind.
            mesh.Clear();

            if (shapes == null || shapes.Count == 0 || coordinates == null)
                return;

            var (vertices, triangles, uvs, colors) = GridCellOutlineMeshBuilder.BuildMeshData(
                shapes,
                coordinates.GridToWorld,
                cellSize,
                GridCellOutlineMeshBuilder.CellYOffset,
                GridCellOutlineMeshBuilder.DefaultInset,
                GridCellOutlineMeshBuilder.DefaultCornerRadius,
                GridCellOutlineMeshBuilder.DefaultGlowWidth);

            // Vertices are assigned before triangles, because Unity checks triangle indices
            // against the current vertex count.
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.colors = colors;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
        }

        public void SetVisible(bool visible)
        {
            if (meshRenderer != null)
                meshRenderer.enabled = visible && material != null;
        }

        private void OnDestroy()
        {
            if (material != null)
            {
                Destroy(material);
                material = null;
            }

            if (mesh != null)
            {
                Destroy(mesh);
                mesh = null;
            }
        }
    }
}
