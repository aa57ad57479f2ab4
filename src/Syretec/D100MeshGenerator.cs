using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// A generally n-sided die: dense, quasi-uniform random directions on the unit
    /// sphere -> a vertex at distance d along each direction (d = inradius) -> convex
    /// hull -> faces. n = 100 is just the default. The visible surface FOLLOWS THE DICE GEOMETRY —
    /// no artificial smoothing. A visible crease between two panels is real and tells the player
    /// that those faces are different.
    /// </summary>
    public static class D100MeshGenerator
    {
        /// <summary>Quasi-uniform directions via a Fibonacci spiral plus seeded jitter.</summary>
        public static Vector3[] FibonacciDirections(int count, int seed)
        {
            // System.Random, not UnityEngine.Random: the seed makes the directions reproducible.
            var rng = new System.Random(seed);
            var dirs = new Vector3[count];
            float golden = Mathf.PI * (3f - Mathf.Sqrt(5f));
            // Spiral rings are evenly spaced in y from just under 1 to just above -1; the +0.5
            // keeps the exact poles out.
            for (int i = 0; i < count; i++)
            {
                float y = 1f - (i + 0.5f) * 2f / count;
                float r = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                float theta = golden * i;
                var d = new Vector3(Mathf.Cos(theta) * r, y, Mathf.Sin(theta) * r);
                // support jitter must never invert a direction into its opposite pole
                var jitter = new Vector3(
                    (float)(rng.NextDouble() - 0.5),
                    (float)(rng.NextDouble() - 0.5),
                    (float)(rng.NextDouble() - 0.5)) * 0.002f;
                // The jitter is at most 0.001 per axis, which is far too small to flip a unit
                // direction. It breaks exact coplanarity in the hull.
                dirs[i] = (d + jitter).normalized;
            }
            return dirs;
        }

        /// <summary>Generate an n-sided die-body mesh. <paramref name="inradius"/> sets its size.</summary>
        public static Result Generate(int faceCount = 100, float inradius = 1f, int seed = 7)
        {
            // Fewer than four directions cannot enclose a volume, and ConvexHull would throw
            // anyway.
            if (faceCount < 4) throw new ArgumentOutOfRangeException(nameof(faceCount),
                "A die needs at least four faces.");
            return FromDirections(FibonacciDirections(faceCount, seed), inradius);
        }

        internal static Result FromDirections(Vector3[] points, float inradius)
        {
            int n = points.Length;
            var hull = ConvexHull(points);

            // Each face plane is n·x = d (tangent at inradius). Each face's vertex is the
            // intersection of its own plane with the tangent planes of its actual hull
            // neighbors — the dual structure. NO relaxation afterwards: relaxing vertices
            // drags them toward the interior and makes convex faces artificially concave
            // (the "spiky bipyramid" cartoon look).
            var hullVertex = new Vector3[hull.Count];
            // Hull triangle f becomes one die vertex shared by the three faces of its corner
            // points; these lists collect each face's corners.
            var incidentFaces = new List<int>[n];
            for (int i = 0; i < n; i++) incidentFaces[i] = new List<int>();
            for (int f = 0; f < hull.Count; f++)
            {
                var t = hull[f];
                hullVertex[f] = IntersectTangentPlanes(points[t.A], points[t.B], points[t.C], inradius);
                incidentFaces[t.A].Add(f);
                incidentFaces[t.B].Add(f);
                incidentFaces[t.C].Add(f);
            }

            var result = new Result { Inradius = inradius };
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var tris = new List<int>();

            for (int i = 0; i < n; i++)
            {
                var normal = points[i];
                var faceCenter = normal * inradius;

                // Build a local 2D basis on the face plane; order corners around it.
                var up = Vector3.ProjectOnPlane(Vector3.up, normal);
                // Fallback for a face normal close to the y axis, where the projection of
                // Vector3.up vanishes.
                if (up.sqrMagnitude < 1e-6f) up = Vector3.ProjectOnPlane(Vector3.forward, normal);
                up.Normalize();
                var right = Vector3.Cross(normal, up).normalized;

                var cornersOfFace = new List<(float ang, Vector3 vertex)>();
                foreach (var f in incidentFaces[i])
                {
                    var v = hullVertex[f];
                    var local = v - faceCenter;
                    // Angles are measured from up toward right, and sorting by angle orders the
                    // corners around the face. The winding check below then makes that order
                    // counter-clockwise about the outward normal.
                    float ang = Mathf.Atan2(Vector3.Dot(local, right), Vector3.Dot(local, up));
                    cornersOfFace.Add((ang, v));
                }
                cornersOfFace.Sort((a, b) => a.ang.CompareTo(b.ang));

                var face = new Face { Normal = normal, Center = faceCenter, Up = up };
                foreach (var c in cornersOfFace) face.Corners.Add(c.vertex);
                // Ensure outward winding: (corner1-corner0) × (corner2-corner0) · normal > 0
                if (face.Corners.Count >= 3 &&
                    Vector3.Dot(Vector3.Cross(face.Corners[1] - face.Corners[0],
                                              face.Corners[2] - face.Corners[0]), normal) < 0f)
                {
                    face.Corners.Reverse();
                }

                int centerIndex = verts.Count;
                // Each face has its own vertices, so normals stay flat per face and the creases
                // stay sharp.
                verts.Add(faceCenter); // flat diamond: single center fan, no ring
                normals.Add(normal);
                for (int k = 0; k < face.Corners.Count; k++)
                {
                    verts.Add(face.Corners[k]); // knife-edge boundary: no ring vertices either
                    normals.Add(normal);
                }
                for (int k = 0; k < face.Corners.Count; k++)
                {
                    int nextK = (k + 1) % face.Corners.Count;
                    tris.Add(centerIndex); tris.Add(centerIndex + 1 + k); tris.Add(centerIndex + 1 + nextK);
                }

                result.Faces.Add(face);
            }

            result.Vertices = verts.ToArray();
            result.Normals = normals.ToArray();
            result.Triangles = tris.ToArray();
            return result;
        }

        private static Vector3 IntersectTangentPlanes(Vector3 n1, Vector3 n2, Vector3 n3, float d)
        {
            // For three unit normals, this solves n·x = d for each plane. Near-parallel normals
            // fall back to the normalised mean scaled to d.
            float det = Vector3.Dot(n1, Vector3.Cross(n2, n3));
            if (Mathf.Abs(det) < 1e-9f)
                return (n1 + n2 + n3).normalized * d;
            return (d * (Vector3.Cross(n2, n3) + Vector3.Cross(n3, n1) + Vector3.Cross(n1, n2))) / det;
        }

        private struct Tri
        {
            public int A, B, C;
            public Vector3 Normal;
        }

        /// <summary>Convex hull as outward-wound triangles (points = unit directions).</summary>
        private static List<Tri> ConvexHull(Vector3[] pts)
        {
            // Hull construction is incremental: start from a tetrahedron, then merge the points
            // one at a time.
            if (pts.Length < 4) throw new ArgumentException("Need at least 4 points for a hull.");

            // Initial simplex: the first two points, then the apex farthest off their line,
            // then the point farthest off that plane.
            int a = 0, b = 1;
            int apex = -1; float best = -1f;
            for (int i = 2; i < pts.Length; i++)
            {
                var lineDist = Vector3.Cross(pts[b] - pts[a], pts[i] - pts[a]).magnitude;
                if (lineDist > best) { best = lineDist; apex = i; }
            }
            var n0 = Vector3.Cross(pts[b] - pts[a], pts[apex] - pts[a]).normalized;
            int apex2 = -1; best = -1f;
            for (int i = 0; i < pts.Length; i++)
            {
                if (i == a || i == b || i == apex) continue;
                // Picking the point farthest off the first plane keeps the seed tetrahedron from
                // being flat.
                float planeDist = Mathf.Abs(Vector3.Dot(n0, pts[i] - pts[a]));
                if (planeDist > best) { best = planeDist; apex2 = i; }
            }

            var hull = new List<Tri>();
            int[] seed = { a, b, apex, apex2 };
            var center = (pts[a] + pts[b] + pts[apex] + pts[apex2]) * 0.25f;
            AddOriented(hull, pts, a, b, apex, center);
            AddOriented(hull, pts, a, b, apex2, center);
            AddOriented(hull, pts, a, apex, apex2, center);
            AddOriented(hull, pts, b, apex, apex2, center);

            var use = new HashSet<int>(seed);
            for (int i = 0; i < pts.Length; i++)
            {
                if (use.Contains(i)) continue;
                var p = pts[i];
                var visibleIdx = new List<int>();
                for (int f = 0; f < hull.Count; f++)
                {
                    // A face is visible when the point lies strictly in front of it; the small
                    // epsilon stops points on the plane from being added.
                    if (Vector3.Dot(hull[f].Normal, p - pts[hull[f].A]) > 1e-7f) visibleIdx.Add(f);
                }
                if (visibleIdx.Count == 0) continue; // inside the hull

                // Horizon edges: directed edges of visible faces whose reverse is not in a visible face.
                var edgeToCount = new Dictionary<(int, int), int>();
                foreach (int f in visibleIdx)
                {
                    var t = hull[f];
                    foreach (var e in new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
                        edgeToCount[e] = edgeToCount.TryGetValue(e, out var c) ? c + 1 : 1;
                }
                var horizon = new List<(int, int)>();
                foreach (var e in edgeToCount.Keys)
                    if (!edgeToCount.ContainsKey((e.Item2, e.Item1))) horizon.Add(e);

                // Removal goes in descending index order, so earlier indices stay valid while
                // later ones are removed.
                visibleIdx.Sort((x, y) => y.CompareTo(x));
                foreach (int f in visibleIdx) hull.RemoveAt(f);
                foreach (var e in horizon)
                {
                    int hu = e.Item1, hv = e.Item2;
                    // The origin serves as the inside point here; this assumes the hull encloses
                    // the origin, as it does for directions spread over the sphere.
                    AddOriented(hull, pts, hu, hv, i, Vector3.zero);
                }
            }
            return hull;
        }

        private static void AddOriented(List<Tri> hull, Vector3[] pts, int a, int b, int c, Vector3 inside)
        {
            var n = Vector3.Cross(pts[b] - pts[a], pts[c] - pts[a]);
            // Swapping b and c flips the triangle so that its normal points away from the inside
            // point.
            if (Vector3.Dot(n, pts[a] - inside) < 0) { int t = b; b = c; c = t; n = -n; }
            hull.Add(new Tri { A = a, B = b, C = c, Normal = n.normalized });
        }

        public sealed class Face
        {
            public Vector3 Normal, Center, Up;
            public List<Vector3> Corners = new List<Vector3>();
            /// <summary>Max inscribed height of the face — good default for label font size.</summary>
            public float InscribedHalfSize
            {
                get
                {
                    float minR = float.MaxValue;
                    foreach (var c in Corners) minR = Mathf.Min(minR, (c - Center).magnitude);
                    // An empty face reports 0. Otherwise the value is 62% of the nearest corner
                    // distance, not the distance to the edges.
                    return minR == float.MaxValue ? 0f : minR * 0.62f;
                }
            }
        }

        public sealed class Result
        {
            public List<Face> Faces = new List<Face>();
            public Vector3[] Vertices, Normals;
            public int[] Triangles;
            public float Inradius;

            public Mesh ToMesh(string name = "MysticalD100")
            {
                var mesh = new Mesh
                {
                    name = name, vertices = Vertices, normals = Normals, triangles = Triangles
                };
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
