// Stand-in for Unity Vector Graphics (Unity.VectorGraphics): the scene model, SVG import (parsed by the Svg library:
// paths, polylines, polygons, lines, rectangles, circles and ellipses become shapes of Bézier contours), tessellation
// (each shape's anchors, fanned into triangles) and sprite building; nothing is drawn (blank art).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using SvgDoc = Svg.SvgDocument;

namespace Unity.VectorGraphics
{
    public struct BezierPathSegment
    {
        public Vector2 P0;
        public Vector2 P1;
        public Vector2 P2;
    }

    public struct BezierContour
    {
        public BezierPathSegment[] Segments;
        public bool Closed;
    }

    public partial class Shape
    {
        public BezierContour[] Contours { get; set; }
        public bool IsConvex { get; set; }
    }

    public partial class SceneNode
    {
        public List<SceneNode> Children { get; set; }
        public List<Shape> Shapes { get; set; }
        public Matrix2D Transform { get; set; } = Matrix2D.identity;
    }

    public struct Matrix2D
    {
        public float m00, m01, m02, m10, m11, m12;
        public static Matrix2D identity => new Matrix2D { m00 = 1f, m11 = 1f };
    }

    public partial class Scene
    {
        public SceneNode Root { get; set; }
    }

    public static partial class SVGParser
    {
        public struct SceneInfo
        {
            public Scene Scene { get; internal set; }
            public Rect SceneViewport { get; internal set; }
            public Dictionary<string, SceneNode> NodeIDs { get; internal set; }
        }

        /// <summary>Parses the document: one node under the root for each drawn element, its viewport from the view box,
        /// else its width and height (a percentage of the window).</summary>
        public static SceneInfo ImportSVG(TextReader textReader, float dpi = 0f, float pixelsPerUnit = 1f, int windowWidth = 0, int windowHeight = 0, bool clipViewport = false)
        {
            SvgDoc doc = SvgDoc.FromSvg<SvgDoc>(textReader.ReadToEnd());
            var root = new SceneNode { Children = new List<SceneNode>(), Shapes = new List<Shape>() };
            var ids = new Dictionary<string, SceneNode>();
            // Every drawn element becomes a direct child of the root, and dpi, pixelsPerUnit and
            // clipViewport are ignored. Unity keeps the document's group hierarchy.
            foreach (Svg.SvgElement element in doc.Descendants())
            {
                BezierContour[] contours = Contours(element);
                if (contours == null) continue;
                var node = new SceneNode { Children = new List<SceneNode>(), Shapes = new List<Shape> { new Shape { Contours = contours } } };
                root.Children.Add(node);
                if (!string.IsNullOrEmpty(element.ID)) ids[element.ID] = node;
            }
            Svg.SvgViewBox box = doc.ViewBox;
            Rect viewport = box.Width > 0f && box.Height > 0f
                ? new Rect(box.MinX, box.MinY, box.Width, box.Height)
                : new Rect(0f, 0f, Length(doc.Width, windowWidth), Length(doc.Height, windowHeight));
            return new SceneInfo { Scene = new Scene { Root = root }, SceneViewport = viewport, NodeIDs = ids };
        }

        private static float Length(Svg.SvgUnit unit, int window) => unit.Type == Svg.SvgUnitType.Percentage ? window * unit.Value / 100f : unit.Value;

        // An element's outline as contours of Bézier segments (P0 the anchor, P1 and P2 its controls); null for what draws nothing.
        private static BezierContour[] Contours(Svg.SvgElement element)
        {
            var path = new ContourBuilder();
            switch (element)
            {
                case Svg.SvgPath p:
                    foreach (Svg.Pathing.SvgPathSegment segment in p.PathData)
                    {
                        Vector2 end = path.Resolve(segment.End, segment.IsRelative);
                        switch (segment)
                        {
                            case Svg.Pathing.SvgMoveToSegment _: path.MoveTo(end); break;
                            case Svg.Pathing.SvgClosePathSegment _: path.Close(); break;
                            case Svg.Pathing.SvgCubicCurveSegment c: path.CurveTo(path.Resolve(c.FirstControlPoint, c.IsRelative), path.Resolve(c.SecondControlPoint, c.IsRelative), end); break;
                            case Svg.Pathing.SvgQuadraticCurveSegment q:
                                Vector2 control = path.Resolve(q.ControlPoint, q.IsRelative);
                                path.CurveTo(path.Current + (control - path.Current) * (2f / 3f), end + (control - end) * (2f / 3f), end);
                                break;
                            default: path.LineTo(end); break; // lines, and arcs drawn as their chords
                        }
                    }
                    break;
                case Svg.SvgPolygon poly: // polylines too
                    for (int i = 0; i + 1 < poly.Points.Count; i += 2)
                    {
                        var point = new Vector2(poly.Points[i].Value, poly.Points[i + 1].Value);
                        if (i == 0) path.MoveTo(point); else path.LineTo(point);
                    }
                    if (!(poly is Svg.SvgPolyline)) path.Close();
                    break;
                case Svg.SvgLine line:
                    path.MoveTo(new Vector2(line.StartX.Value, line.StartY.Value));
                    path.LineTo(new Vector2(line.EndX.Value, line.EndY.Value));
                    break;
                case Svg.SvgRectangle rect:
                    float x = rect.X.Value, y = rect.Y.Value, w = rect.Width.Value, h = rect.Height.Value;
                    path.MoveTo(new Vector2(x, y));
                    path.LineTo(new Vector2(x + w, y));
                    path.LineTo(new Vector2(x + w, y + h));
                    path.LineTo(new Vector2(x, y + h));
                    path.Close();
                    break;
                case Svg.SvgCircle circle:
                    path.Ellipse(new Vector2(circle.CenterX.Value, circle.CenterY.Value), new Vector2(circle.Radius.Value, circle.Radius.Value));
                    break;
                case Svg.SvgEllipse ellipse:
                    path.Ellipse(new Vector2(ellipse.CenterX.Value, ellipse.CenterY.Value), new Vector2(ellipse.RadiusX.Value, ellipse.RadiusY.Value));
                    break;
                default:
                    return null;
            }
            return path.Finish();
        }

        private sealed class ContourBuilder
        {
            private readonly List<BezierContour> contours = new List<BezierContour>();
            private readonly List<BezierPathSegment> segments = new List<BezierPathSegment>();
            private Vector2 start;
            public Vector2 Current;

            /// <summary>A path point: relative ones are from the current point; a missing coordinate (H, V) keeps the current one.</summary>
            public Vector2 Resolve(System.Drawing.PointF point, bool relative)
            {
                float x = float.IsNaN(point.X) ? (relative ? 0f : Current.x) : point.X;
                float y = float.IsNaN(point.Y) ? (relative ? 0f : Current.y) : point.Y;
                return relative ? Current + new Vector2(x, y) : new Vector2(x, y);
            }

            public void MoveTo(Vector2 point) { End(false); start = Current = point; }
            public void LineTo(Vector2 point) => CurveTo(Vector2.Lerp(Current, point, 1f / 3f), Vector2.Lerp(Current, point, 2f / 3f), point);
            public void CurveTo(Vector2 c1, Vector2 c2, Vector2 point) { segments.Add(new BezierPathSegment { P0 = Current, P1 = c1, P2 = c2 }); Current = point; }
            public void Close() { if (Current != start) LineTo(start); End(true); Current = start; }

            public void Ellipse(Vector2 center, Vector2 radius)
            {
                const float k = 0.5523f; // a quarter circle's control distance
                MoveTo(center + new Vector2(radius.x, 0f));
                CurveTo(center + new Vector2(radius.x, radius.y * k), center + new Vector2(radius.x * k, radius.y), center + new Vector2(0f, radius.y));
                CurveTo(center + new Vector2(-radius.x * k, radius.y), center + new Vector2(-radius.x, radius.y * k), center - new Vector2(radius.x, 0f));
                CurveTo(center - new Vector2(radius.x, radius.y * k), center - new Vector2(radius.x * k, radius.y), center - new Vector2(0f, radius.y));
                CurveTo(center + new Vector2(radius.x * k, -radius.y), center + new Vector2(radius.x, -radius.y * k), center + new Vector2(radius.x, 0f));
                End(true);
            }

            // An open contour ends on an anchor-only segment; a closed one returns to its first anchor.
            private void End(bool closed)
            {
                if (segments.Count == 0) return;
                if (!closed) segments.Add(new BezierPathSegment { P0 = Current, P1 = Current, P2 = Current });
                contours.Add(new BezierContour { Segments = segments.ToArray(), Closed = closed });
                segments.Clear();
            }

            public BezierContour[] Finish() { End(false); return contours.ToArray(); }
        }
    }

    public static partial class VectorUtils
    {
        public enum Alignment { Center = 0, TopLeft = 1, TopCenter = 2, TopRight = 3, LeftCenter = 4, RightCenter = 5, BottomLeft = 6, BottomCenter = 7, BottomRight = 8, Custom = 9, SVGOrigin = 10 }

        public struct TessellationOptions
        {
            public float StepDistance { get; set; }
            public float MaxCordDeviation { get; set; }
            public float MaxTanAngleDeviation { get; set; }
            public float SamplingStepSize { get; set; }
        }

        public partial class Geometry
        {
            public Vector2[] Vertices;
            public Vector2[] UVs;
            public UInt16[] Indices;
            public Color Color;
            public Matrix2D WorldTransform;
        }

        /// <summary>The node and every node under it, depth first.</summary>
        public static IEnumerable<SceneNode> SceneNodes(SceneNode root)
        {
            if (root == null) yield break;
            yield return root;
            if (root.Children == null) yield break;
            foreach (var child in root.Children)
                foreach (var n in SceneNodes(child))
                    yield return n;
        }

        /// <summary>One geometry for each shape with contours: its anchors, each contour fanned into triangles.</summary>
        public static List<Geometry> TessellateScene(Scene scene, TessellationOptions tessellationOptions, Dictionary<SceneNode, float> nodeOpacities = null)
        {
            var geoms = new List<Geometry>();
            foreach (SceneNode node in SceneNodes(scene?.Root))
            {
                if (node.Shapes == null) continue;
                foreach (Shape shape in node.Shapes)
                {
                    var vertices = new List<Vector2>();
                    var indices = new List<UInt16>();
                    foreach (BezierContour contour in shape.Contours ?? Array.Empty<BezierContour>())
                    {
                        if (contour.Segments == null) continue;
                        int first = vertices.Count;
                        vertices.AddRange(contour.Segments.Select(segment => segment.P0));
                        for (int i = first + 1; i + 1 < vertices.Count; i++) indices.AddRange(new[] { (UInt16)first, (UInt16)i, (UInt16)(i + 1) });
                    }
                    if (vertices.Count == 0) continue;
                    // The tessellation options are ignored, curves are reduced to their anchors,
                    // and every geometry is black. Unity samples curves by the options and takes
                    // the shape's fill colour.
                    geoms.Add(new Geometry { Vertices = vertices.ToArray(), UVs = new Vector2[vertices.Count], Indices = indices.ToArray(), Color = Color.black, WorldTransform = node.Transform });
                }
            }
            return geoms;
        }

        /// <summary>An empty sprite of the rect's size.</summary>
        public static Sprite BuildSprite(List<Geometry> geoms, Rect rect, float svgPixelsPerUnit, Alignment alignment, Vector2 customPivot, UInt16 gradientResolution, bool flipYAxis = false)
        {
            int w = Mathf.Max(1, Mathf.CeilToInt(rect.width));
            int h = Mathf.Max(1, Mathf.CeilToInt(rect.height));
            // The geometry, alignment, custom pivot and flipYAxis are ignored, so the sprite is a
            // blank texture pivoted at its centre. Unity builds the sprite's mesh from the
            // geometry and places its pivot by the alignment.
            return Sprite.Create(new Texture2D(w, h), new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), svgPixelsPerUnit);
        }

        /// <summary>
        /// In this stub this draws nothing, unlike Unity, which renders the sprite with the
        /// material into the active render target.
        /// </summary>
        public static void RenderSprite(Sprite sprite, Material mat, bool applyMaterialScale = false) { }
    }

    /// <summary>The uGUI component that shows a vector sprite.</summary>
    public partial class SVGImage : MaskableGraphic
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private bool m_PreserveAspect;

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite != value) { m_Sprite = value; SetAllDirty(); } } }
        public bool preserveAspect { get => m_PreserveAspect; set { m_PreserveAspect = value; SetVerticesDirty(); } }
        public override Texture mainTexture => m_Sprite != null ? m_Sprite.texture : s_WhiteTexture;
    }
}
