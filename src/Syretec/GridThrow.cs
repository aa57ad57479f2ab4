using UnityEngine;
using Syretec.Dungeon;

namespace Syretec
{
    /// <summary>
    /// The dice flight into the grid room. The flight is instantiated from a prefab, mounted under the grid world and
    /// thrown toward the room.
    /// </summary>
    public static class GridThrow
    {
        /// <summary>The scale a thrown die is given in the grid view.</summary>
        public const float GridScale = 4f;

        /// <summary>How far inside the room's rect a flight may land.</summary>
        public const float RoomLandingInset = 2f;

        /// <summary>The thrown object is destroyed this many seconds after leaving.</summary>
        public const float MaxFlightSeconds = 6f;

        private const float SpinRadiansPerSecond = 12f;

        /// <summary>
        /// Instantiates and throws. The instance spawns at the camera's spawn point and is scaled by
        /// <see cref="GridScale"/>. It is parented under the world and aimed into the room. On a hit it logs, leaves a
        /// splat and is destroyed. It also destroys itself after <see cref="MaxFlightSeconds"/> whether it hit or not.
        /// </summary>
        public static Thrown Launch(GameObject prefab, GridThrowWorld world, ThrowParams toss)
        {
            // A prefab without Thrown is refused before instantiating, so no untracked die is
            // spawned.
            if (prefab == null || world == null || prefab.GetComponent<Thrown>() == null)
            {
                return null;
            }

            var spawn = GridManualSkillCheckController.ResolveCameraSpawnPoint(world.Camera, toss.XOffsetNormalized);
            // Aims into the room rect shrunk by 2 on each side, so the landing point stays off the
            // wall edges.
            var velocity = GridDiceLauncher.AimGridThrow(spawn, GridManualSkillCheckController.ResolveThrowVelocity(world.Camera, toss.WebVelocity), GridManualSkillCheckController.InsetRect(world.RoomRect, RoomLandingInset));
            var instance = Object.Instantiate(prefab, spawn, Random.rotation);
            instance.name = prefab.name;
            instance.transform.localScale = Vector3.one * GridScale;
            // worldPositionStays true keeps the spawn point and the 4x world size after parenting.
            instance.transform.SetParent(world.Parent, true);

            var thrown = instance.GetComponent<Thrown>();
            var camera = world.Camera;
            thrown.Launch(
                velocity,
                Random.insideUnitSphere * SpinRadiansPerSecond,
                (item, hit) =>
                {
                    Debug.Log($"[GridThrow] {item.name} thrown from {spawn} at {velocity} " +
                        $"splats at {hit.Point} (normal {hit.Normal}) on '{(hit.Collider != null ? hit.Collider.name : "?")}'");
                    // The splat faces along the camera's view; the fallback direction is used once
                    // the camera is destroyed.
                    ThrownSplat.Spawn(item, hit, camera != null ? camera.transform.forward : Vector3.forward);
                    // The hit ends the flight; the die goes once its splat is down.
                    Object.Destroy(item.gameObject);
                });
            // Destroyed after the flight's limit whether or not it hit.
            Object.Destroy(instance, MaxFlightSeconds);
            return thrown;
        }
    }

    /// <summary>
    /// Where a grid throw travels: the camera it spawns from, the room rect it aims into, and the transform it is
    /// parented under.
    /// </summary>
    public sealed class GridThrowWorld
    {
        private GridThrowWorld(Camera camera, Rect roomRect, Transform parent)
        {
            Camera = camera;
            RoomRect = roomRect;
            Parent = parent;
        }

        public Camera Camera { get; }
        public Rect RoomRect { get; }
        public Transform Parent { get; }

        /// <summary>The live grid room's throw world, null outside it.</summary>
        public static GridThrowWorld Of(bool gridRoomActive, GridManager grid, Camera camera)
        {
            var hasLiveCamera = camera != null && camera.isActiveAndEnabled;
            // Null unless StageFor picks the grid, which also guarantees grid is non-null before
            // ComputeRoomWorldRect.
            return StageFor(gridRoomActive, grid != null, hasLiveCamera) != ThrowStage.Grid
                ? null
                : new GridThrowWorld(camera, grid.ComputeRoomWorldRect(), grid.transform);
        }

        /// <summary>
        /// Which stage a throw goes to. It is the grid only when the grid room is active, a grid exists and its camera
        /// is rendering. Otherwise it is the screen.
        /// </summary>
        public static ThrowStage StageFor(bool gridRoomActive, bool hasLiveGrid, bool gridCameraRendering)
        {
            return gridRoomActive && hasLiveGrid && gridCameraRendering ? ThrowStage.Grid : ThrowStage.Screen;
        }
    }

    /// <summary>
    /// The screen flight as pure parameters: a start and a target in camera space, a duration, and the initial velocity
    /// that lands the parabola on the target under <see cref="Gravity"/>.
    /// </summary>
    public readonly struct ScreenThrowFlight
    {
        /// <summary>The weapon camera's field of view in degrees.</summary>
        public const float FieldOfView = 50f;

        /// <summary>How much of the screen's height the die reads as on arrival at the glass.</summary>
        public const float ArrivalScreenHeights = 0.20833334f;

        /// <summary>How much of the screen's height the die reads as at launch.</summary>
        public const float LaunchScreenHeights = 1f;

        /// <summary>The viewport height the die leaves from, below the screen's bottom edge.</summary>
        public const float LaunchViewportY = -0.12f;

        /// <summary>Flight seconds at the slow end of the flick range.</summary>
        private const float SlowestFlightSeconds = 0.5f;

        /// <summary>Flight seconds at the fast end of the flick range.</summary>
        private const float FastestFlightSeconds = 0.32f;

        /// <summary>The flick speed at the weak end of the range.</summary>
        private const float WeakFlickSpeed = 8f;

        /// <summary>The flick speed at the strong end of the range.</summary>
        private const float StrongFlickSpeed = 38f;

        /// <summary>The band on the glass, in viewport space, that a throw's target lies within.</summary>
        public static readonly Rect GlassTargetArea = Rect.MinMaxRect(0.25f, 0.36f, 0.75f, 0.60f);

        /// <summary>Gravity in camera-space units per second squared.</summary>
        public static readonly Vector3 Gravity = new(0f, -2f, 0f);

        public ScreenThrowFlight(
            Vector3 start,
            Vector3 target,
            Vector2 targetViewport,
            float duration)
        {
            Start = start;
            Target = target;
            TargetViewport = targetViewport;
            Duration = duration;
            // Solves Target = Start + v*T + 0.5*g*T^2 for v. Example: a 1-unit rise in 0.5 s gives
            // 1/0.5 + 0.5*0.5*2 = 2.5 up.
            InitialVelocity = (target - start) / duration - 0.5f * duration * Gravity;
        }

        /// <summary>
        /// The flight for a toss: the flick's speed sets the duration (weak is slow, strong is fast) and how high in
        /// <see cref="GlassTargetArea"/> it lands; its offset across the board sets where across the band. The item leaves
        /// from below the screen at <see cref="LaunchViewportY"/>, reading <see cref="LaunchScreenHeights"/> of the screen,
        /// and arrives at <see cref="GlassDepth"/>.
        /// </summary>
        public static ScreenThrowFlight For(ThrowParams toss, float itemSize, float aspect)
        {
            float strength = Mathf.InverseLerp(WeakFlickSpeed, StrongFlickSpeed, toss.WebVelocity.magnitude);
            float duration = Mathf.Lerp(SlowestFlightSeconds, FastestFlightSeconds, strength);
            var targetViewport = new Vector2(
                Mathf.Lerp(GlassTargetArea.xMin, GlassTargetArea.xMax, (toss.XOffsetNormalized + 1f) * 0.5f),
                Mathf.Lerp(GlassTargetArea.yMin, GlassTargetArea.yMax, strength));
            Vector3 start = ViewportToCamera(new Vector2(targetViewport.x, LaunchViewportY),
                DepthShowing(itemSize, LaunchScreenHeights), aspect);
            Vector3 target = ViewportToCamera(targetViewport, GlassDepth(itemSize), aspect);
            return new ScreenThrowFlight(start, target, targetViewport, duration);
        }

        public Vector3 Start { get; }
        public Vector3 Target { get; }

        /// <summary>The target in viewport space (0-1).</summary>
        public Vector2 TargetViewport { get; }
        public float Duration { get; }
        public Vector3 InitialVelocity { get; }

        /// <summary>The camera-space depth at which an item of the given size reads <see cref="ArrivalScreenHeights"/> of the screen's height.</summary>
        public static float GlassDepth(float itemSize)
        {
            return DepthShowing(itemSize, ArrivalScreenHeights);
        }

        /// <summary>The die's camera-space position after the given seconds of flight, clamped to the trajectory's end.</summary>
        public Vector3 PositionAt(float seconds)
        {
            // Clamping holds the die at the target once the duration has passed, and at the start
            // for negative time.
            var t = Mathf.Clamp(seconds, 0f, Duration);
            return Start + InitialVelocity * t + 0.5f * t * t * Gravity;
        }

        /// <summary>The calyx direction after the given seconds of flight. It is smoothstepped from down-and-back to straight back across the flight.</summary>
        public Vector3 CalyxAt(float seconds)
        {
            // A zero duration counts as arrived, which avoids dividing by zero.
            var progress = Duration > 0f ? Mathf.Clamp01(seconds / Duration) : 1f;
            return Vector3.Slerp(
                new Vector3(0f, -0.8f, -0.6f),
                Vector3.back,
                progress * progress * (3f - 2f * progress));
        }

        /// <summary>A point in the weapon camera's space, from a viewport position at the given depth and aspect, at <see cref="FieldOfView"/>.</summary>
        public static Vector3 ViewportToCamera(Vector2 viewport, float depth, float aspect)
        {
            // Half the visible height at a depth is depth * tan(25 deg), about 0.466 * depth.
            var halfHeight = depth * Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3((viewport.x - 0.5f) * 2f * halfHeight * aspect, (viewport.y - 0.5f) * 2f * halfHeight, depth);
        }

        /// <summary>The camera-space depth at which the given size reads the given fraction of the screen's height, at <see cref="FieldOfView"/>.</summary>
        private static float DepthShowing(float size, float screenHeights)
        {
            // Example: a size-1 die reading 0.2083 of the height sits at 1 / (0.2083 * 2 * 0.466)
            // ≈ 5.15 deep.
            return size / (screenHeights * 2f * Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad));
        }
    }
}
