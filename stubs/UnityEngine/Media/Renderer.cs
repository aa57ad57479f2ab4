// Stand-in for the Unity engine: renderers and mesh filters; they keep the materials, property blocks and settings given them and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    public partial class Renderer : Component
    {
        private Material[] sharedMaterialsData = new Material[0];
        private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        private bool instanced;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public uint renderingLayerMask { get; set; } = 1;
        public int rendererPriority { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public bool isVisible => enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy;
        public Transform probeAnchor { get; set; }
        public int lightmapIndex { get; set; } = -1;

        public Material sharedMaterial
        {
            get => sharedMaterialsData.Length > 0 ? sharedMaterialsData[0] : null;
            set
            {
                if (sharedMaterialsData.Length == 0) sharedMaterialsData = new Material[1];
                sharedMaterialsData[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])sharedMaterialsData.Clone();
            set => sharedMaterialsData = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>The renderer's own copy of its first material (made on first use, as in the engine).</summary>
        public Material material
        {
            get
            {
                MakeInstances();
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                instanced = true;
            }
        }

        public Material[] materials
        {
            get
            {
                MakeInstances();
                return sharedMaterials;
            }
            set
            {
                sharedMaterials = value;
                instanced = true;
            }
        }

        private void MakeInstances()
        {
            if (instanced) return;
            instanced = true;
            for (int i = 0; i < sharedMaterialsData.Length; i++)
            {
                Material m = sharedMaterialsData[i];
                if (m == null) continue;
                sharedMaterialsData[i] = new Material(m) { name = m.name + " (Instance)" };
            }
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(sharedMaterialsData);
        }

        public void GetMaterials(List<Material> m)
        {
            MakeInstances();
            GetSharedMaterials(m);
        }

        public bool HasPropertyBlock() => blocks.Count > 0;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            blocks[materialIndex] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);

        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            if (blocks.TryGetValue(materialIndex, out var block)) dest.CopyFrom(block);
            else dest.Clear();
        }

        /// <summary>Local-space bounds of what this renderer shows.</summary>
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds localBounds { get => LocalBounds(); set { } }

        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                Transform t = transform;
                if (t == null) return local;
                Vector3 c = local.center, e = local.extents;
                var world = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    world.Encapsulate(t.TransformPoint(c + corner));
                }
                return world;
            }
        }
    }

    public partial class MeshFilter : Component
    {
        private Mesh meshInstance;

        public Mesh sharedMesh { get; set; }

        public Mesh mesh
        {
            get
            {
                if (meshInstance == null || meshInstance != sharedMesh)
                {
                    Mesh source = sharedMesh;
                    meshInstance = source != null ? Object.Instantiate(source) : new Mesh();
                    meshInstance.name = (source != null ? source.name : "") + " Instance";
                    sharedMesh = meshInstance;
                }
                return meshInstance;
            }
            set
            {
                meshInstance = value;
                sharedMesh = value;
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }

        internal override Bounds LocalBounds()
        {
            MeshFilter filter = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : base.LocalBounds();
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Bounds? customBounds;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public bool updateWhenOffscreen { get; set; }

        public new Bounds localBounds
        {
            get => LocalBounds();
            set => customBounds = value;
        }

        internal override Bounds LocalBounds() => customBounds ?? (sharedMesh != null ? sharedMesh.bounds : base.LocalBounds());

        private readonly Dictionary<int, float> blendShapes = new Dictionary<int, float>();
        public void SetBlendShapeWeight(int index, float value) => blendShapes[index] = value;
        public float GetBlendShapeWeight(int index) => blendShapes.TryGetValue(index, out float v) ? v : 0f;
    }

    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }
    public enum SpriteMaskInteraction { None = 0, VisibleInsideMask = 1, VisibleOutsideMask = 2 }

    public partial class SpriteRenderer : Renderer
    {
        private Vector2? sizeValue;

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }

        /// <summary>The drawn size: the sprite's own size in simple mode, the set size when sliced or tiled.</summary>
        public Vector2 size
        {
            get
            {
                if (drawMode != SpriteDrawMode.Simple && sizeValue.HasValue) return sizeValue.Value;
                return sprite != null ? (Vector2)sprite.bounds.size : Vector2.zero;
            }
            set => sizeValue = value;
        }

        internal override Bounds LocalBounds()
        {
            if (sprite == null) return base.LocalBounds();
            Bounds b = sprite.bounds;
            if (drawMode != SpriteDrawMode.Simple && sizeValue.HasValue)
                b = new Bounds(b.center, new Vector3(sizeValue.Value.x, sizeValue.Value.y, b.size.z));
            return b;
        }
    }
}
