// Stand-in for the Unity engine: Sprite keeps its texture, rect, pivot, pixels-per-unit and border.
using System;

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum SpritePackingMode { Tight = 0, Rectangle = 1 }

    public sealed partial class Sprite : Object
    {
        private Sprite(Texture2D texture, Rect rect, Vector2 pivotInPixels, float pixelsPerUnit, Vector4 border)
        {
            this.texture = texture;
            this.rect = rect;
            pivot = pivotInPixels;
            this.pixelsPerUnit = pixelsPerUnit;
            this.border = border;
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero, false);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero, false);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) =>
            Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero, false);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero, false);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);

        /// <summary>pivot is given as a fraction of the rect; the sprite keeps it in pixels, as the engine does.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture), "Sprite.Create: the texture is null");
            if (pixelsPerUnit <= 0f)
            {
                Debug.LogError("Could not create sprite: pixelsPerUnit must be above 0");
                return null;
            }
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a {texture.width}x{texture.height} texture.");
                return null;
            }
            var sprite = new Sprite(texture, rect, new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit, border)
            {
                packingMode = meshType == SpriteMeshType.FullRect ? SpritePackingMode.Rectangle : SpritePackingMode.Tight
            };
            return sprite;
        }

        public Texture2D texture { get; }

        internal override Object CloneForInstantiate() => new Sprite(texture, rect, pivot, pixelsPerUnit, border) { packingMode = packingMode };
        public Rect rect { get; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        /// <summary>Pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; }
        public float pixelsPerUnit { get; }
        /// <summary>Left, bottom, right, top border in pixels.</summary>
        public Vector4 border { get; }
        public bool packed => false;
        public SpritePackingMode packingMode { get; private set; }
        public Texture2D associatedAlphaSplitTexture => null;

        /// <summary>Bounds in local units, centred by the pivot.</summary>
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }

        /// <summary>The four corners' texture coordinates (full-rect quad).</summary>
        public Vector2[] uv
        {
            get
            {
                float w = texture != null && texture.width > 0 ? texture.width : 1f, h = texture != null && texture.height > 0 ? texture.height : 1f;
                float x0 = rect.xMin / w, x1 = rect.xMax / w, y0 = rect.yMin / h, y1 = rect.yMax / h;
                return new[] { new Vector2(x0, y1), new Vector2(x1, y1), new Vector2(x0, y0), new Vector2(x1, y0) };
            }
        }

        public Vector2[] vertices
        {
            get
            {
                Bounds b = bounds;
                return new[] { new Vector2(b.min.x, b.max.y), new Vector2(b.max.x, b.max.y), new Vector2(b.min.x, b.min.y), new Vector2(b.max.x, b.min.y) };
            }
        }

        public ushort[] triangles => new ushort[] { 0, 1, 2, 2, 1, 3 };
    }
}
