/*
 * Builds a 100-face die from a fixed set of banded directions, then turns each face into a
 * decorated render mesh. Generate places the directions on ten latitude rings and passes them to
 * D100MeshGenerator.FromDirections, whose faces (center, normal, up, ordered corners) drive
 * everything else. For every corner of every face, BuildMesh emits a recessed bronze wedge, a
 * beveled quad and an ivory fan triangle, each with its own unshared vertices. LabelHalfSize
 * supplies the per-face scale that BuildMesh uses to normalise label coordinates and edge
 * distances.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Presentation mesh for the D100: faithful geometry, returned faces split into
    /// beveled ivory panels. Also exposes each face's text-safe radius for labeling.
    ///
    /// UV0 carries label coordinates: x/y across the panel's label radius, z = panel
    /// index, w = surface kind. UV1 carries local panel-edge and inradius distances
    /// for drawn construction lines.
    /// </summary>
    public static class BeveledD100MeshGenerator
    {
        public static D100MeshGenerator.Result Generate(float inradius)
        {
            // Ring sizes sum to 100 (1+5+10+15+19+19+15+10+5+1), so points is filled exactly;
            // counts and bands must keep ten entries in step.
            var counts = new[] { 1, 5, 10, 15, 19, 19, 15, 10, 5, 1 };
            var bands = new[]
            {
                1f, 0.925f, 0.765f, 0.515f, 0.18f,
                -0.18f, -0.515f, -0.765f, -0.925f, -1f
            };
            var points = new Vector3[100];
            int index = 0;

            for (int band = 0; band < counts.Length; band++)
            {
                float y = bands[band];
                // Radius sqrt(1 - y²) keeps every point on the unit sphere; the poles at y = ±1
                // get radius 0, so their single point lies on the axis.
                float ring = Mathf.Sqrt(1f - y * y);
                for (int i = 0; i < counts[band]; i++)
                {
                    // The band*band*0.173 offset gives each ring its own start angle, so rings do
                    // not share meridians; band 3, for example, is turned by 9 * 0.173 ≈ 1.56
                    // radians.
                    float theta = i * Mathf.PI * 2f / counts[band] + band * band * 0.173f;
                    points[index++] = new Vector3(ring * Mathf.Cos(theta), y, ring * Mathf.Sin(theta));
                }
            }

            return D100MeshGenerator.FromDirections(points, inradius);
        }

        /// <summary>
        /// Takes the shortest perpendicular distance from the face center to any edge line, which
        /// is |Cross(b-a, center-a)| / |b-a| for edge ab, and returns 85% of it: the largest
        /// centered circle that fits inside every edge, slightly shrunk.
        /// </summary>
        public static float LabelHalfSize(D100MeshGenerator.Face face)
        {
            float distance = float.MaxValue;
            for (int i = 0; i < face.Corners.Count; i++)
            {
                var a = face.Corners[i];
                var b = face.Corners[(i + 1) % face.Corners.Count];
                distance = Mathf.Min(distance,
                    Vector3.Cross(b - a, face.Center - a).magnitude / (b - a).magnitude);
            }
            return distance * 0.85f;
        }

        public static Mesh BuildMesh(D100MeshGenerator.Result geometry, Color bodyColor) {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            var colors = new List<Color>();
            var panelCoordinates = new List<Vector4>();
            var construction = new List<Vector2>();
            var tangents = new List<Vector4>();
            var ivoryTints = new[] {
                new Color(1f, .99f, .95f), new Color(.94f, .90f, .83f), new Color(.90f, .93f, .94f),
                new Color(1f, .95f, .86f), new Color(.94f, .94f, .90f)
            };
            for (int panel = 0; panel < geometry.Faces.Count; panel++) {
                var face = geometry.Faces[panel];
                var right = Vector3.Cross(face.Normal, face.Up);
                float labelRadius = LabelHalfSize(face);
                // Use a salt-and-pepper assignment instead of sweeping through the palette with the
                // generator order. The 1..100 order deliberately walks around the sphere in bands;
                // spreading adjacent values keeps that bookkeeping but gives neighboring panels
                // unrelated shades.
                const int paletteStride = 7;
                // Shade spans .92 to 1.04 in steps of .012; panel 3 gives 51 % 11 = 7, so .92 +
                // .084 = 1.004.
                float shade = .92f + (panel * 17 % 11) * .012f;
                Color ivory = bodyColor * shade * Color.Lerp(Color.white,
                    ivoryTints[panel * paletteStride % ivoryTints.Length], .65f);
                // Moves a corner the given fraction toward the face center, then along the face
                // normal by depth times inradius; a negative depth sinks it below the face plane.
                Vector3 Ring(Vector3 corner, float inset, float depth) {
                    return Vector3.Lerp(corner, face.Center, inset) + face.Normal * (geometry.Inradius * depth);
                }
                void AddBevel(Vector3 a, Vector3 b, Vector3 c, Vector3 d) {
                    var normal = Vector3.Cross(b - a, c - a).normalized;
                    Color edgeColor = ivory * .80f; edgeColor.a = 1f;
                    AddTriangle(a, b, c, normal, edgeColor, .65f);
                    AddTriangle(a, c, d, Vector3.Cross(c - a, d - a).normalized, edgeColor, .65f);
                }
                // Each triangle gets three fresh vertices, so normals and colors stay flat per
                // triangle. UV0 x/y map the face center to (0.5, 0.5) and a point labelRadius away
                // along right or up to 1 or 0; w is the surface kind: 0 bronze, 0.65 bevel, 1
                // ivory.
                void AddTriangle(Vector3 a, Vector3 b, Vector3 c, Vector3 normal, Color color, float surface) {
                    int first = vertices.Count;
                    foreach (var p in new[] { a, b, c }) {
                        var local = p - face.Center;
                        vertices.Add(p); normals.Add(normal); colors.Add(color);
                        tangents.Add(new Vector4(right.x, right.y, right.z, 1f));
                        panelCoordinates.Add(new Vector4(
                            Vector3.Dot(local, right) / (2f * labelRadius) + .5f,
                            Vector3.Dot(local, face.Up) / (2f * labelRadius) + .5f,
                            panel, surface));
                        // Distance is taken to the line through the second and third vertices,
                        // which in the fan triangles are the two face corners: corners get 0 and
                        // the center gets its edge distance in label radii. Bevel triangles get 0.
                        float edge = surface > .9f || surface < .1f
                            ? Vector3.Cross(c - b, p - b).magnitude / (c - b).magnitude / labelRadius
                            : 0f;
                        construction.Add(new Vector2(edge, geometry.Inradius));
                    }
                    triangles.AddRange(new[] { first, first + 1, first + 2 });
                }

                // AddBevel reads ivory when it is called, so forcing alpha here, before any
                // triangle is emitted, also fixes the color its edges are derived from.
                ivory.a = 1f;
                for (int corner = 0; corner < face.Corners.Count; corner++) {
                    var a = face.Corners[corner]; var b = face.Corners[(corner + 1) % face.Corners.Count];
                    // A close but separate tinted polygon lets the face's own outline remain visible
                    // after lighting. No new Unity material/shader is introduced.
                    AddTriangle(face.Center * .984f, a * .984f, b * .984f, face.Normal,
                        new Color(.36f, .25f, .16f, 1f), 0f);
                    // Inner inset varies per corner from .115 to .135. a1 uses the same formula
                    // with the next corner's index, so the inner point at a corner matches in both
                    // bevels that meet there and the panel closes without gaps.
                    float a0 = .115f + ((panel * 13 + corner * 7) % 5) * .005f;
                    float a1 = .115f + ((panel * 13 + ((corner + 1) % face.Corners.Count) * 7) % 5) * .005f;
                    // The outer ring sits 9.5% toward the center and 1.3% of inradius below the
                    // plane; the bevel slopes from there up to the inner ring on the plane, where
                    // the ivory panel begins.
                    var outerA = Ring(a, .095f, -.013f); var outerB = Ring(b, .095f, -.013f);
                    var innerA = Ring(a, a0, 0f); var innerB = Ring(b, a1, 0f);
                    AddBevel(outerA, outerB, innerB, innerA);
                    AddTriangle(face.Center, innerA, innerB, face.Normal, ivory, 1f);
                }
            }
            var mesh = new Mesh { name = "D100 — beveled ivory panels and recessed bronze" };
            mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetTangents(tangents);
            mesh.SetTriangles(triangles, 0); mesh.SetColors(colors);
            mesh.SetUVs(0, panelCoordinates);
            mesh.SetUVs(1, construction);
            mesh.RecalculateBounds(); return mesh;
        }
    }
}
