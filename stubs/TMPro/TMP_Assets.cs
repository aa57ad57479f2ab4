// Stand-in for TextMeshPro (TMPro) assets and helpers: font assets, characters, settings, shader ids, the text-changed event, material references.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    public abstract partial class TMP_Asset : ScriptableObject
    {
        public int hashCode;
        public Material material;
    }

    public partial class TMP_TextElement
    {
        public TMP_Asset textAsset { get; set; }
        public uint unicode { get; set; }
        public Glyph glyph { get; set; }
        public uint glyphIndex { get; set; }
        public float scale { get; set; } = 1f;
    }

    public partial class TMP_Character : TMP_TextElement
    {
        public TMP_Character() { }
        public TMP_Character(uint unicode, Glyph glyph) { this.unicode = unicode; this.glyph = glyph; glyphIndex = glyph != null ? glyph.index : 0; }
        public TMP_Character(uint unicode, TMP_FontAsset fontAsset, Glyph glyph) : this(unicode, glyph) { textAsset = fontAsset; }
    }

    /// <summary>A font: face info, its material, its character table (empty unless filled) and its fallbacks. Adds no characters of its own.</summary>
    public partial class TMP_FontAsset : TMP_Asset
    {
        /// <summary>A font asset carries its material: its atlas drawn with the distance-field shader.</summary>
        public TMP_FontAsset() { material = new Material(Shader.Find("TextMeshPro/Distance Field")); }

        public FaceInfo faceInfo { get; set; } = new FaceInfo { pointSize = 90f, scale = 1f, lineHeight = 108f, ascentLine = 72f, capLine = 63f, meanLine = 45f, baseline = 0f, descentLine = -18f };
        public Texture2D atlasTexture { get; set; }
        public Texture2D[] atlasTextures => atlasTexture != null ? new[] { atlasTexture } : Array.Empty<Texture2D>();
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        public List<TMP_Character> characterTable { get; set; } = new List<TMP_Character>();
        public List<Glyph> glyphTable { get; set; } = new List<Glyph>();

        private Dictionary<uint, TMP_Character> m_CharacterLookup;

        public Dictionary<uint, TMP_Character> characterLookupTable
        {
            get
            {
                if (m_CharacterLookup == null)
                {
                    m_CharacterLookup = new Dictionary<uint, TMP_Character>();
                    foreach (var c in characterTable)
                        if (c != null && !m_CharacterLookup.ContainsKey(c.unicode)) m_CharacterLookup[c.unicode] = c;
                }
                return m_CharacterLookup;
            }
        }

        public void ReadFontAssetDefinition() { m_CharacterLookup = null; }

        public bool HasCharacter(int character) => characterLookupTable.ContainsKey((uint)character);
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (characterLookupTable.ContainsKey(character)) return true;
            if (tryAddCharacter && TryAddCharacters(new uint[] { character }, false)) return true;
            if (searchFallbacks && fallbackFontAssetTable != null)
                foreach (var f in fallbackFontAssetTable)
                    if (f != null && f != this && f.HasCharacter(character, false, false)) return true;
            return false;
        }

        public bool HasCharacters(string text)
        {
            if (text == null) return false;
            foreach (char c in text) if (!characterLookupTable.ContainsKey(c)) return false;
            return true;
        }

        /// <summary>Whether every character is in the table (or a fallback's); the missing code points are listed.</summary>
        public bool HasCharacters(string text, out uint[] missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            var missing = new List<uint>();
            if (text != null)
            {
                for (int i = 0; i < text.Length; i++)
                {
                    uint c = char.IsSurrogatePair(text, i) ? (uint)char.ConvertToUtf32(text[i], text[i + 1]) : text[i];
                    if (c > 0xFFFF) i++;
                    if (characterLookupTable.ContainsKey(c)) continue;
                    bool found = false;
                    if (searchFallbacks && fallbackFontAssetTable != null)
                        foreach (var f in fallbackFontAssetTable)
                            if (f != null && f != this && f.characterLookupTable.ContainsKey(c)) { found = true; break; }
                    if (!found) missing.Add(c);
                }
            }
            missingCharacters = missing.ToArray();
            return missing.Count == 0;
        }

        /// <summary>No source font file is here to draw from: nothing missing can be added.</summary>
        public bool TryAddCharacters(uint[] unicodes, bool includeFontFeatures = false)
        {
            // Nothing is ever added here: the result only says whether every code point is already
            // in the table. TextMeshPro's dynamic font assets would instead draw missing glyphs
            // from their source font.
            foreach (var u in unicodes) if (!characterLookupTable.ContainsKey(u)) return false;
            return true;
        }

        public bool TryAddCharacters(string characters, bool includeFontFeatures = false)
        {
            if (characters == null) return false;
            foreach (char c in characters) if (!characterLookupTable.ContainsKey(c)) return false;
            return true;
        }

        /// <summary>
        /// Only the character and glyph tables are emptied; the atlas is left alone and
        /// setAtlasSizeToZero is ignored. TextMeshPro also resets the atlas textures.
        /// </summary>
        public void ClearFontAssetData(bool setAtlasSizeToZero = false) { characterTable.Clear(); glyphTable.Clear(); m_CharacterLookup = null; }
    }

    /// <summary>The project-wide TextMeshPro settings: plain defaults, no default font or fallbacks unless the game sets them.</summary>
    public partial class TMP_Settings : ScriptableObject
    {
        private static TMP_Settings s_Instance;
        private TMP_FontAsset m_defaultFontAsset;
        private List<TMP_FontAsset> m_fallbackFontAssets = new List<TMP_FontAsset>();

        /// <summary>
        /// A fresh empty instance is made here, so there is no default font until the game sets
        /// one. TextMeshPro loads its settings asset from Resources.
        /// </summary>
        public static TMP_Settings instance => s_Instance != null ? s_Instance : (s_Instance = CreateInstance<TMP_Settings>());
        public static TMP_FontAsset defaultFontAsset { get => instance.m_defaultFontAsset; set => instance.m_defaultFontAsset = value; }
        public static List<TMP_FontAsset> fallbackFontAssets { get => instance.m_fallbackFontAssets; set => instance.m_fallbackFontAssets = value; }
    }

    /// <summary>The shader property ids and keywords of TextMeshPro's SDF shaders.</summary>
    public static partial class ShaderUtilities
    {
        public static int ID_MainTex;
        public static int ID_FaceColor;
        public static int ID_FaceDilate;
        public static int ID_OutlineColor;
        public static int ID_OutlineWidth;
        public static int ID_OutlineSoftness;
        public static int ID_UnderlayColor;
        public static int ID_UnderlayOffsetX;
        public static int ID_UnderlayOffsetY;
        public static int ID_UnderlayDilate;
        public static int ID_UnderlaySoftness;
        public static int ID_GradientScale;
        public static int ID_ScaleRatio_A;
        public static int ID_ScaleRatio_B;
        public static int ID_ScaleRatio_C;
        public static int ID_WeightNormal;
        public static int ID_WeightBold;

        public static string Keyword_Outline = "OUTLINE_ON";
        public static string Keyword_Underlay = "UNDERLAY_ON";
        public static string Keyword_Bevel = "BEVEL_ON";
        public static string Keyword_Glow = "GLOW_ON";

        private static bool s_Initialized;

        static ShaderUtilities() { GetShaderPropertyIDs(); }

        public static void GetShaderPropertyIDs()
        {
            if (s_Initialized) return;
            s_Initialized = true;
            ID_MainTex = Shader.PropertyToID("_MainTex");
            ID_FaceColor = Shader.PropertyToID("_FaceColor");
            ID_FaceDilate = Shader.PropertyToID("_FaceDilate");
            ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
            ID_OutlineWidth = Shader.PropertyToID("_OutlineWidth");
            ID_OutlineSoftness = Shader.PropertyToID("_OutlineSoftness");
            ID_UnderlayColor = Shader.PropertyToID("_UnderlayColor");
            ID_UnderlayOffsetX = Shader.PropertyToID("_UnderlayOffsetX");
            ID_UnderlayOffsetY = Shader.PropertyToID("_UnderlayOffsetY");
            ID_UnderlayDilate = Shader.PropertyToID("_UnderlayDilate");
            ID_UnderlaySoftness = Shader.PropertyToID("_UnderlaySoftness");
            ID_GradientScale = Shader.PropertyToID("_GradientScale");
            ID_ScaleRatio_A = Shader.PropertyToID("_ScaleRatioA");
            ID_ScaleRatio_B = Shader.PropertyToID("_ScaleRatioB");
            ID_ScaleRatio_C = Shader.PropertyToID("_ScaleRatioC");
            ID_WeightNormal = Shader.PropertyToID("_WeightNormal");
            ID_WeightBold = Shader.PropertyToID("_WeightBold");
        }

        /// <summary>Sets the face scale ratio from the dilate and outline so they stay inside the SDF range (A = 1 when nothing spreads).</summary>
        public static void UpdateShaderRatios(Material mat)
        {
            if (mat == null) return;
            float gradient = mat.HasProperty(ID_GradientScale) ? mat.GetFloat(ID_GradientScale) : 5f;
            float faceDilate = mat.HasProperty(ID_FaceDilate) ? mat.GetFloat(ID_FaceDilate) : 0f;
            float outlineThickness = mat.HasProperty(ID_OutlineWidth) ? mat.GetFloat(ID_OutlineWidth) : 0f;
            float softness = mat.HasProperty(ID_OutlineSoftness) ? mat.GetFloat(ID_OutlineSoftness) : 0f;
            float weight = Mathf.Max(mat.HasProperty(ID_WeightNormal) ? mat.GetFloat(ID_WeightNormal) : 0f, mat.HasProperty(ID_WeightBold) ? mat.GetFloat(ID_WeightBold) : 0f) / 4f;
            float t = Mathf.Max(1f, weight + faceDilate + outlineThickness + softness);
            float ratioA = gradient > 0f ? (gradient - 1f) / (gradient * t) : 1f;
            // Only ratio A is written. TextMeshPro's version also sets ratios B and C for underlay
            // and glow.
            mat.SetFloat(ID_ScaleRatio_A, Mathf.Clamp(ratioA, 0f, 1f));
        }
    }

    /// <summary>A list of callbacks (TMP's cheap event).</summary>
    public partial class FastAction<A>
    {
        private readonly List<Action<A>> m_Delegates = new List<Action<A>>();

        public void Add(Action<A> rhs) { if (!m_Delegates.Contains(rhs)) m_Delegates.Add(rhs); }
        public void Remove(Action<A> rhs) { m_Delegates.Remove(rhs); }
        public void Call(A a) { foreach (var d in m_Delegates.ToArray()) d(a); }
    }

    public static partial class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();

        public static void ON_TEXT_CHANGED(UnityEngine.Object obj) => TEXT_CHANGED_EVENT.Call(obj);
    }

    public static partial class TMP_TextUtilities
    {
        /// <summary>TMP's string hash: h = (h &lt;&lt; 5) + h ^ c over the characters.</summary>
        public static int GetHashCode(string s)
        {
            int hashCode = 0;
            if (s == null) return 0;
            for (int i = 0; i < s.Length; i++) hashCode = ((hashCode << 5) + hashCode) ^ s[i];
            return hashCode;
        }

        public static int GetSimpleHashCode(string s) => GetHashCode(s);

        /// <summary>The character whose box holds the point (world space), or -1.</summary>
        public static int FindIntersectingCharacter(TMP_Text text, Vector3 position, Camera camera, bool visibleOnly)
        {
            // The position is taken as a world point and the camera is ignored. TextMeshPro treats
            // it as a screen point and projects it through the camera.
            Vector3 local = text.rectTransform.InverseTransformPoint(position);
            var info = text.textInfo;
            for (int i = 0; i < info.characterCount; i++)
            {
                var c = info.characterInfo[i];
                if (visibleOnly && !c.isVisible) continue;
                if (local.x >= c.bottomLeft.x && local.x <= c.topRight.x && local.y >= c.bottomLeft.y && local.y <= c.topRight.y) return i;
            }
            return -1;
        }
    }

    /// <summary>Font assets and materials by hash, as rich-text &lt;font&gt; and &lt;material&gt; tags would find them.</summary>
    public partial class MaterialReferenceManager
    {
        private static readonly Dictionary<int, Material> s_Materials = new Dictionary<int, Material>();
        private static readonly Dictionary<int, TMP_FontAsset> s_FontAssets = new Dictionary<int, TMP_FontAsset>();

        public static void AddFontAsset(TMP_FontAsset fontAsset)
        {
            if (fontAsset == null) return;
            int hash = fontAsset.hashCode != 0 ? fontAsset.hashCode : TMP_TextUtilities.GetHashCode(fontAsset.name);
            s_FontAssets[hash] = fontAsset;
            if (fontAsset.material != null) s_Materials[hash] = fontAsset.material;
        }

        public static void AddFontMaterial(int hashCode, Material material) { s_Materials[hashCode] = material; }

        public static bool TryGetFontAsset(int hashCode, out TMP_FontAsset fontAsset) => s_FontAssets.TryGetValue(hashCode, out fontAsset);
        public static bool TryGetMaterial(int hashCode, out Material material) => s_Materials.TryGetValue(hashCode, out material);
    }
}
