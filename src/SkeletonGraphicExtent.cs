/*
 * Measures the rendered output of a SkeletonGraphic and maps it through a CanvasPointMap, either
 * as an axis-aligned rectangle or as a triangle list. Both entry points read the rig in one of two
 * ways: from one mesh on the rig's own transform, or, when allowMultipleCanvasRenderers is set,
 * from each active child canvas renderer paired by index with MeshesMultipleCanvasRenderers. The
 * Transform overloads only wrap their space in CanvasPointMap.Local and forward the call. Results
 * go to out or caller-owned lists, and each method returns false when nothing usable was rendered.
 */
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;

/// <summary>
/// Measures rendered Spine <see cref="SkeletonGraphic"/> output. Meshes are enumerated by <c>vertexCount</c>
/// and expressed in a caller space.
/// </summary>
public static class SkeletonGraphicExtent
{
    /// <summary>True when the rendered meshes yield local-space bounds.</summary>
    public static bool TryMeasure(SkeletonGraphic rig, Transform space, out Rect extent)
    {
        return TryMeasure(rig, CanvasPointMap.Local(space), out extent);
    }

    /// <summary>True when the rendered meshes yield canvas-root-local bounds.</summary>
    public static bool TryMeasure(SkeletonGraphic rig, CanvasPointMap map, out Rect extent)
    {
        extent = default;
        // extent is assigned first because it is an out parameter, so every false return hands
        // back a zero Rect.
        if (rig == null || !map.IsValid) return false;

        // The min starts at MaxValue and the max at MinValue, so the first corner added replaces
        // all four.
        var minX = float.MaxValue;
        var minY = float.MaxValue;
        var maxX = float.MinValue;
        var maxY = float.MinValue;

        void AddCorner(Transform meshSpace, Vector3 corner)
        {
            // Each corner goes from mesh space to world space and then through the map. For
            // example, bounds (-50,0)..(50,200) under identity transforms give a Rect from x -50
            // to 50 and y 0 to 200.
            var p = map.ToLocal(meshSpace.TransformPoint(corner));
            minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
            minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
        }

        void Add(Mesh mesh, Transform meshSpace)
        {
            if (mesh == null || mesh.vertexCount == 0 || meshSpace == null) return;
            // Bounds that were never computed read as zero; recalculate them.
            var b = mesh.bounds;
            if (b.size == Vector3.zero) { mesh.RecalculateBounds(); b = mesh.bounds; }
            // Meshes less than a unit tall are ignored.
            if (b.size.y < 1f) return;
            // All four corners, since the transform may rotate or shear the rectangle.
            AddCorner(meshSpace, b.min);
            AddCorner(meshSpace, b.max);
            AddCorner(meshSpace, new Vector3(b.min.x, b.max.y));
            AddCorner(meshSpace, new Vector3(b.max.x, b.min.y));
        }

        if (rig.allowMultipleCanvasRenderers)
        {
            // The loop stops at the shorter of the two lists, so renderer i is always paired with
            // mesh i. Inactive or destroyed children are skipped.
            for (var i = 0; i < rig.canvasRenderers.Count && i < rig.MeshesMultipleCanvasRenderers.Count; i++)
            {
                var child = rig.canvasRenderers[i];
                if (child != null && child.gameObject.activeInHierarchy)
                    Add(rig.MeshesMultipleCanvasRenderers.Items[i], child.transform);
            }
        }
        else
            Add(rig.GetLastMesh(), rig.transform);

        // maxY stays at MinValue only when Add never reached AddCorner, meaning no mesh passed the
        // filters.
        if (maxY == float.MinValue) return false;
        extent = Rect.MinMaxRect(minX, minY, maxX, maxY);
        return true;
    }

    /// <summary>
    /// The rendered triangle list, transformed into <paramref name="space"/>. Triangles that touch a fully
    /// transparent or effect vertex are left out.
    /// </summary>
    public static bool TryTriangles(SkeletonGraphic rig, Transform space,
        List<Vector2> vertices, List<int> triangles)
    {
        return TryTriangles(rig, CanvasPointMap.Local(space), vertices, triangles);
    }

    /// <inheritdoc cref="TryTriangles(SkeletonGraphic,Transform,List{Vector2},List{int})"/>
    public static bool TryTriangles(SkeletonGraphic rig, CanvasPointMap map,
        List<Vector2> vertices, List<int> triangles)
    {
        // The lists are cleared up front, so whatever a caller-owned list held before never mixes
        // into this result.
        vertices.Clear(); triangles.Clear();
        if (rig == null || !map.IsValid) return false;
        // This scratch index list is reused for every submesh to avoid allocating one per call to
        // GetTriangles.
        var meshTriangles = new List<int>();
        if (!rig.allowMultipleCanvasRenderers)
        {
            var mesh = rig.IsValid ? rig.GetLastMesh() : null;
            var generator = mesh != null ? rig.MeshGenerator : null;
            // Only the generator's VertexCount vertices are read from its buffers. Zero means
            // there is no mesh, no generator or no submeshes.
            var active = generator != null && mesh.subMeshCount > 0 ? generator.VertexCount : 0;
            if (active == 0) return false;

            var effects = new List<bool>();
            // If marking fails, the effect flags are dropped, so only alpha decides which vertices
            // are dead. The i < effects.Count test also covers a list shorter than active.
            if (!PaperStandeeSilhouette.MarkEffectVertices(rig.Skeleton, active, effects)) effects.Clear();
            var buffers = generator.Buffers;
            var dead = new bool[active];
            var meshSpace = rig.transform;
            for (var i = 0; i < active; i++)
            {
                // Transparent and effect vertices are treated as holes in the silhouette.
                dead[i] = buffers.colorBuffer[i].a == 0 || (i < effects.Count && effects[i]);
                vertices.Add(map.ToLocal(meshSpace.TransformPoint(buffers.vertexBuffer[i])));
            }

            for (var subMeshIndex = 0; subMeshIndex < mesh.subMeshCount; subMeshIndex++)
            {
                mesh.GetTriangles(meshTriangles, subMeshIndex);
                // i + 2 < Count drops any trailing partial triple.
                for (var i = 0; i + 2 < meshTriangles.Count; i += 3)
                {
                    var a = meshTriangles[i]; var b = meshTriangles[i + 1]; var c = meshTriangles[i + 2];
                    // Indices at or past active are skipped because they have no entry in dead or
                    // vertices. A single dead corner drops the whole triangle.
                    if (a >= active || b >= active || c >= active || dead[a] || dead[b] || dead[c]) continue;
                    triangles.Add(a); triangles.Add(b); triangles.Add(c);
                }
            }
            return triangles.Count > 0;
        }

        var meshVertices = new List<Vector3>();
        for (var i = 0; i < rig.canvasRenderers.Count && i < rig.MeshesMultipleCanvasRenderers.Count; i++)
        {
            var child = rig.canvasRenderers[i];
            if (child != null && child.gameObject.activeInHierarchy)
                Append(rig.MeshesMultipleCanvasRenderers.Items[i], child.transform);
        }

        return triangles.Count > 0;

        void Append(Mesh mesh, Transform meshSpace)
        {
            if (mesh == null || mesh.vertexCount == 0 || meshSpace == null) return;
            // first offsets this mesh's local indices into the shared list. For example, after a
            // first mesh with 4 vertices, index 0 of the second mesh is written as 4.
            var first = vertices.Count;
            // meshVertices is one reused list, refilled for each appended mesh.
            mesh.GetVertices(meshVertices);
            foreach (var vertex in meshVertices) vertices.Add(map.ToLocal(meshSpace.TransformPoint(vertex)));

            for (var subMeshIndex = 0; subMeshIndex < mesh.subMeshCount; subMeshIndex++)
            {
                mesh.GetTriangles(meshTriangles, subMeshIndex);
                foreach (var index in meshTriangles) triangles.Add(first + index);
            }
        }
    }
}
