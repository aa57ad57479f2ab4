// Stand-in for the Unity engine: Mesh keeps its vertices, uvs, colours, normals, tangents and triangles; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Mesh : Object
    {
        private Vector3[] verticesData = new Vector3[0];
        private Vector3[] normalsData = new Vector3[0];
        private Vector4[] tangentsData = new Vector4[0];
        private Color[] colorsData = new Color[0];
        private readonly Vector4[][] uvChannels = new Vector4[8][];
        private readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        private Bounds boundsData;

        public Mesh() { }

        internal override Object CloneForInstantiate()
        {
            var copy = new Mesh
            {
                verticesData = (Vector3[])verticesData.Clone(),
                normalsData = (Vector3[])normalsData.Clone(),
                tangentsData = (Vector4[])tangentsData.Clone(),
                colorsData = (Color[])colorsData.Clone(),
                boundsData = boundsData,
                indexFormat = indexFormat
            };
            for (int i = 0; i < uvChannels.Length; i++) copy.uvChannels[i] = (Vector4[])uvChannels[i]?.Clone();
            copy.subMeshes.Clear();
            foreach (int[] s in subMeshes) copy.subMeshes.Add((int[])s.Clone());
            return copy;
        }

        public bool isReadable { get; private set; } = true;
        public int vertexCount => verticesData.Length;
        public Bounds bounds { get => boundsData; set => boundsData = value; }
        public UnityEngine.Rendering.IndexFormat indexFormat { get; set; }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
            }
        }

        public Vector3[] vertices { get => (Vector3[])verticesData.Clone(); set => verticesData = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalsData.Clone(); set => normalsData = value == null ? new Vector3[0] : (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])tangentsData.Clone(); set => tangentsData = value == null ? new Vector4[0] : (Vector4[])value.Clone(); }
        public Color[] colors { get => (Color[])colorsData.Clone(); set => colorsData = value == null ? new Color[0] : (Color[])value.Clone(); }

        public Color32[] colors32
        {
            get { var r = new Color32[colorsData.Length]; for (int i = 0; i < r.Length; i++) r[i] = colorsData[i]; return r; }
            set { colorsData = new Color[value?.Length ?? 0]; for (int i = 0; i < colorsData.Length; i++) colorsData[i] = value[i]; }
        }

        public Vector2[] uv { get => Uv2(0); set => SetUv2(0, value); }
        public Vector2[] uv2 { get => Uv2(1); set => SetUv2(1, value); }
        public Vector2[] uv3 { get => Uv2(2); set => SetUv2(2, value); }
        public Vector2[] uv4 { get => Uv2(3); set => SetUv2(3, value); }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subMeshes.Clear();
                subMeshes.Add(value == null ? new int[0] : (int[])value.Clone());
                RecalculateBounds();
            }
        }

        private Vector2[] Uv2(int channel)
        {
            Vector4[] c = uvChannels[channel];
            if (c == null) return new Vector2[0];
            var r = new Vector2[c.Length];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector2(c[i].x, c[i].y);
            return r;
        }

        private void SetUv2(int channel, Vector2[] values)
        {
            if (values == null) { uvChannels[channel] = null; return; }
            var c = new Vector4[values.Length];
            for (int i = 0; i < c.Length; i++) c[i] = new Vector4(values[i].x, values[i].y, 0f, 0f);
            uvChannels[channel] = c;
        }

        public void Clear() => Clear(true);

        public void Clear(bool keepVertexLayout)
        {
            verticesData = new Vector3[0];
            normalsData = new Vector3[0];
            tangentsData = new Vector4[0];
            colorsData = new Color[0];
            for (int i = 0; i < uvChannels.Length; i++) uvChannels[i] = null;
            subMeshes.Clear();
            subMeshes.Add(new int[0]);
            boundsData = default;
        }

        public void RecalculateBounds()
        {
            if (verticesData.Length == 0) { boundsData = default; return; }
            Vector3 min = verticesData[0], max = verticesData[0];
            foreach (var v in verticesData)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            boundsData = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[verticesData.Length];
            foreach (var tris in subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = verticesData[tris[i]], b = verticesData[tris[i + 1]], c = verticesData[tris[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normalsData = n;
        }

        /// <summary>
        /// Empty body: tangents keep whatever was last set. Unity computes them here from the
        /// normals and the first UV channel.
        /// </summary>
        public void RecalculateTangents() { }
        public void MarkDynamic() { }
        public void Optimize() { }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Only the flag changes, and vertices and other data stay readable. In Unity the
            // CPU-side copy is freed, and reading the data afterwards fails.
            if (markNoLongerReadable) isReadable = false;
        }

        private static T[] Slice<T>(IList<T> list, int start, int length)
        {
            var r = new T[length];
            for (int i = 0; i < length; i++) r[i] = list[start + i];
            return r;
        }

        public void SetVertices(List<Vector3> inVertices) => verticesData = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => verticesData = (Vector3[])inVertices.Clone();
        public void SetVertices(List<Vector3> inVertices, int start, int length) => verticesData = Slice(inVertices, start, length);
        public void SetVertices(Vector3[] inVertices, int start, int length) => verticesData = Slice(inVertices, start, length);

        public void SetNormals(List<Vector3> inNormals) => normalsData = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normalsData = (Vector3[])inNormals.Clone();
        public void SetNormals(List<Vector3> inNormals, int start, int length) => normalsData = Slice(inNormals, start, length);

        public void SetTangents(List<Vector4> inTangents) => tangentsData = inTangents.ToArray();
        public void SetTangents(Vector4[] inTangents) => tangentsData = (Vector4[])inTangents.Clone();

        public void SetColors(List<Color> inColors) => colorsData = inColors.ToArray();
        public void SetColors(Color[] inColors) => colorsData = (Color[])inColors.Clone();
        public void SetColors(List<Color> inColors, int start, int length) => colorsData = Slice(inColors, start, length);
        public void SetColors(Color[] inColors, int start, int length) => colorsData = Slice(inColors, start, length);
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetColors(List<Color32> inColors, int start, int length) => colors32 = Slice(inColors, start, length);
        public void SetColors(Color32[] inColors, int start, int length) => colors32 = Slice(inColors, start, length);

        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs, 0, uvs.Count);
        public void SetUVs(int channel, Vector2[] uvs) => SetUVs(channel, uvs, 0, uvs.Length);
        public void SetUVs(int channel, List<Vector3> uvs) => SetUvs4(channel, uvs, 0, uvs.Count, v => new Vector4(v.x, v.y, v.z, 0f));
        public void SetUVs(int channel, Vector3[] uvs) => SetUvs4(channel, uvs, 0, uvs.Length, v => new Vector4(v.x, v.y, v.z, 0f));
        public void SetUVs(int channel, List<Vector4> uvs) => SetUvs4(channel, uvs, 0, uvs.Count, v => v);
        public void SetUVs(int channel, Vector4[] uvs) => SetUvs4(channel, uvs, 0, uvs.Length, v => v);
        public void SetUVs(int channel, List<Vector2> uvs, int start, int length) => SetUvs4(channel, uvs, start, length, v => new Vector4(v.x, v.y, 0f, 0f));
        public void SetUVs(int channel, Vector2[] uvs, int start, int length) => SetUvs4(channel, uvs, start, length, v => new Vector4(v.x, v.y, 0f, 0f));
        public void SetUVs(int channel, List<Vector4> uvs, int start, int length) => SetUvs4(channel, uvs, start, length, v => v);

        private void SetUvs4<T>(int channel, IList<T> uvs, int start, int length, Func<T, Vector4> convert)
        {
            if (channel < 0 || channel >= uvChannels.Length) throw new ArgumentOutOfRangeException(nameof(channel));
            var c = new Vector4[length];
            for (int i = 0; i < length; i++) c[i] = convert(uvs[start + i]);
            uvChannels[channel] = c;
        }

        public void GetUVs(int channel, List<Vector2> uvs)
        {
            uvs.Clear();
            foreach (var v in uvChannels[channel] ?? new Vector4[0]) uvs.Add(new Vector2(v.x, v.y));
        }

        public void GetUVs(int channel, List<Vector3> uvs)
        {
            uvs.Clear();
            foreach (var v in uvChannels[channel] ?? new Vector4[0]) uvs.Add(new Vector3(v.x, v.y, v.z));
        }

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            uvs.AddRange(uvChannels[channel] ?? new Vector4[0]);
        }

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(verticesData);
        }

        public void GetNormals(List<Vector3> normals)
        {
            normals.Clear();
            normals.AddRange(normalsData);
        }

        public void GetColors(List<Color> colors)
        {
            colors.Clear();
            colors.AddRange(colorsData);
        }

        public int[] GetTriangles(int submesh) => (int[])Sub(submesh).Clone();

        public void GetTriangles(List<int> triangles, int submesh)
        {
            triangles.Clear();
            triangles.AddRange(Sub(submesh));
        }

        public int[] GetIndices(int submesh) => GetTriangles(submesh);

        private int[] Sub(int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
            return subMeshes[submesh];
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0) throw new ArgumentOutOfRangeException(nameof(submesh));
            if (submesh >= subMeshes.Count) subMeshCount = submesh + 1;
            foreach (int i in triangles)
                if (i < 0 || i >= verticesData.Length)
                    throw new ArgumentException("Mesh.SetTriangles: some indices are referencing out of bounds vertices");
            subMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        /// <summary>
        /// The topology argument is ignored, so every index list is stored and checked as
        /// triangles. Unity keeps the topology for each submesh.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh, true);
    }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
