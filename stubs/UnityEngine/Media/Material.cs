// Stand-in for the Unity engine: Shader, Material and MaterialPropertyBlock; they keep the properties, keywords and tags set on them (no shader runs).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Properties by id, as materials, property blocks and shader globals keep them.</summary>
    internal sealed class ShaderProperties
    {
        public readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        public readonly Dictionary<int, int> Ints = new Dictionary<int, int>();
        public readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();
        public readonly Dictionary<int, Vector4> Vectors = new Dictionary<int, Vector4>();
        public readonly Dictionary<int, Matrix4x4> Matrices = new Dictionary<int, Matrix4x4>();
        public readonly Dictionary<int, Texture> Textures = new Dictionary<int, Texture>();
        public readonly Dictionary<int, Vector4[]> VectorArrays = new Dictionary<int, Vector4[]>();
        public readonly Dictionary<int, float[]> FloatArrays = new Dictionary<int, float[]>();

        public bool IsEmpty => Floats.Count == 0 && Ints.Count == 0 && Colors.Count == 0 && Vectors.Count == 0 &&
                               Matrices.Count == 0 && Textures.Count == 0 && VectorArrays.Count == 0 && FloatArrays.Count == 0;

        public void Clear()
        {
            Floats.Clear(); Ints.Clear(); Colors.Clear(); Vectors.Clear(); Matrices.Clear(); Textures.Clear(); VectorArrays.Clear(); FloatArrays.Clear();
        }

        public void CopyFrom(ShaderProperties other)
        {
            Clear();
            foreach (var p in other.Floats) Floats[p.Key] = p.Value;
            foreach (var p in other.Ints) Ints[p.Key] = p.Value;
            foreach (var p in other.Colors) Colors[p.Key] = p.Value;
            foreach (var p in other.Vectors) Vectors[p.Key] = p.Value;
            foreach (var p in other.Matrices) Matrices[p.Key] = p.Value;
            foreach (var p in other.Textures) Textures[p.Key] = p.Value;
            foreach (var p in other.VectorArrays) VectorArrays[p.Key] = (Vector4[])p.Value.Clone();
            foreach (var p in other.FloatArrays) FloatArrays[p.Key] = (float[])p.Value.Clone();
        }

        public bool Has(int id) => Floats.ContainsKey(id) || Ints.ContainsKey(id) || Colors.ContainsKey(id) || Vectors.ContainsKey(id) ||
                                   Matrices.ContainsKey(id) || Textures.ContainsKey(id) || VectorArrays.ContainsKey(id) || FloatArrays.ContainsKey(id);

        // A float and an int property share one slot, as in the engine.
        public float GetFloat(int id) => Floats.TryGetValue(id, out float f) ? f : (Ints.TryGetValue(id, out int i) ? i : 0f);
        public int GetInt(int id) => Ints.TryGetValue(id, out int i) ? i : (Floats.TryGetValue(id, out float f) ? (int)f : 0);
        public void SetFloat(int id, float v) { Floats[id] = v; Ints.Remove(id); }
        public void SetInt(int id, int v) { Ints[id] = v; Floats.Remove(id); }

        public Color GetColor(int id) => Colors.TryGetValue(id, out Color c) ? c : (Vectors.TryGetValue(id, out Vector4 v) ? new Color(v.x, v.y, v.z, v.w) : default);
        public Vector4 GetVector(int id) => Vectors.TryGetValue(id, out Vector4 v) ? v : (Colors.TryGetValue(id, out Color c) ? new Vector4(c.r, c.g, c.b, c.a) : default);
        public void SetColor(int id, Color c) { Colors[id] = c; Vectors.Remove(id); }
        public void SetVector(int id, Vector4 v) { Vectors[id] = v; Colors.Remove(id); }
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> idNames = new List<string>();
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        internal static readonly ShaderProperties Globals = new ShaderProperties();
        internal static readonly HashSet<string> GlobalKeywords = new HashSet<string>();

        private Shader(string name) { this.name = name; }

        internal override Object CloneForInstantiate() => new Shader(name);

        /// <summary>
        /// Always true here; in Unity this is false when the shader cannot run on the current
        /// platform or graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public int maximumLOD { get; set; } = -1;
        public int renderQueue { get; set; } = 2000;
        public static int globalMaximumLOD { get; set; } = int.MaxValue;

        /// <summary>The shader by name (one object a name); null for an empty name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (byName)
            {
                // Any name that is not empty gets a shader, made on first use. Unity's Shader.Find
                // returns null for a name it cannot find, so a misspelt name never shows up here.
                if (!byName.TryGetValue(name, out Shader s) || !s)
                {
                    s = new Shader(name);
                    byName[name] = s;
                }
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id))
                {
                    id = idNames.Count + 1;
                    ids[name] = id;
                    idNames.Add(name);
                }
                return id;
            }
        }

        public static void SetGlobalFloat(string name, float value) => Globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => Globals.SetFloat(nameID, value);
        public static void SetGlobalInt(string name, int value) => Globals.SetInt(PropertyToID(name), value);
        public static void SetGlobalInt(int nameID, int value) => Globals.SetInt(nameID, value);
        public static void SetGlobalInteger(string name, int value) => Globals.SetInt(PropertyToID(name), value);
        public static void SetGlobalInteger(int nameID, int value) => Globals.SetInt(nameID, value);
        public static void SetGlobalColor(string name, Color value) => Globals.SetColor(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => Globals.SetColor(nameID, value);
        public static void SetGlobalVector(string name, Vector4 value) => Globals.SetVector(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals.SetVector(nameID, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => Globals.Matrices[PropertyToID(name)] = value;
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => Globals.Matrices[nameID] = value;
        public static void SetGlobalTexture(string name, Texture value) => Globals.Textures[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => Globals.Textures[nameID] = value;
        public static void SetGlobalVectorArray(string name, Vector4[] values) => SetGlobalVectorArray(PropertyToID(name), values);
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => Globals.VectorArrays[nameID] = (Vector4[])values.Clone();
        public static void SetGlobalVectorArray(int nameID, List<Vector4> values) => Globals.VectorArrays[nameID] = values.ToArray();
        public static void SetGlobalFloatArray(int nameID, float[] values) => Globals.FloatArrays[nameID] = (float[])values.Clone();

        public static float GetGlobalFloat(string name) => Globals.GetFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => Globals.GetFloat(nameID);
        public static int GetGlobalInt(string name) => Globals.GetInt(PropertyToID(name));
        public static int GetGlobalInt(int nameID) => Globals.GetInt(nameID);
        public static int GetGlobalInteger(int nameID) => Globals.GetInt(nameID);
        public static Color GetGlobalColor(int nameID) => Globals.GetColor(nameID);
        public static Vector4 GetGlobalVector(int nameID) => Globals.GetVector(nameID);
        public static Vector4 GetGlobalVector(string name) => Globals.GetVector(PropertyToID(name));
        public static Matrix4x4 GetGlobalMatrix(int nameID) => Globals.Matrices.TryGetValue(nameID, out var m) ? m : default;
        public static Texture GetGlobalTexture(int nameID) => Globals.Textures.TryGetValue(nameID, out var t) ? t : null;
        public static Vector4[] GetGlobalVectorArray(string name) => GetGlobalVectorArray(PropertyToID(name));
        public static Vector4[] GetGlobalVectorArray(int nameID) => Globals.VectorArrays.TryGetValue(nameID, out var a) ? (Vector4[])a.Clone() : null;

        public static void EnableKeyword(string keyword) => GlobalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => GlobalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => GlobalKeywords.Contains(keyword);
    }

    public partial class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");

        internal readonly ShaderProperties Properties = new ShaderProperties();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        private readonly Dictionary<int, Vector2> textureOffsets = new Dictionary<int, Vector2>();
        private readonly Dictionary<int, Vector2> textureScales = new Dictionary<int, Vector2>();
        private int? renderQueueValue;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Creating a material requires a shader");
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public bool doubleSidedGI { get; set; }
        /// <summary>
        /// Fixed at 1; Unity returns the number of passes the shader actually has.
        /// </summary>
        public int passCount => 1;

        public int renderQueue
        {
            get => renderQueueValue ?? (shader != null ? shader.renderQueue : 2000);
            set => renderQueueValue = value < 0 ? (int?)null : value;
        }

        public Color color
        {
            get => Properties.Colors.ContainsKey(BaseColorId) && !Properties.Colors.ContainsKey(ColorId) ? GetColor(BaseColorId) : GetColor(ColorId);
            set { SetColor(ColorId, value); }
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTexId) ?? GetTexture(BaseMapId);
            set => SetTexture(MainTexId, value);
        }

        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTexId); set => SetTextureOffset(MainTexId, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTexId); set => SetTextureScale(MainTexId, value); }

        public string[] shaderKeywords
        {
            get { var a = new string[keywords.Count]; keywords.CopyTo(a); return a; }
            set { keywords.Clear(); if (value != null) foreach (var k in value) keywords.Add(k); }
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            Properties.CopyFrom(mat.Properties);
            keywords.Clear();
            foreach (var k in mat.keywords) keywords.Add(k);
            tags.Clear();
            foreach (var t in mat.tags) tags[t.Key] = t.Value;
            textureOffsets.Clear();
            foreach (var t in mat.textureOffsets) textureOffsets[t.Key] = t.Value;
            textureScales.Clear();
            foreach (var t in mat.textureScales) textureScales[t.Key] = t.Value;
            renderQueueValue = mat.renderQueueValue;
        }

        // The shader's source is not here, so every named property is taken to exist.
        public bool HasProperty(string name) => !string.IsNullOrEmpty(name);
        public bool HasProperty(int nameID) => nameID > 0;
        public bool HasFloat(string name) => HasProperty(name);
        public bool HasFloat(int nameID) => HasProperty(nameID);
        public bool HasInt(int nameID) => HasProperty(nameID);
        public bool HasColor(string name) => HasProperty(name);
        public bool HasColor(int nameID) => HasProperty(nameID);
        public bool HasVector(int nameID) => HasProperty(nameID);
        public bool HasTexture(string name) => HasProperty(name);
        public bool HasTexture(int nameID) => HasProperty(nameID);

        public void SetFloat(string name, float value) => Properties.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Properties.SetFloat(nameID, value);
        public float GetFloat(string name) => Properties.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Properties.GetFloat(nameID);
        public void SetInt(string name, int value) => Properties.SetInt(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => Properties.SetInt(nameID, value);
        public void SetInteger(string name, int value) => Properties.SetInt(Shader.PropertyToID(name), value);
        public void SetInteger(int nameID, int value) => Properties.SetInt(nameID, value);
        public int GetInt(string name) => Properties.GetInt(Shader.PropertyToID(name));
        public int GetInt(int nameID) => Properties.GetInt(nameID);
        public int GetInteger(string name) => Properties.GetInt(Shader.PropertyToID(name));
        public int GetInteger(int nameID) => Properties.GetInt(nameID);
        public void SetColor(string name, Color value) => Properties.SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Properties.SetColor(nameID, value);
        public Color GetColor(string name) => Properties.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Properties.GetColor(nameID);
        public void SetVector(string name, Vector4 value) => Properties.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Properties.SetVector(nameID, value);
        public Vector4 GetVector(string name) => Properties.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => Properties.GetVector(nameID);
        public void SetMatrix(string name, Matrix4x4 value) => Properties.Matrices[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => Properties.Matrices[nameID] = value;
        public Matrix4x4 GetMatrix(int nameID) => Properties.Matrices.TryGetValue(nameID, out var m) ? m : default;
        public void SetTexture(string name, Texture value) => Properties.Textures[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => Properties.Textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Properties.Textures.TryGetValue(nameID, out var t) ? t : null;
        public void SetVectorArray(string name, Vector4[] values) => Properties.VectorArrays[Shader.PropertyToID(name)] = (Vector4[])values.Clone();
        public void SetVectorArray(int nameID, Vector4[] values) => Properties.VectorArrays[nameID] = (Vector4[])values.Clone();
        public void SetVectorArray(int nameID, List<Vector4> values) => Properties.VectorArrays[nameID] = values.ToArray();
        public Vector4[] GetVectorArray(int nameID) => Properties.VectorArrays.TryGetValue(nameID, out var a) ? (Vector4[])a.Clone() : null;
        public void SetFloatArray(string name, float[] values) => Properties.FloatArrays[Shader.PropertyToID(name)] = (float[])values.Clone();
        public void SetFloatArray(int nameID, float[] values) => Properties.FloatArrays[nameID] = (float[])values.Clone();
        public void SetFloatArray(int nameID, List<float> values) => Properties.FloatArrays[nameID] = values.ToArray();

        public void SetTextureOffset(string name, Vector2 value) => textureOffsets[Shader.PropertyToID(name)] = value;
        public void SetTextureOffset(int nameID, Vector2 value) => textureOffsets[nameID] = value;
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID) => textureOffsets.TryGetValue(nameID, out var v) ? v : Vector2.zero;
        public void SetTextureScale(string name, Vector2 value) => textureScales[Shader.PropertyToID(name)] = value;
        public void SetTextureScale(int nameID, Vector2 value) => textureScales[nameID] = value;
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) => textureScales.TryGetValue(nameID, out var v) ? v : Vector2.one;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) tags.Remove(tag);
            else tags[tag] = val;
        }

        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, string.Empty);
        /// <summary>
        /// Only override tags set through SetOverrideTag are found, and searchFallbacks is ignored.
        /// Unity also reads the tags declared in the shader, and its fallbacks when asked to.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => tags.TryGetValue(tag, out string v) ? v : defaultValue;

        /// <summary>
        /// Empty body: no pass is ever disabled. Unity's version turns the named pass off for this
        /// material.
        /// </summary>
        public void SetShaderPassEnabled(string passName, bool enabled) { }

        internal override Object CloneForInstantiate() => new Material(this);
        /// <summary>
        /// Always reports success. Unity returns false when the pass should not be rendered.
        /// </summary>
        public bool SetPass(int pass) => true;
        /// <summary>
        /// Always -1, as if no pass had the name. Unity returns the index of a pass that exists.
        /// </summary>
        public int FindPass(string passName) => -1;
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly ShaderProperties Properties = new ShaderProperties();

        public bool isEmpty => Properties.IsEmpty;
        public void Clear() => Properties.Clear();

        public bool HasProperty(int nameID) => Properties.Has(nameID);
        public bool HasProperty(string name) => Properties.Has(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => Properties.Colors.ContainsKey(nameID);
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => Properties.Floats.ContainsKey(nameID);
        public bool HasVector(int nameID) => Properties.Vectors.ContainsKey(nameID);
        public bool HasTexture(int nameID) => Properties.Textures.ContainsKey(nameID);

        public void SetFloat(string name, float value) => Properties.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Properties.SetFloat(nameID, value);
        public float GetFloat(string name) => Properties.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Properties.GetFloat(nameID);
        public void SetInt(int nameID, int value) => Properties.SetInt(nameID, value);
        public void SetInteger(int nameID, int value) => Properties.SetInt(nameID, value);
        public int GetInt(int nameID) => Properties.GetInt(nameID);
        public void SetColor(string name, Color value) => Properties.SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Properties.SetColor(nameID, value);
        public Color GetColor(string name) => Properties.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Properties.GetColor(nameID);
        public void SetVector(string name, Vector4 value) => Properties.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Properties.SetVector(nameID, value);
        public Vector4 GetVector(int nameID) => Properties.GetVector(nameID);
        public void SetMatrix(int nameID, Matrix4x4 value) => Properties.Matrices[nameID] = value;
        public void SetTexture(string name, Texture value) => Properties.Textures[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => Properties.Textures[nameID] = value;
        public Texture GetTexture(int nameID) => Properties.Textures.TryGetValue(nameID, out var t) ? t : null;
        public void SetVectorArray(int nameID, Vector4[] values) => Properties.VectorArrays[nameID] = (Vector4[])values.Clone();
        public void SetVectorArray(int nameID, List<Vector4> values) => Properties.VectorArrays[nameID] = values.ToArray();
        public void SetFloatArray(int nameID, float[] values) => Properties.FloatArrays[nameID] = (float[])values.Clone();

        internal void CopyFrom(MaterialPropertyBlock other) => Properties.CopyFrom(other.Properties);
    }
}
