// Stand-in for the Unity engine: the parts GameObject.CreatePrimitive gives a new object (mesh filter with the shape's mesh, mesh renderer, collider).
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class PrimitiveShapes
    {
        /// <summary>Adds what a primitive of this type carries: a MeshFilter with its mesh, a MeshRenderer and a matching collider.</summary>
        internal static void Populate(GameObject go, PrimitiveType type)
        {
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = MeshFor(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh;
                    break;
            }
        }

        private static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();

        private static Mesh MeshFor(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out Mesh cached) && cached) return cached;
            var mesh = new Mesh { name = type.ToString() };
            switch (type)
            {
                case PrimitiveType.Quad:
                    mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
                    mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
                    mesh.triangles = new[] { 0, 3, 1, 3, 0, 2 };
                    break;
                case PrimitiveType.Plane:
                    mesh.vertices = new[] { new Vector3(-5f, 0f, -5f), new Vector3(5f, 0f, -5f), new Vector3(-5f, 0f, 5f), new Vector3(5f, 0f, 5f) };
                    mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
                    mesh.triangles = new[] { 0, 2, 3, 0, 3, 1 };
                    break;
                default:
                    // A unit box stands for the cube and, by its bounds, for the rounder shapes.
                    var v = new List<Vector3>();
                    for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f));
                    // Capsule and cylinder get a box two units tall, the height of Unity's own
                    // shapes, without their rounding.
                    if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder)
                        for (int i = 0; i < 8; i++) v[i] = new Vector3(v[i].x, v[i].y * 2f, v[i].z);
                    mesh.vertices = v.ToArray();
                    mesh.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
                    break;
            }
            mesh.RecalculateNormals();
            meshes[type] = mesh;
            return mesh;
        }
    }
}
