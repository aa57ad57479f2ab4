using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Syretec.Dungeon
{
    /// <summary>
    /// Renders the watched-cell overlay: a floor quad for every cell currently under enemy
    /// watch. The presenter supplies cells, the converter, and cell size; the renderer does
    /// no path/LOS logic.
    ///
    /// One mesh on its own GameObject. Cells sit at a small +y offset above the cell center.
    /// </summary>
    public class WatchedCellOverlayRenderer : MonoBehaviour
    {
        // Floor-plane offset above the cell center.
        public const float CellYOffset = 0.02f;

        private MeshRenderer meshRenderer;
        private Mesh mesh;
        private Material material;
        private bool visible;

        /// <summary>Create the overlay GameObject under <paramref name="parent"/> (room container).</summary>
        public static WatchedCellOverlayRenderer Create(Transform parent)
        {
            var go = new GameObject("WatchedCellOverlay");
            if (parent != null)
            {
                // worldPositionStays is true here, and the world pose is then forced to origin and
                // identity below, so the mesh vertices sit in world space even under a moved
                // parent.
                go.transform.SetParent(parent, true);
            }
            go.transform.position = Vector3.zero;
            go.transform.rotation = Quaternion.identity;

            var renderer = go.AddComponent<WatchedCellOverlayRenderer>();
            var meshFilter = go.AddComponent<MeshFilter>();
            renderer.meshRenderer = go.AddComponent<MeshRenderer>();
            renderer.meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.meshRenderer.receiveShadows = false;
            // Starts hidden; only SetVisible turns the renderer on.
            renderer.meshRenderer.enabled = false;

            renderer.mesh = new Mesh { name = "WatchedCellOverlayMesh" };
            meshFilter.sharedMesh = renderer.mesh;

            var shader = Shader.Find("Syretec/WatchedCellOverlay");
            if (shader != null)
            {
                renderer.material = new Material(shader);
                renderer.meshRenderer.sharedMaterial = renderer.material;
            }
            else
            {
                // With no material, SetVisible can never enable the renderer, but cells are still
                // built into the mesh.
                Debug.LogWarning("[WatchedCellOverlayRenderer] Shader 'Syretec/WatchedCellOverlay' not found; overlay disabled");
            }

            return renderer;
        }

        /// <summary>Replace the rendered cells with flat squares at each cell's floor-plane center.</summary>
        public void SetCells(IReadOnlyCollection<(int x, int y)> cells,
                             GridCoordinateConverter coordinates, float cellSize)
        {
            if (mesh == null)
            {
                return;
            }

            // Cleared before the empty check, so an empty or null input wipes the previous quads.
            mesh.Clear();
            if (cells == null || cells.Count == 0 || coordinates == null)
            {
                return;
            }

            // Copied into a list because BuildMeshData needs indexed access.
            var data = BuildMeshData(new List<(int x, int y)>(cells), coordinates.GridToWorld, cellSize);
            mesh.vertices = data.vertices;
            mesh.triangles = data.triangles;
            mesh.RecalculateBounds();
        }

        /// <summary>Show/hide the overlay (shown while some entity is hidden from a watcher).</summary>
        public void SetVisible(bool visible)
        {
            this.visible = visible;
            if (meshRenderer != null)
            {
                // A missing shader keeps the renderer off even when visible is requested.
                meshRenderer.enabled = visible && material != null;
            }
        }

        /// <summary>
        /// Pure geometry: four corners per cell, flat at the cell center's y + <paramref name="yOffset"/>,
        /// <paramref name="cellSize"/> square; six indices per cell (two triangles, consistent winding).
        /// </summary>
        public static (Vector3[] vertices, int[] triangles) BuildMeshData(
            IReadOnlyList<(int x, int y)> cells, Func<int, int, Vector3> cellCenter,
            float cellSize, float yOffset = CellYOffset)
        {
            int n = cells != null ? cells.Count : 0;
            var vertices = new Vector3[n * 4];
            var triangles = new int[n * 6];
            float half = cellSize * 0.5f;
            for (int i = 0; i < n; i++)
            {
                Vector3 c = cellCenter(cells[i].x, cells[i].y);
                int vi = i * 4;
                vertices[vi]     = new Vector3(c.x - half, c.y + yOffset, c.z - half);
                vertices[vi + 1] = new Vector3(c.x + half, c.y + yOffset, c.z - half);
                vertices[vi + 2] = new Vector3(c.x + half, c.y + yOffset, c.z + half);
                vertices[vi + 3] = new Vector3(c.x - half, c.y + yOffset, c.z + half);
                int ti = i * 6;
                // The index order 0-2-1 and 0-3-2 faces each quad upward; reversing it flips which
                // side of the floor plane gets culled.
                triangles[ti]     = vi;
                triangles[ti + 1] = vi + 2;
                triangles[ti + 2] = vi + 1;
                triangles[ti + 3] = vi;
                triangles[ti + 4] = vi + 3;
                triangles[ti + 5] = vi + 2;
            }
            return (vertices, triangles);
        }

        private void OnDestroy()
        {
            if (material != null)
            {
                // The mesh and material were created in code, so the component frees them itself
                // when destroyed.
                UnityEngine.Object.Destroy(material);
                material = null;
            }
            if (mesh != null)
            {
                UnityEngine.Object.Destroy(mesh);
                mesh = null;
            }
        }
    }
}
