// Stand-in for Unity Vector Graphics (Unity.VectorGraphics): the scene model, SVG import, tessellation and sprite building; nothing is parsed or drawn.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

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

        /// <summary>Reads the document and returns an empty scene (no SVG parsing here) with the requested viewport.</summary>
        public static SceneInfo ImportSVG(TextReader textReader, float dpi = 0f, float pixelsPerUnit = 1f, int windowWidth = 0, int windowHeight = 0, bool clipViewport = false)
        {
            textReader?.ReadToEnd();
            return new SceneInfo
            {
                Scene = new Scene { Root = new SceneNode { Children = new List<SceneNode>(), Shapes = new List<Shape>() } },
                SceneViewport = new Rect(0f, 0f, windowWidth, windowHeight),
                NodeIDs = new Dictionary<string, SceneNode>()
            };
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

        /// <summary>No tessellation here: no geometry is produced.</summary>
        public static List<Geometry> TessellateScene(Scene scene, TessellationOptions tessellationOptions, Dictionary<SceneNode, float> nodeOpacities = null)
            => new List<Geometry>();

        /// <summary>An empty sprite of the rect's size.</summary>
        public static Sprite BuildSprite(List<Geometry> geoms, Rect rect, float svgPixelsPerUnit, Alignment alignment, Vector2 customPivot, UInt16 gradientResolution, bool flipYAxis = false)
        {
            int w = Mathf.Max(1, Mathf.CeilToInt(rect.width));
            int h = Mathf.Max(1, Mathf.CeilToInt(rect.height));
            return Sprite.Create(new Texture2D(w, h), new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), svgPixelsPerUnit);
        }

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
