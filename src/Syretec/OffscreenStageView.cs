using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.Universal;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>Loads a stage prefab far off in its own slot of the world, with its own camera, and
    /// draws that camera into a RenderTexture that the scene's RawImage shows. The texture is sized
    /// from the RawImage's on-screen rect each frame (capped at the native 4K height) and
    /// cover-cropped to its shape.
    ///
    /// <see cref="TryGetScreenRect"/> maps world bounds through the stage camera and the RawImage
    /// into the screen space the pointer reports.</summary>
    [DisallowMultipleComponent]
    public sealed class OffscreenStageView : MonoBehaviour
    {
        private readonly Vector3[] outputCorners = new Vector3[4];

        public const int NativeHeight = 2160;

        [SerializeField] private AssetReferenceGameObject stage;

        [SerializeField] private RawImage output;

        private AsyncOperationHandle<GameObject> handle;

        private GameObject instance;

        private Camera stageCamera;

        // Every stage view that is currently showing its world.
        private static readonly List<OffscreenStageView> showing = new List<OffscreenStageView>();

        // Offset slots claimed by loaded stages, so two stages never share a place in the world.
        private static readonly HashSet<int> occupiedSlots = new HashSet<int>();

        private int slot = -1;

        public static IReadOnlyList<OffscreenStageView> Showing => showing;

        private RenderTexture target;

        private bool started;

        public GameObject StageInstance => instance;

        public RenderTexture TargetTexture => target;

        public static Vector2Int TargetSize(Vector2 outputPixels, float renderScale)
        {
            // The render always covers the whole output: the rect's height (or the 16:9 height of
            // its width, whichever is larger), scaled by the render scale and capped at the native
            // 4K plate.
            int height = Mathf.Clamp(
                Mathf.RoundToInt(Mathf.Max(outputPixels.y, outputPixels.x * 9f / 16f) * renderScale),
                1, NativeHeight);
            return new Vector2Int(Mathf.RoundToInt(height * 16f / 9f), height);
        }

        public static Rect CoverUv(float outputAspect)
        {
            const float viewAspect = 16f / 9f; // = the port texture's aspect
            // A non-positive aspect, which a zero height produces as 0 or NaN fails both tests,
            // shows the whole texture, as does a match within 0.001.
            if (outputAspect <= 0f || Mathf.Abs(outputAspect - viewAspect) < 0.001f)
                return new Rect(0f, 0f, 1f, 1f);
            // Cover: crop the overhang of the texture on a narrower or a wider output.
            if (outputAspect < viewAspect)
            {
                // For example, a 4:3 output gives width 0.75, so the uvRect is (0.125, 0, 0.75,
                // 1), cropping 12.5% from each side.
                float width = outputAspect / viewAspect;
                return new Rect((1f - width) * 0.5f, 0f, width, 1f);
            }
            // For example, a 21:9 output gives height about 0.762, cropping about 11.9% from the
            // top and bottom.
            float height = viewAspect / outputAspect;
            return new Rect(0f, (1f - height) * 0.5f, 1f, height);
        }

        /// Start arrives once, ever — a view deactivated and reactivated shows again from here.
        private void OnEnable()
        {
            // OnEnable also runs before the first Start; skipping it then keeps the stage from
            // loading twice.
            if (started)
                Show();
        }

        private void Start()
        {
            started = true;
            Show();
        }

        private void Show()
        {
            if (output == null || stage == null || !stage.RuntimeKeyIsValid())
            {
                Debug.LogError(
                    $"[{nameof(OffscreenStageView)}] {name} has no stage or output to show.",
                    this
                );
                return;
            }
            try
            {
                handle = Addressables.LoadAssetAsync<GameObject>(stage);
                // Blocks until the prefab is loaded, so the stage is in place within this frame.
                var prefab = handle.WaitForCompletion();
                if (prefab == null)
                    throw new MissingReferenceException(
                        $"[{nameof(OffscreenStageView)}] Stage {stage.RuntimeKey} did not load."
                    );
                // Claim the first offset slot no loaded stage holds.
                slot = 0;
                // HashSet.Add returns false for a slot already taken, so this claims the lowest
                // free slot; the slot is freed in Release.
                while (!occupiedSlots.Add(slot))
                    slot += 1;
                // Slots sit 128 units apart along x, far from the origin, so the stage cameras do
                // not see one another's stages or the main scene.
                var offset = new Vector3(10000f + slot * 128, 10000f, 0f);
                instance = Instantiate(prefab, offset, Quaternion.identity);
                instance.name = prefab.name;
                // Keeps the stage in the view's scene, so it unloads with that scene and not with
                // whichever scene is active.
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(
                    instance, gameObject.scene
                );
                // Registered before the camera check, so a failed stage is still removed from the
                // shared light in Release.
                WorldLight.Add(instance);
                stageCamera = instance.GetComponentInChildren<Camera>(true);
                if (stageCamera == null)
                    throw new MissingComponentException(
                        $"[{nameof(OffscreenStageView)}] Stage {prefab.name} has no camera."
                    );
                // Frame runs before the camera is enabled, so the first render already goes into
                // the texture.
                Frame();
                stageCamera.enabled = true;
                output.enabled = true;
                showing.Add(this);
            }
            catch (System.Exception exception)
            {
                // Any failure along the way undoes the partial setup: the handle, the slot, the
                // instance and the light.
                Debug.LogException(exception, this);
                Release();
            }
        }

        /// The port's texture is sized to the output rect, so the size follows the rect on every frame.
        private void LateUpdate()
        {
            if (target != null)
                Frame();
        }

        private void Frame()
        {
            var pixels = OutputPixels();
            Vector2Int size = TargetSize(pixels, CurrentRenderScale());
            if (target == null || size.x != target.width || size.y != target.height)
                AttachTarget(size);
            // When the output rect is degenerate, OutputPixels has fallen back to the screen size,
            // so this never divides by zero.
            output.uvRect = CoverUv(pixels.x / pixels.y);
        }

        /// The RawImage's pixel size from the overlay eye that carries it, else the screen's.
        private Vector2 OutputPixels()
        {
            output.rectTransform.GetWorldCorners(outputCorners);
            var eye = CanvasScreen.EyeOf(output.transform);
            var width = RectTransformUtility.WorldToScreenPoint(eye, outputCorners[2])
                        - RectTransformUtility.WorldToScreenPoint(eye, outputCorners[0]);
            // A rect under one pixel, as during layout or while hidden, falls back to the full
            // screen.
            return width.x >= 1f && width.y >= 1f
                ? width
                : new Vector2(Screen.width, Screen.height);
        }

        private void OnDisable()
        {
            Release();
        }

        private void AttachTarget(Vector2Int size)
        {
            // Allocate on size change, never per frame.
            var previous = target;
            target = new RenderTexture(size.x, size.y, 0, RenderTextureFormat.ARGB32)
            {
                name = name + " Stage", antiAliasing = 1, useMipMap = false, autoGenerateMips = false
            };
            target.filterMode = FilterMode.Bilinear;
            target.wrapMode = TextureWrapMode.Clamp;
            target.Create();
            // The camera is pointed at the new texture before the old one is destroyed, so it
            // never renders into a freed texture.
            stageCamera.targetTexture = target;
            output.texture = target;
            if (previous != null)
                DestroyTexture(previous);
        }

        private void Release()
        {
            // Every step tolerates what was never set, so this serves both OnDisable and a Show
            // that failed partway.
            showing.Remove(this);
            if (output != null)
            {
                output.enabled = false;
                output.texture = null;
            }

            if (stageCamera != null)
                stageCamera.targetTexture = null;
            stageCamera = null;
            if (instance != null)
            {
                // Deactivated first, so the stage's lights and renderers stop at once, even if the
                // destroy is deferred.
                instance.SetActive(false);
                // Removed while the instance still exists, so the shared light is rebuilt without
                // it.
                WorldLight.Remove(instance);
                SyretecObjectUtil.DestroySafely(instance);
                instance = null;
            }

            if (target != null)
            {
                DestroyTexture(target);
                target = null;
            }

            // handle.IsValid() guards the case where the load never started.
            if (handle.IsValid())
                Addressables.Release(handle);
            // The handle is cleared so a second Release does not release it twice.
            handle = default;
            if (slot >= 0)
                occupiedSlots.Remove(slot);
            slot = -1;
        }

        /// <summary>Where the player's eye sees <paramref name="worldBounds"/>, in screen pixels.
        /// Maps through the stage camera's normalized viewport and the RawImage's runtime screen
        /// rect and uvRect. Fails while this port is not live.</summary>
        public bool TryGetScreenRect(Bounds worldBounds, out Rect screenRect)
        {
            screenRect = default;
            if (stageCamera == null || output == null)
                return false;
            // Only the min and max corners of the bounds are projected, which assumes the stage
            // camera looks straight on.
            var min = stageCamera.WorldToViewportPoint(worldBounds.min);
            var max = stageCamera.WorldToViewportPoint(worldBounds.max);
            var corners = outputCorners;
            output.rectTransform.GetWorldCorners(corners);
            var eye = CanvasScreen.EyeOf(output.transform);
            var screenMin = RectTransformUtility.WorldToScreenPoint(eye, corners[0]);
            var screenMax = RectTransformUtility.WorldToScreenPoint(eye, corners[2]);
            screenRect = ViewportToScreen(
                Rect.MinMaxRect(min.x, min.y, max.x, max.y),
                Rect.MinMaxRect(screenMin.x, screenMin.y, screenMax.x, screenMax.y),
                output.uvRect);
            return true;
        }

        /// Port normalized viewport units (y up) -> screen pixels (y up), through BOTH transforms the
        /// RawImage applies: its own screen rect AND its uvRect.
        public static Rect ViewportToScreen(Rect viewport, Rect outputScreenRect, Rect uvRect)
        {
            // Undoes the uvRect crop: a point at uv x lands at (x - uv.x) / uv.width across the
            // output. For example, with uvRect x 0.125 and width 0.75, viewport 0.5 maps to the
            // output's centre.
            Vector2 Map(Vector2 point) =>
                new Vector2(
                    outputScreenRect.x + (point.x - uvRect.x) / uvRect.width * outputScreenRect.width,
                    outputScreenRect.y + (point.y - uvRect.y) / uvRect.height * outputScreenRect.height);
            var low = Map(viewport.min);
            var high = Map(viewport.max);
            // The min and max are taken again so that a flipped or negative uvRect still yields a
            // rect with a positive size.
            return Rect.MinMaxRect(
                Mathf.Min(low.x, high.x), Mathf.Min(low.y, high.y),
                Mathf.Max(low.x, high.x), Mathf.Max(low.y, high.y));
        }

        private static void DestroyTexture(RenderTexture texture)
        {
            // Frees the GPU memory at once rather than waiting for the object to be destroyed.
            texture.Release();
            SyretecObjectUtil.DestroySafely(texture);
        }

        /// The render scale of the current pipeline asset, else 1.
        private static float CurrentRenderScale() => UniversalRenderPipeline.asset != null
            ? UniversalRenderPipeline.asset.renderScale
            : 1f;

        /// One shared global 2D light for the loaded stages, rebuilt whenever a stage comes or goes:
        /// it lights every sorting layer that none of the stages' own lights target.
        private static class WorldLight
        {
            private static readonly List<GameObject> stages = new List<GameObject>();

            private static GameObject holder;

            public static void Add(GameObject stage)
            {
                stages.Add(stage);
                Rebuild();
            }

            public static void Remove(GameObject stage)
            {
                stages.Remove(stage);
                Rebuild();
            }

            private static void Rebuild()
            {
                if (holder != null)
                {
                    // The old light is deactivated at once, so it does not add to the new one
                    // during a deferred destroy.
                    holder.SetActive(false);
                    SyretecObjectUtil.DestroySafely(holder);
                    holder = null;
                }
                // Stages destroyed elsewhere compare equal to null in Unity and are dropped here.
                stages.RemoveAll(stage => stage == null);
                if (stages.Count == 0)
                    return;
                // Every layer any light of any stage targets.
                var lightedSources = new System.Collections.Generic.HashSet<int>();
                foreach (var stage in stages)
                    foreach (var source in stage.GetComponentsInChildren<Light2D>(true))
                        if (source.targetSortingLayers != null)
                            lightedSources.UnionWith(source.targetSortingLayers);
                var lighted = new List<int>();
                foreach (var layer in SortingLayer.layers)
                    if (!lightedSources.Contains(layer.id))
                        lighted.Add(layer.id);
                holder = new GameObject("World Light (2D stages)");
                holder.SetActive(false);
                // DontDestroyOnLoad keeps the shared light alive across scene loads while any
                // stage still needs it.
                Object.DontDestroyOnLoad(holder);
                var world = holder.AddComponent<Light2D>();
                world.targetSortingLayers = lighted.ToArray();
                // Built inactive and enabled only once fully set up, so the light never registers
                // with default layers.
                world.lightType = Light2D.LightType.Global;
                world.blendStyleIndex = 0;
                world.color = Color.white;
                world.intensity = 1f;
                holder.SetActive(true);
            }
        }
    }
}
