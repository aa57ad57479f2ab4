// Stand-in for the engine's TextCore (UnityEngine.TextCore) font data that TextMeshPro's font assets carry: glyphs, their metrics, face info, feature tags.
namespace UnityEngine.TextCore
{
    public struct GlyphMetrics
    {
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
        {
            this.width = width;
            this.height = height;
            horizontalBearingX = bearingX;
            horizontalBearingY = bearingY;
            horizontalAdvance = advance;
        }

        public float width { get; set; }
        public float height { get; set; }
        public float horizontalBearingX { get; set; }
        public float horizontalBearingY { get; set; }
        public float horizontalAdvance { get; set; }
    }

    public partial class Glyph
    {
        public Glyph() { scale = 1f; }
        public Glyph(uint index, GlyphMetrics metrics, float scale = 1f) { this.index = index; this.metrics = metrics; this.scale = scale; }
        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public float scale { get; set; }
    }

    public partial struct FaceInfo
    {
        public string familyName { get; set; }
        public string styleName { get; set; }
        public float pointSize { get; set; }
        public float scale { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float capLine { get; set; }
        public float meanLine { get; set; }
        public float baseline { get; set; }
        public float descentLine { get; set; }
    }

    public enum OTL_FeatureTag : uint
    {
        kern = 'k' << 24 | 'e' << 16 | 'r' << 8 | 'n',
        liga = 'l' << 24 | 'i' << 16 | 'g' << 8 | 'a',
        mark = 'm' << 24 | 'a' << 16 | 'r' << 8 | 'k',
        mkmk = 'm' << 24 | 'k' << 16 | 'm' << 8 | 'k'
    }
}
