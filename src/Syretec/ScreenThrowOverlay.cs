using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Syretec
{
    /// <summary>
    /// A thrown item's journey onto the glass: the screen stage of the <see cref="ThrownItemPresenter"/>.
    ///
    /// The layer holds a rig that never moves from where it starts and a camera that looks down the world Z axis at it. A
    /// flying item is parented to the rig and posed along its arc each frame. The camera renders into a texture that a
    /// full-screen image on the overlay canvas shows, and when an item lands its splat is laid on that canvas.
    ///
    /// Everything is set up in code, and the camera and its texture live only while an item is in the air.
    /// </summary>
    public sealed class ScreenThrowOverlay : MonoBehaviour
    {
        /// <summary>The overlay canvas's sorting order, high so it draws over the rest of the UI.</summary>
        public const int CanvasSortingOrder = 900;

        /// <summary>The canvas's reference height, which it matches whatever the window is.</summary>
        private const float CanvasHeight = 1080f;

        /// <summary>The ceiling on the render texture's height.</summary>
        public const int MaxTargetHeight = 1080;

        /// <summary>How fast the item turns about its launch spin while it flies.</summary>
        private const float TwistDegreesPerSecond = 220f;

        /// <summary>The rig stands far out of the world, so the camera sees nothing but the item.</summary>
        private static readonly Vector3 RigPosition = new Vector3(0f, -5000f, 0f);

        /// <summary>
        /// Items still being posed along their arcs; an entry leaves once its path's duration is up
        /// or its item is destroyed.
        /// </summary>
        internal int FlightsInAir => flights.Count;

        internal int SplatsShowing => splats.Count;

        /// <summary>
        /// Null only after the overlay itself is destroyed; it exists from Create on, enabled or
        /// not.
        /// </summary>
        internal Camera OverlayCamera => overlayCamera;

        /// <summary>
        /// Null until the first throw, then kept between throws and rebuilt only when the window's
        /// size calls for a different texture.
        /// </summary>
        internal RenderTexture FlightTexture => target;

        private Transform rig;
        private Camera overlayCamera;
        private RawImage view;
        private RectTransform canvasRect;
        private RectTransform splatLayer;
        private RenderTexture target;

        private readonly List<Flight> flights = new List<Flight>();
        private readonly List<Splat> splats = new List<Splat>();

        internal Canvas Canvas { get; private set; }

        /// <summary>
        /// Builds the overlay on a new root object.
        /// </summary>
        public static ScreenThrowOverlay Create()
        {
            // The name matters only for the hierarchy; nothing looks the overlay up by it.
            var gameObject = new GameObject("Thrown Item Overlay");
            var overlay = gameObject.AddComponent<ScreenThrowOverlay>();
            overlay.Build();
            return overlay;
        }

        /// <summary>
        /// Sends an instance of <paramref name="prefab"/> flying onto the glass along the arc <paramref name="toss"/>
        /// describes. Returns false when the prefab is missing or cannot be thrown.
        /// </summary>
        public bool Throw(GameObject prefab, ThrowParams toss)
        {
            if (prefab == null || prefab.GetComponent<Thrown>() == null)
            {
                return false;
            }

            // Parented to the rig, so the path's local positions are measured from the rig and the
            // camera at its origin sees them.
            GameObject instance = Object.Instantiate(prefab, rig);
            instance.name = prefab.name;
            // The path is sized from the item's rendered bounds at this scale, so any scale the
            // prefab carries is reset first.
            instance.transform.localScale = Vector3.one;

            Thrown thrown = instance.GetComponent<Thrown>();
            // Posed by hand from here on: with physics or collisions left on it could fall or hit
            // something before it lands.
            thrown.MakeKinematic();

            var flight = new Flight
            {
                Item = thrown,
                Path = ScreenThrowFlight.For(toss, ItemSize(instance), Aspect),
                StartedAt = Time.unscaledTime,
                Twist = UnityEngine.Random.Range(0f, 360f)
            };
            flights.Add(flight);

            // Posed before the first frame renders, so the item never shows at the rig's origin.
            Pose(flight, 0f);
            SetCameraLive(true);
            return true;
        }

        /// <summary>The width over the height the player looks at, which the item's fit is judged against.</summary>
        private float Aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f;

        private void Build()
        {
            rig = new GameObject("Rig").transform;
            rig.SetParent(transform, false);
            // Set after parenting, so the rig sits at RigPosition in world space whatever the
            // root's own position is.
            rig.position = RigPosition;
            rig.rotation = Quaternion.identity;

            CreateCamera();
            CreateCanvas();
        }

        private void CreateCamera()
        {
            var gameObject = new GameObject("Camera");
            gameObject.transform.SetParent(rig, false);

            overlayCamera = gameObject.AddComponent<Camera>();
            overlayCamera.clearFlags = CameraClearFlags.SolidColor;
            overlayCamera.backgroundColor = Color.clear;
            overlayCamera.fieldOfView = 50f;
            overlayCamera.nearClipPlane = 0.01f;
            // With a far plane of 3 units only what sits within 3 units in front of the rig can
            // ever show.
            overlayCamera.farClipPlane = 3f;
            // Everything but the UI layer; the world is too far away to be seen.
            overlayCamera.cullingMask = ~(1 << LayerMask.NameToLayer("UI"));
            overlayCamera.allowHDR = false;
            overlayCamera.allowMSAA = false;
            // Only while an item is in the air.
            overlayCamera.enabled = false;

            // The URP per-camera data; shadows, post-processing and extra colour or depth copies
            // are all turned off so the pass draws the item and nothing more.
            UniversalAdditionalCameraData data = overlayCamera.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = false;
            data.renderShadows = false;
            data.antialiasing = AntialiasingMode.None;
            data.requiresColorOption = CameraOverrideOption.Off;
            data.requiresDepthOption = CameraOverrideOption.Off;
        }

        private void CreateCanvas()
        {
            var gameObject = new GameObject("Canvas", typeof(RectTransform))
            {
                layer = LayerMask.NameToLayer("UI")
            };
            gameObject.transform.SetParent(transform, false);

            Canvas = gameObject.AddComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            Canvas.sortingOrder = CanvasSortingOrder;

            // A height of 1080 whatever the window is, so the glass behaves the same for every window shape.
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, CanvasHeight);
            // A match of 1 follows height only: the canvas is always 1080 units tall, and its
            // width is 1080 times the window's aspect.
            scaler.matchWidthOrHeight = 1f;

            canvasRect = (RectTransform)gameObject.transform;

            view = NewUi<RawImage>("Flights", canvasRect);
            Stretch(view.rectTransform);
            // Only while an item is in the air, like the camera.
            view.enabled = false;

            // Created after Flights, so splats draw over the flying items.
            splatLayer = NewUi<RectTransform>("Splats", canvasRect);
            Stretch(splatLayer);
        }

        private void Update()
        {
            float now = Time.unscaledTime;
            SimulateFlights(now);
            SimulateSplats(now);

            // The camera and its texture cost a pass while an item is in the air; drop them the moment the air is empty.
            if (flights.Count == 0 && overlayCamera.enabled)
            {
                SetCameraLive(false);
            }
        }

        private void SimulateFlights(float now)
        {
            // Walked backwards so RemoveAt leaves the unvisited entries where they are.
            for (int i = flights.Count - 1; i >= 0; i--)
            {
                Flight flight = flights[i];
                // An item destroyed elsewhere is dropped quietly, without a splat.
                if (flight.Item == null)
                {
                    flights.RemoveAt(i);
                    continue;
                }

                float elapsed = now - flight.StartedAt;
                if (elapsed < flight.Path.Duration)
                {
                    Pose(flight, elapsed);
                    continue;
                }

                // Splatted at the path's target point rather than the item's last pose, so the
                // splat is always where the path said it would land.
                SplatOnGlass(flight.Item, flight.Path.TargetViewport, now);
                Destroy(flight.Item.gameObject);
                flights.RemoveAt(i);
            }
        }

        private void SimulateSplats(float now)
        {
            for (int i = splats.Count - 1; i >= 0; i--)
            {
                Splat splat = splats[i];
                float elapsed = now - splat.StartedAt;
                // A splat lasts ScreenHoldSeconds + FadeSeconds, 1.7 + 0.5 = 2.2 seconds, before
                // its root is destroyed.
                if (splat.Root == null || ThrowSplatTimeline.IsOver(elapsed, ThrowSplatTimeline.ScreenHoldSeconds))
                {
                    if (splat.Root != null)
                    {
                        Destroy(splat.Root.gameObject);
                    }

                    splats.RemoveAt(i);
                    continue;
                }

                Show(splat, elapsed);
            }
        }

        /// <summary>
        /// Poses the item on its arc: its up axis along the path's calyx line, turned about it by its twist.
        /// </summary>
        private void Pose(Flight flight, float elapsed)
        {
            Transform item = flight.Item.transform;
            item.localPosition = flight.Path.PositionAt(elapsed);
            // The item's up axis follows the calyx line, then spins about that axis: at 220
            // degrees a second that is about 0.6 turns each second of flight.
            item.localRotation = Quaternion.FromToRotation(Vector3.up, flight.Path.CalyxAt(elapsed))
                                 * Quaternion.AngleAxis(flight.Twist + TwistDegreesPerSecond * elapsed, Vector3.up);
        }

        private void SplatOnGlass(Thrown item, Vector2 viewport, float now)
        {
            var root = NewUi<RectTransform>(item.name + " Splat", splatLayer);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.zero;
            root.sizeDelta = Vector2.zero;
            root.localScale = Vector3.one * ThrowSplatTimeline.ScreenScale;
            // Anchored at the canvas's lower-left corner, so a viewport point (0.5, 0.5) on a
            // 1920x1080 canvas lands at (960, 540).
            root.anchoredPosition = Vector2.Scale(viewport, canvasRect.rect.size);
            // Last sibling, so the newest splat draws over older ones.
            root.SetAsLastSibling();

            var splat = new Splat
            {
                Root = root,
                Juice = NewArtLayer("Juice", root, item.JuiceFrames),
                Squash = NewArtLayer("Squash", root, item.SquashFrames),
                JuiceFrames = item.JuiceFrames,
                SquashFrames = item.SquashFrames,
                StartedAt = now
            };
            splats.Add(splat);

            // Shown at once so the first drawing and full opacity are up on the landing frame.
            Show(splat, 0f);
            Thrown.PlaySplatSound();
        }

        private static void Show(Splat splat, float elapsed)
        {
            int drawing = ThrowSplatTimeline.DrawingAt(elapsed);
            splat.Juice.sprite = ThrowSplatTimeline.FrameAt(splat.JuiceFrames, drawing);
            splat.Squash.sprite = ThrowSplatTimeline.FrameAt(splat.SquashFrames, drawing);
            splat.Squash.rectTransform.anchoredPosition =
                new Vector2(0f, -ThrowSplatTimeline.FallAt(elapsed) * CanvasHeight);

            var color = new Color(1f, 1f, 1f, ThrowSplatTimeline.AlphaAt(elapsed, ThrowSplatTimeline.ScreenHoldSeconds));
            splat.Juice.color = color;
            splat.Squash.color = color;
        }

        /// <summary>
        /// One layer of the art, sized against the canvas and centred on the spot the item hit: every drawing's pivot is that
        /// same centre, so exchanging the sprite swaps the drawing without moving it.
        /// </summary>
        private static Image NewArtLayer(string name, RectTransform parent, IReadOnlyList<Sprite> frames)
        {
            var image = NewUi<Image>(name, parent);
            image.raycastTarget = false;

            Sprite first = ThrowSplatTimeline.FrameAt(frames, 0);
            if (first == null)
            {
                // With no art the image keeps its default rect and just stays as it is.
                return image;
            }

            RectTransform rect = image.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            // The sprite's pivot as a fraction of its rect, so every drawing shares the same
            // centre point on the hit spot.
            rect.pivot = new Vector2(first.pivot.x / first.rect.width, first.pivot.y / first.rect.height);
            // Art drawn against a 2160-high canvas is halved for this 1080-high one: a
            // 400-pixel-high sprite becomes 200 units, then 120 with the root's 0.6 scale.
            rect.sizeDelta = first.rect.size * (CanvasHeight / ThrowSplatTimeline.ArtCanvasHeight);
            rect.anchoredPosition = Vector2.zero;
            return image;
        }

        private void SetCameraLive(bool live)
        {
            if (live)
            {
                Vector2Int size = TargetSize(Screen.width, Screen.height);
                // Reused unless the window size has changed since the last throw; the old texture
                // is released before its replacement is made.
                if (target == null || target.width != size.x || target.height != size.y)
                {
                    ReleaseTarget();
                    target = new RenderTexture(size.x, size.y, 16, RenderTextureFormat.ARGB32)
                    {
                        name = "Thrown Item Overlay",
                        antiAliasing = 1
                    };
                    target.Create();
                }

                overlayCamera.targetTexture = target;
                view.texture = target;
            }

            // Turning off leaves the texture allocated for the next throw; only ReleaseTarget
            // frees it.
            overlayCamera.enabled = live;
            // An enabled RawImage would keep the texture's last frame on the glass.
            view.enabled = live;
        }

        /// <summary>
        /// The render texture's size: the largest that stays at or under <see cref="MaxTargetHeight"/>, keeping the
        /// window's own aspect ratio.
        /// </summary>
        public static Vector2Int TargetSize(int screenWidth, int screenHeight)
        {
            // Both sizes are floored at 1 so a zero or negative screen still gives a valid
            // texture.
            int height = Mathf.Max(1, screenHeight);
            // Never scaled up: 3840x2160 scales by 0.5 to 1920x1080, while 1280x720 stays
            // 1280x720.
            float scale = Mathf.Min(1f, CanvasHeight / height);
            return new Vector2Int(
                Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(1, screenWidth) * scale)),
                Mathf.Max(1, Mathf.RoundToInt(height * scale)));
        }

        private void ReleaseTarget()
        {
            if (target == null)
            {
                return;
            }

            // Both users let go of the texture before it is released, so neither is left pointing
            // at a destroyed one.
            if (overlayCamera != null)
            {
                overlayCamera.targetTexture = null;
            }

            if (view != null)
            {
                view.texture = null;
            }

            target.Release();
            Destroy(target);
            target = null;
        }

        private void OnDestroy()
        {
            ReleaseTarget();
        }

        private static float ItemSize(GameObject instance)
        {
            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                // An item with no renderers is given a 0.1 size so its path can still be built.
                return 0.1f;
            }

            Bounds bounds = renderers[0].bounds;
            foreach (Renderer renderer in renderers)
            {
                bounds.Encapsulate(renderer.bounds);
            }
            // Only width and depth count, not height; the floor keeps the size above zero for a
            // flat or empty bounds.
            return Mathf.Max(0.01f, Mathf.Max(bounds.size.x, bounds.size.z));
        }

        private static T NewUi<T>(string name, Transform parent) where T : Component
        {
            var gameObject = new GameObject(name, typeof(RectTransform))
            {
                layer = LayerMask.NameToLayer("UI")
            };
            gameObject.transform.SetParent(parent, false);

            // A RectTransform already exists on the new object and a second cannot be added, so
            // that case fetches it instead.
            return typeof(T) == typeof(RectTransform) ? (T)(Component)gameObject.GetComponent<RectTransform>()
                                                      : gameObject.AddComponent<T>();
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>One item's way onto the glass.</summary>
        private sealed class Flight
        {
            public Thrown Item;
            public ScreenThrowFlight Path;
            public float StartedAt;
            public float Twist;
        }

        private sealed class Splat
        {
            public RectTransform Root;
            public Image Juice;
            public Image Squash;
            public IReadOnlyList<Sprite> JuiceFrames;
            public IReadOnlyList<Sprite> SquashFrames;
            public float StartedAt;
        }
    }
}
