/*
 * Builds and drives a paper-room lighting rig. A directional key light, directional fills and
 * point room lights are created as children of a host object, and the scene's RenderSettings
 * ambient, reflection and sun are set from a lighting profile. Authored lights outside the room
 * geometry are switched off. Enabled point and spot lights inside the room are disabled and
 * passed, together with the rig's point lights, to PaperFireLights as shader data. One static
 * active instance owns the global state and restores a baseline snapshot on destroy.
 * PapercraftShadowProxy, in play mode, moves a card's shadow casting onto a hidden shadow-only
 * child renderer.
 */
using System.Collections.Generic;
using Syretec.Quality;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Light = UnityEngine.Light;

/// <summary>Lights the paper room: one sun from the window, the hearth fire, and inked fills.</summary>
[ExecuteAlways]
public sealed class PapercraftRoomPresentation : MonoBehaviour
{
    /// <summary>
    /// The room that owns the global render state: wall shadows, shader light list, character glow
    /// and baseline restore.
    /// </summary>
    static PapercraftRoomPresentation active;
    const float FireScanInterval = 0.25f;

    /// <summary>
    /// Serialized so that OnEnable can tell a fully built rig from a component that AddComponent
    /// has just enabled before Initialize has run.
    /// </summary>
    [SerializeField, HideInInspector] bool initialized;
    [SerializeField, HideInInspector] PapercraftLightingProfile profile;
    [SerializeField, HideInInspector] AmbientMode baselineAmbientMode;
    [SerializeField, HideInInspector] Color baselineAmbient;
    [SerializeField, HideInInspector] DefaultReflectionMode baselineReflectionMode;
    [SerializeField, HideInInspector] Texture baselineReflection;
    [SerializeField, HideInInspector] Light baselineSun;
    [SerializeField, HideInInspector] Light keyLight;
    /// <summary>
    /// Lights outside the room that Initialize switched off; OnDestroy turns them back on only if
    /// this is still the active room.
    /// </summary>
    [SerializeField, HideInInspector] List<Light> authoredLightsSwitchedOff = new List<Light>();
    [SerializeField, HideInInspector] List<Light> fillLights = new List<Light>();
    [SerializeField, HideInInspector] List<Light> roomLights = new List<Light>();
    /// <summary>
    /// Room lights taken over as shader fires; they stay disabled as Unity lights, so later scans
    /// skip them and they are never added twice.
    /// </summary>
    [SerializeField, HideInInspector] List<Light> fires = new List<Light>();
    [SerializeField, HideInInspector] Vector3 roomCenter;
    [SerializeField, HideInInspector] Transform roomGeometry;
    readonly List<Light> shaderLights = new List<Light>();
    Cubemap ambientReflection;
    Color ambientReflectionColor;
    float nextFireScan;

    public static PapercraftRoomPresentation Active => active;
    public PapercraftLightingProfile Profile => profile;
    public Light KeyLight => keyLight;
    public IReadOnlyList<Light> FillLights => fillLights;
    public IReadOnlyList<Light> RoomLights => roomLights;
    public Vector3 RoomCenter => roomCenter;

    static readonly int CharacterGlowId = Shader.PropertyToID("_PaperCharacterGlow");

    /// <summary>
    /// Returns the component already on the host if there is one. Returns null when there is
    /// neither a host nor a layout, or when the room assets fail to load. An explicit profile
    /// overrides the assets' lighting profile.
    /// </summary>
    public static PapercraftRoomPresentation Build(
        GridWorldLayout layout, Transform roomGeometry, Vector3 roomCenter,
        GameObject host = null, PapercraftLightingProfile profile = null)
    {
        if (host == null) host = layout != null ? layout.gameObject : null;
        if (host == null) return null;
        var existing = host.GetComponent<PapercraftRoomPresentation>();
        if (existing != null) return existing;
        var assets = PapercraftRoomAssets.Load();
        if (assets == null) return null;
        var presentation = host.AddComponent<PapercraftRoomPresentation>();
        presentation.Initialize(assets, roomGeometry, roomCenter,
            profile != null ? profile : assets.lighting);
        return presentation;
    }

    void Initialize(
        PapercraftRoomAssets assets, Transform roomGeometry, Vector3 roomCenter,
        PapercraftLightingProfile profile)
    {
        // Only the active room snapshots "the world" — overlapping rooms must
        // restore the real world's ambient, not a sibling room's lighting.
        var reference = active;
        baselineAmbientMode = reference != null
            ? reference.baselineAmbientMode : RenderSettings.ambientMode;
        baselineAmbient = reference != null
            ? reference.baselineAmbient : RenderSettings.ambientLight;
        baselineReflectionMode = reference != null
            ? reference.baselineReflectionMode : RenderSettings.defaultReflectionMode;
        baselineReflection = reference != null
            ? reference.baselineReflection : RenderSettings.customReflectionTexture;
        baselineSun = reference != null ? reference.baselineSun : RenderSettings.sun;
        active = this;
        if (profile == null)
        {
            Debug.LogWarning("[PapercraftRoomPresentation] "
                + "PapercraftRoomAssets has no lighting profile; lighting the room with the built-in defaults.");
            profile = PapercraftLightingProfile.Defaults;
        }
        this.profile = profile;
        this.roomGeometry = roomGeometry;
        this.roomCenter = roomCenter;
        // Runs before the key light is added, so the rig's own sun is not caught by the sweep.
        authoredLightsSwitchedOff = DisableAuthoredLights(gameObject.scene, roomGeometry);
        ScanFires();
        keyLight = AddLight("Paper window light", LightType.Directional);
        // Opts the key light out of the pipeline's shadow defaults so that ApplyKeyLightQuality's
        // soft-shadow setting takes effect.
        keyLight.GetUniversalAdditionalLightData().usePipelineSettings = false;
        RenderSettings.sun = keyLight;
        initialized = true;
        // Sets initialized before applying so that OnEnable, now guarded, can reapply the rig
        // after a reload.
        ApplyProfile();
        ApplyKeyLightQuality();
        Subscribe();
        AddTabletop(assets.tabletop, roomGeometry);
    }

    public void ApplyProfile() => ApplyRig(profile);

    /// <summary>Aims the rig from any profile — the configured one or another;
    /// a missing profile falls back to the built-in defaults.</summary>
    public void ApplyRig(PapercraftLightingProfile rig)
    {
        // Forces trilight ambient. The profile's ambient colour is also baked into a flat
        // reflection cubemap, so reflections match the ambient.
        var target = rig != null ? rig : PapercraftLightingProfile.Defaults;
        RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientLight = target.ambient;
        ApplyAmbientReflection(target.ambient);
        Shader.SetGlobalFloat(CharacterGlowId, target.characterGlow);

        Aim(keyLight, target.keyEuler, target.keyColor, target.keyIntensity);
        if (keyLight != null)
        {
            keyLight.shadowStrength = target.keyShadowStrength;
            keyLight.shadowBias = target.keyShadowBias;
            keyLight.shadowNormalBias = target.keyShadowNormalBias;
        }
        // Wall bands are one set of globals; an observer running its own rig
        // must not rewrite them for the live room.
        if (active == this)
            PaperWallShadows.Apply(target.wallShadowEuler, target.wallShadowStrength,
                target.wallShadowSoftness);
        // Fill and room light counts follow the profile's lists. Surplus lights are destroyed and
        // missing ones are created, and then the lights are renamed to match their entries.
        Resize(fillLights, target.fills.Count, LightType.Directional);
        for (int i = 0; i < target.fills.Count; i++)
        {
            var fill = target.fills[i];
            fillLights[i].name = fill.name;
            Aim(fillLights[i], fill.euler, fill.color, fill.intensity);
        }
        Resize(roomLights, target.roomLights.Count, LightType.Point);
        for (int i = 0; i < target.roomLights.Count; i++)
        {
            var point = target.roomLights[i];
            var light = roomLights[i];
            light.name = point.name;
            // Room lights are placed relative to the stored room centre. For example, with centre
            // (7,0,3.5) and offset (0,2,0), a light is placed at (7,2,3.5).
            light.transform.position = roomCenter + point.offset;
            light.color = point.color;
            light.intensity = point.intensity;
            light.range = point.range;
        }
        // Republishes fires and room lights, because the point-light settings just changed.
        FeedShaderLights();
    }

    static void Aim(Light light, Vector3 euler, Color color, float intensity)
    {
        if (light == null) return;
        light.transform.rotation = Quaternion.Euler(euler);
        light.color = color;
        light.intensity = intensity;
    }

    void Resize(List<Light> lights, int count, LightType type)
    {
        // Drops entries whose lights were destroyed elsewhere first, so the count compares live
        // lights only.
        lights.RemoveAll(light => light == null);
        while (lights.Count > count)
        {
            Dispose(lights[lights.Count - 1].gameObject);
            lights.RemoveAt(lights.Count - 1);
        }
        while (lights.Count < count)
            lights.Add(AddLight("Paper light", type));
    }

    void ApplyAmbientReflection(Color ambient)
    {
        // Skips rebuilding when the colour is unchanged and this cubemap is still the bound custom
        // reflection. Otherwise a new texture is created, for example after something else rebound
        // the reflection.
        if (ambientReflection != null && ambientReflectionColor == ambient
                && RenderSettings.customReflectionTexture == ambientReflection)
            return;
        var previous = ambientReflection;
        // A 4×4 cubemap without mips; 16 pixels per face, all set to the ambient colour.
        var texture = new Cubemap(4, TextureFormat.RGBAHalf, false)
        {
            name = "Paper ambient reflection",
            hideFlags = HideFlags.HideAndDontSave
        };
        var pixels = new Color[16];
        System.Array.Fill(pixels, ambient);
        for (int face = 0; face < 6; face++)
            texture.SetPixels(pixels, (CubemapFace)face);
        // Uploads without mipmaps and drops the CPU copy, since the pixels are never read back.
        texture.Apply(false, true);
        ambientReflection = texture;
        ambientReflectionColor = ambient;
        RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
        // The new cubemap is bound before the previous one is disposed, so a
        // destroyed texture never stays bound.
        RenderSettings.customReflectionTexture = texture;
        Dispose(previous);
    }

    /// <summary>
    /// With ExecuteAlways this also runs in edit mode. A non-active room stays passive, and it
    /// claims the active slot only if that slot is empty.
    /// </summary>
    void OnEnable()
    {
        if (!initialized) return;
        if (active == null) active = this;
        if (active != this) return;
        Subscribe();
        ApplyProfile();
        ScanFires();
    }

    void OnDisable() => Unsubscribe();

    void LateUpdate()
    {
        if (active != this) return;
        // Rescans on real time, every FireScanInterval seconds, so lights spawned later in the
        // room are taken over even when the game is paused or time-scaled.
        if (Time.realtimeSinceStartup >= nextFireScan) ScanFires();
    }

    void Subscribe()
    {
        // Removing before adding keeps exactly one subscription, however often Subscribe is called
        // from Initialize and OnEnable.
        PapercraftLightingProfile.Changed -= OnProfileChanged;
        PapercraftLightingProfile.Changed += OnProfileChanged;
        GameQualityService.Changed -= ApplyKeyLightQuality;
        GameQualityService.Changed += ApplyKeyLightQuality;
    }

    void Unsubscribe()
    {
        PapercraftLightingProfile.Changed -= OnProfileChanged;
        GameQualityService.Changed -= ApplyKeyLightQuality;
    }

    void OnProfileChanged(PapercraftLightingProfile changed)
    {
        // Reacts only to edits of this room's own profile, and only while this room is live.
        if (changed == profile && active == this) ApplyProfile();
    }

    void ScanFires()
    {
        // The next scan time is pushed forward even for a non-active room, so LateUpdate does not
        // retry every frame.
        nextFireScan = Time.realtimeSinceStartup + FireScanInterval;
        if (active != this) return;
        fires.RemoveAll(light => light == null);
        foreach (var candidate in FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            // Directional lights are left alone, and so are lights already disabled, including
            // earlier fires and the rig's own point lights.
            if (candidate.type == LightType.Directional || !candidate.enabled) continue;
            // Without room geometry, any enabled point or spot light in this host's scene counts
            // as inside.
            bool inside = roomGeometry != null
                ? candidate.transform.IsChildOf(roomGeometry)
                : candidate.gameObject.scene == gameObject.scene;
            if (!inside) continue;
            candidate.enabled = false;
            fires.Add(candidate);
        }
        FeedShaderLights();
    }

    void FeedShaderLights()
    {
        if (active != this) return;
        shaderLights.Clear();
        // Fires come first, then the rig's room lights.
        shaderLights.AddRange(fires);
        shaderLights.AddRange(roomLights);
        PaperFireLights.Apply(shaderLights);
    }

    void ApplyKeyLightQuality()
    {
        if (keyLight == null) return;
        var quality = GameQualityService.Profile;
        // The shadow mode and soft-shadow quality come from the game quality profile. This reruns
        // whenever that profile changes.
        keyLight.shadows = quality.KeyLightShadows;
        keyLight.GetUniversalAdditionalLightData().softShadowQuality = quality.KeyLightSoftShadows;
    }

    /// <summary>
    /// Disables each enabled light in the given scene except those under the room geometry. It
    /// returns the list so the caller can re-enable exactly those lights later. With null geometry,
    /// every enabled light in the scene is disabled.
    /// </summary>
    public static List<Light> DisableAuthoredLights(Scene scene, Transform roomGeometry)
    {
        var disabled = new List<Light>();
        foreach (var candidate in FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            if (!candidate.enabled || candidate.gameObject.scene != scene) continue;
            if (roomGeometry != null && candidate.transform.IsChildOf(roomGeometry)) continue;
            candidate.enabled = false;
            disabled.Add(candidate);
        }
        return disabled;
    }

    Light AddLight(string lightName, LightType type)
    {
        var holder = new GameObject(lightName);
        holder.transform.SetParent(transform, false);
        var light = holder.AddComponent<Light>();
        light.type = type;
        // Point lights start disabled; they are drawn through PaperFireLights rather than as Unity
        // lights.
        if (type != LightType.Directional) light.enabled = false;
        return light;
    }

    void AddTabletop(Material material, Transform roomGeometry)
    {
        // The floor starts at 0 and only moves down. It is the lowest CardBacking mesh
        // bounds-minimum found, expressed in the host's local space.
        float floor = 0f;
        if (roomGeometry != null)
            foreach (var filter in roomGeometry.GetComponentsInChildren<MeshFilter>(true))
                if (filter.name == "CardBacking" && filter.sharedMesh != null)
                    floor = Mathf.Min(floor, transform.InverseTransformPoint(
                        filter.transform.TransformPoint(filter.sharedMesh.bounds.min)).y);

        var table = GameObject.CreatePrimitive(PrimitiveType.Cube);
        table.name = "Worn wood tabletop";
        table.transform.SetParent(transform, false);
        // The cube is 0.25 thick, so its top face sits 0.004 below the floor. Example: with floor
        // -0.5, the centre is at -0.629 and the top is at -0.504.
        table.transform.localPosition = new Vector3(7f, floor - 0.125f - 0.004f, 3.5f);
        table.transform.localScale = new Vector3(200f, 0.25f, 200f);
        // The collider is removed and the tabletop casts no shadow, so it is purely visual.
        Dispose(table.GetComponent<Collider>());
        var renderer = table.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
    }

    void OnDestroy()
    {
        Unsubscribe();
        if (active == this)
        {
            active = null;
            PaperFireLights.Clear();
            PaperWallShadows.Clear();
            // Restores in the reverse direction from Initialize. The environment is refreshed
            // after the ambient and reflection are swapped back, so baked ambient lighting
            // matches.
            Shader.SetGlobalFloat(CharacterGlowId, 0f);
            RenderSettings.ambientMode = baselineAmbientMode;
            RenderSettings.ambientLight = baselineAmbient;
            RenderSettings.defaultReflectionMode = baselineReflectionMode;
            RenderSettings.customReflectionTexture = baselineReflection;
            DynamicGI.UpdateEnvironment();
            RenderSettings.sun = baselineSun;
            foreach (var light in authoredLightsSwitchedOff)
                if (light != null) light.enabled = true;
        }
        // The cubemap is destroyed only if it is no longer bound as the custom reflection.
        if (ambientReflection != null && RenderSettings.customReflectionTexture != ambientReflection)
            Dispose(ambientReflection);
        ambientReflection = null;
    }

    /// <summary>
    /// Destroy is deferred and works only in play mode; edit mode under ExecuteAlways needs
    /// DestroyImmediate.
    /// </summary>
    static void Dispose(Object target)
    {
        if (target == null) return;
        if (Application.isPlaying) Destroy(target);
        else DestroyImmediate(target);
    }
}

/// <summary>A hidden duplicate of an already authored triangle mesh, kept only as
/// a renderer's shadow caster. The authored mesh keeps rendering and receiving;
/// the duplicate exists because one card cannot cast two different shadows.</summary>
[DisallowMultipleComponent, RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public sealed class PapercraftShadowProxy : MonoBehaviour
{
    [SerializeField] Mesh shadowMesh;
    [SerializeField] Material shadowMaterial;
    /// <summary>
    /// The mesh the source filter held at Configure time. If the filter's mesh is swapped later,
    /// the proxy shuts itself off.
    /// </summary>
    [SerializeField] Mesh sourceMesh;
    MeshFilter sourceFilter;
    MeshRenderer sourceRenderer;
    GameObject proxyObject;
    MeshFilter proxyFilter;
    MeshRenderer proxyRenderer;
    Material appliedShadowMaterial;
    ShadowCastingMode originalCastingMode;
    /// <summary>
    /// True while this component has turned the source's shadow casting off. The saved original
    /// mode is valid only then.
    /// </summary>
    bool ownsCastingMode;

    public Mesh ShadowMesh => shadowMesh;
    public Material ShadowMaterial => shadowMaterial;
    /// <summary>
    /// Reports the card's casting mode as if no proxy existed. While the proxy owns the renderer,
    /// that is the saved original, not the current Off.
    /// </summary>
    public ShadowCastingMode SourceCastingMode
    {
        get
        {
            CacheSource();
            return ownsCastingMode ? originalCastingMode
                : sourceRenderer != null ? sourceRenderer.shadowCastingMode
                : ShadowCastingMode.Off;
        }
    }

    /// <summary>
    /// Deactivates first, so the source's casting mode is restored before new meshes are recorded.
    /// Activation happens only in play mode.
    /// </summary>
    public void Configure(Mesh mesh, Material material)
    {
        Deactivate();
        CacheSource();
        shadowMesh = mesh;
        shadowMaterial = material;
        sourceMesh = sourceFilter != null ? sourceFilter.sharedMesh : null;
        if (Application.isPlaying && isActiveAndEnabled) Activate();
    }

    void OnEnable()
    {
        if (Application.isPlaying) Activate();
    }

    void Activate()
    {
        CacheSource();
        if (!isActiveAndEnabled || !HasMatchingSource())
        {
            Deactivate();
            return;
        }
        // The original mode is captured only on the first takeover. Re-activating while already
        // owning would otherwise record Off as the original.
        if (!ownsCastingMode)
        {
            var castingMode = sourceRenderer.shadowCastingMode;
            // A card that casts no shadow, or only a shadow, is left untouched.
            if (castingMode != ShadowCastingMode.On
                    && castingMode != ShadowCastingMode.TwoSided)
            {
                Deactivate();
                return;
            }
            originalCastingMode = castingMode;
        }

        if (proxyObject == null)
        {
            proxyObject = new GameObject("Paper shadow");
            proxyObject.transform.SetParent(transform, false);
            proxyFilter = proxyObject.AddComponent<MeshFilter>();
            proxyRenderer = proxyObject.AddComponent<MeshRenderer>();
            appliedShadowMaterial = null;
            // Shadow-only, with no receiving, probes or motion vectors, so the child adds nothing
            // visible besides its shadow.
            proxyRenderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            proxyRenderer.receiveShadows = false;
            proxyRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            proxyRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            proxyRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        }
        proxyFilter.sharedMesh = shadowMesh;
        // Reassigns the material only when it changed since the last assignment.
        if (appliedShadowMaterial != shadowMaterial)
        {
            proxyRenderer.sharedMaterial = shadowMaterial;
            appliedShadowMaterial = shadowMaterial;
        }
        ownsCastingMode = true;
        // The source now only renders and receives; the proxy alone casts.
        sourceRenderer.shadowCastingMode = ShadowCastingMode.Off;
        SyncRendererState();
    }

    void LateUpdate()
    {
        if (!ownsCastingMode) return;
        // If the source mesh was swapped, a mesh or material was cleared, or the proxy renderer
        // was destroyed, the original casting is restored.
        if (!isActiveAndEnabled || !HasMatchingSource() || proxyRenderer == null)
        {
            Deactivate();
            return;
        }
        SyncRendererState();
    }

    void OnDisable() => Deactivate();

    void CacheSource()
    {
        if (sourceFilter == null) sourceFilter = GetComponent<MeshFilter>();
        if (sourceRenderer == null) sourceRenderer = GetComponent<MeshRenderer>();
    }

    bool HasMatchingSource()
        => sourceFilter != null && sourceRenderer != null && sourceMesh != null
           && sourceFilter.sharedMesh == sourceMesh
           && shadowMesh != null && shadowMaterial != null;

    /// <summary>
    /// Mirrors the source's layer, visibility and rendering mask each frame, so the shadow appears
    /// and disappears with the card.
    /// </summary>
    void SyncRendererState()
    {
        proxyObject.layer = gameObject.layer;
        proxyRenderer.enabled = sourceRenderer.enabled;
        proxyRenderer.forceRenderingOff = sourceRenderer.forceRenderingOff;
        proxyRenderer.renderingLayerMask = sourceRenderer.renderingLayerMask;
        proxyRenderer.allowOcclusionWhenDynamic = sourceRenderer.allowOcclusionWhenDynamic;
    }

    void Deactivate()
    {
        // The proxy object is kept and only its renderer is disabled, so a later Activate reuses
        // it.
        if (proxyRenderer != null) proxyRenderer.enabled = false;
        if (ownsCastingMode && sourceRenderer != null)
            sourceRenderer.shadowCastingMode = originalCastingMode;
        ownsCastingMode = false;
    }

    void OnDestroy()
    {
        Deactivate();
        if (proxyObject != null)
        {
            // Deactivated first because Destroy takes effect only at the end of the frame. The
            // proxy stops casting immediately.
            proxyObject.SetActive(false);
            if (Application.isPlaying) Destroy(proxyObject);
            else DestroyImmediate(proxyObject);
        }
        proxyObject = null;
        proxyFilter = null;
        proxyRenderer = null;
        appliedShadowMaterial = null;
    }
}
