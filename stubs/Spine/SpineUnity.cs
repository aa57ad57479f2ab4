// Stand-in for spine-unity (namespace Spine.Unity): skeleton components, data assets and helpers. No art is shipped, so skeleton data is blank and meshes are empty.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Spine.Unity
{
    public delegate void UpdateBonesDelegate(ISkeletonAnimation animated);
    public delegate void SkeletonRendererDelegate(SkeletonRenderer skeletonRenderer);
    public delegate void MeshAssignmentDelegateSingle(Mesh mesh, Material graphicMaterial, Texture texture);
    public delegate void MeshAssignmentDelegateMultiple(int meshCount, Mesh[] meshes, Material[] graphicMaterials, Texture[] textures);

    public interface ISkeletonComponent
    {
        SkeletonDataAsset SkeletonDataAsset { get; }
        Skeleton Skeleton { get; }
    }

    public interface IAnimationStateComponent
    {
        AnimationState AnimationState { get; }
    }

    public interface ISkeletonAnimation
    {
        event UpdateBonesDelegate UpdateLocal;
        event UpdateBonesDelegate UpdateWorld;
        event UpdateBonesDelegate UpdateComplete;
        Skeleton Skeleton { get; }
    }

    /// <summary>A skeleton file with its atlases. The file is not shipped, so its data is a blank skeleton named after the asset.</summary>
    public class SkeletonDataAsset : ScriptableObject
    {
        public float scale = 0.01f;
        public float defaultMix;
        public string[] fromAnimation = new string[0];
        public string[] toAnimation = new string[0];
        public float[] duration = new float[0];

        SkeletonData skeletonData;
        AnimationStateData stateData;

        public bool IsLoaded => skeletonData != null;

        public void Clear()
        {
            skeletonData = null;
            stateData = null;
        }

        public SkeletonData GetSkeletonData(bool quiet)
        {
            if (skeletonData == null)
            {
                // This stub makes a blank skeleton named after the asset instead of reading the
                // skeleton file and atlases, so it never returns null. Spine-unity can return null
                // when the file is missing.
                skeletonData = new SkeletonData { Name = name };
                // Only the default mix is set. The per-pair mixes in fromAnimation, toAnimation
                // and duration are never applied here, whereas spine-unity adds them to the state
                // data.
                stateData = new AnimationStateData(skeletonData) { DefaultMix = defaultMix };
            }
            return skeletonData;
        }

        public AnimationStateData GetAnimationStateData()
        {
            GetSkeletonData(true);
            return stateData;
        }

        public void InitializeWithData(SkeletonData sd)
        {
            skeletonData = sd;
            stateData = new AnimationStateData(sd) { DefaultMix = defaultMix };
        }
    }

    public class MeshGeneratorBuffers
    {
        public int vertexCount;
        public Vector3[] vertexBuffer = new Vector3[0];
        public Vector2[] uvBuffer = new Vector2[0];
        public Color32[] colorBuffer = new Color32[0];
    }

    /// <summary>Builds a skeleton's mesh from its attachments (none are shipped, so it stays empty).</summary>
    [Serializable]
    public class MeshGenerator
    {
        [Serializable]
        public struct Settings
        {
            public bool useClipping;
            public float zSpacing;
            public bool pmaVertexColors;
            public bool tintBlack;
            public bool canvasGroupCompatible;
            public bool calculateTangents;
            public bool addNormals;
            public bool immutableTriangles;

            public static Settings Default => new Settings { pmaVertexColors = true, useClipping = true };
        }

        public Settings settings = Settings.Default;
        readonly MeshGeneratorBuffers buffers = new MeshGeneratorBuffers();

        public MeshGeneratorBuffers Buffers => buffers;
        public int VertexCount => buffers.vertexCount;

        public void Begin() { buffers.vertexCount = 0; }
    }

    /// <summary>Shared skeleton/animation-state keeping for the skeleton components.</summary>
    internal sealed class SkeletonCore
    {
        public Skeleton skeleton;
        public AnimationState state;

        public bool Initialize(SkeletonDataAsset asset, string initialSkinName, bool overwrite)
        {
            if (skeleton != null && !overwrite) return true;
            if (asset == null) { skeleton = null; state = null; return false; }
            var data = asset.GetSkeletonData(false);
            if (data == null) return false;
            skeleton = new Skeleton(data) { ScaleX = 1f, ScaleY = 1f };
            if (!string.IsNullOrEmpty(initialSkinName) && initialSkinName != "default")
            {
                var skin = data.FindSkin(initialSkinName);
                if (skin != null) skeleton.SetSkin(skin);
            }
            skeleton.SetSlotsToSetupPose();
            state = new AnimationState(asset.GetAnimationStateData());
            return true;
        }

        public void StartAnimation(string animationName, bool loop)
        {
            if (state == null || string.IsNullOrEmpty(animationName)) return;
            var a = skeleton.Data.FindAnimation(animationName);
            if (a != null) state.SetAnimation(0, a, loop);
        }
    }

    /// <summary>Draws a skeleton with a mesh renderer.</summary>
    public class SkeletonRenderer : MonoBehaviour, ISkeletonComponent
    {
        public SkeletonDataAsset skeletonDataAsset;
        public string initialSkinName;
        public bool initialFlipX, initialFlipY;
        public float zSpacing;
        public bool pmaVertexColors = true;
        public bool tintBlack;
        public bool addNormals;
        [NonSerialized] public bool valid;
        [NonSerialized] public Skeleton skeleton;

        // Runtime state belongs to the component that made it; a copy made by Instantiate starts afresh
        // (the engine copies only serialized data).
        [NonSerialized] int runtimeOwnerId;
        internal SkeletonCore core = new SkeletonCore();
        MeshGenerator meshGenerator = new MeshGenerator();
        SkeletonRendererDelegate onRebuild, onMeshAndMaterialsUpdated;

        public event SkeletonRendererDelegate OnRebuild { add { OwnRuntime(); onRebuild += value; } remove { onRebuild -= value; } }
        public event SkeletonRendererDelegate OnMeshAndMaterialsUpdated { add { OwnRuntime(); onMeshAndMaterialsUpdated += value; } remove { onMeshAndMaterialsUpdated -= value; } }

        public SkeletonDataAsset SkeletonDataAsset => skeletonDataAsset;
        public Skeleton Skeleton { get { Initialize(false); return skeleton; } set { OwnRuntime(); skeleton = value; } }
        public bool IsValid => skeleton != null;
        public MeshGenerator MeshGenerator { get { OwnRuntime(); return meshGenerator; } }

        internal void OwnRuntime()
        {
            int id = GetInstanceID();
            if (runtimeOwnerId == id) return;
            bool copied = runtimeOwnerId != 0;
            runtimeOwnerId = id;
            if (!copied) return;
            core = new SkeletonCore();
            meshGenerator = new MeshGenerator { settings = meshGenerator.settings };
            onRebuild = null;
            onMeshAndMaterialsUpdated = null;
            skeleton = null;
            valid = false;
            ResetCopiedRuntime();
        }

        internal virtual void ResetCopiedRuntime() { }

        public virtual void Awake() => Initialize(false);

        public virtual void ClearState()
        {
            OwnRuntime();
            core.skeleton = null;
            core.state = null;
            skeleton = null;
            valid = false;
        }

        /// <summary>Builds the skeleton from the data asset (again when <paramref name="overwrite"/>).</summary>
        public virtual void Initialize(bool overwrite, bool quiet = false)
        {
            OwnRuntime();
            if (valid && !overwrite) return;
            if (!core.Initialize(skeletonDataAsset, initialSkinName, true)) { ClearState(); return; }
            skeleton = core.skeleton;
            skeleton.ScaleX = initialFlipX ? -1f : 1f;
            skeleton.ScaleY = initialFlipY ? -1f : 1f;
            valid = true;
            AfterInitialize();
            onRebuild?.Invoke(this);
        }

        internal virtual void AfterInitialize() { }

        public virtual void LateUpdate()
        {
            OwnRuntime();
            if (!valid) return;
            // Only the event is raised; no mesh is built or given to a mesh renderer. Spine-unity
            // rebuilds the mesh here each frame.
            onMeshAndMaterialsUpdated?.Invoke(this);
        }
    }

    /// <summary>A skeleton renderer that plays an animation state each frame.</summary>
    public class SkeletonAnimation : SkeletonRenderer, ISkeletonAnimation, IAnimationStateComponent
    {
        [NonSerialized] public AnimationState state;
        [SerializeField] protected string _animationName;
        public bool loop;
        public float timeScale = 1f;
        public bool unscaledTime;

        UpdateBonesDelegate updateLocal, updateWorld, updateComplete;
        public event UpdateBonesDelegate UpdateLocal { add { OwnRuntime(); updateLocal += value; } remove { updateLocal -= value; } }
        public event UpdateBonesDelegate UpdateWorld { add { OwnRuntime(); updateWorld += value; } remove { updateWorld -= value; } }
        public event UpdateBonesDelegate UpdateComplete { add { OwnRuntime(); updateComplete += value; } remove { updateComplete -= value; } }

        public AnimationState AnimationState { get { Initialize(false); return state; } }

        public string AnimationName
        {
            get
            {
                if (!valid) return _animationName;
                var entry = state.GetCurrent(0);
                return entry == null ? null : entry.Animation.Name;
            }
            set
            {
                _animationName = value;
                if (!valid) return;
                if (string.IsNullOrEmpty(value)) state.ClearTrack(0);
                else state.SetAnimation(0, value, loop);
            }
        }

        internal override void ResetCopiedRuntime()
        {
            state = null;
            updateLocal = updateWorld = updateComplete = null;
        }

        internal override void AfterInitialize()
        {
            state = core.state;
            core.StartAnimation(_animationName, loop);
        }

        public override void ClearState()
        {
            base.ClearState();
            state = null;
        }

        public virtual void Update()
        {
            OwnRuntime();
            if (!valid) return;
            Update(unscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
        }

        /// <summary>Advances the animation state by <paramref name="deltaTime"/> and poses the skeleton.</summary>
        public virtual void Update(float deltaTime)
        {
            OwnRuntime();
            if (!valid || state == null) return;
            deltaTime *= timeScale;
            skeleton.Update(deltaTime);
            state.Update(deltaTime);
            state.Apply(skeleton);
            updateLocal?.Invoke(this);
            skeleton.UpdateWorldTransform(Skeleton.Physics.Update);
            updateWorld?.Invoke(this);
            updateComplete?.Invoke(this);
        }
    }

    /// <summary>A skeleton drawn as a UI graphic, playing its animation state each frame.</summary>
    public class SkeletonGraphic : MaskableGraphic, ISkeletonComponent, IAnimationStateComponent, ISkeletonAnimation
    {
        public SkeletonDataAsset skeletonDataAsset;
        public string initialSkinName;
        public bool initialFlipX, initialFlipY;
        public string startingAnimation;
        public bool startingLoop;
        public float timeScale = 1f;
        public bool freeze;
        public bool unscaledTime;
        public bool allowMultipleCanvasRenderers;
        public bool updateSeparatorPartLocation = true;
        public List<Slot> separatorSlots = new List<Slot>();
        public List<string> separatorSlotNames = new List<string>();
        public Vector2 meshOffset;

        // Runtime state belongs to the component that made it; a copy made by Instantiate starts afresh
        // (the engine copies only serialized data).
        [NonSerialized] int runtimeOwnerId;
        [NonSerialized] Skeleton skeleton;
        [NonSerialized] AnimationState state;
        SkeletonCore core = new SkeletonCore();
        MeshGenerator meshGenerator = new MeshGenerator();
        List<CanvasRenderer> canvasRendererList = new List<CanvasRenderer>();
        ExposedList<Mesh> meshesMultiple = new ExposedList<Mesh>();
        List<Transform> separatorParts = new List<Transform>();
        Mesh lastMesh;

        UpdateBonesDelegate updateLocal, updateWorld, updateComplete;
        SkeletonRendererDelegate onRebuild, onMeshAndMaterialsUpdated;
        MeshAssignmentDelegateSingle assignSingle;
        MeshAssignmentDelegateMultiple assignMultiple;

        public event UpdateBonesDelegate UpdateLocal { add { OwnRuntime(); updateLocal += value; } remove { updateLocal -= value; } }
        public event UpdateBonesDelegate UpdateWorld { add { OwnRuntime(); updateWorld += value; } remove { updateWorld -= value; } }
        public event UpdateBonesDelegate UpdateComplete { add { OwnRuntime(); updateComplete += value; } remove { updateComplete -= value; } }

        public delegate void SkeletonRendererDelegate(SkeletonGraphic skeletonGraphic);
        public event SkeletonRendererDelegate OnRebuild { add { OwnRuntime(); onRebuild += value; } remove { onRebuild -= value; } }
        public event SkeletonRendererDelegate OnMeshAndMaterialsUpdated { add { OwnRuntime(); onMeshAndMaterialsUpdated += value; } remove { onMeshAndMaterialsUpdated -= value; } }
        public event MeshAssignmentDelegateSingle AssignMeshOverrideSingleRenderer { add { OwnRuntime(); assignSingle += value; } remove { assignSingle -= value; } }
        public event MeshAssignmentDelegateMultiple AssignMeshOverrideMultipleRenderers { add { OwnRuntime(); assignMultiple += value; } remove { assignMultiple -= value; } }

        public SkeletonDataAsset SkeletonDataAsset => skeletonDataAsset;
        public Skeleton Skeleton { get { Initialize(false); return skeleton; } set { OwnRuntime(); skeleton = value; } }
        public SkeletonData SkeletonData { get { Initialize(false); return skeleton == null ? null : skeleton.Data; } }
        public AnimationState AnimationState { get { Initialize(false); return state; } }
        public bool IsValid { get { OwnRuntime(); return skeleton != null; } }
        public MeshGenerator MeshGenerator { get { OwnRuntime(); return meshGenerator; } }
        public List<CanvasRenderer> canvasRenderers { get { OwnRuntime(); return canvasRendererList; } }
        public ExposedList<Mesh> MeshesMultipleCanvasRenderers { get { OwnRuntime(); return meshesMultiple; } }
        public List<Transform> SeparatorParts { get { OwnRuntime(); return separatorParts; } }
        public bool UnscaledTime { get => unscaledTime; set => unscaledTime = value; }

        /// <summary>Skeleton units to canvas units (the canvas's reference pixels per unit).</summary>
        public float MeshScale => canvas == null ? 100f : canvas.referencePixelsPerUnit;
        public Vector2 MeshOffset => meshOffset;

        void OwnRuntime()
        {
            int id = GetInstanceID();
            if (runtimeOwnerId == id) return;
            bool copied = runtimeOwnerId != 0;
            runtimeOwnerId = id;
            if (!copied) return;
            skeleton = null;
            state = null;
            core = new SkeletonCore();
            meshGenerator = new MeshGenerator { settings = meshGenerator.settings };
            canvasRendererList = new List<CanvasRenderer>();
            meshesMultiple = new ExposedList<Mesh>();
            separatorParts = new List<Transform>();
            lastMesh = null;
            updateLocal = updateWorld = updateComplete = null;
            onRebuild = onMeshAndMaterialsUpdated = null;
            assignSingle = null;
            assignMultiple = null;
        }

        public Mesh GetLastMesh()
        {
            OwnRuntime();
            if (lastMesh == null) lastMesh = new Mesh();
            return lastMesh;
        }

        protected override void Awake()
        {
            base.Awake();
            OwnRuntime();
            if (skeleton == null) Initialize(false);
        }

        /// <summary>Builds the skeleton and animation state from the data asset (again when <paramref name="overwrite"/>).</summary>
        public void Initialize(bool overwrite)
        {
            OwnRuntime();
            if (skeleton != null && !overwrite) return;
            if (!core.Initialize(skeletonDataAsset, initialSkinName, true))
            {
                skeleton = null;
                state = null;
                return;
            }
            skeleton = core.skeleton;
            skeleton.ScaleX = initialFlipX ? -1f : 1f;
            skeleton.ScaleY = initialFlipY ? -1f : 1f;
            state = core.state;
            core.StartAnimation(startingAnimation, startingLoop);
            onRebuild?.Invoke(this);
        }

        public virtual void Update()
        {
            if (freeze) return;
            Update(unscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
        }

        /// <summary>Advances the animation state by <paramref name="deltaTime"/> and poses the skeleton.</summary>
        public virtual void Update(float deltaTime)
        {
            if (!IsValid) return;
            deltaTime *= timeScale;
            skeleton.Update(deltaTime);
            state.Update(deltaTime);
            state.Apply(skeleton);
            updateLocal?.Invoke(this);
            skeleton.UpdateWorldTransform(Skeleton.Physics.Update);
            updateWorld?.Invoke(this);
            updateComplete?.Invoke(this);
        }

        public virtual void LateUpdate()
        {
            if (freeze || !IsValid) return;
            UpdateMesh();
        }

        /// <summary>Rebuilds the (empty) mesh and reports it.</summary>
        public void UpdateMesh()
        {
            if (!IsValid) return;
            // The generator is reset but nothing is added, so the mesh passed on stays empty.
            // Spine-unity fills it from the skeleton's attachments.
            meshGenerator.Begin();
            var mesh = GetLastMesh();
            if (allowMultipleCanvasRenderers && assignMultiple != null)
                assignMultiple(1, new[] { mesh }, new[] { material }, new[] { mainTexture });
            else
                assignSingle?.Invoke(mesh, material, mainTexture);
            onMeshAndMaterialsUpdated?.Invoke(this);
        }
    }

    /// <summary>Keeps its transform on a bone of a SkeletonGraphic.</summary>
    public class BoneFollowerGraphic : MonoBehaviour
    {
        public SkeletonGraphic skeletonGraphic;
        public string boneName;
        public bool followBoneRotation = true;
        public bool followSkeletonFlip = true;
        public bool followLocalScale;
        public bool followXYPosition = true;
        public bool followZPosition = true;
        [NonSerialized] public Bone bone;

        public SkeletonGraphic SkeletonGraphic { get => skeletonGraphic; set { skeletonGraphic = value; bone = null; } }
        public bool valid => skeletonGraphic != null && skeletonGraphic.IsValid;

        public bool SetBone(string name)
        {
            bone = null;
            if (skeletonGraphic == null || skeletonGraphic.Skeleton == null || string.IsNullOrEmpty(name)) return false;
            bone = skeletonGraphic.Skeleton.FindBone(name);
            if (bone == null) return false;
            boneName = name;
            return true;
        }

        public void Awake() => bone = null;

        public void Initialize()
        {
            bone = null;
            if (!string.IsNullOrEmpty(boneName)) SetBone(boneName);
        }

        public void LateUpdate()
        {
            if (!valid) return;
            // A bone of another skeleton (this follower was copied, or the graphic rebuilt) is looked up again.
            if (bone != null && bone.Skeleton != skeletonGraphic.Skeleton) bone = null;
            if (bone == null) { if (string.IsNullOrEmpty(boneName) || !SetBone(boneName)) return; }
            // Only position is followed here; followBoneRotation, followSkeletonFlip and
            // followLocalScale are ignored in this stub. Spine-unity applies bone rotation, flip
            // and scale as well.
            if (!followXYPosition) return;
            float scale = skeletonGraphic.MeshScale;
            Vector2 offset = skeletonGraphic.MeshOffset;
            Vector3 local = new Vector3(bone.WorldX * scale + offset.x, bone.WorldY * scale + offset.y, 0f);
            Vector3 world = skeletonGraphic.transform.TransformPoint(local);
            if (!followZPosition) world.z = transform.position.z;
            transform.position = world;
        }
    }

    // ---------------- attributes ----------------

    public abstract class SpineAttributeBase : PropertyAttribute
    {
        public string dataField = "";
        public string startsWith = "";
        public bool includeNone = true;
        public bool fallbackToTextField;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SpineAnimation : SpineAttributeBase
    {
        public SpineAnimation(string startsWith = "", string dataField = "", bool includeNone = true, bool fallbackToTextField = false)
        {
            this.startsWith = startsWith;
            this.dataField = dataField;
            this.includeNone = includeNone;
            this.fallbackToTextField = fallbackToTextField;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SpineSkin : SpineAttributeBase
    {
        public bool defaultAsEmptyString;
        public SpineSkin(string startsWith = "", string dataField = "", bool includeNone = true, bool fallbackToTextField = false, bool defaultAsEmptyString = false)
        {
            this.startsWith = startsWith;
            this.dataField = dataField;
            this.includeNone = includeNone;
            this.fallbackToTextField = fallbackToTextField;
            this.defaultAsEmptyString = defaultAsEmptyString;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SpineSlot : SpineAttributeBase
    {
        public bool containsBoundingBoxes;
        public SpineSlot(string startsWith = "", string dataField = "", bool containsBoundingBoxes = false, bool includeNone = true, bool fallbackToTextField = false)
        {
            this.startsWith = startsWith;
            this.dataField = dataField;
            this.containsBoundingBoxes = containsBoundingBoxes;
            this.includeNone = includeNone;
            this.fallbackToTextField = fallbackToTextField;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SpineBone : SpineAttributeBase
    {
        public SpineBone(string startsWith = "", string dataField = "", bool includeNone = true, bool fallbackToTextField = false)
        {
            this.startsWith = startsWith;
            this.dataField = dataField;
            this.includeNone = includeNone;
            this.fallbackToTextField = fallbackToTextField;
        }
    }

    // ---------------- extensions ----------------

    public static class SkeletonExtensions
    {
        public static Color GetColor(this Skeleton s) => new Color(s.R, s.G, s.B, s.A);
        public static void SetColor(this Skeleton skeleton, Color color) { skeleton.R = color.r; skeleton.G = color.g; skeleton.B = color.b; skeleton.A = color.a; }
        public static Color GetColor(this Slot s) => new Color(s.R, s.G, s.B, s.A);
        public static void SetColor(this Slot slot, Color color) { slot.R = color.r; slot.G = color.g; slot.B = color.b; slot.A = color.a; }
        public static Color GetColorTintBlack(this Slot s) => new Color(s.R2, s.G2, s.B2, 1f);
        public static void SetColorTintBlack(this Slot slot, Color color) { slot.R2 = color.r; slot.G2 = color.g; slot.B2 = color.b; }
        public static Color GetColor(this RegionAttachment a) => new Color(a.R, a.G, a.B, a.A);
        public static void SetColor(this RegionAttachment a, Color color) { a.R = color.r; a.G = color.g; a.B = color.b; a.A = color.a; }
        public static Color GetColor(this MeshAttachment a) => new Color(a.R, a.G, a.B, a.A);
        public static void SetColor(this MeshAttachment a, Color color) { a.R = color.r; a.G = color.g; a.B = color.b; a.A = color.a; }

        public static Vector2 GetLocalPosition(this Bone bone) => new Vector2(bone.X, bone.Y);
        public static void SetLocalPosition(this Bone bone, Vector2 position) { bone.X = position.x; bone.Y = position.y; }
        public static Vector2 GetSkeletonSpacePosition(this Bone bone) => new Vector2(bone.WorldX, bone.WorldY);

        /// <summary>The bone's position in world space, through the skeleton's transform.</summary>
        public static Vector3 GetWorldPosition(this Bone bone, Transform spineGameObjectTransform)
            => spineGameObjectTransform.TransformPoint(new Vector3(bone.WorldX, bone.WorldY, 0f));

        public static Vector3 GetWorldPosition(this Bone bone, Transform spineGameObjectTransform, float positionScale)
            => spineGameObjectTransform.TransformPoint(new Vector3(bone.WorldX * positionScale, bone.WorldY * positionScale, 0f));

        public static Vector3 GetWorldPosition(this Bone bone, Transform spineGameObjectTransform, float positionScale, Vector2 positionOffset)
            => spineGameObjectTransform.TransformPoint(new Vector3(bone.WorldX * positionScale + positionOffset.x, bone.WorldY * positionScale + positionOffset.y, 0f));
    }
}

namespace Spine.Unity.AttachmentTools
{
    public static class AttachmentCloneExtensions
    {
        /// <summary>A copy of the attachment drawing from <paramref name="atlasRegion"/> instead.</summary>
        public static Attachment GetRemappedClone(this Attachment o, AtlasRegion atlasRegion, bool cloneMeshAsLinked = true,
            bool useOriginalRegionSize = false, float scale = 0.01f)
        {
            switch (o)
            {
                case RegionAttachment region:
                {
                    var copy = (RegionAttachment)region.Copy();
                    copy.Region = atlasRegion;
                    if (!useOriginalRegionSize && atlasRegion != null)
                    {
                        copy.Width = atlasRegion.width * scale;
                        copy.Height = atlasRegion.height * scale;
                    }
                    copy.UpdateRegion();
                    return copy;
                }
                case MeshAttachment mesh:
                {
                    var copy = cloneMeshAsLinked ? mesh.NewLinkedMesh() : (MeshAttachment)mesh.Copy();
                    copy.Region = atlasRegion;
                    copy.UpdateRegion();
                    return copy;
                }
                default:
                    return o?.Copy();
            }
        }
    }

    public static class AtlasUtilities
    {
        /// <summary>A region covering the whole texture, on a page using <paramref name="materialPropertySource"/>.</summary>
        public static AtlasRegion ToAtlasRegion(this Texture2D t, Material materialPropertySource, float scale = 0.01f)
        {
            if (t == null) throw new ArgumentNullException(nameof(t));
            var page = new AtlasPage { name = t.name, width = t.width, height = t.height, rendererObject = materialPropertySource };
            return new AtlasRegion
            {
                page = page,
                name = t.name,
                width = t.width,
                height = t.height,
                originalWidth = t.width,
                originalHeight = t.height,
                packedWidth = t.width,
                packedHeight = t.height,
                u = 0f, v = 1f, u2 = 1f, v2 = 0f,
                rendererObject = page,
            };
        }
    }
}
