// Stand-in for TextMeshPro (TMPro): text components that keep their settings and lay out their text with a plain per-character measure.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }

    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32,
        Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512
    }

    public enum TextRenderFlags { DontRender = 0, Render = 255 }

    [Flags]
    public enum TMP_VertexDataUpdateFlags { None = 0, Vertices = 1, Uv0 = 2, Uv2 = 4, Uv4 = 8, Colors32 = 16, All = 255 }

    public enum TMP_TextElementType { Character, Sprite }

    public struct TMP_Vertex
    {
        public Vector3 position;
        public Vector4 uv;
        public Vector2 uv2;
        public Color32 color;
    }

    public struct Extents
    {
        public Vector2 min;
        public Vector2 max;
        public Extents(Vector2 min, Vector2 max) { this.min = min; this.max = max; }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int stringLength;
        public TMP_TextElementType elementType;
        public TMP_FontAsset fontAsset;
        public Material material;
        public int materialReferenceIndex;
        public bool isUsingAlternateTypeface;
        public float pointSize;
        public int lineNumber;
        public int pageNumber;
        public int vertexIndex;
        public TMP_Vertex vertex_BL;
        public TMP_Vertex vertex_TL;
        public TMP_Vertex vertex_TR;
        public TMP_Vertex vertex_BR;
        public Vector3 topLeft;
        public Vector3 bottomLeft;
        public Vector3 topRight;
        public Vector3 bottomRight;
        public float origin;
        public float xAdvance;
        public float ascender;
        public float baseLine;
        public float descender;
        public float adjustedAscender;
        public float adjustedDescender;
        public float aspectRatio;
        public float scale;
        public Color32 color;
        public FontStyles style;
        public bool isVisible;
    }

    public struct TMP_LineInfo
    {
        public int controlCharacterCount;
        public int characterCount;
        public int visibleCharacterCount;
        public int spaceCount;
        public int wordCount;
        public int firstCharacterIndex;
        public int firstVisibleCharacterIndex;
        public int lastCharacterIndex;
        public int lastVisibleCharacterIndex;
        public float length;
        public float lineHeight;
        public float ascender;
        public float baseline;
        public float descender;
        public float maxAdvance;
        public float width;
        public float marginLeft;
        public float marginRight;
        public HorizontalAlignmentOptions alignment;
        public Extents lineExtents;
    }

    public struct TMP_WordInfo
    {
        public TMP_Text textComponent;
        public int firstCharacterIndex;
        public int lastCharacterIndex;
        public int characterCount;

        public string GetWord()
        {
            var sb = new StringBuilder();
            var info = textComponent.textInfo.characterInfo;
            for (int i = firstCharacterIndex; i <= lastCharacterIndex && i < info.Length; i++) sb.Append(info[i].character);
            return sb.ToString();
        }
    }

    public struct TMP_LinkInfo
    {
        public TMP_Text textComponent;
        public int hashCode;
        public int linkIdFirstCharacterIndex;
        public int linkIdLength;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        internal string linkId;
        internal string linkText;
        public string GetLinkID() => linkId ?? string.Empty;
        public string GetLinkText() => linkText ?? string.Empty;
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public int vertexCount;
        public Vector3[] vertices;
        public Vector3[] normals;
        public Vector4[] tangents;
        public Vector4[] uvs0;
        public Vector2[] uvs2;
        public Color32[] colors32;
        public int[] triangles;
        public Material material;
    }

    /// <summary>What the last layout of a text produced: its characters, words, lines and meshes.</summary>
    public partial class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spriteCount;
        public int spaceCount;
        public int wordCount;
        public int linkCount;
        public int lineCount;
        public int pageCount;
        public int materialCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_WordInfo[] wordInfo = new TMP_WordInfo[16];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[2];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[1];

        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }

        public void Clear()
        {
            characterCount = spriteCount = spaceCount = wordCount = linkCount = lineCount = pageCount = 0;
            materialCount = 1;
        }

        /// <summary>
        /// updateMesh is ignored in this stub. TextMeshPro also uploads the cleared vertices to the
        /// mesh when it is true.
        /// </summary>
        public void ClearMeshInfo(bool updateMesh)
        {
            for (int i = 0; i < meshInfo.Length; i++)
                if (meshInfo[i].vertices != null) Array.Clear(meshInfo[i].vertices, 0, meshInfo[i].vertices.Length);
        }

        /// <summary>A copy of every mesh's data, as TMP hands out to effects that restore it.</summary>
        public TMP_MeshInfo[] CopyMeshInfoVertexData()
        {
            var copy = new TMP_MeshInfo[meshInfo.Length];
            for (int i = 0; i < meshInfo.Length; i++)
            {
                copy[i] = meshInfo[i];
                copy[i].vertices = (Vector3[])meshInfo[i].vertices?.Clone();
                copy[i].colors32 = (Color32[])meshInfo[i].colors32?.Clone();
                copy[i].uvs0 = (Vector4[])meshInfo[i].uvs0?.Clone();
            }
            return copy;
        }
    }

    /// <summary>
    /// The TextMeshPro text. Keeps every setting the game sets; lays the text out plainly: each character advances
    /// fontSize * 0.5 (plus character spacing), a line is fontSize * 1.2 tall (plus line spacing), rich-text tags are
    /// stripped, words wrap at the rect width less the margins. Auto size picks the largest size that fits.
    /// </summary>
    public abstract partial class TMP_Text : MaskableGraphic, ILayoutElement
    {
        /// <summary>Advance of one character, in em.</summary>
        public const float CharacterAdvanceEm = 0.5f;
        /// <summary>Height of one line, in em.</summary>
        public const float LineHeightEm = 1.2f;
        private const float AscenderEm = 0.8f;
        private const float DescenderEm = -0.2f;

        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeBase = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected Vector4 m_margin;
        [SerializeField] protected float m_characterSpacing;
        [SerializeField] protected float m_wordSpacing;
        [SerializeField] protected float m_lineSpacing;
        [SerializeField] protected float m_paragraphSpacing;
        [SerializeField] protected int m_maxVisibleCharacters = 99999;
        [SerializeField] protected int m_maxVisibleWords = 99999;
        [SerializeField] protected int m_maxVisibleLines = 99999;
        [SerializeField] protected int m_firstVisibleCharacter;
        [SerializeField] protected int m_pageToDisplay = 1;
        [SerializeField] protected bool m_isRightToLeft;
        [SerializeField] protected Color32 m_faceColor = new Color32(255, 255, 255, 255);
        [SerializeField] protected Color32 m_outlineColor = new Color32(0, 0, 0, 255);
        [SerializeField] protected float m_outlineWidth;
        [SerializeField] protected bool m_parseCtrlCharacters = true;
        [SerializeField] protected bool m_enableKerning = true;
        [SerializeField] protected float m_extraPadding;

        protected TMP_TextInfo m_textInfo;
        protected bool m_havePropertiesChanged = true;
        private Vector2 m_laidOutSize = new Vector2(float.NaN, float.NaN);
        private bool m_generating;
        private Bounds m_textBounds;
        private bool m_isTextOverflowing;
        private int m_firstOverflowCharacterIndex = -1;

        // ---- settings ----

        public virtual string text
        {
            get => m_text;
            set
            {
                if (m_text == value) return;
                m_text = value ?? string.Empty;
                SetDirty();
            }
        }

        public virtual TMP_FontAsset font
        {
            get => m_fontAsset;
            set { if (m_fontAsset == value) return; m_fontAsset = value; m_sharedMaterial = value != null ? value.material : m_sharedMaterial; SetDirty(); }
        }

        public virtual Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : (m_fontAsset != null ? m_fontAsset.material : null);
            set { m_sharedMaterial = value; SetMaterialDirty(); }
        }

        public virtual Material[] fontSharedMaterials { get => new[] { fontSharedMaterial }; set { if (value != null && value.Length > 0) fontSharedMaterial = value[0]; } }

        private Material m_fontMaterialInstance;

        /// <summary>An instance of the shared material owned by this text (made on first read).</summary>
        public Material fontMaterial
        {
            get
            {
                if (m_fontMaterialInstance == null)
                {
                    var shared = fontSharedMaterial;
                    m_fontMaterialInstance = shared != null ? new Material(shared) : new Material((Shader)null);
                    m_sharedMaterial = m_fontMaterialInstance;
                }
                return m_fontMaterialInstance;
            }
            set { m_fontMaterialInstance = value; m_sharedMaterial = value; SetMaterialDirty(); }
        }

        public override Material material { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public override Texture mainTexture => m_fontAsset != null && m_fontAsset.atlasTexture != null ? m_fontAsset.atlasTexture : base.mainTexture;

        public float fontSize { get => m_fontSize; set { if (m_fontSize == value) return; m_fontSize = value; if (!m_enableAutoSizing) m_fontSizeBase = value; SetDirty(); } }
        public float fontSizeMin { get => m_fontSizeMin; set { m_fontSizeMin = value; SetDirty(); } }
        public float fontSizeMax { get => m_fontSizeMax; set { m_fontSizeMax = value; SetDirty(); } }
        public bool enableAutoSizing { get => m_enableAutoSizing; set { if (m_enableAutoSizing == value) return; m_enableAutoSizing = value; if (!value) m_fontSize = m_fontSizeBase; SetDirty(); } }
        public FontStyles fontStyle { get => m_fontStyle; set { m_fontStyle = value; SetDirty(); } }
        public bool isUsingBold => (m_fontStyle & FontStyles.Bold) != 0;

        public TextAlignmentOptions alignment { get => m_textAlignment; set { m_textAlignment = value; SetDirty(); } }
        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF);
            set { m_textAlignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF00) | (int)value); SetDirty(); }
        }
        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)m_textAlignment & 0xFF00);
            set { m_textAlignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF) | (int)value); SetDirty(); }
        }

        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set { m_TextWrappingMode = value; SetDirty(); } }
        public bool enableWordWrapping
        {
            get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            set { m_TextWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; SetDirty(); }
        }
        public TextOverflowModes overflowMode { get => m_overflowMode; set { m_overflowMode = value; SetDirty(); } }
        public bool richText { get => m_isRichText; set { m_isRichText = value; SetDirty(); } }
        public bool parseCtrlCharacters { get => m_parseCtrlCharacters; set { m_parseCtrlCharacters = value; SetDirty(); } }
        public Vector4 margin { get => m_margin; set { m_margin = value; SetDirty(); } }
        public float characterSpacing { get => m_characterSpacing; set { m_characterSpacing = value; SetDirty(); } }
        public float wordSpacing { get => m_wordSpacing; set { m_wordSpacing = value; SetDirty(); } }
        public float lineSpacing { get => m_lineSpacing; set { m_lineSpacing = value; SetDirty(); } }
        public float paragraphSpacing { get => m_paragraphSpacing; set { m_paragraphSpacing = value; SetDirty(); } }
        public bool enableKerning { get => m_enableKerning; set { m_enableKerning = value; SetDirty(); } }
        public List<OTL_FeatureTag> fontFeatures { get; set; } = new List<OTL_FeatureTag> { OTL_FeatureTag.kern };
        public bool extraPadding { get => m_extraPadding > 0f; set { m_extraPadding = value ? 1f : 0f; SetDirty(); } }
        public bool isRightToLeftText { get => m_isRightToLeft; set { m_isRightToLeft = value; SetDirty(); } }
        public int maxVisibleCharacters { get => m_maxVisibleCharacters; set { m_maxVisibleCharacters = value; SetDirty(); } }
        public int maxVisibleWords { get => m_maxVisibleWords; set { m_maxVisibleWords = value; SetDirty(); } }
        public int maxVisibleLines { get => m_maxVisibleLines; set { m_maxVisibleLines = value; SetDirty(); } }
        public int firstVisibleCharacter { get => m_firstVisibleCharacter; set { m_firstVisibleCharacter = value; SetDirty(); } }
        public int pageToDisplay { get => m_pageToDisplay; set { m_pageToDisplay = value; SetDirty(); } }
        /// <summary>
        /// In this stub this only stores the flag. In TextMeshPro, setting it to true resizes the
        /// RectTransform to fit the text.
        /// </summary>
        public bool autoSizeTextContainer { get; set; }
        public bool isOverlay { get; set; }
        public bool isOrthographic { get; set; }
        public bool ignoreVisibility { get; set; }
        public TextRenderFlags renderMode { get; set; } = TextRenderFlags.Render;
        public bool havePropertiesChanged { get => m_havePropertiesChanged; set { m_havePropertiesChanged = value; if (value) SetVerticesDirty(); } }
        public virtual Color32 faceColor { get => m_faceColor; set { m_faceColor = value; SetMaterialDirty(); } }
        public virtual Color32 outlineColor { get => m_outlineColor; set { m_outlineColor = value; SetMaterialDirty(); } }
        public virtual float outlineWidth { get => m_outlineWidth; set { m_outlineWidth = value; SetMaterialDirty(); } }
        public TMP_Text linkedTextComponent { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; }
        /// <summary>
        /// This is always null in this stub. TextMeshPro returns the mesh the text is drawn with.
        /// </summary>
        public virtual Mesh mesh { get; } = null;

        public override Color color { get => base.color; set { if (base.color == value) return; base.color = value; m_havePropertiesChanged = true; } }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        /// <summary>Called after each layout, before the text would be drawn.</summary>
        public event Action<TMP_TextInfo> OnPreRenderText;

        protected void SetDirty()
        {
            m_havePropertiesChanged = true;
            SetVerticesDirty();
            SetLayoutDirty();
        }

        // ---- reading back the layout ----

        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_textInfo == null || NeedsLayout()) GenerateTextMesh();
                return m_textInfo;
            }
        }

        public Bounds textBounds { get { EnsureLayout(); return m_textBounds; } }
        public Bounds bounds => textBounds;
        public bool isTextOverflowing { get { EnsureLayout(); return m_isTextOverflowing; } }
        public int firstOverflowCharacterIndex { get { EnsureLayout(); return m_firstOverflowCharacterIndex; } }
        public bool isTextTruncated => isTextOverflowing && (m_overflowMode == TextOverflowModes.Truncate || m_overflowMode == TextOverflowModes.Ellipsis);
        public float renderedWidth => textBounds.size.x;
        public float renderedHeight => textBounds.size.y;

        public Vector2 GetRenderedValues() => new Vector2(renderedWidth, renderedHeight);
        /// <summary>
        /// onlyVisibleCharacters is ignored in this stub. TextMeshPro measures only the visible
        /// characters when it is true.
        /// </summary>
        public Vector2 GetRenderedValues(bool onlyVisibleCharacters) => GetRenderedValues();

        public string GetParsedText()
        {
            var ti = textInfo;
            var sb = new StringBuilder(ti.characterCount);
            for (int i = 0; i < ti.characterCount; i++) sb.Append(ti.characterInfo[i].character);
            return sb.ToString();
        }

        private void EnsureLayout()
        {
            if (m_textInfo == null || NeedsLayout()) GenerateTextMesh();
        }

        private Vector2 RectSize() => rectTransform != null ? rectTransform.rect.size : Vector2.zero;

        private bool NeedsLayout() => m_havePropertiesChanged || RectSize() != m_laidOutSize;

        /// <summary>Lays the text out now (inside a text-changed callback of this text, the layout just made stands).</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Unlike TextMeshPro, this stub lays the text out even when the object is inactive and
            // ignoreActiveState is false. It also never skips a layout because of
            // forceTextReparsing.
            if (m_generating) return;
            m_havePropertiesChanged = true;
            GenerateTextMesh();
        }

        /// <summary>
        /// These bodies are empty in this stub. TextMeshPro pushes the edited textInfo.meshInfo
        /// data into the mesh here, but in this stub such edits go nowhere.
        /// </summary>
        public virtual void UpdateVertexData() { }
        public virtual void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }
        public virtual void UpdateMeshPadding() { }
        public virtual void UpdateGeometry(Mesh mesh, int index) { }
        public virtual void ClearMesh() { if (m_textInfo != null) m_textInfo.ClearMeshInfo(true); }

        // Runs the pending layout once a frame, where the engine would draw the text.
        private void LateUpdate()
        {
            if (m_havePropertiesChanged && isActiveAndEnabled) GenerateTextMesh();
        }

        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0, 0f, 0f);
        public void SetText(string sourceText, float arg0, float arg1) => text = Format(sourceText, arg0, arg1, 0f);
        public void SetText(string sourceText, float arg0, float arg1, float arg2) => text = Format(sourceText, arg0, arg1, arg2);
        public void SetText(StringBuilder sourceText) => text = sourceText?.ToString();
        public void SetCharArray(char[] sourceText) => text = sourceText == null ? string.Empty : new string(sourceText);

        // "{n}" or "{n:d}" takes argument n, written with d decimals (none when not given).
        private static string Format(string format, float a0, float a1, float a2)
        {
            if (format == null) return string.Empty;
            var sb = new StringBuilder();
            for (int i = 0; i < format.Length; i++)
            {
                char c = format[i];
                int close = c == '{' ? format.IndexOf('}', i) : -1;
                if (close > i)
                {
                    string inner = format.Substring(i + 1, close - i - 1);
                    string[] parts = inner.Split(':');
                    int index, decimals = 0;
                    if (int.TryParse(parts[0], out index) && index >= 0 && index <= 2 && (parts.Length == 1 || int.TryParse(parts[1], out decimals)))
                    {
                        float v = index == 0 ? a0 : index == 1 ? a1 : a2;
                        sb.Append(Math.Round((double)v, decimals, MidpointRounding.AwayFromZero).ToString("F" + decimals, CultureInfo.InvariantCulture));
                        i = close;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        // ---- preferred size ----

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        /// <summary>The widest unwrapped line plus the side margins.</summary>
        public virtual float preferredWidth => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity).x;

        /// <summary>The height of the text wrapped at the current width, plus the top and bottom margins.</summary>
        public virtual float preferredHeight
        {
            get
            {
                float width = RectSize().x;
                return GetPreferredValues(m_text, width > 0f ? width : float.PositiveInfinity, float.PositiveInfinity).y;
            }
        }

        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_text, width, height);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float size = m_enableAutoSizing ? m_fontSizeMax : m_fontSize;
            string parsed = Parse(text);
            float innerWidth = width - m_margin.x - m_margin.z;
            var lines = Wrap(parsed, size, WrapsAt(innerWidth) ? innerWidth : float.PositiveInfinity);
            if (m_enableAutoSizing)
            {
                size = AutoSize(parsed, width, height);
                lines = Wrap(parsed, size, WrapsAt(innerWidth) ? innerWidth : float.PositiveInfinity);
            }
            float w = 0f;
            foreach (var l in lines) w = Mathf.Max(w, l.width);
            float h = lines.Count * LineAdvance(size);
            return new Vector2(w + m_margin.x + m_margin.z, h + m_margin.y + m_margin.w);
        }

        // ---- layout ----

        private struct Glyph
        {
            public char character;
            public int index;
            public int length;
        }

        private struct Line
        {
            public int first;
            public int last;
            public float width;
        }

        private bool WrapsAt(float innerWidth) =>
            (m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace)
            && innerWidth > 0f && !float.IsInfinity(innerWidth);

        private float Advance(char c, float size)
        {
            if (c == '\n' || c == '\r' || c == '\u200B') return 0f;
            float adv = size * CharacterAdvanceEm + m_characterSpacing * 0.01f * size;
            if (c == ' ') adv += m_wordSpacing * 0.01f * size;
            return adv;
        }

        private float LineAdvance(float size) => size * LineHeightEm + m_lineSpacing * 0.01f * size;

        private List<Glyph> m_parsed = new List<Glyph>();

        /// <summary>Strips rich-text tags (and turns &lt;br&gt; into a line break), applies case styles; keeps source indices.</summary>
        private string Parse(string source) => Parse(source, null);

        private string Parse(string source, List<Glyph> into)
        {
            into?.Clear();
            if (string.IsNullOrEmpty(source)) return string.Empty;
            var sb = new StringBuilder(source.Length);
            bool upper = (m_fontStyle & FontStyles.UpperCase) != 0 || (m_fontStyle & FontStyles.SmallCaps) != 0;
            bool lower = (m_fontStyle & FontStyles.LowerCase) != 0;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (m_isRichText && c == '<')
                {
                    int close = source.IndexOf('>', i + 1);
                    // Every tag is stripped here, and only case tags and br take effect.
                    // TextMeshPro also applies tags such as b, i and color, and fills linkInfo
                    // from link tags, so linkCount stays 0 in this stub.
                    if (close > i && IsTag(source.Substring(i + 1, close - i - 1)))
                    {
                        string tag = source.Substring(i + 1, close - i - 1).Trim().ToLowerInvariant();
                        if (tag == "br") Add(sb, into, '\n', i, close - i + 1);
                        else if (tag == "uppercase" || tag == "allcaps" || tag == "smallcaps") upper = true;
                        else if (tag == "/uppercase" || tag == "/allcaps" || tag == "/smallcaps") upper = (m_fontStyle & (FontStyles.UpperCase | FontStyles.SmallCaps)) != 0;
                        else if (tag == "lowercase") lower = true;
                        else if (tag == "/lowercase") lower = (m_fontStyle & FontStyles.LowerCase) != 0;
                        i = close;
                        continue;
                    }
                }
                if (m_parseCtrlCharacters && c == '\\' && i + 1 < source.Length && (source[i + 1] == 'n' || source[i + 1] == 't'))
                {
                    Add(sb, into, source[i + 1] == 'n' ? '\n' : '\t', i, 2);
                    i++;
                    continue;
                }
                if (c == '\r') continue;
                if (upper) c = char.ToUpperInvariant(c);
                else if (lower) c = char.ToLowerInvariant(c);
                Add(sb, into, c, i, 1);
            }
            return sb.ToString();
        }

        private static void Add(StringBuilder sb, List<Glyph> into, char c, int index, int length)
        {
            sb.Append(c);
            into?.Add(new Glyph { character = c, index = index, length = length });
        }

        private static bool IsTag(string inner)
        {
            if (inner.Length == 0 || inner.Length > 128) return false;
            string s = inner.TrimStart('/', '#').Trim();
            if (s.Length == 0) return inner.StartsWith("/");
            return char.IsLetter(s[0]) || inner[0] == '#';
        }

        /// <summary>Breaks the parsed text into lines: at line breaks, and at spaces when a line would pass the width.</summary>
        private List<Line> Wrap(string parsed, float size, float maxWidth)
        {
            var lines = new List<Line>();
            int start = 0;
            float width = 0f;
            int lastSpace = -1;
            for (int i = 0; i < parsed.Length; i++)
            {
                char c = parsed[i];
                if (c == '\n')
                {
                    lines.Add(new Line { first = start, last = i, width = width });
                    start = i + 1; width = 0f; lastSpace = -1;
                    continue;
                }
                float adv = Advance(c, size);
                if (!float.IsInfinity(maxWidth) && width + adv > maxWidth + 0.001f && c != ' ' && i > start)
                {
                    if (lastSpace >= start)
                    {
                        lines.Add(new Line { first = start, last = lastSpace, width = Measure(parsed, start, lastSpace - 1, size) });
                        start = lastSpace + 1;
                    }
                    else
                    {
                        lines.Add(new Line { first = start, last = i - 1, width = width });
                        start = i;
                    }
                    lastSpace = -1;
                    width = Measure(parsed, start, i - 1, size);
                }
                if (c == ' ') lastSpace = i;
                width += adv;
            }
            lines.Add(new Line { first = start, last = parsed.Length - 1, width = TrimmedWidth(parsed, start, parsed.Length - 1, size) });
            for (int k = 0; k < lines.Count - 1; k++)
            {
                var l = lines[k];
                l.width = TrimmedWidth(parsed, l.first, l.last, size);
                lines[k] = l;
            }
            return lines;
        }

        private float Measure(string parsed, int from, int to, float size)
        {
            float w = 0f;
            for (int i = from; i <= to && i < parsed.Length; i++) w += Advance(parsed[i], size);
            return w;
        }

        // Line width without trailing spaces and breaks (they take no room at the line's end).
        private float TrimmedWidth(string parsed, int from, int to, float size)
        {
            while (to >= from && to < parsed.Length && (parsed[to] == ' ' || parsed[to] == '\n')) to--;
            return Measure(parsed, from, to, size);
        }

        /// <summary>The largest size between the min and max (in steps of 0.1) at which the text fits the box.</summary>
        private float AutoSize(string parsed, float width, float height)
        {
            float innerWidth = width - m_margin.x - m_margin.z;
            float innerHeight = height - m_margin.y - m_margin.w;
            float lo = Mathf.Min(m_fontSizeMin, m_fontSizeMax), hi = Mathf.Max(m_fontSizeMin, m_fontSizeMax);
            if (Fits(parsed, hi, innerWidth, innerHeight)) return hi;
            for (float s = hi; s >= lo; s -= 0.1f)
                if (Fits(parsed, s, innerWidth, innerHeight)) return Mathf.Round(s * 10f) / 10f;
            return lo;
        }

        private bool Fits(string parsed, float size, float innerWidth, float innerHeight)
        {
            bool wraps = WrapsAt(innerWidth);
            var lines = Wrap(parsed, size, wraps ? innerWidth : float.PositiveInfinity);
            float w = 0f;
            foreach (var l in lines) w = Mathf.Max(w, l.width);
            bool widthOk = float.IsInfinity(innerWidth) || innerWidth <= 0f || w <= innerWidth + 0.001f;
            bool heightOk = float.IsInfinity(innerHeight) || innerHeight <= 0f || lines.Count * LineAdvance(size) <= innerHeight + 0.001f;
            return widthOk && heightOk;
        }

        /// <summary>Lays the text out in the rect and fills textInfo, bounds and the overflow flag; then tells the listeners.</summary>
        protected virtual void GenerateTextMesh()
        {
            if (m_generating) return;
            m_generating = true;
            try
            {
                if (m_textInfo == null) m_textInfo = new TMP_TextInfo(this);
                var ti = m_textInfo;
                ti.textComponent = this;
                ti.Clear();

                Vector2 rectSize = RectSize();
                m_laidOutSize = rectSize;
                Rect rect = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
                float innerWidth = rect.width - m_margin.x - m_margin.z;
                float innerHeight = rect.height - m_margin.y - m_margin.w;

                string parsed = Parse(m_text, m_parsed);
                if (m_enableAutoSizing) m_fontSize = AutoSize(parsed, rect.width, rect.height);
                float size = m_fontSize;
                bool wraps = WrapsAt(innerWidth);
                var lines = Wrap(parsed, size, wraps ? innerWidth : float.PositiveInfinity);
                float lineAdvance = LineAdvance(size);
                float totalHeight = parsed.Length == 0 ? 0f : lines.Count * lineAdvance;

                // Vertical start: top of the first line.
                float top = rect.yMax - m_margin.y;
                var v = verticalAlignment;
                if (v == VerticalAlignmentOptions.Middle || v == VerticalAlignmentOptions.Geometry || v == VerticalAlignmentOptions.Capline)
                    top = (rect.yMax - m_margin.y + rect.yMin + m_margin.w) * 0.5f + totalHeight * 0.5f;
                else if (v == VerticalAlignmentOptions.Bottom)
                    top = rect.yMin + m_margin.w + totalHeight;
                else if (v == VerticalAlignmentOptions.Baseline)
                    top = (rect.yMax + rect.yMin) * 0.5f + size * AscenderEm;

                int count = parsed.Length;
                if (ti.characterInfo.Length < count) ti.characterInfo = new TMP_CharacterInfo[Mathf.NextPowerOfTwo(count + 1)];
                else Array.Clear(ti.characterInfo, 0, ti.characterInfo.Length);
                if (ti.lineInfo.Length < lines.Count) ti.lineInfo = new TMP_LineInfo[Mathf.NextPowerOfTwo(lines.Count + 1)];
                else Array.Clear(ti.lineInfo, 0, ti.lineInfo.Length);

                var words = new List<TMP_WordInfo>();
                int visibleCount = 0;
                Color32 vertexColor = color;
                float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                m_isTextOverflowing = false;
                m_firstOverflowCharacterIndex = -1;

                for (int li = 0; li < lines.Count; li++)
                {
                    var line = lines[li];
                    float baseline = top - li * lineAdvance - size * AscenderEm - (lineAdvance - size) * 0.5f;
                    float left = rect.xMin + m_margin.x;
                    var h = horizontalAlignment;
                    if (h == HorizontalAlignmentOptions.Center || h == HorizontalAlignmentOptions.Geometry) left += (innerWidth - line.width) * 0.5f;
                    else if (h == HorizontalAlignmentOptions.Right) left += innerWidth - line.width;

                    bool lineOverflows = (!float.IsNaN(innerHeight) && rect.height > 0f && (li + 1) * lineAdvance > innerHeight + 0.001f)
                        || (!wraps && rect.width > 0f && line.width > innerWidth + 0.001f);
                    if (lineOverflows && !m_isTextOverflowing && line.first <= line.last && line.first < count)
                    {
                        m_isTextOverflowing = true;
                        m_firstOverflowCharacterIndex = line.first;
                    }
                    else if (lineOverflows) m_isTextOverflowing = true;

                    var info = new TMP_LineInfo
                    {
                        firstCharacterIndex = line.first,
                        lastCharacterIndex = Mathf.Min(line.last, count - 1),
                        firstVisibleCharacterIndex = -1,
                        lastVisibleCharacterIndex = -1,
                        baseline = baseline,
                        ascender = baseline + size * AscenderEm,
                        descender = baseline + size * DescenderEm,
                        lineHeight = lineAdvance,
                        length = line.width,
                        width = innerWidth,
                        maxAdvance = size * CharacterAdvanceEm,
                        marginLeft = m_margin.x,
                        marginRight = m_margin.z,
                        alignment = horizontalAlignment
                    };
                    float x = left;
                    int wordStart = -1;
                    for (int i = line.first; i <= line.last && i < count; i++)
                    {
                        char c = parsed[i];
                        float adv = Advance(c, size);
                        bool glyph = !char.IsWhiteSpace(c) && !char.IsControl(c) && c != '\u200B';
                        var ci = new TMP_CharacterInfo
                        {
                            character = c,
                            index = m_parsed[i].index,
                            stringLength = m_parsed[i].length,
                            elementType = TMP_TextElementType.Character,
                            fontAsset = m_fontAsset,
                            material = fontSharedMaterial,
                            materialReferenceIndex = 0,
                            pointSize = size,
                            lineNumber = li,
                            origin = x,
                            xAdvance = x + adv,
                            baseLine = baseline,
                            ascender = baseline + size * AscenderEm,
                            descender = baseline + size * DescenderEm,
                            adjustedAscender = baseline + size * AscenderEm,
                            adjustedDescender = baseline + size * DescenderEm,
                            aspectRatio = 1f,
                            scale = 1f,
                            color = vertexColor,
                            style = m_fontStyle,
                            isVisible = glyph,
                            bottomLeft = new Vector3(x, baseline + size * DescenderEm),
                            topLeft = new Vector3(x, baseline + size * AscenderEm),
                            topRight = new Vector3(x + adv, baseline + size * AscenderEm),
                            bottomRight = new Vector3(x + adv, baseline + size * DescenderEm)
                        };
                        if (glyph)
                        {
                            ci.vertexIndex = visibleCount * 4;
                            visibleCount++;
                            if (info.firstVisibleCharacterIndex < 0) info.firstVisibleCharacterIndex = i;
                            info.lastVisibleCharacterIndex = i;
                            info.visibleCharacterCount++;
                            minX = Mathf.Min(minX, ci.bottomLeft.x); maxX = Mathf.Max(maxX, ci.topRight.x);
                            minY = Mathf.Min(minY, ci.bottomLeft.y); maxY = Mathf.Max(maxY, ci.topRight.y);
                        }
                        if (c == ' ') { ti.spaceCount++; info.spaceCount++; }
                        if (char.IsControl(c)) info.controlCharacterCount++;
                        ci.vertex_BL.position = ci.bottomLeft; ci.vertex_TL.position = ci.topLeft;
                        ci.vertex_TR.position = ci.topRight; ci.vertex_BR.position = ci.bottomRight;
                        ci.vertex_BL.color = ci.vertex_TL.color = ci.vertex_TR.color = ci.vertex_BR.color = vertexColor;
                        ti.characterInfo[i] = ci;
                        info.characterCount++;

                        bool wordChar = char.IsLetterOrDigit(c) || c == '\'' || c == '-' || c == '_';
                        if (wordChar && wordStart < 0) wordStart = i;
                        if (!wordChar && wordStart >= 0) { words.Add(Word(wordStart, i - 1)); info.wordCount++; wordStart = -1; }
                        x += adv;
                    }
                    if (wordStart >= 0) { words.Add(Word(wordStart, Mathf.Min(line.last, count - 1))); info.wordCount++; }
                    info.lineExtents = new Extents(new Vector2(left, info.descender), new Vector2(left + line.width, info.ascender));
                    ti.lineInfo[li] = info;
                }

                ti.characterCount = count;
                ti.lineCount = count == 0 ? 0 : lines.Count;
                // In this stub there is at most one page even in Page overflow mode, where
                // TextMeshPro splits lines into pages by height.
                ti.pageCount = ti.lineCount > 0 ? 1 : 0;
                ti.wordCount = words.Count;
                if (ti.wordInfo.Length < words.Count) ti.wordInfo = new TMP_WordInfo[Mathf.NextPowerOfTwo(words.Count + 1)];
                for (int i = 0; i < words.Count; i++) ti.wordInfo[i] = words[i];

                // One mesh: four vertices per visible character, in BL, TL, TR, BR order.
                var mi = ti.meshInfo.Length > 0 ? ti.meshInfo[0] : new TMP_MeshInfo();
                int vertexCount = visibleCount * 4;
                mi.vertices = new Vector3[vertexCount];
                mi.colors32 = new Color32[vertexCount];
                mi.uvs0 = new Vector4[vertexCount];
                mi.uvs2 = new Vector2[vertexCount];
                mi.triangles = new int[visibleCount * 6];
                mi.vertexCount = vertexCount;
                mi.material = fontSharedMaterial;
                // Only maxVisibleCharacters, firstVisibleCharacter and maxVisibleLines hide
                // characters in this stub. Unlike TextMeshPro, maxVisibleWords is ignored, and
                // Truncate and Ellipsis hide nothing and add no ellipsis.
                int hidden = Mathf.Max(0, m_maxVisibleCharacters);
                for (int i = 0; i < count; i++)
                {
                    var ci = ti.characterInfo[i];
                    if (!ci.isVisible) continue;
                    int vi = ci.vertexIndex;
                    bool shown = i < hidden && i >= m_firstVisibleCharacter && ci.lineNumber < m_maxVisibleLines;
                    mi.vertices[vi] = shown ? ci.bottomLeft : Vector3.zero;
                    mi.vertices[vi + 1] = shown ? ci.topLeft : Vector3.zero;
                    mi.vertices[vi + 2] = shown ? ci.topRight : Vector3.zero;
                    mi.vertices[vi + 3] = shown ? ci.bottomRight : Vector3.zero;
                    for (int k = 0; k < 4; k++) mi.colors32[vi + k] = ci.color;
                    mi.uvs0[vi] = new Vector4(0, 0); mi.uvs0[vi + 1] = new Vector4(0, 1); mi.uvs0[vi + 2] = new Vector4(1, 1); mi.uvs0[vi + 3] = new Vector4(1, 0);
                    int t = (vi / 4) * 6;
                    mi.triangles[t] = vi; mi.triangles[t + 1] = vi + 1; mi.triangles[t + 2] = vi + 2;
                    mi.triangles[t + 3] = vi + 2; mi.triangles[t + 4] = vi + 3; mi.triangles[t + 5] = vi;
                }
                if (ti.meshInfo.Length == 0) ti.meshInfo = new TMP_MeshInfo[1];
                ti.meshInfo[0] = mi;

                m_textBounds = visibleCount == 0
                    ? new Bounds(new Vector3(rect.center.x, rect.center.y), Vector3.zero)
                    : new Bounds(new Vector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f), new Vector3(maxX - minX, maxY - minY));

                m_havePropertiesChanged = false;
                OnPreRenderText?.Invoke(ti);
                TMPro_EventManager.ON_TEXT_CHANGED(this);
            }
            finally
            {
                m_generating = false;
            }
        }

        private TMP_WordInfo Word(int first, int last) =>
            new TMP_WordInfo { textComponent = this, firstCharacterIndex = first, lastCharacterIndex = last, characterCount = last - first + 1 };
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>The world-space text (drawn by a mesh renderer in the engine).</summary>
    public partial class TextMeshPro : TMP_Text
    {
        /// <summary>
        /// These only store the value in this stub. In TextMeshPro they read and write the sorting
        /// of the mesh renderer.
        /// </summary>
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Renderer renderer => GetComponent<Renderer>();
    }

    public partial class TMP_SubMeshUI : MaskableGraphic
    {
        public TMP_FontAsset fontAsset { get; set; }
        public Material sharedMaterial { get; set; }
        public TMP_Text textComponent => GetComponentInParent<TMP_Text>();
    }

    public partial class TMP_SpriteAsset : ScriptableObject
    {
    }

    public struct VertexGradient
    {
        public Color topLeft;
        public Color topRight;
        public Color bottomLeft;
        public Color bottomRight;
        public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }
        public VertexGradient(Color color0, Color color1, Color color2, Color color3) { topLeft = color0; topRight = color1; bottomLeft = color2; bottomRight = color3; }
    }
}
